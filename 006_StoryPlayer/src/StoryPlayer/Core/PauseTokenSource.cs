/*
 * Pausing stores a TaskCompletionSource whose task waiters receive, and unpausing swaps it for
 * null and completes it, releasing them all.
 */
using System.Threading;
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    /// <summary>
    /// Hands out PauseTokens. While IsPaused, WaitWhilePausedAsync gives a task that completes when
    /// IsPaused is set back to false.
    /// </summary>
    public class PauseTokenSource
    {
        internal static readonly Task SCompletedTask = Task.FromResult(true);

        private volatile TaskCompletionSource<bool> _paused;

        public bool IsPaused
        {
            get { return _paused != null; }
            set
            {
                if (value)
                {
                    // CompareExchange keeps the existing source when already paused, so earlier
                    // waiters are still released by the next unpause.
                    Interlocked.CompareExchange(ref _paused,
                        new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);
                    return;
                }
                // Exchange lets only one unpause complete a given source; continuations run
                // asynchronously, not on the setter's thread.
                Interlocked.Exchange(ref _paused, null)?.TrySetResult(true);
            }
        }

        public PauseToken Token { get { return new PauseToken(this); } }

        internal Task WaitWhilePausedAsync()
        {
            return _paused?.Task ?? SCompletedTask;
        }
    }
}
