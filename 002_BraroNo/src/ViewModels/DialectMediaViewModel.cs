using System;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    /// <summary>
    /// Pages through the media of one dialect, Limit items at a time.
    /// </summary>
    public class DialectMediaViewModel : MediaInstResultsViewModel
    {
        private readonly MediaCountByDialect _dialect;
        private const int Limit = 10;
        private int _offset;
        private int _totalCount;

        public override string Title
        {
            get
            {
                return _dialect.Title;
            }
        }

        protected override ContentInitiative Initiative
        {
            get
            {
                return ContentInitiative.BROWSE;
            }
        }

        public DialectMediaViewModel(Foundation fd, MediaCountByDialect dialect) : base(fd)
        {
            _dialect = dialect;
            _offset = 0;
            _totalCount = 0;
        }

        protected override Task LoadMore()
        {
            // _offset is where the next page starts: it moves forward only once a page has loaded,
            // so a page that failed is asked for again. _totalCount is set only after a load
            // succeeds; it stays 0 until then, so this returns at once before InitMedia has finished.
            if (_offset >= _totalCount) {
                return Task.FromResult(false);
            }

            return LoadMedia(false);
        }

        public override Task InitMedia()
        {
            return LoadMedia(true);
        }

        private async Task LoadMedia(bool cleanResult)
        {
            // Busy while any page loads, so the list's last row does not ask for the same page again.
            IsBusy = true;
            if (cleanResult)
            {
                // A fresh load starts again from the first page; the clear is queued on the main
                // thread ahead of the additions below.
                _offset = 0;

                Device.BeginInvokeOnMainThread(() => {
                    ShowingItems.Clear();
                });
            }

            try
            {
                IsLoadFail = false;

                MediasByDialect mediaByDialect = await App.RpcClient.MediaInstByDialect(_dialect.Code, Limit, _offset);

                bool isReviewing = await Fd.IsAppleReviewing();
                // During app review only requestable items are shown, but _totalCount still counts
                // all items, so a page can look shorter than Limit.
                if (isReviewing)
                {
                    Device.BeginInvokeOnMainThread(() => {
                        ShowingItems.AddRange(mediaByDialect.MediaList.Medias.Where(p => p.Requestable));
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() => {
                        ShowingItems.AddRange(mediaByDialect.MediaList.Medias);
                    });
                }
                UpdateItemPlayState(null);

                _totalCount = mediaByDialect.MediaList.TotalCount;
                _offset += Limit;

                IsEmpty = _totalCount == 0;
            }
            catch (StoryPlayer.Core.RpcException)
            {
                IsLoadFail = true;
                BaseViewModel.SendRpcErrorSig(this, "获取媒体信息失败");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
