/*
 * Plays one story through a platform IMp3Player resolved from DependencyService, either directly
 * or after decrypting it, and republishes the player's PlayState and CurrentPosition as its own
 * change notifications. The URL overload opens a NetDataStream, the NetDataStream overload asks it
 * for the media type, and both end in the Stream overload. One CancellationTokenSource, created in
 * the constructor, is shared by the player and the decryptor, so Stop cancels both.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

using StoryDecrypt;
using StoryPlayer.Core;


namespace BraroNo.Models
{
    public class StoryItem : IDisposable, INotifyPropertyChanged
    {
        private IKeyProvider keyProvider;
        private PlayState playState;
        private double currentPosition;
        private IMp3Player _player;
        private readonly CancellationTokenSource _cts;
        private readonly StoryDecryptor _decryptor = new StoryDecryptor();

        public Action<PlayState> PlayStateChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public IKeyProvider KeyProvider
        {
            get
            {
                return keyProvider;
            }
            set
            {
                if (Equals(keyProvider, value))
                {
                    return;
                }

                keyProvider = value;
                OnPropertyChanged("KeyProvider");
            }
        }

        public PlayState PlayState
        {
            get
            {
                return playState;
            }
            set
            {
                if (playState == value)
                {
                    return;
                }

                playState = value;
                OnPropertyChanged("PlayState");
            }
        }

        public double CurrentPosition
        {
            get
            {
                return currentPosition;
            }
            set
            {
                if (currentPosition == value)
                {
                    return;
                }

                currentPosition = value;
                OnPropertyChanged("CurrentPosition");
            }
        }

        public StoryItem()
        {
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// The token source is never recreated, so once cancelled it stays cancelled for this
        /// instance.
        /// </summary>
        public void Stop()
        {
            _cts.Cancel();
        }

        /// <summary>
        /// Play and Pause need Start to have created the player first.
        /// </summary>
        public void Play()
        {
            _player.Play();
        }

        public void Pause()
        {
            _player.Pause();
        }

        public void Dispose()
        {
            _player?.Dispose();
        }

        public async Task Start(NetDataStream netStream, SourceType srcType, string resId, ulong channelId = 0, bool autoPlay = true)
        {
            Stream stream = netStream;
            string mediaType;
            mediaType = await netStream.GetMediaType();
            await Start(stream, mediaType, srcType, resId, channelId, autoPlay);

        }

        /// <summary>
        /// Checks these in order: a key provider is set, even for unencrypted audio; the state is
        /// Stopped or Initial; and no player exists yet. Each instance can therefore start only
        /// once.
        /// </summary>
        public async Task Start(Stream stream, string mediaType, SourceType srcType, string resId, ulong channelId = 0, bool autoPlay = true)
        {
            if (KeyProvider == null)
            {
                throw new Exception("Key provider not provided");
            }

            if (PlayState != PlayState.Stopped && PlayState != PlayState.Initial)
            {
                throw new Exception("Wrong state");
            }

            if (_player != null)
            {
                throw new Exception("could not start twice");
            }

            _player = DependencyService.Get<IMp3Player>(DependencyFetchTarget.NewInstance);
            // A PlayState change is copied and then always reported through PlayStateChanged, even
            // when the value did not change.
            _player.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName.Equals("PlayState"))
                {
                    PlayState = _player.PlayState;
                    ReportPlayStateChanged();
                }
                else if (args.PropertyName.Equals("CurrentPosition"))
                {
                    CurrentPosition = _player.CurrentPosition;
                }
            };

            var cToken = _cts.Token;
            // Only "audio/mpeg" is played as is; any other media type goes through decryption.
            if (mediaType.Equals("audio/mpeg"))
            {
                await _player.Start(stream, cToken, autoPlay);
                return;
            }
            // The key provider must know the resource, channel and source type before decryption
            // asks it for keys.
            KeyProvider.ResId = resId;
            KeyProvider.ChannelId = channelId;
            KeyProvider.SrcType = srcType;
            using (var decryptedStream = new BlockingStream(2))
            {
                var tasks = new[] {
                        _decryptor.Decrypt(stream, KeyProvider, decryptedStream, cToken),
                        _player.Start(decryptedStream, cToken, autoPlay)
                    };
                // If whichever task ends first has faulted, Stop cancels the other. WhenAll then
                // waits for both and rethrows the failure before the intermediate stream is
                // disposed.
                var task = await Task.WhenAny(tasks);
                if (task.IsFaulted)
                {
                    Stop();
                }
                await Task.WhenAll(tasks);
            }
        }

        public async Task Start(string url, SourceType srcType, string resId, ulong channelId = 0, bool autoPlay = true)
        {


            // The network stream is disposed once the awaited Start completes; the Stream overload
            // never disposes the stream it is given.
            using (var mediaStream = new NetDataStream(url, resId))
            {
                await Start(mediaStream, srcType, resId, channelId, autoPlay);
            }
        }

        private void ReportPlayStateChanged()
        {
            PlayStateChanged?.Invoke(PlayState);
        }

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
