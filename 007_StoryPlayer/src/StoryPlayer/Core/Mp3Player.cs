/*
 * Plays an MP3 stream on an Android AudioTrack using two tasks joined by a BlockingStream pipe.
 * The decoder reads compressed bytes, detects the format, builds and starts the track, and writes
 * decoded PCM into the pipe. The feeder waits until the track exists, then copies PCM from the
 * pipe into the track. Start runs both and awaits them together. Both loops share one pause token,
 * which holds them while paused, and one cancellation source, which ends them; the feeder's
 * cancellation handler stops and releases the track.
 */
using System;
using System.Linq;
using System.IO;
using Stream = System.IO.Stream;
using System.Threading;
using System.Threading.Tasks;
using Android.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin;

// MP3 Player for Android
namespace StoryPlayer.Core
{
    public class Mp3Player : IMp3Player
    {
        /// <summary>
        /// Shared by the decoder and feeder loops. Play and Pause set it alongside the track, so
        /// both loops park at their next check while paused.
        /// </summary>
        private readonly PauseTokenSource _pts = new PauseTokenSource();
        /// <summary>
        /// One source serves the instance's whole life. Once Stop, Dispose or a faulted task
        /// cancels it, it is never reset, so an instance plays a single stream.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// The decoder completes this once the track is built, and the feeder awaits it before it
        /// reads _audioTrack.
        /// </summary>
        private readonly TaskCompletionSource<bool> _audioTrackInitSource = new TaskCompletionSource<bool>();

        private AudioTrack _audioTrack;
        private Mp3Decoder.Format _format;
        /// <summary>
        /// Twice AudioTrack's minimum buffer size. It sets the PCM chunk size for both loops, and
        /// doubled again it sets the track's own buffer.
        /// </summary>
        private int _trackFeedBufferSize;
        private Task _feedTask;

        public PlayState PlayState
        {
            get
            {
                // Idle before the decoder has created the track, and again after Dispose clears
                // the field.
                if (_audioTrack == null)
                    return PlayState.Idle;
                
                switch (_audioTrack.PlayState)
                { 
                    case Android.Media.PlayState.Stopped:
                        return PlayState.Stopped;
                    case Android.Media.PlayState.Playing:
                        return PlayState.Playing;
                    case Android.Media.PlayState.Paused:
                        return PlayState.Paused;
                    default:
                        return PlayState.Idle;
                }
            }
        }

        private double _currentPosition;
        public double CurrentPosition
        { 
            get { return _currentPosition; }
            private set
            {
                // Changes under a millisecond are ignored, so listeners get no event when nothing
                // visible changed.
                if (Math.Abs(_currentPosition - value) < 0.001)
                    return;

                _currentPosition = value;
                OnPropertyChanged();
            }
        }

        public Mp3Player()
        {
            // If cancellation comes before the track is ready, a feeder awaiting the init task
            // ends as cancelled instead of waiting forever.
            _cts.Token.Register(() => {
                _audioTrackInitSource.TrySetCanceled();
            });
        }

