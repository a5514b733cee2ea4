/*
 * Tracks connection and login state and keeps the RPC link alive. Two pause tokens start paused
 * and are exposed as RpcConnected and UserLogined. RpcClient's Connected and Disconnecting events
 * resume and pause them. Init must run first: it creates User, then on a worker thread hooks those
 * events and starts an ActionBlock that runs GateKeeper pass after pass. Each pass reconnects when
 * needed and runs setup and login once per connection. It then pauses or resumes the story player
 * according to whether playing is allowed on the current network.
 */
using BraroNo.Helpers;
using StoryPlayer;
using StoryPlayer.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin;
using Xamarin.Forms;
using System.Threading.Tasks.Dataflow;

namespace BraroNo.Models
{
    public class Session
    {
        
		readonly PauseTokenSource _rpcPts;
		readonly PauseTokenSource _sessionPts;

        public PauseTokenSource RpcConnected { get; private set; }
        public PauseTokenSource UserLogined { get; private set; }

		SystemSettings _setting;
		public User User { get; private set; }
		readonly VersionUpdateHelper _updateHelper;
		readonly DBConn _db;

		/// <summary>
		/// Set by the Connected handler and cleared once setup and login succeed. While set,
		/// GateKeeper retries that sequence on each pass, and a reconnect does not send the
		/// AppLoading true message.
		/// </summary>
		bool _isLoginInFail;

		readonly Foundation _fd;
		public Task InitTask;

		/// <summary>
		/// The items are the delay before a pass, the connect-and-loop task, and the flag that
		/// records the player was paused by the network rule so it can be resumed later.
		/// </summary>
		ActionBlock<Tuple<TimeSpan, Task,bool>> _gatekeeper;

		public Session(Foundation fd)
		{
			_fd = fd;
			_db = fd.DefaultDb;
			_setting = fd.Settings;
			// Both start paused, so anything waiting on them blocks until the first connect and
			// login.
			_rpcPts = new PauseTokenSource
			{
				IsPaused = true
			};
			_sessionPts = new PauseTokenSource
			{
				IsPaused = true
			};
			_updateHelper = new VersionUpdateHelper(fd.AppUpdateClient);
			_isLoginInFail = false;
			RpcConnected = _rpcPts;
			UserLogined = _sessionPts;
        }

		public void Init()
		{
			User = new User(_db, _setting, _fd);
			// InitAsync runs synchronously, so Task.Run moves it off the caller's thread. User is
			// set first because GateKeeper calls User.RecoverOrRegister.
			InitTask = Task.Run(() => InitAsync());
		}

		public void InitAsync()
		{
			LoadSetting();
			_fd.RpcClient.Connected += (sender, args) =>
			{
				_rpcPts.IsPaused = false;
				_isLoginInFail = true;
			};
			// Pausing the login token as well makes its waiters block until setup succeeds again
			// on the next connection.
			_fd.RpcClient.Disconnecting += (sender, args) =>
			{
				_rpcPts.IsPaused = true;
				_sessionPts.IsPaused = true;
			};
			StartGateKeeper();
		}

