/*
 * Lists play-history records in pages, keeping only those whose Result is "playing". Each load
 * calls GetPlayHistory in batches of Limit from _offset and advances _offset by Limit per batch.
 * It stops when at least Limit playing records are gathered or the offset passes the total the
 * server reports. InitMedia restarts at offset 0 and clears the list, and LoadMore appends the
 * next page while _offset is below the last reported total.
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
    public class HistoryViewModel : MediaInstResultsViewModel
    {
        private const int Limit = 10;
        /// <summary>
        /// Counts raw records requested, not playing records kept, so filtered-out entries still
        /// advance it.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Amount from the most recent reply; LoadMore compares _offset against it to decide
        /// whether another page exists.
        /// </summary>
        private int _historyCount;
        public override string Title { get { return "播放历史"; } }

        protected override ContentInitiative Initiative
        {
            get { return ContentInitiative.ASK_FOR; }
        }

        /// <summary>
        /// Reused buffer for one load's playing records, emptied at the start of each load.
        /// </summary>
        protected List<PlayQueueInfo> _pqSum = new List<PlayQueueInfo>();


        public HistoryViewModel(Foundation fd) : base(fd)
        {
            ShowingItems = new ObservableRangeCollection<PlayQueueInfo>();
            IsBusy = false;
            _offset = 0;
        }

        protected override Task LoadMore()
        {
            // Once _offset reaches the reported total, for example 30 against an Amount of 25, no
            // request is made.
            return _offset < _historyCount ? LoadHisory(false) : Task.FromResult(false);
        }

        public override Task InitMedia()
        {
            return LoadHisory(true);
        }

        private async Task LoadHisory(bool cleanResult)
        {
            IsLoadFail = false;
            IsEmpty = false;

            if (cleanResult)
            {
                _offset = 0;
                Device.BeginInvokeOnMainThread(() => ShowingItems.Clear());
                IsBusy = true;
            }

            try
            {
                _pqSum.Clear();
                // A batch can yield fewer than Limit playing records, so fetching repeats; batches
                // of 7 and then 8 playing records end the load with 15.
                while (_pqSum.Count < Limit)
                {
                    PlayHistory reply = await App.RpcClient.GetPlayHistory(Limit, _offset);
                    _historyCount = reply.Amount;
                    // The loop breaks only when _offset exceeds the total. With Amount 20, the
                    // batch at offset 20 is still processed, and the reply for offset 30 ends the
                    // loop.
                    if (_offset > _historyCount)
                    {
                        break;
                    }

                    var playingRecords = reply.Records.Select(h => h).Where(h => h.Result == "playing");
                    if (await Fd.IsAppleReviewing())
                    {
                        IsShowPlayButton = false;
                    }

                    _pqSum.AddRange(playingRecords);

                    _offset += Limit;
                }

                // _pqSum is the same list object on every call, so the deferred delegate takes a
                // copy of this load's records, which a later load cannot clear or refill.
                var records = _pqSum.ToList();
                Device.BeginInvokeOnMainThread(() =>
                {
                    ShowingItems.AddRange(records);
                    // IsEmpty is decided after appending, so it reflects the whole list, not just
                    // this page.
                    if (ShowingItems.Count == 0)
                    {
                        IsEmpty = true;
                    }

                    UpdateItemPlayState(records);
                });
            }
            catch (RpcException)
            {
                SendRpcErrorSig(this, "读取历史失败");
                // On failure, the items already shown stay in the list.
                IsLoadFail = true;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
