/*
 * Holds one play-queue entry as a bindable model and builds entries from an RPC table reply.
 * ParseFromTableHeadAndBody reads a reply shaped as [head, rows]. It uses the head to find each
 * named column's position in every row. Each setter returns early when the value is unchanged.
 * Otherwise it raises PropertyChanged for its own name and for every computed property that reads
 * it, so bound views refresh the derived text too. SwitchBookMark uses a null Bookmarked as an
 * in-progress state while its RPC call runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BraroNo.Helpers;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.Models
{
    public class PlayQueueInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with non-null empty values so CoverImg0 and other readers work before any data is
        /// assigned.
        /// </summary>
        public PlayQueueInfo()
        {
            Narrator = new SignInfo();
            CoverImgs = new List<ImgInfo>();
            FileIdent = new byte[0];
        }

        /// <summary>
        /// Throws RpcException unless the reply has exactly two parts, and fails on the casts if
        /// the parts are not arrays. The head maps column names to positions in each row. An empty
        /// rows array gives an empty list.
        /// </summary>
        public static List<PlayQueueInfo> ParseFromTableHeadAndBody(object thabObject)
        {
            List<PlayQueueInfo> list = new List<PlayQueueInfo>();

            var topArray = (object[])thabObject;
            if (topArray.Length != 2)
                throw new RpcException("Not Expect Result");
            var head = RpcParseHelper.ParseTableHead(topArray[0]);
            var bodys = (object[])topArray[1];
            // The cast is checked per row, so a row that is not an object[] throws
            // InvalidCastException.
            foreach (object[] col in bodys)
            {
                // Convert turns a null cell into 0, an empty string or false. A null narrator
                // becomes SignInfo.Default. The cover_img cell must be an object[], because Select
                // on null throws.
                var pqInfo = new PlayQueueInfo
                {
                    MediaId = Convert.ToInt32(col[head["media_id"]]),
                    FileId = Convert.ToInt32(col[head["file_id"]]),
                    ProducerId = Convert.ToInt32(col[head["producer_id"]]),
                    ProductId = Convert.ToInt32(col[head["product_id"]]),
                    ProductTitle = Convert.ToString(col[head["product_title"]]),
                    ProductSynopsis = Convert.ToString(col[head["product_synopsis"]]),
                    FileTitle = Convert.ToString(col[head["file_title"]]),
                    FileSynopsis = Convert.ToString(col[head["file_synopsis"]]),
                    FileUrl = Convert.ToString(col[head["file_url"]]),
                    FileIdent = (byte[])col[head["file_ident"]],
                    MilliSecLen = Convert.ToInt32(col[head["milli_sec_len"]]),
                    CoverImgs = ((object[])col[head["cover_img"]]).Select(img => RpcParseHelper.ObjectToImgInfo(img)).ToList(),
                    Narrator = SignInfo.ParseFromObjectMap(col[head["narrator"]]),
                    Bookmarked = Convert.ToBoolean(col[head["bookmarked"]]),
                    Blacklisted = Convert.ToBoolean(col[head["blacklisted"]]),
                };
                // The requestable column is optional. When the head lacks it, every parsed entry
                // counts as requestable.
                if (head.ContainsKey("requestable"))
                {
                    pqInfo.Requestable = Convert.ToBoolean(col[head["requestable"]]);
                }
                else
                {
                    pqInfo.Requestable = true;
                }
                list.Add(pqInfo);
            }
            return list;
        }

        #region Property

        /// <summary>
        /// Same pattern as the setters below: an equal value returns before the field or the event
        /// is touched.
        /// </summary>
        public int MediaId
        {
            get { return _mediaId; }
            set
            {
                if (_mediaId == value)
                    return;
                _mediaId = value;
                OnPropertyChanged("MediaId");
            }
        }

        private int _mediaId;

        public int ProductId
        {
            get { return _productId; }
            set

            {
                if (_productId == value)
                    return;
                _productId = value;
                OnPropertyChanged("ProductId");
            }
        }

        private int _productId;

        public int FileId
        {
            get { return _fileId; }
            set
            {
                if (_fileId == value)
                    return;
                _fileId = value;
                OnPropertyChanged("FileId");
            }
        }

        private int _fileId;

        public int ProducerId
        {
            get { return _producerId; }
            set
            {
                if (_producerId == value)
                    return;
                _producerId = value;
                OnPropertyChanged("ProducerId");
            }
        }

        private int _producerId;

        /// <summary>
        /// Strings are compared ordinally, so a change in case alone still counts as a change.
        /// </summary>
        public string ProductTitle
        {
            get { return _productTitle; }
            set
            {
                if (string.Equals(_productTitle, value, StringComparison.Ordinal))
                    return;
                _productTitle = value;
                // ShowTitle is raised as well, because it falls back to ProductTitle when
                // FileTitle is empty.
                OnPropertyChanged("ShowTitle");
                OnPropertyChanged("ProductTitle");
            }
        }

        private string _productTitle;

        public string ProductSynopsis
        {
            get { return _productSynopsis; }
            set
            {
                if (string.Equals(_productSynopsis, value, StringComparison.Ordinal))
                    return;
                _productSynopsis = value;
                // ShowSynopsis depends on this value when FileSynopsis is empty, so it is raised
                // too.
                OnPropertyChanged("ShowSynopsis");
                OnPropertyChanged("ProductSynopsis");
            }
        }

        private string _productSynopsis;

        public string FileTitle
        {
            get { return _fileTitle; }
            set
            {
                if (string.Equals(_fileTitle, value, StringComparison.Ordinal))
                    return;
                _fileTitle = value;
                // ShowTitle prefers FileTitle, so a change here can alter it.
                OnPropertyChanged("ShowTitle");
                OnPropertyChanged("FileTitle");
            }
        }

        private string _fileTitle;

        public string FileSynopsis
        {
            get { return _fileSynopsis; }
            set
            {
                if (string.Equals(_fileSynopsis, value, StringComparison.Ordinal))
                    return;
                _fileSynopsis = value;
                OnPropertyChanged("ShowSynopsis");
                OnPropertyChanged("FileSynopsis");
            }
        }

        private string _fileSynopsis;

        public string FileUrl
        {
            get { return _fileUrl; }
            set
            {
                if (string.Equals(_fileUrl, value, StringComparison.Ordinal))
                    return;
                _fileUrl = value;
                OnPropertyChanged("FileUrl");
            }
        }

        private string _fileUrl;

        /// <summary>
        /// Equals on arrays compares references, so a new array holding the same bytes still raises
        /// the event.
        /// </summary>
        public byte[] FileIdent
        {
            get { return _fileIdent; }
            set
            {
                if (Equals(_fileIdent, value))
                    return;
                _fileIdent = value;
                OnPropertyChanged("FileIdent");
            }
        }

        private byte[] _fileIdent;

        public int MilliSecLen
        {
            get { return _milliSecLen; }
            set
            {
                if (_milliSecLen == value)
                    return;
                _milliSecLen = value;
                // SecLen and ShowTimeLen are both computed from this value, so they are raised
                // before it.
                OnPropertyChanged("SecLen");
                OnPropertyChanged("ShowTimeLen");
                OnPropertyChanged("MilliSecLen");
            }
        }

        private int _milliSecLen;

        /// <summary>
        /// Only a new list instance counts as a change. Adding or removing items in place raises
        /// nothing, so CoverImg0 is not refreshed.
        /// </summary>
        public List<ImgInfo> CoverImgs
        {
            get { return _coverImgs; }
            set
            {
                if (Equals(_coverImgs, value))
                    return;
                _coverImgs = value;
                OnPropertyChanged("CoverImg0");
                OnPropertyChanged("CoverImgs");
            }
        }
        List<ImgInfo> _coverImgs;

        /// <summary>
        /// VipPlay reads this value when nothing is playing.
        /// </summary>
        public bool Requestable
        {
            get { return _requestable; }
            set
            {
                if (_requestable == value)
                    return;
                _requestable = value;
                OnPropertyChanged("VipPlay");
                OnPropertyChanged("Requestable");
            }
        }
        bool _requestable;

        public SignInfo Narrator
        {
            get { return _narrator; }
            set
            {
                if (Equals(_narrator, value))
                    return;
                _narrator = value;
                OnPropertyChanged("Narrator");
            }
        }
        SignInfo _narrator;

        /// <summary>
        /// Null means unknown or a switch in progress. SwitchBookMark ignores calls while it is
        /// null.
        /// </summary>
        public bool? Bookmarked
        {
            get { return _bookmarked; }
            set
            {
                if (Equals(_bookmarked, value))
                    return;
                _bookmarked = value;
                OnPropertyChanged("Bookmarked");
            }
        }
        bool? _bookmarked;

        public bool Blacklisted
        {
            get { return _blacklisted; }
            set
            {
                if (_blacklisted == value)
                    return;
                _blacklisted = value;
                OnPropertyChanged("Blacklisted");
            }
        }
        bool _blacklisted;

        /// <summary>
        /// VipPlay returns null while this is true, so it is raised with it.
        /// </summary>
        public bool IsPlaying
        {
            get { return _isPlaying; }
            set
            {
                if (_isPlaying == value)
                    return;
                _isPlaying = value;
                OnPropertyChanged("VipPlay");
                OnPropertyChanged("IsPlaying");
            }
        }

        private bool _isPlaying;

        #endregion

        #region ComputedProperty

        /// <summary>
        /// Example: 90500 ms gives 90.5 seconds. Double division keeps the fraction.
        /// </summary>
        public double SecLen => MilliSecLen / 1000D;

        /// <summary>
        /// Null while playing. Otherwise true only when the entry is not requestable.
        /// </summary>
        public bool? VipPlay
        {
            get
            {
                if (IsPlaying)
                    return null;
                return !Requestable;
            }
        }

        /// <summary>
        /// Falls back to ProductTitle when FileTitle is null or empty.
        /// </summary>
        public string ShowTitle
        {
            get
            {
                if (!string.IsNullOrEmpty(FileTitle))
                    return FileTitle;
                else
                    return ProductTitle;
            }
        }

        public string ShowSynopsis
        {
            get
            {
                if (!string.IsNullOrEmpty(FileSynopsis))
                    return FileSynopsis;
                else
                    return ProductSynopsis;
            }
        }

        /// <summary>
        /// Example: 125300 ms gives 125300 / 60000 = 2 minutes, and 5300 / 1000 = 5 seconds,
        /// printed as "2:05". Leftover milliseconds are dropped.
        /// </summary>
        public string ShowTimeLen
        {
            get
            {
                return string.Format("{0}:{1:00}", MilliSecLen / 60000, (MilliSecLen % 60000) / 1000);
            }
        }

        /// <summary>
        /// Null when the list is empty. It throws if CoverImgs itself was set to null.
        /// </summary>
        public ImgInfo CoverImg0 => CoverImgs.DefaultIfEmpty(null).First();


        /// <summary>
        /// Uses the current value to decide the call: true unbookmarks and false bookmarks. Setting
        /// null before awaiting makes a second call during the request return at once. Bookmarked
        /// flips only after the call succeeds.
        /// </summary>
        public async Task SwitchBookMark()
        {
            var waitB = Bookmarked;
            if (waitB == null)
                return;
            Bookmarked = null;
            try
            {
                if (waitB.Value)
                    await App.RpcClient.BabyUnBookmarkMediaInst(MediaId);
                else
                    await App.RpcClient.BabyBookmarkMediaInst(MediaId);
                Bookmarked = !waitB.Value;
            }
            catch (TimeoutRpcException)
            {
                Bookmarked = waitB.Value;
                Foundation.Logging.WriteLog("Bookmark operate TIMEOUT");
            }
            catch (Exception)
            {
                // Any other failure restores it too before it reaches the caller.
                Bookmarked = waitB.Value;
                throw;
            }
        }

        #endregion

        #region PropertyChanged Related

        /// <summary>
        /// Targets the compiler-made delegate field behind the event, so serializers skip the
        /// subscribers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying to a local means a handler removed on another thread between the check and
            // the call cannot leave a null delegate to invoke.
            var pcHandler = PropertyChanged;

            if (pcHandler != null)
                pcHandler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

    }
}