		/// <summary>
		/// One pass of a polling loop. Every path posts the next pass about 100 ms later to the
		/// pass's own ActionBlock, which runs one pass at a time; once stopped, that block declines
		/// it, so a pass running at the stop neither throws nor feeds a block started after.
		/// </summary>
		async Task GateKeeper(ActionBlock<Tuple<TimeSpan, Task, bool>> gatekeeper, Tuple<TimeSpan, Task, bool> tuple)
		{
			if (tuple.Item1 > TimeSpan.Zero)
				await Task.Delay(tuple.Item1);
			// Stopped (and maybe started again) while this pass waited: it must not connect again.
			if (_gatekeeper != gatekeeper)
				return;

			var rpcTask = tuple.Item2;
			var rpcConnected = tuple.Item3;

			var sp = _fd.StoryPlayer;
			var IsconnectIng = _fd.RpcClient.IsConnected();
			// A network change while connected drops the connection and reconnects the story
			// player.
			if (IsconnectIng && _fd.CurrentNetWorkChange)
			{
				await _fd.RpcClient.Disconnect();
				if (sp != null)
				{
					try
					{
						await sp.ReConnectAsync();
					}
					catch(ObjectDisposedException)
					{
					}
					catch (Exception e)
					{
						Insights.Report(e);
					}
				}
			}

			// A connection still being made (its task not yet ended) is not dropped and made again.
			if (rpcTask == null || rpcTask.IsFaulted || !IsconnectIng && rpcTask.IsCompleted)
			{
				var exp = rpcTask?.Exception;
				if (exp != null)
				{
					// True only when there are inner exceptions and none is an I/O, connect or
					// deserialize failure, so expected network errors go unreported.
					var hasExcepted = exp.InnerExceptions?.Any(inner => inner is System.IO.IOException
																		|| inner is ConnectRpcException
																		|| inner is DeserializeRpcException) == false;
					if (hasExcepted)
						Insights.Report(exp);
				}
				await _fd.RpcClient.Disconnect();
				if (!_isLoginInFail)
				{
					MessagingCenter.Send<object, bool>(this, "AppLoading", true);
				}
				// The next pass, 100 ms later, checks this task's state.
				rpcTask = Task.Run(async () =>
				{
					await _fd.RpcClient.ConnectAsync();
					await _fd.RpcClient.Loop();
				});
				gatekeeper.Post(Tuple.Create(TimeSpan.FromMilliseconds(100d), rpcTask,rpcConnected));
				return;
			}

			// An RpcException leaves the flag set, so the sequence runs again on the next pass.
			// Other failures are reported and skip the player step below.
			if (_isLoginInFail)
			{
				try
				{
					await _updateHelper.Init();
					await _fd.RpcClient.ReportSrc(_fd.AppSource);
					await _fd.RpcClient.EnableCompress();
					await this.User.RecoverOrRegister();
					_sessionPts.IsPaused = false;

					MessagingCenter.Send<object, bool>(this, "AppLoading", false);
					_isLoginInFail = false;
				}
				catch (RpcException) { }
				catch(Exception e)
				{
					Insights.Report(e);
					gatekeeper.Post(Tuple.Create(TimeSpan.FromMilliseconds(100d), rpcTask, rpcConnected));
					return;
				}
			}

			try
			{
				// Where play is not allowed, the flag records that Pause returned true. Once play
				// is allowed, a set flag is cleared and Play is called once.
				if(sp!=null)
					if (!_fd.CanPlayInCurrentNetwork)
					{
						rpcConnected = rpcConnected || sp.Pause();
					}
					else if (rpcConnected)
					{
						rpcConnected = false;
						sp.Play();
					}
			}
			catch (Exception e)
			{
				Insights.Report(e, Insights.Severity.Warning);
			}
			
		gatekeeper.Post(Tuple.Create(TimeSpan.FromMilliseconds(100d), rpcTask, rpcConnected));
		}

		/// <summary>
		/// Complete makes the block decline later posts. Clearing the field lets StartGateKeeper
		/// create a new block.
		/// </summary>
		public void StopGateKeeper()
		{
			_gatekeeper?.Complete();
			_gatekeeper = null;
		}

		public void StartGateKeeper()
		{
			// Does nothing while a block already runs.
			if(_gatekeeper==null)
			{
				// Each pass posts to this captured block rather than to the field, which a stop
				// and restart may have replaced.
				ActionBlock<Tuple<TimeSpan, Task,bool>> gatekeeper = null;
				gatekeeper = _gatekeeper = new ActionBlock<Tuple<TimeSpan, Task,bool>>(async tpl =>
				{
					try
					{
						await GateKeeper(gatekeeper, tpl);
					}
					catch (Exception e)
					{
						Insights.Report(e);
						// After an unexpected failure, the loop restarts with no task, so the next
						// pass connects again.
						gatekeeper.Post(Tuple.Create<TimeSpan, Task,bool>(TimeSpan.Zero, null,false));
					}
				});
				// The first pass runs at once with no task, which makes it connect.
				_gatekeeper.Post(Tuple.Create<TimeSpan, Task, bool>(TimeSpan.Zero, null, false));
			}
		}

		void LoadSetting()
		{
			_setting = _fd.Settings;
		}

		public void SaveSetting()
		{
			_setting.Save(_db);
		}

		async Task ConnectAndLoop()
		{
			await _fd.RpcClient.ConnectAsync();
			await _fd.RpcClient.Loop();
		}
	}
}
