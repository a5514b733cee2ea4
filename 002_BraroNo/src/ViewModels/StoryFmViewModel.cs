/*
 * Loads the channel list over RPC, puts MyChannel and RecentlyChannel in front of the stream-only
 * channels, and marks the one the player is playing. It watches the player's CurrentChannelInfo
 * changes; if Foundation has no player yet, it subscribes once Foundation reports a non-null
 * StoryPlayer. ReloadChannelInfos shares one load among callers and starts another only after a
 * failure, while RefreshCommand always starts a new one. StartFm saves a chosen channel and starts
 * it unless it is already current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using BraroNo.Models;
using BraroNo.Component;
using StoryPlayer.Core;
using Xamarin.Forms;


namespace BraroNo.ViewModels
{
	public class StoryFmViewModel : BaseViewModel
    {
        ObservableRangeCollection<ChannelInfo> channelInfos;
        bool isLoadFail;
        Task loadingTask;
        readonly Foundation _fd;
        readonly System.ComponentModel.PropertyChangedEventHandler _onCurrentChannelChanged;
        Command _refreshCommand;
        

        public ObservableRangeCollection<ChannelInfo> ChannelInfos
        {
            get { return channelInfos; }
            set
            {
                if (object.Equals(channelInfos, value))
                    return;
                channelInfos = value;
                OnPropertyChanged();
            }
        }

        

        public bool IsLoadFail
        {
            get { return isLoadFail; }
            set
            {
                if (isLoadFail == value)
                    return;
                isLoadFail = value;
                OnPropertyChanged();
            }
        }

        public Task LoadingTask
        {
            get { return loadingTask; }
            set
            {
                if (object.Equals(loadingTask, value))
                    return;
                loadingTask = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Created on first use. The load it starts is not stored in LoadingTask.
        /// </summary>
        public Command RefreshCommand => _refreshCommand ?? ( _refreshCommand = new Command(() => { InitChannelInfos(); }));

        public StoryFmViewModel(Foundation fd)
        {
            _fd = fd;
            ChannelInfos = new ObservableRangeCollection<ChannelInfo>();
            // The handler reaches this view model through a weak reference, so the long-lived
            // player and Foundation do not keep it alive and the finalizer below runs.
            var self = new WeakReference<StoryFmViewModel>(this);
            // Kept in a local so that the handler given to Foundation captures that local and the
            // fd parameter, not this.
            var onCurrentChannelChanged = _onCurrentChannelChanged = (sender, args) =>
            {
                if (self.TryGetTarget(out var vm))
                    vm.OnCurrentChannelChanged(sender, args);
            };
            if (fd.StoryPlayer != null) 
            fd.StoryPlayer.PropertyChanged += onCurrentChannelChanged;
            else
                fd.PropertyChanged += (sender, args) =>
                {
                    // Subscribes the handler once Foundation reports its StoryPlayer property
                    // changed to a non-null value.
                    if (args.PropertyName == nameof(fd.StoryPlayer) && fd.StoryPlayer != null)
                    fd.StoryPlayer.PropertyChanged += onCurrentChannelChanged;
                };
        }

        ~StoryFmViewModel()
        {
            // Removes the handler from whichever player Foundation holds when the finalizer runs.
            if (_fd.StoryPlayer != null)
                _fd.StoryPlayer.PropertyChanged -= _onCurrentChannelChanged;
        }

        void OnCurrentChannelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes of CurrentChannelInfo matter, and the sender is cast to the player.
            if (e.PropertyName != nameof(Models.StoryPlayer.CurrentChannelInfo))
                return;
            EnsureCurrentChannel((Models.StoryPlayer)sender);
        }


		void EnsureCurrentChannel(Models.StoryPlayer player)
		{
			// Does nothing until channels are loaded and the player exists and has a current
			// channel; the player's own change marks the channel once it comes.
			if (ChannelInfos.Count == 0 || player?.CurrentChannelInfo == null)
				return;
			foreach (var channel in ChannelInfos)
			{
                // Marks each channel whose Id equals the player's current channel id and unmarks
                // the rest, so no channel stays marked from an earlier choice.
                channel.IsCurrentItem = player.CurrentChannelId != null &&
                                        channel.Id == player.CurrentChannelId; 
			}
		}

		public Task StartFm(ChannelInfo channel)
        {
            return Task.Run(async () =>
            {
                // Saves the choice before the check below, so picking the channel already playing
                // still stores it but doesn't restart playback.
                _fd.Settings.SaveChannelInfo(_fd.DefaultDb, channel);
				try
				{
					var player = _fd.StoryPlayer;
					if (player.CurrentChannelId != null &&
						channel.Id == player.CurrentChannelId)
						return;
					// The returned task completes only after the awaited Loop call returns. An RPC
					// error sends an error signal, and a cancellation ends the task without one.
					player.SelectMedia( channel,
						channel.LoadPlayQueue,
						ContentInitiative.PUSH);
					await player.Loop();
				}
				catch (RpcException)
				{
					SendRpcErrorSig(this, "所选频道播放出错");
				}
				catch (OperationCanceledException)
				{
				}
            });
        }

        public async Task ReloadChannelInfos()
        {
            // Starts a load when none has run or the last one finished with a failure. Otherwise
            // callers await the same task, so a running load is shared and a finished, successful
            // one returns at once.
            LoadingTask = LoadingTask == null || (LoadingTask.IsCompleted && IsLoadFail)
                ? InitChannelInfos() : LoadingTask;
            await LoadingTask;
        }

        public Task InitChannelInfos()
        {
            return Task.Run(async () =>
            {
                IsBusy = true;
                IsLoadFail = false;

                try
                {
					var channels = await _fd.RpcClient.ListChannels();
					// The collection is rebuilt on the main thread, so IsBusy may turn false
					// before that delegate has run.
					Device.BeginInvokeOnMainThread(() =>
					{
						ChannelInfos.Clear();
						ChannelInfos.Add(ChannelInfo.MyChannel);
						ChannelInfos.Add(ChannelInfo.RecentlyChannel);

						ChannelInfos.AddRange(channels.Where(ci => ci.StreamOnly));
						EnsureCurrentChannel(_fd.StoryPlayer);
					});
                }
                catch (RpcException)
                {
                    IsLoadFail = true;
                }
                finally
                {
                    IsBusy = false;
                }
            });
        }

        void ChannelInfoExistInsert(int index, ChannelInfo info)
        {
            if (ChannelInfos.Count > index)
                ChannelInfos[index] = info;
            else
                ChannelInfos.Add(info);
        }
    }
}
