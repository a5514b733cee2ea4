using BraroNo.DependencyServices;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    /// <summary>
    /// What a share includes, from text only up to text, image and URL.
    /// </summary>
    enum ShareType
    {
        Text,
        TextAndUrl,
        TextImageAndUrl,
        // What is shared: a story, a channel, what is playing.
        Story,
        Channel,
        Play
    }
}
