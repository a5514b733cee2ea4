/*
 * Defines the exceptions used for player errors. IllegalStateMp3PlayerException derives from
 * Mp3PlayerException, so a catch for the base type also catches state errors;
 * IllegalBlockException stands apart and needs its own catch.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;

namespace StoryPlayer.Core
{
    public class IllegalBlockException : Exception
    {
        public IllegalBlockException()
        {
        }

        public IllegalBlockException(string message) : base(message)
        {
        }
    }

    public class Mp3PlayerException : Exception
    {
        public Mp3PlayerException()
        {
        }

        public Mp3PlayerException(string message) : base(message)
        {
        }

        public Mp3PlayerException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class IllegalStateMp3PlayerException : Mp3PlayerException
    {
        public IllegalStateMp3PlayerException()
        {
        }

        public IllegalStateMp3PlayerException(string message) : base(message)
        {
        }

        public IllegalStateMp3PlayerException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