        void IDisposable.Dispose()
        {
            _cts.Cancel();
            // The pause is cleared after cancelling, so loops parked on the pause token wake up
            // and reach their cancellation check.
            _pts.IsPaused = false;
            _cts.Dispose();

            // The exchange makes sure the track is disposed only once; a running feed loop still
            // stops and releases it, so it is disposed when that loop has ended.
            var atrack = Interlocked.Exchange(ref _audioTrack, null);
            if (atrack != null)
                (_feedTask ?? Task.CompletedTask).ContinueWith(t => atrack.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            OnPropertyChanged("PlayState");
        }

        public void Play()
        {
            if (_audioTrack == null)
                throw new Mp3PlayerException("not start yet");

            // Play only resumes from Paused. It does nothing when already playing and throws from
            // any other state, such as Stopped.
            if (PlayState == PlayState.Playing)
                return;

            if (PlayState != PlayState.Paused)
                throw new Mp3PlayerException("invalid state");
          
            // The token is released before the track plays, so the feeder's writes resume.
            _pts.IsPaused = false;
            _audioTrack.Play();
            OnPropertyChanged("PlayState");
        }

        public void Pause()
        {
            if (_audioTrack == null)
                throw new Mp3PlayerException("not start yet");

            if (PlayState == PlayState.Paused)
                return;


            if (PlayState != PlayState.Playing)
                throw new Mp3PlayerException("invalid state");
            
            // Setting the token first holds both loops at their next check. A write already in
            // flight may return zero while the track is paused, and the feeder handles that case.
            _pts.IsPaused = true;
            _audioTrack.Pause();
            OnPropertyChanged("PlayState");
        }

        private void Stop()
        {
            // Returns early if already cancelled, so repeated calls raise no extra events.
            if (_cts.IsCancellationRequested)   
                return;    

            _cts.Cancel();
            _pts.IsPaused = false;
            OnPropertyChanged("PlayState");
        }


        public async Task InitAudioTrackAndStartDecoder(Stream inStream, Stream outStream, bool autoPlay)
        {
            var inBuffer = new byte[40960];
            var pcmBuffer = new byte[0];

            var dec = new Mp3Decoder();
            var pauseToken = _pts.Token;
            var cToken = _cts.Token;
            // This first chunk of up to 40960 bytes is used for format detection.
            var length = await inStream.ReadAsync(inBuffer, 0, inBuffer.Length, cToken); // for frame detection
            var format = dec.DectectFormat(inBuffer.Take(length).ToArray());
            if (!format.HasValue)
                throw new Mp3PlayerException("cannot detect format");
            _format = format.Value;

            var rate = _format.Rate;
            var channelConfig = _format.ChannelOut;
            var encoding = _format.AndroidEncoding;
            var minBufferSize = AudioTrack.GetMinBufferSize(rate, channelConfig, encoding);
            // For example, a minimum of 8192 bytes gives 16384-byte feed chunks and a 32768-byte
            // track buffer.
            _trackFeedBufferSize = minBufferSize * 2;
                      
            _audioTrack = new AudioTrack(Android.Media.Stream.Music,
                rate,
                channelConfig,
                encoding,
                _trackFeedBufferSize * 2,
                AudioTrackMode.Stream
            );
            if (_audioTrack.State != AudioTrackState.Initialized)
            {
                throw new IllegalStateMp3PlayerException("cannot init audiotrack");
            }
            
            // With autoPlay off, the track is started and then paused, so it sits in Paused and a
            // later Play() is accepted.
            _audioTrack.Play();
            if (!autoPlay)
                _audioTrack.Pause();
            OnPropertyChanged("PlayState");

            // The period is in frames. One sample rate's worth of frames, such as 44100 at 44100
            // Hz, gives about one position update per second of audio.
            _audioTrack.SetPositionNotificationPeriod(rate);
            _audioTrack.PeriodicNotification += (sender, e) => {
                try
                {
                    // Frames divided by frames per second gives seconds, so 88200 / 44100 = 2.0.
                    // Any exception here is ignored, so the notification handler never throws.
                    CurrentPosition = (e.Track.PlaybackHeadPosition / (double)e.Track.PlaybackRate);
                }
                catch (Exception)
                {
                }
            };

            Array.Resize(ref pcmBuffer, _trackFeedBufferSize);

            // If the init source was already cancelled, the decoder returns without decoding
            // anything.
            if (!_audioTrackInitSource.TrySetResult(true))
                return;
                            
            // A read-ahead starts before decoding, so the next input read overlaps with decoding
            // and writing.
            var bufferTask = inStream.ReadAsync(inBuffer, 0, inBuffer.Length, cToken);
            try
            {
                using (dec)
                {
                    while (true)
                    {
                        await pauseToken.WaitWhilePausedAsync();
                        cToken.ThrowIfCancellationRequested();
                        // New compressed input is awaited only when the decoder reports it needs
                        // more. Otherwise another PCM block is drained from what it already holds.
                        if (dec.NeedMore)
                        {
                            length = await bufferTask;
                            // At end of input, completing the pipe tells the feeder that no more
                            // PCM will arrive.
                            if (length == 0)
                            {
                                (outStream as BlockingStream)?.CompleteWriting();
                                break;
                            }
                            dec.Decode(inBuffer.Take(length).ToArray(), null);
                            bufferTask = inStream.ReadAsync(inBuffer, 0, inBuffer.Length, cToken); // start read-ahead
                        }
                        var decodedSize = dec.Decode(null, pcmBuffer);
                        // The write is awaited, so the decoder cannot run further ahead of the
                        // pipe than the pipe allows.
                        await outStream.WriteAsync(pcmBuffer, 0, (int)decodedSize, cToken);
                    }
                }
            }
            catch (TaskCanceledException) 
            {
            }
            catch (OperationCanceledException) 
            {
            }
        }

        private void SetCompleteMarker(AudioTrack audioTrack, long size, TaskCompletionSource<bool> tcs)
        {
            // The marker is in frames: bytes divided by 2 bytes per sample times the channel
            // count. For example, 176400 stereo bytes gives 44100 frames.
            int tsize = (int)(size / (2 * _format.Channels));
            audioTrack.SetNotificationMarkerPosition(tsize);
            audioTrack.MarkerReached += (object sender, AudioTrack.MarkerReachedEventArgs args) => {
                // Fires when the playback head reaches the last frame fed, which marks the end of
                // audible playback.
                tcs.SetResult(true);
            };
        }

        public Task StartFeedPlayer(BlockingStream inStream)
        {  
            var pcmData = new byte[0];
            var pauseToken = _pts.Token;
            var cancellationToken = _cts.Token;
            long totalSize = 0;

            return Task.Factory.StartNew(async () => {
                // wait until track is inited.
                await _audioTrackInitSource.Task;
                // The loop keeps to the track it was started with, as Dispose clears the field.
                var audioTrack = _audioTrack;
               
                Array.Resize(ref pcmData, _trackFeedBufferSize);

                var tcs = new TaskCompletionSource<bool>();
                bool isCompleteMarkerSet = false;
                try
                {
                    while (true)
                    {
                        await pauseToken.WaitWhilePausedAsync().ConfigureAwait(false); 
                        cancellationToken.ThrowIfCancellationRequested(); // throw OperationCanceledException

                        var length = await inStream.ReadAsync(pcmData, 0, pcmData.Length, cancellationToken);

                        totalSize += length;
                        if (length == 0)
                        {
                            // If the pipe ended before the writer was seen as completed, the
                            // marker is set now from the running byte total.
                            if (!isCompleteMarkerSet)
                                SetCompleteMarker(audioTrack, totalSize, tcs);
                            // Waits for the end marker or 500 ms, whichever comes first, then
                            // leaves the loop. The track is not stopped here.
                            await Task.WhenAny(tcs.Task, Task.Delay(500)); // wait 500ms, force stop at end.
                            break;
                        }
                        else if (inStream.IsCompleted && !isCompleteMarkerSet)
                        {
                            // Once the writer has completed, its byte total is final, so the
                            // marker is set once, before the last chunks are written.
                            SetCompleteMarker(audioTrack, inStream.TotalBytesWritten, tcs);
                            isCompleteMarkerSet = true;
                        }

                        int offset = 0;
                        // Retries until the whole chunk is in the track. waitingCount counts the
                        // attempts for this chunk and drives the backoff.
                        for (int waitingCount = 1; offset < length; waitingCount++)
                        {
                            await pauseToken.WaitWhilePausedAsync().ConfigureAwait(false); 
                            cancellationToken.ThrowIfCancellationRequested();
                            var written = await audioTrack.WriteAsync(pcmData, offset, length - offset);

                            // error or zero write
                            if (written <= 0)
                            {
                                // wait if paused
                                if (audioTrack.PlayState == Android.Media.PlayState.Paused)
                                {
                                    await pauseToken.WaitWhilePausedAsync().ConfigureAwait(false);
                                }
                                // wait little bit time
                                else
                                {
                                    // The backoff is 30, 60, 90 ms and so on, capped at 1000 ms. A
                                    // tracking event is sent once, on the fifth failed-write
                                    // attempt, after a 150 ms wait.
                                    await Task.Delay(Math.Min(30 * waitingCount, 1000), cancellationToken).ConfigureAwait(false);
                                    if (waitingCount == 5)
                                    {
                                        Insights.Track("audioTrack can not be written");
                                    }
                                }
                            }

                            // Only positive counts advance the offset, so a failed write retries
                            // from the same position.
                            if (written > 0)
                                offset += written;
                            
                        }
                        // loop until completion

                    }                   
                }
                catch (OperationCanceledException)
                {
                    // Whatever the loop was waiting on when cancelled (pause, read, write or delay), the
                    // track is stopped and released here.
                    audioTrack.Stop();
                    audioTrack.Flush();
                    audioTrack.Release();
                    // Releases anything still waiting on the end marker.
                    tcs.TrySetCanceled();
                    OnPropertyChanged("PlayState");
                    // Rethrown so the async feed task ends cancelled, and Start's final await
                    // passes that on to its caller.
                    throw;
                }
            }, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach).Unwrap();
        }



        // async to complete the feeding
        // play: start playback
        // pause: stop playback
        // return: after completion of feeding
        public async Task Start(Stream inStream, CancellationToken cToken, bool autoPlay = true)
        {
            // The caller's token cancels the player's own source through Stop.
            cToken.Register(this.Stop);

            using (var pipe = new BlockingStream(2)) // inconvinient size? 2 buffer is good enough
            {
                // Kept in _feedTask so Dispose can delay disposing the track until this loop has
                // ended.
                this._feedTask = StartFeedPlayer(pipe); // cannot call loose await, StartFeedPlayer waits _audioTrackInitSource.Task
                var allTasks = new [] {
                    InitAudioTrackAndStartDecoder(inStream, pipe, autoPlay),
                    _feedTask
                };

                var task = await Task.WhenAny(allTasks);
                // If the first task to finish faulted, for example when the format is not
                // detected, Stop cancels the other one. That also cancels the init source, so a
                // waiting feeder cannot hang the WhenAll below.
                if (task.IsFaulted)
                    Stop();

                // Rethrows any fault or cancellation from either task, and the pipe is disposed
                // only after both have ended.
                await Task.WhenAll(allTasks);
            }

        }

        #region inpc
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local, so an unsubscribe between the null check and the
            // call cannot cause a null invocation.
            var prop = PropertyChanged;
            if (prop != null)
                prop(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
