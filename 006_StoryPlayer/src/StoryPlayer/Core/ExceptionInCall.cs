/*
 * Declares a callback that receives an ExceptionEventArgs describing an exception.
 */
namespace StoryPlayer.Core
{
    public delegate void ExceptionEventHandler(ExceptionEventArgs e);
}
