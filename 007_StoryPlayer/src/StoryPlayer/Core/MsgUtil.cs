/*
 * Declares a delegate that receives any number of untyped arguments.
 */
using StoryPlayer.Core;

namespace StoryPlayer.Core
{
    public delegate void NotifyFunc(params object[] mdParams);
}
