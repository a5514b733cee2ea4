/*
 * Plays a queue of stories one at a time and exposes the player's state for data binding. A feeder
 * delegate chosen through SelectMedia supplies the queue. Loop calls Single again and again;
 * Single reloads the queue when it is empty or used up, reports the position over RPC and runs a
 * cold Task<Task> from NewPlayTask, which builds a StoryItem, plays it and marks it as ended,
 * skipped or failed. Only one such task is held in _workerTask at a time, guarded with
 * Interlocked.CompareExchange. Skip stops the current item, which ends that task and lets Loop
 * move the index forward, or back after PlayPrevious.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BraroNo.Helpers;
using StoryDecrypt;
using StoryPlayer.Core;
using Xamarin.Forms;
using Xamarin;

namespace BraroNo.Models
{
    public class StoryPlayer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Returns the full play queue; ReloadPlayQueue and the async SelectMedia call it, and
        /// SelectMedia compares it by delegate equality (same method and target) to ignore repeat
        /// selections.
        /// </summary>
        private Func<Task<List<PlayQueueInfo>>> playQueueFeeder_;
        private Func<Task<bool>> confirmPlay_;
        /// <summary>
        /// Index into _playQueue; -1 means nothing is selected, and CurrentStoryInfo returns null
        /// for any value outside the list.
        /// </summary>
        private int selectedMediaInstIdx_;

        /// <summary>
        /// When false, SelectMedia stores ContentInitiative.NONE whatever initiative the caller
        /// passed.
        /// </summary>
        public bool IsEnableInitiative;
        /// <summary>
        /// Read by each play task when it starts and sent with its start, end and skip marks.
        /// </summary>
        private ContentInitiative Initiative;

        public Func<Task<List<PlayQueueInfo>>> PlayQueueFeeder
        {
            get { return playQueueFeeder_; }
            set
            {
                // Delegates compare by method and target, so assigning the same method group again
                // raises no change.
                if ( Equals( playQueueFeeder_, value ) )
                    return;
                playQueueFeeder_ = value;
                OnPropertyChanged( "PlayQueueFeeder" );
            }
        }

        /// <summary>
        /// Asked before playback when the current network does not allow playing; Loop stores the
        /// callback it was given here so PlayOrPause can ask again when resuming.
        /// </summary>
        public Func<Task<bool>> ConfirmPlay
        {
            get { return confirmPlay_; }
            set
            {
                if ( Equals( confirmPlay_, value ) )
                    return;
                confirmPlay_ = value;
                OnPropertyChanged( "ConfirmPlay" );
            }
        }

        public int SelectedMediaInstIdx
        {
            get { return selectedMediaInstIdx_; }
            set
            {
                // Setting the index only selects an entry; Loop and Single do the playing. Equal
                // values are ignored, which is why ReloadAndPlay passes through -1 before setting
                // 0.
                if ( selectedMediaInstIdx_ == value )
                    return;
                selectedMediaInstIdx_ = value;
                // Bumps the percent counter so bindings recompute CurrentPercent against the newly
                // selected entry's length.
                OnCurrentStoryInfoChanged();
                OnPropertyChanged( "CurrentStoryInfo" );
                OnPropertyChanged( "CurrentPercent" );
                OnPropertyChanged( "SelectedMediaInstIdx" );
            }
        }

        private StoryItem currentTrack_;

        public StoryItem CurrentStoryItem
        {
            get { return currentTrack_; }
            private set
            {
                if ( Equals( currentTrack_, value ) )
                    return;
                // The prior item is kept so OnCurrentStoryItemChanged can unhook its
                // PropertyChanged handler before the new item is watched.
                var priorCS = CurrentStoryItem;
                currentTrack_ = value;
                OnPropertyChanged( "CurrentPercent" );
                var newCS = CurrentStoryItem;
                OnCurrentStoryItemChanged( priorCS, newCS );
                OnPropertyChanged( "CurrentStoryItem" );
            }
        }

        /// <summary>
        /// The outer task is the cold task built by NewPlayTask; its unwrapped inner task completes
        /// when the story finishes.
        /// </summary>
        private Task<Task> _workerTask;

        /// <summary>
        /// Added to each StoryItem when its play task starts; since a delegate value is added, a
        /// later reassignment does not reach an item already playing.
        /// </summary>
        public Action<PlayState> PlayStateChanged;

        private User _user;

        public User User
        {
            get { return _user; }
            set
            {
                if (value == _user) return;

                // Drops the old subscription, then subscribes with the new user as the source
                // filter, so only UserUpdate messages sent by that user object update the key
                // provider's session id; with a null user the filter is null and any User sender
                // is accepted.
                MessagingCenter.Unsubscribe<User>(this, "UserUpdate");
                _user = value;
                OnPropertyChanged("User");
                MessagingCenter.Subscribe<User>(this, "UserUpdate", user => 
                {
                    // Only a user with an account carries a session id; other updates are ignored.
                    if (user.Account != null)
                    {
                        SetSessionId(user.Account.Sid);
                    }
                }, _user);
            }
        }

        private ChannelInfo currentChannelInfo_;
        /// <summary>
        /// Set by PlayPrevious and read once by Loop after the current track ends, making that step
        /// go back instead of forward.
        /// </summary>
        private bool _playPreFlag;
        private readonly StoryDecrypt.INetworkKeyProvider _networkKeyProvider;
        /// <summary>
        /// Cancellation source of the running Loop, null when no loop runs; ReloadPlayQueue also
        /// reads it to stop retrying.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Replaced as a whole by ReloadPlayQueue and the async SelectMedia, and cleared on a new
        /// channel or a PlayQueueException.
        /// </summary>
        private readonly List<PlayQueueInfo> _playQueue = new List<PlayQueueInfo>();

        public PlayQueueInfo CurrentStoryInfo
        {
            get
            {
                // The list indexer throws for -1 or any index at or past Count, so an unselected
                // or exhausted index gives null instead of an exception.
                try
                {
                    return _playQueue[ SelectedMediaInstIdx ];
                }
                catch ( ArgumentOutOfRangeException )
                {
                    return null;
                }
            }
        }

        public ChannelInfo CurrentChannelInfo
        {
            get { return currentChannelInfo_; }
            set
            {
                if ( Equals( currentChannelInfo_, value ) )
                    return;
                currentChannelInfo_ = value;
                // SrcType and CurrentChannelId are derived from the channel, so their
                // notifications are raised with it.
                OnPropertyChanged( "SrcType" );
                OnPropertyChanged( "CurrentChannelId" );
                OnPropertyChanged( "CurrentChannelInfo" );
            }
        }

        public StoryPlayer()
        {
            // Key server connection shared by every StoryItem this player creates; it is closed
            // only by the finalizer.
            _networkKeyProvider = new KeyMsgClient();
            _networkKeyProvider.Init( UriManager.KeySvrHost, UriManager.KeySvrPort, true );
        }

        public async Task ReConnectAsync()
        {
            await _networkKeyProvider.ReconnectAsync();
        }

        private void OnCurrentStoryItemChanged(object before, object after)
        {
            // Handlers move with the item, so CurrentPosition changes of a replaced item no longer
            // refresh CurrentPercent.
            if (before != null)
            {
                ((System.ComponentModel.INotifyPropertyChanged)before).PropertyChanged -= CurrentStoryItemOnPropertyChanged;
            }

            if (after != null)
            {
                ((System.ComponentModel.INotifyPropertyChanged)after).PropertyChanged += CurrentStoryItemOnPropertyChanged;
            }
            // Incrementing the counter raises CurrentPercent even when no other notification
            // follows.
            TriggerCurrentPercentChanged++;
        }

        private void OnCurrentStoryInfoChanged()
        {
            TriggerCurrentPercentChanged++;
        }

        void CurrentStoryItemOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only position changes affect the percent; other item properties are ignored.
            if (propertyChangedEventArgs.PropertyName == "CurrentPosition")
            {
                TriggerCurrentPercentChanged++;
            }
        }

        public double CurrentPercent
        {
            get
            {
                // Position divided by length, e.g. CurrentPosition 30 with SecLen 120 gives 0.25;
                // because the divisor is cast to double, a SecLen of 0 yields Infinity or NaN
                // instead of throwing.
                if (CurrentStoryInfo != null && CurrentStoryItem != null)
                    return CurrentStoryItem.CurrentPosition / (double)CurrentStoryInfo.SecLen;
                return 0.0;
            }
        }

        private int _triggerCurrentPercentChanged = 0;
        /// <summary>
        /// Counter with no meaning of its own; each change raises CurrentPercent, and every
        /// increment differs from the old value, so the equality guard never suppresses one.
        /// </summary>
        private int TriggerCurrentPercentChanged
        {
            get { return _triggerCurrentPercentChanged; }
            set
            {
                if ( _triggerCurrentPercentChanged == value )
                    return;
                _triggerCurrentPercentChanged = value;
                OnPropertyChanged( "CurrentPercent" );
                OnPropertyChanged( "TriggerCurrentPercentChanged" );
            }
        }

        /// <summary>
        /// Assigned only by this constructor; Loop and PlayOrPause read its
        /// CanPlayInCurrentNetwork.
        /// </summary>
        private readonly Foundation _fd;
        public StoryPlayer(Foundation fd):this()
        {
            _fd = fd;
            // Goes through the User setter so the UserUpdate subscription is made.
            this.User = fd.Session.User;
        }

        ~StoryPlayer()
        {
            _networkKeyProvider.Close();
        }

        public void SetSessionId(byte[] sid)
        {
            _networkKeyProvider.SetSessionId(sid);
        }

        public StoryDecrypt.SourceType SrcType
        {
            get
            {
                // With no channel, as after the async SelectMedia, the source is
                // MUSIC_RANDOM_POOL; the two special channels are matched by Id and any other
                // channel is CHANNEL.
                if ( CurrentChannelInfo == null )
                    return SourceType.MUSIC_RANDOM_POOL;
                if ( CurrentChannelInfo.Id == ChannelInfo.MyChannel.Id )
                    return SourceType.USER_FAV;
                if ( CurrentChannelInfo.Id == ChannelInfo.RecentlyChannel.Id )
                    return SourceType.USER_HISTORY;
                return SourceType.CHANNEL;
            }
        }

        /// <summary>
        /// Null when no channel is selected; NewPlayTask turns that into 0.
        /// </summary>
        public int? CurrentChannelId => CurrentChannelInfo?.Id;

        /// <summary>
        /// Switches to a channel's feeder without starting playback; the next Single reloads from
        /// it.
        /// </summary>
        public void SelectMedia( ChannelInfo channel, Func<Task<List<PlayQueueInfo>>> feeder, ContentInitiative initiative = ContentInitiative.NONE )
        {
            if ( feeder == null )
                throw new ArgumentNullException( "feeder" );
            // The same channel object with an equal feeder changes nothing, keeping the current
            // queue and index.
            if ( ReferenceEquals( channel, CurrentChannelInfo ) && feeder == PlayQueueFeeder )
                return;
            if ( channel != null )
                Insights.Track( "SelectMedia", new Dictionary<string, string> { { "Channel", channel.Title } } );

            CurrentChannelInfo = channel;
            PlayQueueFeeder = feeder;
            Initiative = IsEnableInitiative ? initiative : ContentInitiative.NONE;
            // A null channel keeps the old queue so the async overload can replace it itself.
            if ( channel != null )
                _playQueue.Clear();
            // With -1 a running Loop adds 1 after the current track and lands on 0; if the queue
            // was cleared, Single reloads first.
            SelectedMediaInstIdx = -1;
        }

        public async Task SelectMedia( PlayQueueInfo pqItem, Func<Task<List<PlayQueueInfo>>> feeder, ContentInitiative initiative = ContentInitiative.NONE )
        {
            if ( pqItem == null )
                throw new ArgumentNullException( nameof( pqItem ) );
            if ( feeder == null )
                throw new ArgumentNullException( "feeder" );

            Insights.Track( "SelectMedia", new Dictionary<string, string> { { "PlayQueueInfo", pqItem.FileTitle } } );

            // The cast picks the ChannelInfo overload, which a bare null would leave ambiguous; it
            // clears the channel, sets the feeder and initiative and resets the index to -1.
            SelectMedia( (ChannelInfo)null, feeder, initiative );
            var items = await feeder();

            // FindIndex gives -1 when pqItem's MediaId is absent, which leaves nothing selected.
            var idx = items.FindIndex( i => i.MediaId == pqItem.MediaId );
            _playQueue.Clear();
            _playQueue.AddRange( items );

            // CurrentChannelInfo was just set to null, so the queue is always sent to the server
            // here.
            if ( CurrentChannelInfo == null || !CurrentChannelInfo.StreamOnly )
                await App.RpcClient.PqSetTemp( _playQueue.Select( i => i.MediaId ).ToArray() );


            SelectedMediaInstIdx = idx;
        }

        /// <summary>
        /// Each pass plays one entry through Single and then moves the index; the returned task
        /// completes only when the loop ends, so awaiting callers wait for the whole session.
        /// </summary>
        public async Task Loop( Func<Task<bool>> confirm = null, bool autoStart = true )
        {
            // With a confirm callback and a network that disallows playback, the user is asked
            // first; a refusal returns before any loop starts, and an acceptance flips
            // Settings.PlayInCellular.
            if ( confirm != null && !_fd.CanPlayInCurrentNetwork )
            {
                ConfirmPlay = confirm;
                if ( await confirm() )
                {
                    Settings.PlayInCellular = !Settings.PlayInCellular;
                }
                else
                {
                    return;
                }
            }
            // Cancels a loop already running; that loop stops only after its current Single
            // returns, since its token is checked only then.
            StopLoop();
            var oldCts = _cts;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var trackHandle = Insights.TrackTime("PlayLoop");
            try
            {
                while ( true )
                {
                    try
                    {

                        // autoStart is honoured for the first entry only; later entries start
                        // automatically whenever the network allows it.
                        await Single(autoStart && _fd.CanPlayInCurrentNetwork);
                        autoStart = true;
                        // Checked after the track, so StopLoop alone lets the current item play
                        // on; Stop also calls Skip.
                        if ( ct.IsCancellationRequested )
                            break;
                    }
                    catch ( StoryPlayerBusyException )
                    {
                        _cts = oldCts;
                        break;
                    }
                    catch ( Mp3DecoderException )
                    {
                        Skip();
                    }
                    catch ( StoryPlayerFinishException e)
                    {
                        Insights.Report(e);
                        Skip();
                        SelectedMediaInstIdx = 0;
                        CurrentStoryItem = null;
                        break;
                    }
                    catch ( PlayQueueException )
                    {
                        // Clearing forces the next Single to reload the queue and restart at index
                        // 0.
                        _playQueue.Clear();
                    }
                    catch ( TimeoutRpcException )
                    {
                        // nop
                    }
                    catch ( KeyMsgException )
                    {
                        Skip();
                    }
                    // Past the end, the next Single reloads and restarts at 0; after PlayPrevious
                    // the step goes back, wrapping from 0 to the last entry, e.g. index 0 of 5
                    // entries becomes 4.
                    if ( !_playPreFlag )
                        SelectedMediaInstIdx += 1;
                    else
                    {
                        SelectedMediaInstIdx = SelectedMediaInstIdx == 0 ? _playQueue.Count - 1 : SelectedMediaInstIdx - 1;
                        _playPreFlag = false;
                    }
                }
            }
            finally
            {
                // Ends the PlayLoop timing however the loop exits, including exceptions not caught
                // above.
                trackHandle?.Dispose();
            }
        }

        /// <summary>
        /// Signals that the worker slot was already taken when Single tried to install its task.
        /// </summary>
        class StoryPlayerBusyException : Exception
        {
            public StoryPlayerBusyException()
            {
            }
        }

        class StoryPlayerFinishException : Exception
        {
            public StoryPlayerFinishException()
            {
            }
        }

        /// <summary>
        /// Only cancels the token; it neither stops the current item nor waits for it.
        /// </summary>
        public void StopLoop()
        {
            if ( _cts == null )
                return;
            Insights.Track( "StopLoop" );
            _cts.Cancel();
            _cts = null;
        }

        /// <summary>
        /// Ends the loop, stops the current item, then waits for its play task so its end or skip
        /// mark is sent before returning.
        /// </summary>
        public async Task Stop()
        {
            StopLoop();
            Skip();
            var oldTask = _workerTask;
            if ( oldTask != null )
            {
                var task = oldTask.Unwrap();
                // Awaiting a task that has already ended would rethrow a stored fault or
                // cancellation, so only a running task is awaited.
                if ( !task.IsCanceled && !task.IsCompleted && !task.IsFaulted )
                    await task;
                // Clears the slot only if it still holds the task read above, leaving any task
                // installed meanwhile in place.
                oldTask = Interlocked.CompareExchange( ref _workerTask, null, oldTask );
            }
        }

        /// <summary>
        /// Toggles the current item; with no item, or one neither playing nor paused, starts the
        /// loop if a feeder is set.
        /// </summary>
        public async Task PlayOrPause()
        {
            if ( CurrentStoryItem != null )
            {
                if ( CurrentStoryItem.PlayState == PlayState.Playing )
                {
                    Insights.Track( "Pause" );
                    CurrentStoryItem.Pause();
                    return;
                }
                if ( CurrentStoryItem.PlayState == PlayState.Paused )
                {
                    // Resuming asks the stored ConfirmPlay again when the network disallows
                    // playback.
                    if ( !_fd.CanPlayInCurrentNetwork && ConfirmPlay != null )
                    {
                        if ( !await ConfirmPlay() )
                            return;
                        Settings.PlayInCellular = !Settings.PlayInCellular;
                    }
                    Insights.Track( "Play" );
                    CurrentStoryItem.Play();
                    return;
                }
            }
            if ( PlayQueueFeeder != null )
            {
                // Cancellation ends the loop quietly; this await lasts as long as the loop runs.
                try
                {
                    await Loop( ConfirmPlay );
                }
                catch ( OperationCanceledException )
                {
                }
            }
        }

        /// <summary>
        /// An existing item is only resumed when autoStart is true; otherwise the loop starts with
        /// autoStart passed through for its first entry.
        /// </summary>
        public async Task Init( bool autoStart = false )
        {
            if ( CurrentStoryItem != null )
            {
                if ( autoStart )
                    Play();
                return;
            }
            if ( PlayQueueFeeder != null )
            {
                try
                {
                    await Loop( ConfirmPlay, autoStart );
                }
                catch ( OperationCanceledException )
                {
                }
            }
        }

        /// <summary>
        /// Returns true only when a paused item was resumed; unlike PlayOrPause it never asks for
        /// network confirmation.
        /// </summary>
        public bool Play()
        {
            if ( CurrentStoryItem != null && CurrentStoryItem.PlayState == PlayState.Paused )
            {
                Insights.Track( "Play" );
                CurrentStoryItem.Play();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when a playing item was paused.
        /// </summary>
        public bool Pause()
        {
            if ( CurrentStoryItem != null && CurrentStoryItem.PlayState == PlayState.Playing )
            {
                Insights.Track( "Pause" );
                CurrentStoryItem.Pause();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Plays the selected entry once and completes when that entry stops.
        /// </summary>
        public async Task Single( bool autoStart = false )
        {
            // Stops the current item first so the previous play task can finish and free the
            // worker slot.
            Skip();
            var oldTask = _workerTask;
            if ( oldTask != null )
            {
                var task = oldTask.Unwrap();
                if ( !task.IsCanceled && !task.IsCompleted && !task.IsFaulted )
                    await task;
                oldTask = Interlocked.CompareExchange( ref _workerTask, null, oldTask );
            }
            // An empty queue or an index past the end triggers a reload and a restart at 0; a
            // negative index with a non-empty queue ends in the null check below.
            if ( _playQueue.Count == 0 || SelectedMediaInstIdx > _playQueue.Count - 1 )
            {
                await ReloadPlayQueue();
                SelectedMediaInstIdx = 0;
            }
            var idx = SelectedMediaInstIdx;
            var currentInfo = CurrentStoryInfo;
            if ( currentInfo == null )
            {
                // Reported instead of thrown, so a Loop pass with an unselected index simply
                // advances to the next index.
                Insights.Report(new ArgumentOutOfRangeException($"StoryPlayer.Single: CurrentStoryInfo is null. SelectedMediaInstIdx = {idx}"));
                return;
            }
            if ( CurrentChannelInfo == null || !CurrentChannelInfo.StreamOnly )
                await App.RpcClient.PqSetCurrentPos( SelectedMediaInstIdx );
            var playTask = NewPlayTask( currentInfo, autoStart );
            // Installs the task only into an empty slot; if another caller filled it after the
            // wait above, this throws StoryPlayerBusyException, which ends Loop.
            if ( Interlocked.CompareExchange( ref _workerTask, playTask, null ) != null )
                throw new StoryPlayerBusyException();
            // NewPlayTask returns an unstarted task, and the outer task never runs without Start.
            if (!playTask.IsCompleted)
                playTask.Start();
            try
            {
                // Unwrap waits for the whole async body, i.e. the whole story; exceptions from the
                // body reach Loop's handlers here.
                await playTask.Unwrap();
            }
            finally
            {
                // Frees the slot only if it still holds this task.
                playTask = Interlocked.CompareExchange( ref _workerTask, null, playTask );
            }
        }

        /// <summary>
        /// Builds an unstarted task so Single can claim the worker slot before any work, including
        /// the start mark, begins.
        /// </summary>
        private Task<Task> NewPlayTask( PlayQueueInfo currentInfo, bool autoStart = false )
        {
            if ( currentInfo == null )
                throw new ArgumentNullException( nameof( currentInfo ) );

            return new Task<Task>( async () =>
            {
                Insights.Track("NewPlayTask start");
                // A missing channel gives 0, and negative ids are raised to 0 before the cast to
                // ulong below.
                var currentChannelId = Math.Max( CurrentChannelId ?? 0, 0 );
                var srcType = SrcType;
                // File id as lowercase hex with no separators, e.g. bytes 0xAB, 0x01 become ab01.
                string fileId = BitConverter.ToString( currentInfo.FileIdent ).Replace( "-", "" ).ToLower();
                // Snapshot, so the start, end and skip marks carry the same initiative even if
                // SelectMedia changes it mid-track.
                var initiative = Initiative;
                await App.RpcClient.PqMarkStart( srcType, currentChannelId, currentInfo.MediaId, initiative );
                // Assigns the new item to CurrentStoryItem, so bindings and Skip see it, and
                // disposes it when the body ends; the property is not cleared afterwards.
                using ( var item = CurrentStoryItem = new StoryItem
                {
                    KeyProvider = _networkKeyProvider
                } )
                {
                    CurrentStoryItem.PlayStateChanged += PlayStateChanged;
                    Task task = null;
                    // Stays true unless the item finished or was cancelled, so the finally sends a
                    // failure skip only for errors.
                    var markSkipNoHistory = true;
                    try
                    {
                        await item.Start( currentInfo.FileUrl, srcType, fileId, (ulong)currentChannelId, autoStart );
                        // The end mark is started here and awaited after the finally.
                        task = App.RpcClient.PqMarkEnd( srcType, currentChannelId, currentInfo.MediaId, initiative );
                        markSkipNoHistory = false;
                    }
                    catch ( OperationCanceledException )
                    {
                        // A stopped player throws OperationCanceledException (TaskCanceledException is one).
                        // Reports the unplayed fraction; 30 s into a 120 s track gives 1.0 - 0.25
                        // = 0.75.
                        task = App.RpcClient.PqMarkSkip( srcType, currentChannelId, currentInfo.MediaId,
                           1.0 - CurrentPercent, initiative );
                        markSkipNoHistory = false;
                    }
                    catch ( RemoteKeyMsgException e ) when ( e.ErrorCode.HasValue && e.ErrorCode.Value == 6 )
                    {
                        // This key error and the exception types below are reported and swallowed,
                        // so after the failure skip Single returns normally and Loop moves to the
                        // next entry.
                        Insights.Report( e );
                    }
                    catch ( Exception e ) when ( e is FormatException || e is HttpRequestException || e is TimeoutException )
                    {
                        Insights.Report( e );
                    }
                    finally
                    {
                        // Also runs for exceptions not caught above; then the fail-skip call is
                        // started, but the exception leaves before the await and reaches Loop
                        // through Single.
                        if ( markSkipNoHistory )
                            task = App.RpcClient.PqMarkFailSkip( srcType, currentChannelId, currentInfo.MediaId );
                    }
                    // Waits for whichever mark was sent before the item is disposed.
                    await task;
                }
            } );
        }

        public void Skip()
        {
            // Stopping the item ends its play task, after which a running Loop moves on; with no
            // item nothing happens.
            CurrentStoryItem?.Stop();
        }

        public void PlayPrevious()
        {
            // Stepping back is allowed only with no channel selected and an entry selected.
            if ( SrcType != SourceType.MUSIC_RANDOM_POOL )
                return;
            if ( SelectedMediaInstIdx < 0 )
                return;
            // The flag makes Loop step back once the stopped item's task ends.
            _playPreFlag = true;
            Skip();
        }

        /// <summary>
        /// Reloads the queue and selects its first entry without starting playback itself.
        /// </summary>
        public async Task ReloadAndPlay()
        {
            // Because the index setter ignores equal values, going through -1 makes the final 0
            // raise notifications even when the index was already 0; during the reload
            // CurrentStoryInfo is null.
            SelectedMediaInstIdx = -1;
            await ReloadPlayQueue();

            SelectedMediaInstIdx = 0;
        }

        private async Task ReloadPlayQueue()
        {
            Insights.Track( "ReloadPlayQueue" );
            List<PlayQueueInfo> result = new List<PlayQueueInfo>();
            int tryCount = 0;
            bool isSuccess;
            // Retries only RpcException, for at most 3 attempts, and rethrows on the third, also
            // with no loop running (ReloadAndPlay); other exceptions propagate at once.
            do
            {
                isSuccess = true;
                try
                {
                    tryCount++;
                    result = await PlayQueueFeeder();
                }
                catch ( RpcException )
                {
                    isSuccess = false;
                    if ( tryCount == 3 )
                    {
                        throw;
                    }
                }
            }
            while ( !isSuccess && ( _cts == null || !_cts.IsCancellationRequested ) );

            // If retries stop because of cancellation, result is still the empty list created
            // above, so this throws too, and Loop resets to index 0 and ends.
            if ( result.Count == 0 )
                throw new StoryPlayerFinishException();
            _playQueue.Clear();
            _playQueue.AddRange( result );
            // Sends the queue's media ids unless the channel is stream-only.
            if ( CurrentChannelInfo == null || !CurrentChannelInfo.StreamOnly )
                await App.RpcClient.PqSetTemp( _playQueue.Select( i => i.MediaId ).ToArray() );
        }

        public virtual void OnPropertyChanged( string propertyName )
        {
            // Copying the handler avoids a race with an unsubscribe between the null check and the
            // call.
            var handler = PropertyChanged;
            if ( handler != null )
                handler( this,
                    new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
