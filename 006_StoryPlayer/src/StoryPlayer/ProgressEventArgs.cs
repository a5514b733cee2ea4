/*
 * ProgressEventArgs carries a total, the amount done so far and an error flag for progress events.
 */
using System;

namespace storyplayer
{
    public class ProgressEventArgs : EventArgs
    {
        public long Total { get; set; }
        public long Done { get; set; }
        public bool HasError { get; set; }

        public ProgressEventArgs(long total, long done, bool hasError = false)
        {
            Total = total;
            Done = done;
            HasError = hasError;
        }
    }
}
