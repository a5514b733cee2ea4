/*
 * Builds the settings list shown to the user: seven SettingItem entries, each with a title, an
 * embedded icon name, an optional status text and an Action that runs with a view. Some actions
 * push another page, two flip a stored setting and rewrite their own text, and the update entry
 * runs a version check and then redraws its text. The timer entry's text follows Foundation's
 * PlayerTimer: RefreshSettings hooks SecondTimerCallBack onto the timer, and
 * RemovePlayerTimerAction clears that hook again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using BraroNo.Component;
using BraroNo.Models;
using BraroNo.Views;
using BraroNo.Helpers;


namespace BraroNo.ViewModels
{
	public class SettingViewModel : BaseViewModel
	{
        private readonly Foundation _fd;

        List<SettingItem> items;
        /// <summary>
        /// Raises a change only when a different list reference is assigned; changing the list in
        /// place raises nothing.
        /// </summary>
        public List<SettingItem> Items
        {
            get { return items; }
            set
            {
                if (object.Equals(items, value))
                    return;
                items = value;
                OnPropertyChanged();
            }
        }

        SettingItem _notifySetting { get; }
        SettingItem _timerSetting { get; }
        SettingItem _fileCache { get; }
        SettingItem _appUpdate { get; }
        SettingItem _about { get; }
        SettingItem _autoPlay { get; }
        SettingItem _playInCellular { get; }

        public SettingViewModel(Foundation fd)
        {
            _fd = fd;

            _timerSetting = new SettingItem("定时停止播放", ImageResource("TimerSetting"))
            {
                Action = async view => await view.SafePushAsync(new TimerView(_fd)).ConfigureAwait(false)
            };

            // Shows used and total cache size in whole megabytes, rounded up: for example
            // 5,500,000 bytes divided by 1,048,576 is about 5.25, shown as 6. The text is computed
            // once here, and the cache page is given the item itself.
            _fileCache = new SettingItem("媒体文件缓存", ImageResource("FileCache"))
            {
                Text = 
                    $"{Math.Ceiling(_fd.DataCacheManager.UsedCacheDataSize / (1024.0 * 1024))}/{Math.Ceiling(_fd.DataCacheManager.TotalCacheSize / (1024.0 * 1024))}",
                Action = async view => await view.SafePushModalAsync(new DataCacheView(_fd, _fileCache)).ConfigureAwait(false)
            };

            // Tapping flips the stored setting and rebuilds the label from the value just stored.
            // The action reads _autoPlay through the field, which is assigned before any tap can
            // run it.
            _autoPlay = new SettingItem("自动播放", ImageResource("AutoPlay"))
            {
                Text = Settings.AutoPlay ? "启用" : "停用",
                HasMore = false,
                Action = view =>
                {
                    Settings.AutoPlay = !Settings.AutoPlay;
                    _autoPlay.Text = Settings.AutoPlay ? "启用" : "停用";
                }
            };

            _playInCellular = new SettingItem("在3G/4G下播放", ImageResource("PlayInCellular"))
            {
                Text = Settings.PlayInCellular ? "启用" : "停用",
                HasMore = false,
                Action = view =>
                {
                    Settings.PlayInCellular = !Settings.PlayInCellular;
                    _playInCellular.Text = Settings.PlayInCellular ? "启用" : "停用";
                }
            };

            _notifySetting = new SettingItem("通知选项", ImageResource("NotifySetting"))
            {
                Action = async view => await view.SafePushAsync(new NotifyFilterView(_fd)).ConfigureAwait(false)
            };

            // Shows a red label built by GetUpdateText. After the version check is awaited, the
            // label is rebuilt from whatever new-version info Foundation then holds.
            _appUpdate = new SettingItem("软件更新", ImageResource("AppUpdate"))
            {
                Text = GetUpdateText(),
                TextColor = Color.Red,
                Action = async view =>
                {
                    var vm = new AppUpdateViewModel(_fd)
                    {
                        Navigation = view.Navigation
                    };
                    await vm.GetNewVersion();
                    _appUpdate.Text = GetUpdateText();
                }
            };

            _about = new SettingItem("关于", ImageResource("About"))
            {
                Action = async view => await view.SafePushAsync(new AboutView(_fd)).ConfigureAwait(false)
            };

            // On iOS the update entry is dropped, leaving six entries. Remove changes the list in
            // place, so it raises no second change notification.
            Items = new List<SettingItem> { _timerSetting, _autoPlay, _playInCellular, _fileCache, _notifySetting, _appUpdate, _about };
            if (Device.RuntimePlatform == "iOS")
                Items.Remove(_appUpdate);
        }

        public void RemovePlayerTimerAction()
        {
            // Clears the per-second hook set by RefreshSettings, and does nothing when there is no
            // timer or no hook.
            if (_fd.PlayerTimer?.SecondChanged != null)
                _fd.PlayerTimer.SecondChanged = null;
        }

        public void RefreshSettings()
        {
            // Rehooks the per-second update on each refresh. With no timer or no time left, the
            // label is blanked at once instead of waiting for a tick.
            if (_fd.PlayerTimer != null)
                _fd.PlayerTimer.SecondChanged = SecondTimerCallBack;
            if (Items == null)
                return;
            if (_fd.PlayerTimer == null || _fd.PlayerTimer.Left == TimeSpan.Zero)
                _timerSetting.Text = "";
        }

        void SecondTimerCallBack()
        {
            if (_fd.PlayerTimer == null)
                return;
            // Shows the time left as minutes and seconds, so 9 minutes 5 seconds shows as 09:05,
            // and blanks the label at zero.
            _timerSetting.Text = _fd.PlayerTimer.Left == TimeSpan.Zero ? "" : _fd.PlayerTimer.Left.ToString(@"mm\:ss");
        }
        /// <summary>
        /// Builds an embedded resource name, e.g. "TimerSetting" gives
        /// "BraroNo.Images.Setting.TimerSetting.png".
        /// </summary>
        internal static string ImageResource(string name) => $"BraroNo.Images.Setting.{name}.png";

        string GetUpdateText()
        {
            // With no new-version info, the label says the app is current. Otherwise it shows a v,
            // a space, then the version and channel joined by a hyphen.
            if (_fd.NewVersionInfo == null)
                return "已是最新版本";
            return $"更新到v {_fd.NewVersionInfo.Verison}-{_fd.NewVersionInfo.Channel}";
        }
	}
}
