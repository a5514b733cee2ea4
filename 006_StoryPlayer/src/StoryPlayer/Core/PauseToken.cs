/*
 * Gives a task a read-only view of a PauseTokenSource, so it can await the source while paused and
 * continue at once otherwise.
 */
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    public struct PauseToken
    {
        private readonly PauseTokenSource _mSource;

        internal PauseToken(PauseTokenSource source) { _mSource = source; }

        /// <summary>
        /// A default token has no source, so it never reports paused.
        /// </summary>
        public bool IsPaused { get { return _mSource != null && _mSource.IsPaused; } }

        public Task WaitWhilePausedAsync()
        {
            if (!IsPaused)
            {
                return PauseTokenSource.SCompletedTask;
            }
            return _mSource.WaitWhilePausedAsync();
        }
    }
}
