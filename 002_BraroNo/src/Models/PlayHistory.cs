/*
 * Parses a play history result of three parts: history rows, media rows and a total count. Media
 * rows are parsed first into PlayQueueInfo items. Each history row is then matched to an item by
 * media id and copied into a PlayHistoryRecord, which also carries the row's media id, result and
 * time. Records are exposed newest first in an observable collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BraroNo.Annotations;
using StoryPlayer.Core;

namespace BraroNo.Models
{
    // 播放历史记录条目
    public class PlayHistory
    {
        public int Amount { get; set; }
        public ObservableCollection<PlayHistoryRecord> Records;

        public static PlayHistory ParseFromRpcResult(object result)
        {
            // The layout is [history table, media table, amount]; any other length throws
            // RpcException.
            var ta = (object[]) result;
            if (ta.Length != 3)
            {
                throw new RpcException("Not Expect Result");
            }

            var items = PlayQueueInfo.ParseFromTableHeadAndBody(ta[1]);
            var phr = PlayHistoryRecord.ParseFromTableHeadAndBody(ta[0], items);

            // Sorting by Time descending puts the most recent play first; Amount comes from the
            // third element, not from the record count.
            return new PlayHistory
            {
                Records = new ObservableCollection<PlayHistoryRecord>(phr.OrderByDescending(record => record.Time)),
                Amount = Convert.ToInt32(ta[2]),
            };
        }
    }

    public class PlayHistoryRecord : PlayQueueInfo
    {
        private int historyMediaId;
        private string result;
        private DateTime time;

        /// <summary>
        /// Each setter returns early on an equal value, so change notifications fire only on real
        /// changes.
        /// </summary>
        public int HistoryMediaId {
            get { return historyMediaId; }
            set {
                if (historyMediaId == value)
                {
                    return;
                }
                historyMediaId = value;
                OnPropertyChanged("HistoryMediaId");
            }
        }

        public string Result {
            get { return result; }
            set {
                if (string.Equals(result, value, StringComparison.Ordinal))
                {
                    return;
                }
                result = value;
                OnPropertyChanged("Result");
            }
        }

        public DateTime Time {
            get { return time; }
            set {
                if (Equals(time, value))
                {
                    return;
                }
                time = value;
                OnPropertyChanged("Time");
            }
        }

        public PlayHistoryRecord()
        {
        }

        /// <summary>
        /// This constructor is private and called by the parser below. With a matching media item
        /// it copies every queue field. With null, because no media row matched, it sets a
        /// placeholder title, marks the record unplayable, clears Bookmarked and sets a marker
        /// FileUrl, and the record is still created.
        /// </summary>
        PlayHistoryRecord(PlayQueueInfo pqi)
        {
            if (pqi == null)
            {
                // by pass
                this.ProductTitle = "故事找不到了";
                this.Requestable = false;
                this.Bookmarked = null;
                this.FileUrl = "Magic mark broken";
                return;
            }
            
            this.Blacklisted = pqi.Blacklisted;
            this.Bookmarked = pqi.Bookmarked;
            this.CoverImgs = pqi.CoverImgs;
            this.FileId = pqi.FileId;
            this.FileIdent = pqi.FileIdent;
            this.FileSynopsis = pqi.FileSynopsis;
            this.FileTitle = pqi.FileTitle;
            this.FileUrl = pqi.FileUrl;
            this.IsPlaying = pqi.IsPlaying;
            this.MediaId = pqi.MediaId;
            this.MilliSecLen = pqi.MilliSecLen;
            this.Narrator = pqi.Narrator;
            this.ProducerId = pqi.ProducerId;
            this.ProductId = pqi.ProductId;
            this.ProductSynopsis = pqi.ProductSynopsis;
            this.ProductTitle = pqi.ProductTitle;
            this.Requestable = pqi.Requestable;
        }

        /// <summary>
        /// thabObject must be [header, rows], and the header names give the column positions. A
        /// missing column makes IndexOf return -1, and the row access then throws. Each row's media
        /// id selects the first item with that MediaId, using a linear search per row.
        /// </summary>
        public static List<PlayHistoryRecord> ParseFromTableHeadAndBody(object thabObject, IEnumerable<PlayQueueInfo> items)
        {
            var thab = (object[]) thabObject;
            if (thab.Length != 2)
            {
                throw new RpcException("Not Expect Result");
            }

            var head = ((object[]) thab[0]).Select(tableHead => Convert.ToString(tableHead)).ToList();
            int mediaIdx = head.IndexOf("media");
            int resultIdx = head.IndexOf("result");
            int timeIdx = head.IndexOf("time");

            return (from object[] body in (object[]) thab[1]
                select new PlayHistoryRecord(
                    items.Where(item => item.MediaId == Convert.ToInt32(body[mediaIdx])).FirstOrDefault())
                {
                    // The initializer runs after the constructor, so these three values are set
                    // even for the placeholder record.
                    HistoryMediaId = Convert.ToInt32(body[mediaIdx]),
                    Result = Convert.ToString(body[resultIdx]),
                    Time = Convert.ToDateTime(body[timeIdx])
                }).ToList();
        }
    }
}
