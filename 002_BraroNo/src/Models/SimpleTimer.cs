/*
 * Counts a span down in one-second ticks on the Xamarin.Forms timer, raising SecondChanged after
 * each decrement and calling the timeout action once Left is no longer positive. Only the first
 * Start schedules the tick loop; later calls just reset Total and Left for that loop.
 */
using System;
using Xamarin.Forms;

namespace BraroNo.Models
{
    public class SimpleTimer
    {
        private bool _isCanceled;
        private bool _isFirst = true;

        public TimeSpan Left { get; set; }
        public TimeSpan Total { get; set; }

        public Action SecondChanged;

        public void Start(TimeSpan time, Action timeoutAction)
        {
            if (timeoutAction == null)
            {
                throw new ArgumentNullException(nameof(timeoutAction));
            }
            Total = time;
            Left = Total;
            if (!_isFirst)
            {
                return;
            }
            else
            {
                _isFirst = false;
            }
            // With Start(3 s), the ticks leave Left at 2, 1 and 0, and the fourth tick runs
            // timeoutAction; returning false ends the Device timer.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (_isCanceled)
                {
                    return false;
                }
                if (Left <= TimeSpan.Zero)
                {
                    timeoutAction();
                    return false;
                }
                Left -= TimeSpan.FromSeconds(1);
                SecondChanged?.Invoke();
                return true;
            });
        }

        public void Cancel()
        {
            _isCanceled = true;
        }
    }
}
