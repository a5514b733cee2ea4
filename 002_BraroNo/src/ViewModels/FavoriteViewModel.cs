/*
 * Shows the media on the list that GetBabyBookmarks returns, as one unpaged list. InitMedia
 * fetches the bookmark ids over RPC and keeps only media-file-instance ids. It then queries their
 * summaries and, while an App Store review is in progress, drops items that are not requestable.
 * The result replaces ShowingItems after play state is marked, while IsBusy, IsEmpty and
 * IsLoadFail report the load to the view.
 */
using BraroNo.Component;
using BraroNo.Models;
using StoryPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    public class FavoriteViewModel : MediaInstResultsViewModel
    {
        public override string Title { get { return "我的收藏"; } }
        protected override ContentInitiative Initiative
        {
            get { return ContentInitiative.ASK_FOR; }
        }

        public FavoriteViewModel(Foundation fd) : base(fd)
        {
            IsEmpty = false;
            IsLoadFail = false;
            IsBusy = false;
        }

        /// <summary>
        /// All bookmarks arrive in one request, so there is no further page; the completed task
        /// lets paging callers finish at once.
        /// </summary>
        protected override Task LoadMore()
        {
            return Task.FromResult(false);
        }

        public override Task InitMedia()
        {
            return InitBookmarks();
        }

        private async Task InitBookmarks()
        {
            try
            {
                IsBusy = true;
                IsLoadFail = false;
                IsEmpty = false;
                List<PlayQueueInfo> instList = await LoadBookmarkedMediaInst();
                // During App Store review only items with Requestable set are kept, which can
                // empty a non-empty result.
                if (await Fd.IsAppleReviewing())
                {
                    instList = instList.Where(p => p.Requestable).ToList();
                }

                // The list is cleared before the empty check, so an empty result leaves no stale
                // items behind and only sets IsEmpty.
                ShowingItems.Clear();
                if (instList.Count == 0)
                {
                    IsEmpty = true;
                    return;
                }

                UpdateItemPlayState(instList);
                // LoadBookmarkedMediaInst resumes with ConfigureAwait(false), so this code may run
                // off the UI thread; the add is therefore marshalled to the main thread.
                Device.BeginInvokeOnMainThread(() => ShowingItems.AddRange(instList));
            }
            catch (RpcException)
            {
                // Only RpcException is handled here; finally still resets IsBusy on every path.
                IsLoadFail = true;
                SendRpcErrorSig(this, "获取收藏失败");
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task<List<PlayQueueInfo>> LoadBookmarkedMediaInst()
        {
            List<GMediaId> gms = await App.RpcClient.GetBabyBookmarks().ConfigureAwait(false);
            // Bookmarks of other media types are discarded, so only file-instance ids are sent to
            // QueryMediaSummaries.
            IEnumerable<int> ids = gms.Where(gmid => gmid.Type == GMediaId.MediaType.MediaFileInstance).Select(gmid => gmid.Id);
            return await App.RpcClient.QueryMediaSummaries(ids.ToArray()).ConfigureAwait(false);
        }
    }
}
