using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace StoryPlayer.Core
{
    public enum PlayState
    {
        /// <summary>
        /// NonInit is 0, so an unset PlayState reads as NonInit.
        /// </summary>
        NonInit,
        Stopped,
        Playing,
        Paused,
        Unknown,
        Quit, // the app is leaving: the player service ends

        // Names callers use for the states above
        Initial = NonInit,
        Idle = NonInit,
        Stop = Stopped,
        PLAYING = Playing,
    }

    public interface IMp3Player : IDisposable, INotifyPropertyChanged
    {
        double CurrentPosition { get; }
        PlayState PlayState { get; }

        void Play();
        void Pause();
        /// <summary>
        /// Playback starts on its own unless autoPlay is passed as false.
        /// </summary>
        Task Start(Stream inStream, CancellationToken cToken, bool autoPlay = true);
    }
}
