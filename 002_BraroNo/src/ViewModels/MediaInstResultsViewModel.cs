/*
 * Base view model for pages that list playable media entries. It holds the shown list
 * (ShowingItems), the entry the user picked and the product details fetched for it, and it keeps
 * each entry's IsPlaying flag in step with the shared story player. Subclasses supply InitMedia
 * and LoadMore. OnItemAppearing calls LoadMore when the last row scrolls into view, and
 * SearchCommand runs Search and then refreshes the play flags. A pick is marked by swapping the
 * entry in ShowingItems for a SelectedItem built from it, and that wrapper is swapped back to its
 * PqiRef when another entry is picked. GetMediaInst hands the base class the requestable entries
 * as the play queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using BraroNo.Views;
using Xamarin.Forms;
using BraroNo.Utils;
using StoryPlayer.Core;
using BraroNo.Component;

namespace BraroNo.ViewModels
{
    /// <summary>
    /// 媒体列表显示的ViewModel基类.
    /// </summary>
    public abstract class MediaInstResultsViewModel : PlayableViewModel, ISelectedItemRecorder
    {
        /// <summary>
        /// Built on first use and then reused for every push; each PushExpandView only rebinds it
        /// to a fresh ExpandViewModel.
        /// </summary>
        ExpandView _expandView;
        ExpandView ExpandView => _expandView ?? (_expandView = new ExpandView());

        public abstract string Title { get; }

        PlayQueueInfo _selectedItem;
        /// <summary>
        /// CurrentStoryInfo depends on SelectedItem.FileId, so the setter raises a change for it as
        /// well as for itself.
        /// </summary>
        public PlayQueueInfo SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (Equals(_selectedItem, value))
                    return;
                _selectedItem = value;
                OnPropertyChanged(nameof(CurrentStoryInfo));
                OnPropertyChanged();
            }
        }

        SelectedItem _oldSelectedItem;
        /// <summary>
        /// Holds the wrapper currently placed in ShowingItems, so CleanOldSelectedItem can find it
        /// and put the plain entry back.
        /// </summary>
        public SelectedItem OldSelectedItem
        {
            get { return _oldSelectedItem; }
            set
            {
                if (Equals(_oldSelectedItem, value))
                    return;
                _oldSelectedItem = value;
                OnPropertyChanged();
            }
        }

        MediaProductInfo _mediaProductInfo;
        /// <summary>
        /// Only GetProductInfo sets this. Because CurrentStoryInfo is read from it, both changes
        /// are raised.
        /// </summary>
        public MediaProductInfo MediaProductInfo
        {
            get { return _mediaProductInfo; }
            private set
            {
                if (Equals(_mediaProductInfo, value))
                    return;
                _mediaProductInfo = value;
                OnPropertyChanged(nameof(CurrentStoryInfo));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the selected file's abstract, falling back to the product abstract when the
        /// file's abstract is empty, and prefixes it with eight spaces. For example, a file
        /// abstract "" and a product abstract "X" give "        X". It returns an empty string when
        /// no product info is loaded or no file matches SelectedItem.FileId.
        /// </summary>
        public string CurrentStoryInfo
        {
            get
            {
                if (MediaProductInfo == null)
                    return string.Empty;
                var file = MediaProductInfo.Files.FirstOrDefault(f => f.Id == SelectedItem.FileId);
                if (file == null)
                    return string.Empty;
                if (string.IsNullOrEmpty(file.Abstract))
                    return "        " + MediaProductInfo.Abstract;
                return "        " + file.Abstract;
            }
        }

        /// <summary>
        /// False unless a subclass overrides it, matching the default Search, which does nothing.
        /// </summary>
        public virtual bool Searchable => false;

        bool _isEmpty;
        public bool IsEmpty
        {
            get { return _isEmpty; }
            protected set
            {
                if (_isEmpty == value)
                    return;
                _isEmpty = value;
                OnPropertyChanged();
            }
        }

        bool _isLoadFail;
        public bool IsLoadFail
        {
            get { return _isLoadFail; }
            protected set
            {
                if (_isLoadFail == value)
                    return;
                _isLoadFail = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true, while the other flags start false.
        /// </summary>
        bool _isShowPlayButton = true;
        public bool IsShowPlayButton
        {
            get { return _isShowPlayButton; }
            protected set
            {
                if (_isShowPlayButton == value)
                    return;
                _isShowPlayButton = value;
                OnPropertyChanged();
            }
        }

        bool _isShowContent;
        public bool IsShowContent
        {
            get { return _isShowContent; }
            protected set
            {
                if (_isShowContent == value)
                    return;
                _isShowContent = value;
                OnPropertyChanged();
            }
        }

        bool _isGetProductInfo;
        /// <summary>
        /// IsShowProductInfo is the inverse of this flag, so the setter raises a change for both.
        /// </summary>
        public bool IsGetProductInfo
        {
            get { return _isGetProductInfo; }
            protected set
            {
                if (_isGetProductInfo == value)
                    return;
                _isGetProductInfo = value;
                OnPropertyChanged(nameof(IsShowProductInfo));
                OnPropertyChanged();
            }
        }

        public bool IsShowProductInfo => !IsGetProductInfo;

        ObservableRangeCollection<PlayQueueInfo> _showingItems;
        public ObservableRangeCollection<PlayQueueInfo> ShowingItems
        {
            get { return _showingItems; }
            protected set
            {
                if (Equals(_showingItems, value))
                    return;
                _showingItems = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 获取媒体内容信息
        /// </summary>
        /// <returns>The product info.</returns>
        public async Task GetProductInfo()
        {
            try
            {
                // Set before the await so the UI shows loading. It is cleared once the request
                // ends, whether the details arrive or it fails.
                IsGetProductInfo = true;
                // Uses the ProductId of the current SelectedItem. Only connection and timeout RPC
                // errors are caught here; any other exception still passes through the finally and
                // propagates.
                MediaProductInfo = await App.RpcClient.MediaProductDetails(SelectedItem.ProductId);
            }
            catch (ConnectRpcException)
            {
                // Both caught cases send the same "RequestTimeOut" message, carrying text for the
                // page to show.
                MessagingCenter.Send(this, "RequestTimeOut", "网络异常,请重试");
            }
            catch (TimeoutRpcException)
            {
                MessagingCenter.Send(this, "RequestTimeOut", "网络异常,请重试");
            }
            finally
            {
                IsGetProductInfo = false;
            }
        }

        /// <summary>
        /// 清理上一次选中项.
        /// </summary>
        public void CleanOldSelectedItem()
        {
            // Does nothing when nothing was marked or the marked wrapper is no longer in the list.
            // OldSelectedItem is left set afterwards.
            var oldPqi = OldSelectedItem;
            if (oldPqi == null)
                return;
            var index = ShowingItems.IndexOf(oldPqi);
            if (index == -1)
                return;
            ShowingItems[index] = oldPqi.PqiRef;
        }

        /// <summary>
        /// 设置选中项.
        /// </summary>
        /// <param name="pqi">选中项</param>
        public void SetSelectedItem(PlayQueueInfo pqi)
        {
            // Restoring first keeps at most one wrapper in the list. If pqi is not found, the
            // method returns with the old mark already removed and OldSelectedItem unchanged.
            CleanOldSelectedItem();

            var index = ShowingItems.IndexOf(pqi);
            if (index == -1)
                return;

            OldSelectedItem = new SelectedItem(pqi);
            ShowingItems[index] = OldSelectedItem;
        }

        /// <summary>
        /// 刷新items的播放状态.
        /// </summary>
        /// <param name="items">刷新的Items，默认所有都刷新</param>
        public void UpdateItemPlayState(IEnumerable<PlayQueueInfo> items = null)
        {
            // A null argument means refresh every entry in ShowingItems.
            if (items == null)
                items = ShowingItems;

            var currPlayingInfo = Fd.StoryPlayer.CurrentStoryInfo;
            // An empty array stands in when nothing is playing, so SequenceEqual always gets a
            // non-null operand. The currPlayingInfo null check below still keeps every entry false
            // in that case.
            var currFileId = currPlayingInfo == null ? new byte[0] : currPlayingInfo.FileIdent;
            foreach (var i in items)
            {
                var isFindInPlayQueue = currPlayingInfo != null && i.FileIdent.SequenceEqual(currFileId);
                // Only the entry whose FileIdent matches the current story is true, and only while
                // the current story item's PlayState is Playing. For example, with three entries
                // where the second matches a paused story, all three end false.
                i.IsPlaying = isFindInPlayQueue ? Fd.StoryPlayer.CurrentStoryItem.PlayState == PlayState.Playing : false;
            }
        }

        /// <summary>
        /// Reacts only to CurrentStoryInfo changes, and skips the work when the list is empty.
        /// Entries that are null or have no FileIdent are left as they are.
        /// </summary>
        protected override void OnCurrentStoryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var player = sender as Models.StoryPlayer;
            if (player == null)
                return;
            if (ShowingItems.Count == 0)
                return;
            if (e.PropertyName != nameof(player.CurrentStoryInfo))
                return;

            var currPlayingInfo = player.CurrentStoryInfo;

            var currFileId = currPlayingInfo == null ? new byte[0] : currPlayingInfo.FileIdent;
            foreach (var pqi in ShowingItems)
            {
                if (pqi == null)
                    continue;
                if (pqi.FileIdent == null)
                    continue;
                var isFindInPlayQueue = currPlayingInfo != null && pqi.FileIdent.SequenceEqual(currFileId);
                // The match shows as playing only if Fd.CanPlayInCurrentNetwork allows it;
                // otherwise it is set false even when its file is current.
                pqi.IsPlaying = isFindInPlayQueue && Fd.CanPlayInCurrentNetwork;

                //当找到可播放项时，则根据当前model的状态设置item的播放状态
                if (isFindInPlayQueue)
                {
                    //加入取消与重建的句柄
                    PropertyChangedEventHandler itemChangedHandler = null;
                    // The handler is declared as null first so the lambda can refer to itself. It
                    // waits for the player's next CurrentStoryItem change, then subscribes to that
                    // item's PlayState changes so this entry's IsPlaying follows play and pause.
                    itemChangedHandler = (o, args) =>
                     {
                         if (args.PropertyName != nameof(player.CurrentStoryItem))
                             return;
                         var pl = o as Models.StoryPlayer;
                         if (pl == null)
                             return;
                         var notify = pl.CurrentStoryItem as INotifyPropertyChanged;
                         if (notify == null)
                             return;
                         // Removing itself before subscribing means the handler runs once for this
                         // story change.
                         pl.PropertyChanged -= itemChangedHandler;
                         notify.PropertyChanged += (s, ea) =>
                     {
                         if (!ea.PropertyName.Equals(nameof(Models.StoryItem.PlayState)))
                             return;
                         if (pl.CurrentStoryInfo == null)
                             return;
                         // This stops the PlayState handler from changing this entry once another
                         // file has become current.
                         if (!pqi.FileIdent.SequenceEqual(pl.CurrentStoryInfo.FileIdent))
                             return;
                         var state = ((Models.StoryItem)s).PlayState;
                         if (state == PlayState.Playing)
                             pqi.IsPlaying = true;
                         else
                             pqi.IsPlaying = false;
                     };
                     };

                    player.PropertyChanged += itemChangedHandler;
                }
            }
        }

        /// <summary>
        /// ShowingItems is created before the player subscription, so OnCurrentStoryChanged can
        /// read Count as soon as it is called.
        /// </summary>
        protected MediaInstResultsViewModel(Foundation fd) : base(fd)
        {
            ShowingItems = new ObservableRangeCollection<PlayQueueInfo>();
            // The shared player notifies this list of story changes while its page is shown: the
            // page's disappearing removes the subscription (FollowPlayer), and so does the finalizer.
            Fd.StoryPlayer.PropertyChanged += OnCurrentStoryChanged;
            IsShowContent = false;
        }

        ~MediaInstResultsViewModel()
        {
            Fd.StoryPlayer.PropertyChanged -= OnCurrentStoryChanged;
        }

        /// <summary>
        /// 读取附加媒体内容.
        /// </summary>
        /// <returns>The more.</returns>
        protected abstract Task LoadMore();

        /// <summary>
        /// 搜索媒体内容
        /// </summary>
        /// <returns>The search.</returns>
        /// <param name="keyword">Keyword.</param>
        public virtual Task Search(string keyword)
        {
            // The default completes at once and leaves the list unchanged.
            return Task.FromResult(0);
        }

        /// <summary>
        /// 初始化媒体内容.
        /// </summary>
        /// <returns>The next.</returns>
        public abstract Task InitMedia();

        /// <summary>
        /// 处理列表底部事件
        /// </summary>
        /// <returns>The item appearing.</returns>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        public async Task OnItemAppearing(object sender, ItemVisibilityEventArgs args)
        {
            // LoadMore runs only when all of these hold: not busy, the list is not marked empty,
            // the appearing row is the last shown entry, and that row is not an
            // IndicatePlayQueueInfo.
            var lastShowingItem = ShowingItems[ShowingItems.Count - 1];
            var lastItem = args.Item;
            if (IsBusy || IsEmpty || lastItem != lastShowingItem || args.Item.GetType() == typeof(IndicatePlayQueueInfo))
                return;
            await LoadMore().ConfigureAwait(false); 
        }

        Command _searchCommand;
        /// <summary>
        /// The parameter is cast to string. After the search, play flags are recomputed so entries
        /// now in the list match the player's current story.
        /// </summary>
        public Command SearchCommand => _searchCommand ?? (_searchCommand = new Command(async keyword =>
        {
            await Search((string)keyword);
            UpdateItemPlayState();
        }));

        /// <summary>
        /// 追撕或取消追撕的方法.
        /// </summary>
        public async Task BookMarkSwitcher(PlayQueueInfo pqi)
        {
            // After the toggle, pqi.Bookmarked is copied to the playing story's info when both
            // share a FileIdent, so the player shows the same bookmark state.
            await Utils.BookMarkSwitcher.Switch(this, pqi);
            var currPlayingInfo = Fd.StoryPlayer.CurrentStoryInfo;
            if (currPlayingInfo != null && currPlayingInfo.FileIdent.SequenceEqual(pqi.FileIdent))
                currPlayingInfo.Bookmarked = pqi.Bookmarked;
        }

        /// <summary>
        /// 弹出扩展视图.
        /// </summary>
        /// <returns>The expand view.</returns>
        public async Task PushExpandView(object bv)
        {
            // Requires a SelectedItem. The view is rebound before bv is checked, so a non-BaseView
            // argument leaves it rebound but not pushed. Content loading and the page push run
            // concurrently.
            var pqi = SelectedItem;
            if (pqi == null)
                return;
            var mediaId = pqi.MediaId;
            var expandViewModel = new ExpandViewModel(Fd, mediaId);
            ExpandView.BindingContext = expandViewModel;
            var baseV = bv as BaseView;
            if (baseV == null)
                return;
            await Task.WhenAll(expandViewModel.LoadContent(), baseV.SafePushAsync(ExpandView));
        }

        Command _bookmarkCommand;
        /// <summary>
        /// The command parameter is cast to PlayQueueInfo and passed to BookMarkSwitcher.
        /// </summary>
        public Command BookmarkCommand => _bookmarkCommand ?? (_bookmarkCommand = new Command(async pqi => await BookMarkSwitcher((PlayQueueInfo)pqi)));

        Command _expandCommand;
        public Command ExpandCommand => _expandCommand ?? (_expandCommand = new Command(async o => await PushExpandView(o)));

        /// <summary>
        /// Returns a factory, so the requestable entries are taken fresh from ShowingItems each
        /// time it is invoked.
        /// </summary>
        protected override Func<Task<List<PlayQueueInfo>>> GetMediaInst() => () => Task.FromResult(ShowingItems.Where(i => i.Requestable).ToList());
    }
}
