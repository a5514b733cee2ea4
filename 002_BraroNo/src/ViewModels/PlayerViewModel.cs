/*
 * Connects the player page to the shared story player held by the Foundation, and passes its play,
 * skip, previous and blacklist actions straight to that player. PlayCount, CoverImgUrl,
 * CoverImgName, Language and AgeGroup only store what is assigned to them and raise change
 * notices. ProgressBarValue and CoverImg are read from the player on each access and raise no
 * notices here. NetworkConfirm is handed to the player just before each PlayOrPause, so the player
 * confirms with the latest callback.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using StoryPlayer.Core;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
    public class PlayerViewModel : BaseViewModel
    {
        private readonly Foundation _fd;

        /// <summary>
        /// The type is written with its full name because StoryPlayer is also an imported
        /// namespace.
        /// </summary>
        public BraroNo.Models.StoryPlayer StoryPlayer => _fd.StoryPlayer;

        public double ProgressBarValue => StoryPlayer.CurrentPercent;

        private bool _isInNextCmdProcess;

        public bool IsInNextCmdProcess
        {
            get { return _isInNextCmdProcess; }
            set
            {
                if (_isInNextCmdProcess == value) return;
                _isInNextCmdProcess = value;
                OnPropertyChanged();
            }
        }

        private uint _playCount;

        public uint PlayCount
        {
            get { return _playCount; }
            set
            {
                if (_playCount == value) return;
                _playCount = value;
                OnPropertyChanged();
            }
        }

        private string _coverImgUrl;

        public string CoverImgUrl
        {
            get { return _coverImgUrl; }
            set
            {
                if (string.Equals(_coverImgUrl, value, StringComparison.Ordinal)) return;
                _coverImgUrl = value;
                OnPropertyChanged();
            }
        }

        private string _coverImgName;

        public string CoverImgName
        {
            get { return _coverImgName; }
            set
            {
                if (string.Equals(_coverImgName, value, StringComparison.Ordinal)) return;
                _coverImgName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The null-conditional chain yields null when there is no player or no current story.
        /// </summary>
        public ImgInfo CoverImg => StoryPlayer?.CurrentStoryInfo?.CoverImg0;
    
        private string _language;

        public string Language
        {
            get { return _language; }
            set
            {
                if (string.Equals(_language, value, StringComparison.Ordinal)) return;
                _language = value;
                OnPropertyChanged();
            }
        }

        private string _ageGroup;

        public string AgeGroup
        {
            get { return _ageGroup; }
            set
            {
                if (string.Equals(_ageGroup, value, StringComparison.Ordinal)) return;
                _ageGroup = value;
                OnPropertyChanged();
            }
        }


        private Func<Task<bool>> _networkConfirm;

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

        public Task PlayOrPause()
        {
            // ConfirmPlay is assigned on every call rather than once, so a NetworkConfirm set
            // after construction still takes effect.
            StoryPlayer.ConfirmPlay = NetworkConfirm;
            return StoryPlayer.PlayOrPause();
        }

        public void Next()
        {
            // Inside this class the flag is set to false only in the constructor.
            IsInNextCmdProcess = true;
            StoryPlayer.Skip();
        }

        public void Previous()
        {
            StoryPlayer.PlayPrevious();
        }

        /// <summary>
        /// Blacklists the current story until 180 days from now, in local time, and then skips it.
        /// With no current story it does nothing. The skip runs only after AddToBlackList returns.
        /// On an RpcException the error is reported and the story is not skipped.
        /// </summary>
        public async Task AddToBlackList()
        {
            try
            {
                var currentInfo = StoryPlayer.CurrentStoryInfo;
                if (currentInfo == null)
                {
                    return;
                }
                // new TimeSpan(180, 0, 0, 0) is 180 days, 0 hours, 0 minutes and 0 seconds.
                var blItem = new BlackListItem(currentInfo, DateTime.Now + new TimeSpan(180, 0, 0, 0));
                await blItem.AddToBlackList();
                StoryPlayer.Skip();
            }
            catch (RpcException)
            {
                BaseViewModel.SendRpcErrorSig(this, "添加到黑名单出错");
            }
            
        }

        public PlayerViewModel(Foundation fd)
        {
            _fd = fd;
            IsInNextCmdProcess = false;
        }
    }
}
