/*
 * Searches media by keyword in pages of Limit items and appends the hits to ShowingItems. A hit is
 * either a media file instance, whose summaries are fetched in one batch, or a product, whose
 * details are fetched one at a time and expanded into child instances. Search and InitMedia start
 * again from the first page, and LoadMore appends the next page while the server's total count has
 * not been reached. _offset and _seachResustCount are shared by these calls and are changed only
 * inside InnerSearch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using StoryPlayer.Core;

namespace BraroNo.ViewModels
{
    public class SearchViewModel : MediaInstResultsViewModel
    {
        private ObservableCollection<string> _searchContent;

        public override string Title => "搜索";

        public ObservableCollection<string> SearchContent
        {
            get { return _searchContent; }
            set
            {
                if (Equals(_searchContent, value)) return;
                _searchContent = value;
                OnPropertyChanged();
            }
        }

        protected override ContentInitiative Initiative => ContentInitiative.ASK_FOR;

        private string _keyword;
        private const int Limit = 10;
        private int _offset;
        private int _seachResustCount;

        public override bool Searchable => true;

        public SearchViewModel(Foundation fd) : base(fd)
        {
            IsBusy = false;
            IsEmpty = false;
            IsShowContent = true;
            _offset = 0;
            _seachResustCount = 0;
            // Starts with a fixed list of suggested keywords. Android gets one extra entry.
            SearchContent = new ObservableCollection<string>
            {
                "galrerex",
                "谁的本领大",
                "魔法画册",
                "小魔怪要上学",
                "糖果很生气",
                "小拖拉历险记"
            };
            if(Xamarin.Forms.Device.RuntimePlatform == "Android")
            {
                SearchContent.Add("不同寻常的树叶");
            }
        }

        public override async Task Search(string keyword)
        {
            // A new search waits for a running search or page load to end, so it is not dropped,
            // then restarts from the first page.
            while (IsBusy)
                await Task.Delay(100);
            _offset = 0;
            _keyword = keyword;
            await InnerSearch(_keyword, true);
        }

        protected override Task LoadMore()
        {
            // _offset is where the next page starts; it moves forward only once a page has loaded.
            // With 25 hits, offsets 0, 10 and 20 load; at 30 nothing more is requested.
            if (_offset < _seachResustCount)
            {
                return InnerSearch(_keyword, false);
            }
            return Task.FromResult(false);
        }

        public override Task InitMedia()
        {
            // With no keyword searched yet, it completes at once without a request.
            if (string.IsNullOrEmpty(_keyword))
            {
                return Task.FromResult(false);
            }
            return InnerSearch(_keyword, true);
        }

        private async Task InnerSearch(string keyword, bool cleanResult)
        {
            // A call during a running search is dropped.
            if (IsBusy || string.IsNullOrEmpty(keyword))
            {
                return;
            }
            // A fresh search resets the offset and clears earlier hits before the request is sent.
            if (cleanResult)
            {
                //清理搜索结果
                _offset = 0;
                ShowingItems.Clear();
            }

            IsBusy = true;
            try
            {
                IsLoadFail = false;
                IsShowContent = false;
                var searchResults = await App.RpcClient.SearchMediaSimple(Limit, _offset, keyword);
                // Only an empty first page marks the results empty. An empty later page leaves
                // IsEmpty false.
                IsEmpty = _offset == 0 && searchResults.Item1.Count == 0;
                // Item2 is the server's total hit count, which LoadMore compares against _offset.
                _seachResustCount = searchResults.Item2;
                var instIds = from sr in searchResults.Item1 where sr.Type == GMediaId.MediaType.MediaFileInstance select sr.Id;
                var productIdList = from sr in searchResults.Item1 where sr.Type == GMediaId.MediaType.MediaProduct select sr.Id;
                var instList = await App.RpcClient.QueryMediaSummaries(instIds.ToArray());

                // While IsAppleReviewing reports true, only requestable items are added, both here
                // and for product children. Otherwise every item is shown.
                var isReviewing = await Fd.IsAppleReviewing();

                foreach (var inst in instList)
                {
                    if (inst.Requestable || !isReviewing)
                    {
                        ShowingItems.Add(inst);
                    }
                }
                // All instance hits are added before any product's children, so the order on a
                // page can differ from the server's order of hits.
                foreach (var p in productIdList)
                {
                    var product = await App.RpcClient.MediaProductDetails(p);
                    ShowingItems.AddRange(!isReviewing
                        ? product.GetChildrenInsts()
                        : product.GetChildrenInsts().Where(pqi => pqi.Requestable));
                }
                // The offset advances by a full Limit even when filtering dropped items. After a
                // failure it stays put, so the next LoadMore asks for the same page again.
                _offset += Limit;
            }
            catch (RpcException)
            {
                // IsLoadFail is cleared at the start of each attempt and set only here.
                IsLoadFail = true;
                SendRpcErrorSig(this, "搜索出错");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
