/*
 * Shows the stories listed under one directory title, loaded in a single RPC call with no paging.
 * InitMedia is the only entry point that loads anything. While a review is in progress, only
 * requestable items are kept, and the result is appended to ShowingItems on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    public class DirStoryViewModel : MediaInstResultsViewModel
    {
        private readonly string _title;

        public override string Title {
            get {
                return _title;
            }
        }

        protected override ContentInitiative Initiative
        {
            get
            {
                return ContentInitiative.BROWSE;
            }
        }

        public DirStoryViewModel(Foundation fd, string title) : base(fd)
        {
            _title = title;
        }

        /// <summary>
        /// The whole directory arrives in one response, so there is never a further page to load.
        /// </summary>
        protected override Task LoadMore()
        {
            return Task.FromResult(false);
        }

        public override Task InitMedia()
        {
            return LoadMedia();
        }

        private async Task LoadMedia()
        {
            // Busy and failure flags are set before the request, so the view shows loading and
            // clears any earlier error.
            IsBusy = true;
            IsLoadFail = false;
            try
            {
                List<PlayQueueInfo> pqis = await App.RpcClient.GetDirInstances(_title);

                bool isReviewing = await Fd.IsAppleReviewing();
                // 如果是在审核则只显示可点击的内容
                if (isReviewing) {
                    // The filter runs before the play state is marked and the list is shown, so
                    // every later step sees only the filtered items.
                    pqis = pqis.Where(p => p.Requestable).ToList();
                }

                // Play state is marked on the fetched items before they are queued for display.
                UpdateItemPlayState(pqis);
                Device.BeginInvokeOnMainThread(() => {
                    ShowingItems.AddRange(pqis);
                });

                // Counted after filtering, so a directory that holds only non-requestable items
                // shows as empty during review.
                IsEmpty = pqis.Count == 0;
            }
            catch (StoryPlayer.Core.RpcException)
            {
                IsLoadFail = true;
                SendRpcErrorSig(this, "获取故事机故事列表出错");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
