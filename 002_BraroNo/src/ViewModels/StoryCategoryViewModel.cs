/*
 * Pages the story instances of one category into the inherited ShowingItems list, fetching them by
 * RPC ten at a time. The category path is the given parent path with the title appended. InitMedia
 * clears the list and restarts at offset zero; LoadMore fetches further pages until the shown
 * count reaches the total the server reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using Xamarin.Forms;
using StoryPlayer.Core;

namespace BraroNo.ViewModels
{
	public class StoryCategoryViewModel : MediaInstResultsViewModel
    {
        readonly string _title;

        public override string Title => _title;

        protected const int Limit = 10;
        protected int Offset;
        protected int Count;

        Func<int, int, Task<Tuple<List<PlayQueueInfo>, int>>> _getInstFromServer;
        /// <summary>
        /// Takes a limit and an offset and returns one page of items together with the server's
        /// total count.
        /// </summary>
        protected Func<int, int, Task<Tuple<List<PlayQueueInfo>, int>>> GetInstFromServer
        {
            get { return _getInstFromServer; }
            set
            {
                if (object.Equals(_getInstFromServer, value))
                    return;
                _getInstFromServer = value;
                OnPropertyChanged();
            }
        }

        protected override ContentInitiative Initiative => ContentInitiative.BROWSE;

        public StoryCategoryViewModel(Foundation fd, string title, List<string> path = null): base(fd)
        {
            _title = title;
			Offset = 0;
		
            // Copies the path, so later changes to the caller's list don't alter the request; for
            // example, path ["A"] with title "B" queries ["A", "B"].
            var p = new List<string>();
            if (path != null)
                p.AddRange(path);
            p.Add(_title);
            GetInstFromServer = (limit, offset) => App.RpcClient.GetCategorysInstances(limit, offset, p.ToArray(), null);

            _pqSum = new List<PlayQueueInfo>();
        }

        protected override Task LoadMore()
        {
            // Once every counted item is shown, returns a finished task without making a request.
            if (ShowingItems.Count >= Count)
                return Task.FromResult(false);
            return LoadMedia();
        }

        public override Task InitMedia()
        {
            ShowingItems.Clear();
			// Count is reset with the offset, so the reload's first response sets the total again.
			Count = 0;
			Offset = 0;
            return LoadMedia();
        }

        List<PlayQueueInfo> _pqSum;

		async Task LoadMedia()
        {
            IsBusy = true;
            IsLoadFail = false;
            try
            {
                _pqSum.Clear();
                // Keeps requesting until at least ten items are collected, so filtering can make
                // one load span several pages. The loop stops when the offset passes the total:
                // with a total of 25, after offsets 0, 10 and 20, the offset 30 ends it.
                while (_pqSum.Count < Limit)
                {
                    var f = await GetInstFromServer(Limit, Offset);
                    var pqis = f.Item1;
                    if (Offset > f.Item2)
                        break;
                    // The total comes from the first response only. When Fd.IsAppleReviewing
                    // returns true, items that aren't requestable are dropped and subtracted from
                    // that total.
                    Count = Count == 0 ? f.Item2 : Count;

                    if (await Fd.IsAppleReviewing())
                    {
                        Count -= pqis.Where(p => !p.Requestable).ToList().Count;
                        pqis = pqis.Where(p => p.Requestable).ToList();
                    }
                    _pqSum.AddRange(pqis);
                    Offset += Limit;
                }

                UpdateItemPlayState(_pqSum);

                // A copy of this load's items, which a further load cannot clear or refill before
                // the delegate runs.
                var records = _pqSum.ToList();
                Device.BeginInvokeOnMainThread(() =>
                {
                    ShowingItems.AddRange(records);
                });

                // The add above may not have run yet on the main thread, so this load's own count
                // is checked as well.
                IsEmpty = ShowingItems.Count == 0 && _pqSum.Count == 0;
            }
            catch (RpcException)
            {
                IsLoadFail = true;
                SendRpcErrorSig(this, $"获取{_title}故事列表出错");
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
