using System.Threading;
using System.Threading.Tasks;

namespace StoryDecrypt
{
    public enum SourceType
    {
        /// <summary>
        /// BaseChannel is 0, so an unset SourceType reads as BaseChannel.
        /// </summary>
        BaseChannel = 0,
        NoSource,
        MyChannel,
        RecentlyChannel,

        // Names callers use for the sources above
        CHANNEL = BaseChannel,
        MUSIC_RANDOM_POOL = NoSource, // a list played with no channel selected
        NARRATOR = NoSource, // a narrator's list is played with no channel
        ContentDown = NoSource, // only such a list can step back
        USER_FAV = MyChannel,
        USER_HISTORY = RecentlyChannel
    }

    public interface IKeyProvider
    {
        string ResId { get; set; }
        ulong ChannelId { get; set; }
        SourceType SrcType { get; set; }

        Task<IKeyInfo> GetKeyInfo(uint pos, CancellationToken cancellationToken);
        Task<IKeyInfo> GetKeyInfo(uint pos);
        Task<IKeyInfo> GetKeyInfo(uint pos, string resId);
    }
}
