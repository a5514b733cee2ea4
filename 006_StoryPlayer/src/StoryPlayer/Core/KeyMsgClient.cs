/*
 * Fetches decryption key information from a key server over a persistent TCP connection and hands
 * it to the story decoder. Callers go through GetKeyInfo, which first answers from a one-entry
 * cache of the last key and may wait until the server can issue the next key. Otherwise it packs a
 * request and sends it through Request, which makes sure a session exists by restoring it with a
 * fresh RSA-encrypted session key, and which retries connection and timeout failures.
 * RequestInternal matches replies to requests by sequence number, using completion sources shared
 * among concurrent callers. _packageExtractor frames the incoming bytes into messages.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xamarin;

namespace StoryPlayer.Core
{
    public class KeyMsgClient : StoryDecrypt.INetworkKeyProvider, StoryDecrypt.IKeyProvider
    {
       #region Lifecycle

       public string ResId { get; set; }
       public ulong ChannelId { get; set; }
       public StoryDecrypt.SourceType SrcType { get; set; } 

       private readonly ForeverTcpSocketClient<Msg> _tcpClient;
       private readonly KeyMsg _keyMsg = new KeyMsg();
       /// <summary>
       /// Checked by EnsureSession: while this is false, every request first restores the session.
       /// </summary>
       private bool _isSessionIdValid;

       public KeyMsgClient()
       {
          _tcpClient = new ForeverTcpSocketClient<Msg>(_packageExtractor);
          TimeoutOfS = NormalTimeoutOfS;
       }

       public void Init(string host, int port, bool autoReconnect)
       {
          // On disconnect with autoReconnect set, the handler reconnects, restores the session if
          // an id was set, and drops pending requests. It then lowers the receive timeout to
          // ReconnectTimeoutOfS until a successful reply puts NormalTimeoutOfS back.
          _tcpClient.Disconnected += async (sender, args) =>
          {
             if (!autoReconnect)
                return;

             var isConnecting = await _tcpClient.ConnectAsync(host, port);

             if (isConnecting == true && _sessionId != null)
             {
                try
                {
                   await RestoreSession();
                }
                catch (Exception)
                {
                   // RestoreSession has marked the session invalid, so the next request restores it.
                }

                // Runs whether or not the restore succeeded, so requests pending before the
                // disconnect lose their completion sources.
                await Close();

                TimeoutOfS = ReconnectTimeoutOfS;
             }
          };

          _tcpClient.Start(host, port);
       }

       public async Task ReconnectAsync()
       {
          await _tcpClient.ReconnectAsync();
       }

       #endregion

       #region Request

       private byte[] _sessionId;

       public void SetSessionId(byte[] sessionId)
       {
          var oldSessionId = _sessionId;
          _sessionId = sessionId;
          // The flag stays true only if the very same array reference is set again; setting a
          // different array marks the session for restore on the next request.
          _isSessionIdValid = _sessionId == oldSessionId;
       }

       /// <summary>
       /// Holds pending requests keyed by Seq. Whichever RequestInternal loop receives a reply
       /// completes the matching entry, so concurrent callers can share one connection.
       /// </summary>
       private readonly ConcurrentDictionary<uint, TaskCompletionSource<Msg>> _keyTaskSources =
          new ConcurrentDictionary<uint, TaskCompletionSource<Msg>>();

       public async Task Open()
       {
          // Session will be negotiated after choosingo a baby
       }

       public async Task Close()
       {
          // Drops every pending completion source without completing it; RequestInternal calls
          // that are already waiting keep waiting on their own Receive calls.
          _keyTaskSources.Clear();
       }

       public async Task SetCurrentBaby(ulong babyId)
       {
          var req = new SetBabyMsg(babyId);
          var msg = _keyMsg.Pack(req);

          var resp = await Request(msg);

          ProcessNormalResponse(resp.MsgBody);
       }

       private Task RestoreSession()
       {
          return RestoreSession(_sessionId);
       }

       private async Task RestoreSession(byte[] sessionId)
       {
          if (sessionId == null)
             throw new ArgumentNullException(nameof(sessionId));

          // Each restore generates a new session key, and key infos received afterward are
          // decrypted with it.
          _sessionKey = GetNewSessionKey();

          var sessionKeyS = await RsaCrypto.EncryptAsync(_sessionKey);

          var sessionIdS = await RsaCrypto.EncryptAsync(sessionId);

          var body = new RestoreSession(sessionKeyS, sessionIdS);
          var msg = _keyMsg.Pack(body);
          try
          {
             // Uses RequestInternal rather than Request, because Request calls EnsureSession,
             // which would call back into this method while the session is invalid.
             var resp = await RequestInternal(msg, CancellationToken.None);
             ProcessNormalResponse(resp.MsgBody);
          }
          catch (Exception e)
          {
             // Any failure marks the session invalid and clears pending requests. A
             // ReadZeroException is rethrown as ConnectKeyMsgException so that Request treats it
             // as a retryable connection error.
             _isSessionIdValid = false;
             await Close();

             if (e is ReadZeroException re)
             {
                throw new ConnectKeyMsgException("Cannot Restore Session",e);
             }

             throw;
          }
       }
       #endregion

       #region Request - Get KeyInfo

       public Task<StoryDecrypt.IKeyInfo> GetKeyInfo(uint pos)
       {
          return GetKeyInfo(pos, CancellationToken.None);
       }

       public Task<StoryDecrypt.IKeyInfo> GetKeyInfo(uint pos, CancellationToken cancellationToken)
       {
          return GetKeyInfo(SrcType, pos, ResId, ChannelId, cancellationToken);
       }

       public Task<StoryDecrypt.IKeyInfo> GetKeyInfo(uint pos, string resId)
       {
          ResId = resId;
          return GetKeyInfo(pos);
       }

       private KeyInfoCache _lastRequestCache;

       private void SetLastResponse(StoryDecrypt.SourceType srcType, string resId, ulong channelId, StoryDecrypt.IKeyInfo keyInfo)
       {
          _lastRequestCache.Set(srcType, resId, channelId, keyInfo);
       }

       private StoryDecrypt.IKeyInfo GetLastResponse(uint pos, StoryDecrypt.SourceType srcType, string resId, ulong channelId)
       {
          var info = _lastRequestCache.Get(srcType, resId, channelId);

          // A cache hit needs pos in [DataOffset, DataOffset + DataLength): with offset 1000 and
          // length 500, pos 1200 hits and pos 1500 misses. A null info makes the lifted comparison
          // false.
          if (pos >= info?.DataOffset && pos < info.DataLength + info.DataOffset)
             return info;

          return null;
       }

       private bool HasNextKey(uint pos, StoryDecrypt.SourceType srcType, string resId, ulong channelId)
       {
          var info = _lastRequestCache.Get(srcType, resId, channelId);

          // No request is made only when a cached key exists, has no successor, and pos is at or
          // past its end: offset 1000, length 500, HasNext false and pos 1600 give false.
          return info == null || (info.HasNext || pos < info.DataLength + info.DataOffset);
       }

       private Task WaitNextKeyAvailable(StoryDecrypt.SourceType srcType, string resId, ulong channelId,
          CancellationToken cToken)
       {
          const int safeDuration = 5100;

          var info = _lastRequestCache.Get(srcType, resId, channelId);

          if (info == null)
             return Task.FromResult<object>(null);

          if (!info.HasNext)
             return Task.FromResult<object>(null);

          // NextKeyInfoAvailableDateTime is recomputed from DateTime.Now, so this is roughly the
          // interval minus 5.1 s. An interval of 8000 ms waits about 2.9 s, and any interval up to
          // 5100 ms does not wait at all.
          var sleepDuration = info.NextKeyInfoAvailableDateTime - DateTime.Now - TimeSpan.FromMilliseconds(safeDuration);

          if (sleepDuration <= TimeSpan.Zero)
             return Task.FromResult<object>(null);

          return Task.Delay(sleepDuration, cToken);
       }

       public async Task<StoryDecrypt.IKeyInfo> GetKeyInfo(StoryDecrypt.SourceType srcType, uint pos, string resId, ulong channelId,CancellationToken cancellationToken)
       {
          if (resId == null)
             throw new ArgumentNullException(nameof(resId));

          var lastResponse = GetLastResponse(pos, srcType, resId, channelId);

          if (lastResponse != null)
             return lastResponse;

          if (!HasNextKey(pos, srcType, resId, channelId))
             return null;

          // Remembered so that the shorter GetKeyInfo overloads reuse this source, resource and
          // channel.
          ResId = resId;
          ChannelId = channelId;
          SrcType = srcType;

          await WaitNextKeyAvailable(srcType, resId, channelId, cancellationToken);

          // Each pass packs a new message, so every retry carries a fresh Seq. A ServerBusy Nack
          // and a ReadZeroException both lead to another pass, with no delay in this loop.
          while (true)
          {
             try
             {
                // ReSharper disable once PossibleNullReferenceException
                var body = new GetKeyMsg(srcType,channelId, RsaCrypto.StringToByteArray(resId), pos);
                var msg = _keyMsg.Pack(body);

                var resp = await Request(msg, cancellationToken);

                switch (resp.MsgBody)
                {
                   case KeyInfo ki:
                      // The reply's Seq equals the request's, since RequestInternal matches on it,
                      // and it seeds the keystream. Because KeyInfo is a struct, the decrypted key
                      // exists only in this copy, which is the one cached and returned.
                      ki.DecryptKey(resp.Seq, _sessionKey);
                      SetLastResponse(srcType, resId, channelId, ki);

                      return ki;
                   case NAckMsg nack:
                      // Any Nack other than ServerBusy ends the loop, carrying the server's error
                      // code.
                      if (nack.ErrorCode != (int) KeyMsgErrorCode.ServerBusy)
                         throw new RemoteKeyMsgException(
                            "Error Code: " + nack.ErrorCode.ToString(CultureInfo.InvariantCulture) + " ResId: " +
                            resId + " Position: " + pos, nack.ErrorCode);
                      break;
                   default:
                      throw new RemoteKeyMsgException("GetKeyInfo: pos = " + pos);
                }
             }
             catch (ReadZeroException)
             {
             }
          }
       }

       /// <summary>
       /// Used for replies that should be a plain Ack: a Nack throws with its error code, and any
       /// body other than Ack throws.
       /// </summary>
       private void ProcessNormalResponse(IMsgBody msgBody)
       {
          switch (msgBody)
          {
             case NAckMsg nack:
                throw new RemoteKeyMsgException("Error Code: " + nack.ErrorCode.ToString(CultureInfo.InvariantCulture));
             case AckMsg ack:
                break;
             default:
                throw new RemoteKeyMsgException("unknown response");
          }
       }

       private byte[] GetNewSessionKey()
       {
          return RsaCrypto.GenPublicKey(8);
       }
       #endregion

       #region TCP

       public const int NormalTimeoutOfS = 10;
       public int TimeoutOfS;
       public const int ReconnectTimeoutOfS = 5;
       
       /// <summary>
       /// Single-entry cache, so a Set for a different source, resource or channel replaces the
       /// previous key. A default instance has a null resource id, so Get returns null for any
       /// non-null resId.
       /// </summary>
       private struct KeyInfoCache
       {
          private StoryDecrypt.SourceType _sourceType;
          private string _resId;
          private ulong _channelId;

          private StoryDecrypt.IKeyInfo _keyInfo;

          public void Set(StoryDecrypt.SourceType srcType, string resId, ulong channelId, StoryDecrypt.IKeyInfo keyInfo)
          {
             _sourceType = srcType;
             _resId = resId;
             _channelId = channelId;
             
             _keyInfo = keyInfo;
          }

          public StoryDecrypt.IKeyInfo Get(StoryDecrypt.SourceType srcType, string resId, ulong channelId)
          {
             if (srcType == _sourceType && resId.Equals(_resId, StringComparison.Ordinal) && channelId == _channelId)
             {
                return _keyInfo;
             }
             else
             {
                return null;
             }
          }
       }

       private byte[] _sessionKey;

       private Task<Msg> Request(Msg msg)
       {
          return Request(msg, CancellationToken.None);
       }

       private Task EnsureSession()
       {
          if (!_isSessionIdValid)
             return RestoreSession();

          return Task.FromResult<object>(null);
       }

       private async Task<Msg> Request(Msg msg, CancellationToken cancellationToken)
       {
          while (true)
          {
             try
             {

                await EnsureSession();

                var resp = await RequestInternal(msg, cancellationToken);

                return resp;
             }
             catch (Exception e)
             {
                // Cancellation requested through the caller's token ends the loop. Cancellations
                // not caused by the token are treated like timeouts and retried.
                if ((e is TaskCanceledException || e is OperationCanceledException) && cancellationToken.IsCancellationRequested)
                   throw;

                // Errors other than connection, timeout and cancellation are reported to Insights
                // as warnings and rethrown without a retry.
                if (!(e is ConnectKeyMsgException) &&
                    !(e is TimeoutKeyMsgException) &&
                    !(e is TaskCanceledException) &&
                    !(e is OperationCanceledException)
                   )
                {
                   Insights.Report(e, Insights.Severity.Warning);

                   throw;
                }
             }
             
             // Retried failures clear pending requests and wait 500 ms before the next attempt;
             // the delay throws if the token is cancelled.
             await Close();
             await Task.Delay(500,cancellationToken);
             cancellationToken.ThrowIfCancellationRequested();
          }
       }

       private async Task<Msg> RequestInternal(Msg msg, CancellationToken cancellationToken)
       {
          var tcs = new TaskCompletionSource<Msg>();

          // Seq values come from the shared counter, so a duplicate arises only after the 16-bit
          // wrap while an old request with that Seq is still pending.
          if (!_keyTaskSources.TryAdd(msg.Seq, tcs))
             throw new LocalKeyMsgException("the Seq number should be unique");

          _tcpClient.Send(msg.Serialize());

          while (true)
          {
             // Waits either for a frame read by this call or for another caller's loop to deliver
             // this request's reply through tcs.
             var respTask = await Task.WhenAny(_tcpClient.Receive(TimeSpan.FromSeconds(TimeoutOfS),cancellationToken), tcs.Task);
             try
             {
                var resp = await respTask;

                if (respTask != tcs.Task)
                {
                   // Each received frame is handed to whichever pending request owns its Seq,
                   // including this one.
                   if (_keyTaskSources.TryRemove(resp.Seq, out var onlyOne))
                      onlyOne.SetResult(resp);

                   // A default Msg from Receive counts as a lost connection. The session is
                   // restored first, and the ConnectKeyMsgException then lets Request retry.
                   if (resp.Equals(default(Msg)))
                   {
                      await RestoreSession();
                      throw new ConnectKeyMsgException("response msg is null");
                   }
                }
                // Frames that belong to other requests keep this loop reading until its own reply
                // arrives or the receive times out.
                if (resp.Seq == msg.Seq)
                {
                   // Puts the timeout back to NormalTimeoutOfS only if a reconnect had lowered it
                   // to ReconnectTimeoutOfS.
                   Interlocked.CompareExchange(ref TimeoutOfS, NormalTimeoutOfS, ReconnectTimeoutOfS);

                   return resp;
                }
             }
             catch (TimeoutException e)
             {
                // Removes its own entry so that a late reply with this Seq finds no entry;
                // cancelling tcs ends any wait on it.
                if (_keyTaskSources.TryRemove(msg.Seq, out tcs))
                   tcs.SetCanceled();
                throw new TimeoutKeyMsgException("request timeout", e);
             }
          }
       }

       private class ReadZeroException : Exception
       {
          public ReadZeroException()
          {
          }
       }

       /// <summary>
       /// Reads one frame: a 6-byte header, then BodyLen body bytes into the same buffer. ReadAsync
       /// may return fewer bytes than asked, hence the loops, and 0 bytes means the peer closed,
       /// which raises ReadZeroException. Parse and I/O errors become ConnectKeyMsgException so
       /// that Request retries them.
       /// </summary>
       private static async Task<Msg> _packageExtractor(NetworkStream stream)
       {
          var buffer = new byte[2048];
          try
          {
             var nBytes = 0;
             do
             {
                var count = await stream.ReadAsync(buffer, nBytes, KeyMsg.HeaderSize - nBytes);
                if (count == 0)
                {
                   throw new ReadZeroException();
                }

                nBytes += count;
             } while (nBytes < KeyMsg.HeaderSize);
             var msg = KeyMsg.ParseHeader(buffer);

             // A bodiless frame still goes through ParseBody, so its type is checked and an empty
             // body is parsed.
             if (msg.BodyLen == 0)
             {
                msg = KeyMsg.ParseBody(msg, new byte[0]);
                return msg;
             }

             var bodyLen = msg.BodyLen;
             nBytes = 0;
             do
             {
                var count = await stream.ReadAsync(buffer, nBytes, bodyLen - nBytes);
                if (count == 0)
                {
                   throw new ReadZeroException();
                }

                nBytes += count;
             } while (nBytes < bodyLen);

             msg = KeyMsg.ParseBody(msg, buffer);

             return msg;
          }
          catch (DeserializeKeyMsgException e)
          {
             throw new ConnectKeyMsgException("KeyMsgClient RecvMSg:", e);
          }
          catch (IOException e)
          {
             throw new ConnectKeyMsgException("KeyMsgClient RecvMSg:", e);
          }
       }
       #endregion
    }
}
