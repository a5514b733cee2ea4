/*
 * Player contract with a three-value state: it opens with a session id, takes a file by name, URL
 * and channel id, and has asynchronous Stop and Close.
 */
using System;
using System.Threading.Tasks;

namespace BraroNo
{
    public enum PlayerState
    {
        Stop,
        Play,
        Pause
    }

    public interface IPlayer
    {
        void Open(byte[] sessionId);
        Task Close();
        void SetNewFile(string name, string url, UInt64 channelId);
        void Play();
        void Pause();
        Task Stop();
        PlayerState State();
    }
}
