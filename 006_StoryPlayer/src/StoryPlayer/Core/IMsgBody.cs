/*
 * Lists the message kinds of a key protocol, requests below 100, replies from 100, and declares a
 * body that writes itself through a BinaryWriter.
 */
using System.IO;

namespace StoryPlayer.Core
{
    public enum KeyMsgType
    {
        Unknown = 0,

        Login = 2,
        RestoreSession = 3,
        GetKey = 4,
        SetBaby = 5,

        SessionInfo = 100,  // 返回 SessionInfo 消息
        KeyInfo = 101,      // 返回 KeyInfo 消息

        Ack = 200,   // 成功
        Nack = 201   // 服务器无法处理
    }

    public interface IMsgBody
    {
        KeyMsgType Type { get; }
        void ToStream(BinaryWriter w);
    }
}
