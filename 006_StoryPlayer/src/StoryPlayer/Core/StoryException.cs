/*
 * Exception types rooted at StoryException, with Mp3DecoderException as a subtype that a catch of
 * StoryException also covers.
 */
using System;

namespace StoryPlayer.Core
{
    public class StoryException : Exception
    {
        public StoryException() { }
        public StoryException(string message) : base(message) { }
        public StoryException(string message, Exception inner) : base(message, inner) { }

    }

    public class Mp3DecoderException : StoryException
    {
        public Mp3DecoderException() { }
        public Mp3DecoderException(string message) : base(message) { }
        public Mp3DecoderException(string message, Exception inner) : base(message, inner) { }

    }

}
