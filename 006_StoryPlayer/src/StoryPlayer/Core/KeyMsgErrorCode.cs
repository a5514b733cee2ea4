namespace StoryPlayer.Core
{
    public enum KeyMsgErrorCode
    {
        /// <summary>
        /// Codes 1 to 7 form one group, 100 to 102 a second, and 500 and 503 the server's own.
        /// </summary>
        Unknown           = 0,
        AuthenticationError = 1,
        NotHaveBaby = 2,
        GetKeyTooEarly  = 3,
        NoSuchPlayQueue = 4,
        NoItemPlaying = 5,
        NotPlayingItem = 6,
        NoFileSegment = 7,

        InvalidOperation = 100,
        DecryptError = 101,
        InvalidParam = 102,

        InternalError = 500,
        ServerBusy = 503, // GetKey is asked again at once
    }
}
