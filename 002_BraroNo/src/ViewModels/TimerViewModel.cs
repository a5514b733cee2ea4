/*
 * Offers fixed sleep-timer lengths and drives Foundation's shared PlayerTimer. Picking a length
 * starts the timer, and picking the cancel entry replaces it with a new one. When the timer fires,
 * the player stops and the timer is replaced again.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using BraroNo.Models;
using BraroNo.Helpers;

namespace BraroNo.ViewModels
{
    public class TimerItem
    {
        public int Minutes { get; set; }
        public string Text { get; set; }
        public bool IsSelected { get; set; }
    }

    public class TimerViewModel : BaseViewModel
    {
        private readonly Foundation _fd;
        public List<TimerItem> Timers;

        public TimerViewModel(Foundation fd)
        {
            _fd = fd;
            if (_fd.PlayerTimer == null)
                _fd.PlayerTimer = new SimpleTimer();
            // Pre-selects the entry whose minutes equal the timer's total in whole minutes; a
            // 15-minute total selects the 15 entry. The cancel entry is never pre-selected.
            int left = (int)_fd.PlayerTimer.Total.TotalMinutes;
            Timers = new List<TimerItem>
            {
                new TimerItem {Minutes = 10, Text = "10分钟", IsSelected = left == 10},
                new TimerItem {Minutes = 15, Text = "15分钟", IsSelected = left == 15},
                new TimerItem {Minutes = 20, Text = "20分钟", IsSelected = left == 20},
                new TimerItem {Minutes = 30, Text = "30分钟", IsSelected = left == 30},
                new TimerItem {Minutes = 60, Text = "60分钟", IsSelected = left == 60},
                new TimerItem {Minutes = 0,  Text = "取消定时", IsSelected = false}
            };
        }

        public void UpdateTimer(TimerItem item)
        {
            // Zero minutes marks the cancel entry.
            if (item.Minutes == 0)
            {
                _fd.PlayerTimer.Cancel();
                _fd.PlayerTimer = new SimpleTimer();
                return;
            }
            _fd.PlayerTimer.Start(new TimeSpan(0, item.Minutes, 0), TimerCallBack);
        }

        /// <summary>
        /// Runs when the countdown ends: awaits the player's Stop, then installs a fresh timer.
        /// </summary>
        private async void TimerCallBack()
        {
            await _fd.StoryPlayer.Stop();
            _fd.PlayerTimer = new SimpleTimer();
        }
    }
}
