using System;
using System.IO;
using StoryPlayer.Core;

namespace StoryPlayer.Core
{
    /// <summary>
    /// Body of a key message that writes itself to a BinaryWriter.
    /// </summary>
    public interface IMsgBody {
        KeyMsgType Type { get; }
        void ToStream (BinaryWriter w);
    }

    /// <summary>
    /// Groups use separate ranges: 2–5, 100–101 and 200–201. 0 means Unknown.
    /// </summary>
    public enum KeyMsgType
    {
        Unknown = 0,

        Login = 2,
        RestoreSession = 3,
        GetKey = 4,
        SetBaby = 5,

        SessionInfo = 100,
        KeyInfo = 101,

        Ack = 200,
        Nack = 201
    }

}
