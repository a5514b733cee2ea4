/*
 * Pairs a media type with a content length that may be absent.
 */
namespace StoryPlayer.Core
{
    public struct MetaData
    {
        public string MediaType;
        public long? ContentLength;
    }
}
