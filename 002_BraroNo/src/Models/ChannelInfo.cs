/*
 * Represents a channel for data binding: every setter skips equal values and raises
 * PropertyChanged, and changing Title also notifies Abstract. Two shared built-in channels with
 * negative ids, MyChannel and RecentlyChannel, sit beside server channels, and LoadPlayQueue uses
 * the id to choose the RPC call. Serialize and Deserialize convert a channel to and from bytes
 * with DataContractSerializer. MyChannel is the exception: it becomes a fixed four-byte marker and
 * comes back as the same shared instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using StoryPlayer.Core;
using System.Threading.Tasks;
using BraroNo.ViewModels;

namespace BraroNo.Models
{
    public class ChannelInfo : System.ComponentModel.INotifyPropertyChanged
    {
        private int _id;
        public int Id
        {
            get { return _id; }
            set
            {
                if (_id == value)
                    return;
                _id = value;
                OnPropertyChanged();
            }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                    return;
                _title = value;
                // Abstract has no setter and falls back to a lookup by Title, so a new title can
                // change its value and bound views need to be told.
                OnPropertyChanged("Abstract");
                OnPropertyChanged();
            }
        }

        private string _ownerName;
        public string OwnerName
        {
            get { return _ownerName; }
            set
            {
                if (string.Equals(_ownerName, value, StringComparison.Ordinal))
                    return;
                _ownerName = value;
                OnPropertyChanged();
            }
        }

        private bool _streamOnly;
        public bool StreamOnly
        {
            get { return _streamOnly; }
            set
            {
                if (_streamOnly == value)
                    return;
                _streamOnly = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds fallback abstracts keyed by exact channel title; several titles share the same
        /// text, and the two built-in channel titles are among the keys.
        /// </summary>
        static Dictionary<string, string> _abstractDict = new Dictionary<string, string>()
        {
            {"我的频道", "个性推送、定制收藏，用故事记录宝贝的成长轨迹"},
            {"卡哚故事频道", "来自七彩星球的小精灵卡哚，与地球小朋友的一段神奇之旅"},
            {"卡哚频道", "来自七彩星球的小精灵卡哚，与地球小朋友的一段神奇之旅"},
            {"睡前故事", "让宝贝在温柔、美妙的故事声中酣然入睡"},
            {"睡前频道", "让宝贝在温柔、美妙的故事声中酣然入睡"},
            {"粤语故事", "想听最正最经典嘅粤语古仔，来我昵度啦"},
            {"粤语频道", "想听最正最经典嘅粤语古仔，来我昵度啦"},
            {"最近更新", "每周定期更新故事，一键直达最新精彩内容"},
        };

        /// <summary>
        /// Set only by ParseFromTableHeadAndBody, from the optional column; when it is null or
        /// empty, the getter falls back to the title lookup.
        /// </summary>
        private string _abstract;

        public string Abstract
        {
            get
            {
                // The getter tries the server text first, then the title table, then an empty
                // string; a null Title makes TryGetValue throw ArgumentNullException.
                if (!String.IsNullOrEmpty(_abstract))
                    return _abstract;
                string ret;
                if (_abstractDict.TryGetValue(Title, out ret))
                    return ret;
                else return String.Empty;
            }
        }

        private ImgInfo _coverImg;
        public ImgInfo CoverImg
        {
            get { return _coverImg; }
            set
            {
                // ImgInfo does not override Equals, so this compares references, and a new ImgInfo
                // with the same Url still raises the event.
                if (object.Equals(_coverImg, value))
                    return;
                _coverImg = value;
                OnPropertyChanged();
            }
        }

        private bool _isCurrentItem;
        /// <summary>
        /// Excluded from DataContractSerializer output, so Serialize never carries which channel is
        /// current.
        /// </summary>
        [IgnoreDataMember]
        public bool IsCurrentItem
        {
            get { return _isCurrentItem; }
            set
            {
                if (_isCurrentItem == value)
                    return;
                _isCurrentItem = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// readonly fixes only the reference: the properties can still be set, and because the
        /// object is shared, a change to IsCurrentItem is seen everywhere it is used.
        /// </summary>
        [IgnoreDataMember]
        public static readonly ChannelInfo MyChannel = new ChannelInfo()
        {
            Id = -1,
            Title = "我的频道",
            StreamOnly = true,
            IsCurrentItem = false,
            CoverImg = new ImgInfo
            {
                Url = "http://cdn.example/8d41277caad7e58aacfbab672507cb3f",
            },
        };
        [IgnoreDataMember]
        public static readonly ChannelInfo RecentlyChannel = new ChannelInfo()
        {
            Id = -2,
            Title = "最近更新",
            StreamOnly = true,
            IsCurrentItem = false,
            CoverImg = new ImgInfo
            {
                Url = "http://cdn.example/d96cb732c36c21b2b6a57c046fa382d2",
            },
        };

        /// <summary>
        /// Serialize returns this array itself for MyChannel, and Deserialize matches it by
        /// contents rather than by reference.
        /// </summary>
        private static readonly Byte[] MyChannelCode = new Byte[] { 0, 1, 2, 3 };

        public static Byte[] Serialize(ChannelInfo channel) 
        {
            // Only the shared instance gets the marker; any other object with Id -1, and
            // RecentlyChannel, are written out in full.
            if (ReferenceEquals(channel, ChannelInfo.MyChannel))
                return ChannelInfo.MyChannelCode;
            var dcs = new DataContractSerializer(typeof(ChannelInfo));
            using (var ms = new MemoryStream())
            {
                dcs.WriteObject(ms, channel);
                var ret = ms.ToArray();
                return ret;
            }
        }

        public static ChannelInfo Deserialize(Byte[] s) 
        {
            // An array equal to the marker returns the shared MyChannel, so reference checks
            // against it stay true after a round trip; a null array throws ArgumentNullException.
            if (s.SequenceEqual(MyChannelCode))
                return ChannelInfo.MyChannel;

            using (var ms = new MemoryStream(s))
            {
                var channel = new DataContractSerializer(typeof(ChannelInfo)).ReadObject(ms) as ChannelInfo;
                return channel;
            }
        }

        public Task<List<PlayQueueInfo>> LoadPlayQueue() 
        {
            // Channels are compared by Id, not by reference, so any channel with Id -1 or -2 loads
            // the matching built-in queue.
            if (Id == MyChannel.Id)
                return App.RpcClient.PlayQueueOfBabyChannel();
            else if (Id == RecentlyChannel.Id)
                return App.RpcClient.PlayQueueOfWhatIsNew();
            else
                return App.RpcClient.PlayQueueOfChannel(this.Id);
        }

        public static List<ChannelInfo> ParseFromTableHeadAndBody(object thabObject) 
        {
            var list = new List<ChannelInfo>();
            var thab = (object[])thabObject;
            if (thab.Length != 2)
                throw new RpcException("Not Expect Result");
            // tableHead maps a column name to its index in each row; the five columns below are
            // required and are read without a presence check.
            var tableHead = Helpers.RpcParseHelper.ParseTableHead(thab[0]);
            foreach (object[] result in (object[])thab[1])
            {
                var channel = new ChannelInfo()
                {
                    Id = Convert.ToInt32(result[tableHead["channel_id"]]),
                    Title = Convert.ToString(result[tableHead["title"]]),
                    OwnerName = Convert.ToString(result[tableHead["owner_name"]]),
                    StreamOnly = Convert.ToBoolean(result[tableHead["stream_only"]]),
                    CoverImg = Helpers.RpcParseHelper.ObjectToImgInfo(result[tableHead["cover_img"]]),
                };
                // Only the column under this key is optional; it is written to the backing field
                // directly, so no change event is raised.
                if (tableHead.ContainsKey("abstruct"))
                    channel._abstract = Convert.ToString(result[tableHead["abstruct"]]);
                list.Add(channel);
            }
            return list;
        }

        /// <summary>
        /// The event starts with an empty handler, so OnPropertyChanged can invoke it without a
        /// null check.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = delegate { };

        public ChannelInfo() { }
        public virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
