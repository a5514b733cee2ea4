/*
 * Pages the bottom toolbar switches between; Unknow is -1, and the others are 0 to 2.
 */
using BraroNo.Models;

namespace BraroNo.Views
{
    public enum ToolBarPage
    {
        Unknow = -1,
        PlayerView,
        StoryFmView,         
        OptionalFmView,      
    }
}
