/*
 * Event data pairing a readable message with the exception behind it; both can be set after
 * construction.
 */
using System;

namespace StoryPlayer.Core
{
    public class ExceptionEventArgs : EventArgs
    {
        public string Message { get; set; }
        public Exception Except { get; set; }

        public ExceptionEventArgs(string msg, Exception e)
        {
            Message = msg;
            Except = e;
        }
    }
}
