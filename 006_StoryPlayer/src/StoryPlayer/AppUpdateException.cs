using System;

namespace storyplayer
{
    /// <summary>
    /// A failed download of the new app version.
    /// </summary>
    public class AppUpdateException : Exception
    {
        public AppUpdateException(string message) : base(message) { }
        public AppUpdateException(string message, Exception inner) : base(message, inner) { }
    }
}
