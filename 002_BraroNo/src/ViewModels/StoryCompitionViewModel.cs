/*
 * Declares an empty view model deriving from BaseViewModel, with no members of its own.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using BraroNo.Models;
using BraroNo.Helpers;
using StoryPlayer.Core;

namespace BraroNo.ViewModels
{
    class StoryCompitionViewModel : BaseViewModel
    {
    }
}
