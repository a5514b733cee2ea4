using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    /// <summary>
    /// Base for lists whose items can be played; subclasses supply how the play queue is fetched
    /// and the content initiative.
    /// </summary>
    public abstract class PlayableViewModel : BaseViewModel
    {
        private Func<Task<bool>> _networkConfirm;

        protected Foundation Fd;

        protected System.ComponentModel.PropertyChangedEventHandler PreItemChangeHandler;

        /// <summary>
        /// Marks the shown items as the player's story changes. Each subclass subscribes it to the
        /// player, which outlives every page and so holds the view model while it is subscribed.
        /// </summary>
        protected abstract void OnCurrentStoryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e);

        /// <summary>
        /// Whether the page has disappeared, and the player's story then.
        /// </summary>
        bool _hidden;
        PlayQueueInfo _storyWhenHidden;

        /// <summary>
        /// Called as the page appears (true) and disappears (false; see BaseView): the view model
        /// follows the player only while its page is shown, so a closed page is let go. A story
        /// that changed meanwhile is marked as the page shows again, as its change would have been.
        /// </summary>
        public void FollowPlayer(bool follow)
        {
            var sp = Fd.StoryPlayer;
            sp.PropertyChanged -= OnCurrentStoryChanged;
            sp.PropertyChanged -= PreItemChangeHandler;
            if (!follow)
            {
                (_hidden, _storyWhenHidden) = (true, sp.CurrentStoryInfo);
                return;
            }
            sp.PropertyChanged += OnCurrentStoryChanged;
            sp.PropertyChanged += PreItemChangeHandler;
            if (_hidden && _storyWhenHidden != sp.CurrentStoryInfo)
                OnCurrentStoryChanged(sp, new System.ComponentModel.PropertyChangedEventArgs(nameof(sp.CurrentStoryInfo)));
            _hidden = false;
        }

        protected abstract ContentInitiative Initiative { get; }
        protected abstract Func<Task<List<PlayQueueInfo>>> GetMediaInst();

        protected virtual string NotRequestableMessage =>
            "如果你有会员卡，点击“个人中心”>“升级权限”，输入激活码，精彩故事随时随身听！";

        /// <summary>
        /// Items that are not requestable never reach the player; the view gets the upgrade hint
        /// instead.
        /// </summary>
        protected async Task Select(PlayQueueInfo pqi, Func<Task<List<PlayQueueInfo>>> ptf)
        {
            if (!pqi.Requestable)
            {
                MessagingCenter.Send(this, "Try play story not requestable", NotRequestableMessage);
                return;
            }
            var sp = Fd.StoryPlayer;
            try
            {
                // Stops the current story before selecting, so the new queue starts from a stopped
                // player.
                await sp.Stop();

                await sp.SelectMedia(pqi, ptf, Initiative);

                // Loop is given NetworkConfirm so the view can ask before playing over the
                // network.
                await sp.Loop(NetworkConfirm, true);
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "所选故事播放出错");
            }
            catch (OperationCanceledException)
            { }
        }

        public Func<Task<bool>> NetworkConfirm
        {
            get { return _networkConfirm; }
            set
            {
                if (Equals(_networkConfirm, value)) return;
                _networkConfirm = value;
                OnPropertyChanged();
            }
        }

        public async Task SelectMedia(PlayQueueInfo pqItem)
        {
            await Select(pqItem, GetMediaInst());
        }

        private Command _playCommand;

        public Command PlayCommand
        {
            get
            {
                return _playCommand ??
                       (_playCommand =
                           new Command(async pqi =>
                           {
                               var item = pqi as PlayQueueInfo;

                               // Null items and items with this FileUrl marker are ignored.
                               if (item == null || item.FileUrl == "Magic mark broken")
                                   return;

                               var sp = Fd.StoryPlayer;
                               if (sp == null) return;

                               var cpi = sp.CurrentStoryInfo;

                               // Same file: toggle play or pause; a different file, or any while
                               // nothing is loaded yet: select it and rebuild the queue.
                               if (cpi == null || !cpi.FileIdent.SequenceEqual(item.FileIdent))
                               {
                                   //播放不同媒体文件,选择之.
                                   await Select((PlayQueueInfo)pqi, GetMediaInst());
                               }
                               else
                                   await sp.PlayOrPause();
                           }));
            }
        }

        protected PlayableViewModel(Foundation fd)
        {
            Fd = fd;
        }
    }
}
