/*
 * Contract for holding the current PlayQueueInfo selection and a previous SelectedItem that can be
 * cleared, plus the ItemTarget enum of four targets.
 */
using BraroNo.Helpers;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
    public interface ISelectedItemRecorder
    {
        PlayQueueInfo SelectedItem {get; set;}
        SelectedItem OldSelectedItem {get; set;}
        void CleanOldSelectedItem();
        void SetSelectedItem(PlayQueueInfo pqi);
    }

    public enum ItemTarget
    {
        Player,
        StoryFm,
        StorySet,
        Center,
    }
}
