/*
 * Declares a manager of cache instances: Init, used size against a settable total, and creating,
 * opening, destroying and freeing caches by file identifier.
 */
namespace storyplayer
{
    public interface IDataCacheManager
    {
        void Init();

        long UsedCacheDataSize { get; }
        long TotalCacheSize { get; set; }

        StoryPlayer.Core.IHttpDataCache Create(string fileIdent, uint fileSize, string mediaType);

        void Destroy(StoryPlayer.Core.IHttpDataCache cache);

        void FreeDataSpace();

        StoryPlayer.Core.IHttpDataCache Open(string fileIdent);
    }
}
