/*
 * Wraps a PlayQueueInfo as its own item that copies the source's media fields. When the source is
 * a PlayHistoryRecord, it also copies the history id, result and time. The source object is kept
 * in PqiRef, and reading PqiRef first writes this item's current field values back onto it, so
 * edits made to the wrapper reach the source. Property setters raise change notifications only on
 * an actual change.
 */
using System;
using BraroNo.Models;

namespace BraroNo.ViewModels
{
    public class SelectedItem : PlayQueueInfo
    {
        private int _historyMediaId;
        private string _result;
        /// <summary>
        /// Stays DateTime.MinValue unless the source is a history record.
        /// </summary>
        private DateTime _time;
        private PlayQueueInfo _pqiRef;

        public int HistoryMediaId
        {
            get { return _historyMediaId; }
            set
            {
                if (_historyMediaId == value)
                {
                    return;
                }

                _historyMediaId = value;
                OnPropertyChanged("HistoryMediaId");
            }
        }

        public string Result
        {
            get { return _result; }
            set
            {
                if (string.Equals(_result, value, StringComparison.Ordinal))
                {
                    return;
                }

                _result = value;
                OnPropertyChanged("Result");
            }
        }

        public DateTime Time
        {
            get { return _time; }
            set
            {
                if (Equals(_time, value))
                {
                    return;
                }

                _time = value;
                OnPropertyChanged("Time");
            }
        }

        public PlayQueueInfo PqiRef
        {
            get
            {
                // Each read overwrites the referenced object's fields with this item's values
                // before returning it.
                CloneToPlayQueueInfo(ref _pqiRef);
                return _pqiRef;
            }
            set
            {
                if (Equals(_pqiRef, value))
                {
                    return;
                }

                _pqiRef = value;
                OnPropertyChanged("PqiRef");
            }
        }

        /// <summary>
        /// Copies the seventeen properties from the source onto this item; CloneToPlayQueueInfo
        /// copies the same seventeen in the other direction.
        /// </summary>
        private void ClonePlayQueueInfo(PlayQueueInfo pqi)
        {
            Blacklisted = pqi.Blacklisted;
            Bookmarked = pqi.Bookmarked;
            CoverImgs = pqi.CoverImgs;
            FileId = pqi.FileId;
            FileIdent = pqi.FileIdent;
            FileSynopsis = pqi.FileSynopsis;
            FileTitle = pqi.FileTitle;
            FileUrl = pqi.FileUrl;
            IsPlaying = pqi.IsPlaying;
            MediaId = pqi.MediaId;
            MilliSecLen = pqi.MilliSecLen;
            Narrator = pqi.Narrator;
            ProducerId = pqi.ProducerId;
            ProductId = pqi.ProductId;
            ProductSynopsis = pqi.ProductSynopsis;
            ProductTitle = pqi.ProductTitle;
            Requestable = pqi.Requestable;
        }

        /// <summary>
        /// Only the object's properties are assigned; the reference held in the ref argument is
        /// never replaced.
        /// </summary>
        private void CloneToPlayQueueInfo(ref PlayQueueInfo pqi)
        {
            pqi.Blacklisted = Blacklisted;
            pqi.Bookmarked = Bookmarked;
            pqi.CoverImgs = CoverImgs;
            pqi.FileId = FileId;
            pqi.FileIdent = FileIdent;
            pqi.FileSynopsis = FileSynopsis;
            pqi.FileTitle = FileTitle;
            pqi.FileUrl = FileUrl;
            pqi.IsPlaying = IsPlaying;
            pqi.MediaId = MediaId;
            pqi.MilliSecLen = MilliSecLen;
            pqi.Narrator = Narrator;
            pqi.ProducerId = ProducerId;
            pqi.ProductId = ProductId;
            pqi.ProductSynopsis = ProductSynopsis;
            pqi.ProductTitle = ProductTitle;
            pqi.Requestable = Requestable;
        }


        public SelectedItem(PlayQueueInfo pqi)
        {
            // The setter does not write back, and nothing reads PqiRef until ClonePlayQueueInfo
            // has filled this item. A read before that point would copy this item's default values
            // onto the source.
            PqiRef = pqi;
            Time = DateTime.MinValue;

            // Only history records supply HistoryMediaId, Result and Time; for other sources these
            // keep their defaults.
            if (pqi is PlayHistoryRecord)
            {
                PlayHistoryRecord phr = (PlayHistoryRecord)pqi;
                HistoryMediaId = phr.HistoryMediaId;
                Result = phr.Result;
                Time = phr.Time;
            }

            ClonePlayQueueInfo(pqi);
        }
    }
}
