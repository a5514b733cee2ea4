// Stand-in of the Android host (Xamarin.Android's Android.Media: audio focus and AudioTrack): plain, only the members
// the project's code calls. AudioTrack stands for the device's audio output: it takes 16-bit PCM in stream mode into a
// buffer of the size asked, plays it at the track's sample rate while playing (head position, periodic notification,
// marker), and appends the PCM it is given to the file named by AudioTrack.AudioOut (BRARONO_AUDIO_OUT) when set.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Android.Media
{
    public enum Stream
    {
        Music = 3,
    }

    public enum AudioFocus
    {
        LossTransientCanDuck = -3,
        LossTransient = -2,
        Loss = -1,
        Gain = 1,
        GainTransient = 2,
        GainTransientMayDuck = 3,
    }

    public enum AudioFocusRequest
    {
        Failed = 0,
        Granted = 1,
    }

    public enum ChannelOut
    {
        Mono = 4,
        Stereo = 12,
    }

    public enum Encoding
    {
        Pcm16bit = 2,
    }

    public enum AudioTrackMode
    {
        Stream = 1,
    }

    public enum AudioTrackState
    {
        Uninitialized = 0,
        Initialized = 1,
    }

    public enum PlayState
    {
        Stopped = 1,
        Paused = 2,
        Playing = 3,
    }

    /// <summary>No other app plays here: focus is always granted.</summary>
    public class AudioManager : Java.Lang.Object
    {
        public interface IOnAudioFocusChangeListener
        {
            void OnAudioFocusChange(AudioFocus focusChange);
        }

        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint) =>
            AudioFocusRequest.Granted;

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l) => AudioFocusRequest.Granted;
    }

    public class AudioTrack : Java.Lang.Object
    {
        /// <summary>File the PCM given to each new track is appended to; null for none.</summary>
        public static string AudioOut { get; set; } = Environment.GetEnvironmentVariable("BRARONO_AUDIO_OUT");

        public class PeriodicNotificationEventArgs : EventArgs
        {
            public AudioTrack Track { get; set; }
        }

        public class MarkerReachedEventArgs : EventArgs
        {
            public AudioTrack Track { get; set; }
        }

        readonly object _lock = new object();
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly Timer _timer;
        readonly string _audioOut = AudioOut;
        readonly int _frameBytes;
        readonly int _bufferBytes;
        long _writtenBytes;
        double _played; // frames played, never past the frames written
        TimeSpan _last;
        int _period;
        int _marker;

        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat,
            int bufferSizeInBytes, AudioTrackMode mode)
        {
            PlaybackRate = sampleRateInHz;
            _frameBytes = FrameBytes(channelConfig);
            _bufferBytes = bufferSizeInBytes;
            State = AudioTrackState.Initialized;
            PlayState = PlayState.Stopped;
            _timer = new Timer(_ => Tick(), null, 10, 10);
        }

        public event EventHandler<PeriodicNotificationEventArgs> PeriodicNotification;

        public event EventHandler<MarkerReachedEventArgs> MarkerReached;

        public AudioTrackState State { get; private set; }

        public PlayState PlayState { get; private set; }

        public int PlaybackRate { get; }

        public int PlaybackHeadPosition
        {
            get { lock (_lock) return (int)_played; }
        }

        /// <summary>Room for 50 ms of sound.</summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat) =>
            sampleRateInHz / 20 * FrameBytes(channelConfig);

        static int FrameBytes(ChannelOut channelConfig) => channelConfig == ChannelOut.Stereo ? 4 : 2;

        public void SetPositionNotificationPeriod(int periodInFrames)
        {
            lock (_lock) _period = periodInFrames;
        }

        public void SetNotificationMarkerPosition(int markerInFrames)
        {
            lock (_lock) _marker = markerInFrames;
        }

        public void Play() => SetPlayState(PlayState.Playing);

        public void Pause() => SetPlayState(PlayState.Paused);

        public void Stop() => SetPlayState(PlayState.Stopped);

        /// <summary>Drops what is written but not played yet.</summary>
        public void Flush()
        {
            lock (_lock) _writtenBytes = (long)_played * _frameBytes;
        }

        public void Release()
        {
            lock (_lock) State = AudioTrackState.Uninitialized;
            _timer.Dispose();
        }

        protected override void Dispose(bool disposing) => Release();

        /// <summary>
        /// Takes as much as the buffer has room for, waiting for room while playing; paused or stopped with a full
        /// buffer it takes nothing. Gives the count of bytes taken.
        /// </summary>
        public async Task<int> WriteAsync(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            while (true)
            {
                lock (_lock)
                {
                    if (State != AudioTrackState.Initialized)
                        return -3;
                    var room = _bufferBytes - (_writtenBytes - (long)_played * _frameBytes);
                    var count = (int)Math.Min(sizeInBytes, Math.Max(room, 0));
                    if (count > 0 || PlayState != PlayState.Playing)
                    {
                        _writtenBytes += count;
                        if (_audioOut != null && count > 0)
                            using (var file = new FileStream(_audioOut, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                                file.Write(audioData, offsetInBytes, count);
                        return count;
                    }
                }
                await Task.Delay(5);
            }
        }

        void SetPlayState(PlayState playState)
        {
            Tick();
            lock (_lock) PlayState = playState;
        }

        /// <summary>Moves the head on by the time passed while playing, and raises the notifications it passes.</summary>
        void Tick()
        {
            long from, to;
            int period, marker;
            lock (_lock)
            {
                var now = _clock.Elapsed;
                from = (long)_played;
                if (PlayState == PlayState.Playing)
                    _played = Math.Min(_played + (now - _last).TotalSeconds * PlaybackRate, _writtenBytes / _frameBytes);
                _last = now;
                to = (long)_played;
                period = _period;
                marker = _marker;
            }
            if (period > 0 && to / period > from / period)
                PeriodicNotification?.Invoke(this, new PeriodicNotificationEventArgs { Track = this });
            if (marker > 0 && from < marker && to >= marker)
                MarkerReached?.Invoke(this, new MarkerReachedEventArgs { Track = this });
        }
    }
}
