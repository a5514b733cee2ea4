/*
 * Wraps a MessagePack RPC client, taken from the Xamarin DependencyService, in typed methods that
 * turn server calls into app models. Every call runs through a pipeline that CallAsync builds.
 * First, HandleCache looks up SimpleObjectCache by method and arguments. Next, HandleErrorAndRetry
 * waits on a session login or connection signal and retries after transport failures. Then
 * RealCallAsyncInternal unwraps the [error, value] reply. Last, a per-method parse function
 * converts the raw objects. Connected and Disconnecting fire around connect and disconnect, and
 * server notifications are re-raised through RpcNotifyEventHandler. EnableCompress agrees a zlib
 * dictionary with the server and installs it on the client.
 */
using StoryDecrypt;
using StoryPlayer;
using StoryPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using BraroNo.Component;
using BraroNo.Models;

namespace BraroNo.Helpers {
	public class RpcHelper {
		public event EventHandler Connected;
		public event EventHandler Disconnecting;
		public event EventHandler<RpcNotify> RpcNotifyEventHandler;
		/// <summary>
		/// The single client behind every call in this class; its host, port and notification hook
		/// are set once in the constructor.
		/// </summary>
		private readonly IMsgPackRpcClient _rpcCall;

		public RpcHelper() {
			_rpcCall = DependencyService.Get<IMsgPackRpcClient>();
			_rpcCall.Host = UriManager.RpcHost;
			_rpcCall.Port = UriManager.RpcPort;
			// Forwards notifications with the client as sender, not this helper, so handlers see
			// the raw client object.
			_rpcCall.RpcNotifyEventHandle += (sender, notify) => RpcNotifyEventHandler?.Invoke(sender, notify);
		}

		/// <summary>
		/// Connected is raised only after the client's connect finishes; if ConnectAsync throws,
		/// the event does not fire.
		/// </summary>
		public async Task ConnectAsync() {
			await _rpcCall.ConnectAsync();
			Connected?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Disconnecting fires before the client disconnects, so handlers run while the connection
		/// is still up. The retry wrapper also calls this, so the event fires on every failed
		/// attempt too.
		/// </summary>
		public async Task Disconnect() {
			Disconnecting?.Invoke(this, new EventArgs());
			await _rpcCall.DisconnectAsync();
		}

		public Boolean IsConnected() {
			return _rpcCall.IsConnected();
		}

		/// <summary>
		/// Installs the zlib dictionary on the client; EnableCompress calls this with the
		/// dictionary it settles on.
		/// </summary>
		public void SetDictionary(Byte[] dictionary) {
			_rpcCall.ZlibDictionary = dictionary;
		}

		public Task Loop() {
			return _rpcCall.Loop();
		}

		/// <summary>
		/// Decides which session signal gates a call. The listed methods return false and only wait
		/// for the connection, since they are used to reach a logged-in state or to set up the
		/// link. Any other name, for example "ping", returns true and waits for login.
		/// </summary>
		private Boolean IsMustAutoLogin(String method) {
			switch (method) {
				case "quick_register_user":
				case "recover_login":
				case "create_user_baby":
				case "get_user_profile":
				case "get_user_babies":
				case "set_current_baby":
				case "check_my_version":
				case "ec":
				case "src":
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// Composes the pipeline from the outside in: cache, then wait and retry, then the raw call
		/// plus parseFunc. For example, CallAsync("version", Ident&lt;String&gt;)() looks up
		/// ("version", no args) in the cache, waits for login, calls the server, casts the value
		/// and caches it. Parse exceptions happen inside the retry wrapper. Every caller in this
		/// class uses the default expire.
		/// </summary>
		private RpcCall<TResult> CallAsync<TResult>(String method, Func<object, TResult> parseFunc, Int32 expire = 0) {
			return HandleCache(method,
				HandleErrorAndRetry(IsMustAutoLogin(method), async mdparams => {
					var result = await RealCallAsyncInternal(method, mdparams);
					return parseFunc(result);
				}), expire);
		}

		/// <summary>
		/// Parse function for calls whose reply is ignored; those calls therefore yield null.
		/// </summary>
		private static readonly Func<object, object> Null = o => null;
		private RpcCall<object> CallAsync(String method) {
			return CallAsync(method, Null);
		}

		/// <summary>
		/// A null cache hit counts as a miss, so replies parsed to null go to the server on every
		/// call. A hit is cast straight to TResult, which relies on each method name always storing
		/// the same result type. If next throws, nothing is inserted.
		/// </summary>
		private RpcCall<TResult> HandleCache<TResult>(String method, RpcCall<TResult> next, Int32 expire) {
			return async mdparams => {
				var cache = SimpleObjectCache.Instance;
				var cacheResult = cache.Get(method, mdparams);
				if (cacheResult != null) {
					return (TResult)cacheResult;
				}
				var result = await next(mdparams);
				cache.Insert(method, mdparams, result, expire);
				return result;
			};
		}

		/// <summary>
		/// Declared with params so a built pipeline can be invoked inline, as in
		/// CallAsync("change_pwd")(oldPwd, newPwd).
		/// </summary>
		private delegate Task<TResult> RpcCall<TResult>(params object[] mdparams);
		private RpcCall<TResult> HandleErrorAndRetry<TResult>(Boolean isMustLogin, RpcCall<TResult> next) {
			// The session signals are read each time a pipeline is built, that is, on every
			// CallAsync invocation. RpcConnected gates connection-only methods and UserLogined
			// gates all others.
			var session = ((App)App.Current).Foundation.Session;
			var isDisconnected = session.RpcConnected;
			var isNoLogin = session.UserLogined;
			return async mdparams => {
				// The loop ends only by returning a result or by an exception the filter below
				// does not catch; those, such as the remote and app-level errors, reach the caller
				// unchanged.
				while (true) {
					if (isMustLogin) {
						await isNoLogin.Token.WaitWhilePausedAsync();
					} else {
						await isDisconnected.Token.WaitWhilePausedAsync();
					}
					try {
						var result = await next(mdparams);
						return result;
					} catch (Exception e) when (e is ConnectRpcException || e is DeserializeRpcException || e is TimeoutRpcException) {
						// After a connection, deserialization or timeout failure, the helper
						// disconnects and loops back to wait on the same signal. It then sends the
						// call again with the same arguments.
						await Disconnect();
					}
				}
			};
		}

		/// <summary>
		/// Expects the reply to be a two-element array of [errorCode, value]. A null reply throws
		/// RemoteRpcException. For example, a reply of [5, x] throws
		/// AppLevelRpcException.FromCode(5), while [null, x] returns x.
		/// </summary>
		private async Task<object> RealCallAsyncInternal(String method, params object[] mdparams) {
			var result = await (Task<object>)_rpcCall.CallAsync(method, mdparams);
			if (result == null) {
				throw new RemoteRpcException(method);
			}
			var parseResult = (object[])result;
			if (parseResult[0] != null) {
				throw AppLevelRpcException.FromCode(Convert.ToInt32(parseResult[0]));
			}
			return parseResult[1];
		}

		/// <summary>
		/// Builds a parse function for calls that reply with null on success. A non-null reply is
		/// passed as a string (null if it is not a string) to newException, and the result is
		/// thrown.
		/// </summary>
		private static Func<object, object> CheckNull(Func<string, Exception> newException) {
			return result => {
				if (result != null) {
					throw newException(result as string);
				}
				return null;
			};
		}

		/// <summary>
		/// Plain cast parse function; a reply of another type throws InvalidCastException.
		/// </summary>
		private static T Ident<T>(object o) => (T)o;

		public async Task Ping() {
			await CallAsync("ping")();
		}

		public async Task<String> Version() {
			var result = await CallAsync("version", Ident<String>)();
			return result;
		}

		/// <summary>
		/// Reply shape is [systemVersion, [entry...]], where each entry is a map with channel,
		/// version, url and a changes string array. Only version is null-checked, and it is checked
		/// before any call is made.
		/// </summary>
		public async Task<Tuple<string, List<VersionInfo>>> CheckMyVersion(string platform, string verChannel, string sysVersion, string version) {
			if (version == null) {
				throw new ArgumentNullException(nameof(version));
			}
			var result = await CallAsync("check_my_version", result => {
				var parseResult = (Object[])result;
				var systemVersion = (String)parseResult[0];
				var versionInfoParseResult = (object[])parseResult[1];
				var versionInfoCount = versionInfoParseResult.Count();
				var versinoInfos = new List<VersionInfo>(versionInfoCount);
				for (int i = 0; i < versionInfoCount; ++i) {
					var versionInfoItemParseResult = (Dictionary<Object, Object>)versionInfoParseResult[i];
					var versionInfo = new VersionInfo {
						Channel = (string)versionInfoItemParseResult["channel"],
						Verison = (string)versionInfoItemParseResult["version"],
						Url = (string)versionInfoItemParseResult["url"]
					};
					var changesParseResult = (Object[])versionInfoItemParseResult["changes"];
					versionInfo.Changes = new List<string>(changesParseResult.Cast<string>());
					versinoInfos.Add(versionInfo);
				}
				return new Tuple<String, List<VersionInfo>>(systemVersion, versinoInfos);
			})(platform, verChannel, sysVersion, version);
			return result;
		}

		public async Task<IEnumerable<AppNews>> PullNews(bool debug_only) {
			var result = await CallAsync("pull_news", AppNews.ParseFromRpcResult)(debug_only);
			return result;
		}

		/// <summary>
		/// Skips the call for null or empty input. RemoteMethodNotFound is swallowed, so a server
		/// without this method is treated as success.
		/// </summary>
		public async Task ReportSrc(String src) {
			if (string.IsNullOrEmpty(src)) {
				return;
			}
			try {
				await CallAsync("src")(src);
			} catch (RemoteMethodNotFound) { }
		}

		public async Task<Byte[]> QuickRegisterUser() {
			var result = await CallAsync("quick_register_user", Ident<Byte[]>)();
			return result;
		}

		/// <summary>
		/// The reply is a single account map; Sid is not in it, so it is copied from the argument
		/// after parsing.
		/// </summary>
		public async Task<AccountInfo> RecoverLogin(byte[] sessionId) {
			var result = await CallAsync("recover_login", result => {
				var accountInfo = new AccountInfo();
				var sessionAccountInfo = (Dictionary<object, object>)result;
				// A null baby_id becomes a null CurrentBabyId, not zero.
				accountInfo.CurrentBabyId = ConvertObjToNullableInt(sessionAccountInfo["baby_id"]);
				accountInfo.TempUser = (Boolean)sessionAccountInfo["temp"];
				accountInfo.UserName = (String)sessionAccountInfo["user"];
				return accountInfo;
			})(sessionId);
			result.Sid = sessionId;
			return result;
		}

		/// <summary>
		/// Unlike RecoverLogin, the reply is [sid, accountMap], and Sid comes from the server.
		/// </summary>
		public async Task<AccountInfo> UserLogin(string uname, byte[] pwdS) {
			var result = await CallAsync("user_login_s", result => {
				var parseResult = (object[])result;
				var accountInfo = new AccountInfo() {
					Sid = (byte[])parseResult[0],
				};
				var sessionAccountInfo = (Dictionary<object, object>)parseResult[1];
				accountInfo.CurrentBabyId = ConvertObjToNullableInt(sessionAccountInfo["baby_id"]);
				accountInfo.TempUser = (Boolean)sessionAccountInfo["temp"];
				accountInfo.UserName = (String)sessionAccountInfo["user"];
				return accountInfo;
			})(uname, pwdS);
			return result;
		}

		public async Task<bool> IsUserNameAvailable(string uname) {
			var result = await CallAsync("is_user_name_available", Ident<Boolean>)(uname);
			return result;
		}

		public async Task ChangePwd(byte[] oldPwd, byte[] newPwd) {
			await CallAsync("change_pwd")(oldPwd, newPwd);
		}

		public async Task CompleteNamePwd(string uname, byte[] pwd) {
			await CallAsync("complete_name_pwd")(uname, pwd);
		}

		/// <summary>
		/// A null birthday maps to CustomDatePicker.MagicNotSetDate. An unparsable string maps to
		/// DateTime.MinValue, so callers can tell unset apart from bad. Convert.ToDateTime parses
		/// with the current culture.
		/// </summary>
		public async Task<UserProfile> GetUserProfile() {
			var result = await CallAsync("get_user_profile", result => {
				var userProfile = new UserProfile();
				var parseResult = (Dictionary<object, object>)result;
				userProfile.RealName = (String)parseResult["real_name"];
				try {
					if (parseResult["birthday"] == null) {
						userProfile.Birthday = CustomDatePicker.MagicNotSetDate;
					} else {
						userProfile.Birthday = Convert.ToDateTime((string)parseResult["birthday"]);
					}
				} catch (FormatException) {
					userProfile.Birthday = DateTime.MinValue;
				}
				return userProfile;
			})();
			return result;
		}

		public async Task EditUserProfile(UserProfile profile) {
			await CallAsync("edit_user_profile")(profile.ToRpcClass());
		}

		/// <summary>
		/// The icon is optional and arrives as [ident bytes, url]. contrib_counters is an array of
		/// [type, count] pairs; a null array would throw in the foreach.
		/// </summary>
		public async Task<UserPubInfo> UserPubInfo(int userId) {
			var result = await CallAsync("user_pub_info", result => {
				var pubInfo = (Dictionary<object, object>)result;
				var user = new UserPubInfo {
					Name = (string)pubInfo["display_name"],
					Intro = (string)pubInfo["intro"],
					WechatName = (string)pubInfo["pub_wechat_name"],
					WechatAccount = (string)pubInfo["pub_wechat_account"],
					WechatId = (string)pubInfo["pub_wechat_id"]
				};
				if (pubInfo["icon"] != null) {
					var icon = (object[])pubInfo["icon"];
					user.Icon = new ImgInfo {
						Ident = (byte[])icon[0],
						Url = (string)icon[1]
					};
				}
				// Creates the list only when the model's initializer left it null, so any entries
				// it already holds are kept and appended to.
				if (user.ContribCounters == null) {
					user.ContribCounters = new List<ContribCounter>();
				}
				var contribCounters = (object[])pubInfo["contrib_counters"];
				foreach (object[] element in contribCounters) {
					user.ContribCounters.Add(new ContribCounter {
						Type = (string)element[0],
						Count = Convert.ToInt32(element[1])
					});
				}
				return user;
			})(userId);
			return result;
		}

		/// <summary>
		/// The reply is an array of maps. Casting a null image yields null, so entries without an
		/// image keep a null Icon.
		/// </summary>
		public async Task<List<ContribMedia>> UserContribMedia(int userId, string contribType) {
			var result = await CallAsync("user_contrib_media", result => {
				var parseResult = (Object[])result;
				var contribMedias = new List<ContribMedia>();
				foreach (Dictionary<object, object> element in parseResult) {
					var contribMedia = new ContribMedia {
						Type = (string)element["type"],
						Id = Convert.ToInt32(element["id"])
					};
					var icon = (object[])element["image"];
					if (icon != null) {
						contribMedia.Icon = new ImgInfo {
							Ident = (byte[])icon[0],
							Url = (string)icon[1]
						};
					}
					contribMedias.Add(contribMedia);
				}
				return contribMedias;
			})(userId, contribType);
			return result;
		}

		public async Task RegisterKado(string kadoIdent) {
			await CallAsync("register_kado")(kadoIdent);
		}

		/// <summary>
		/// The reply is a flat array of strings, each wrapped as the Id of a new item.
		/// </summary>
		public async Task<List<GartaBexInfo>> MyKadoList() {
			var result = await CallAsync("my_kado_list", result => {
				var parseResult = (Object[])result;
				var efIds = parseResult.Select(o => new GartaBexInfo {
					Id = (String)o
				});
				return efIds.ToList();
			})();
			return result;
		}

		public async Task<MyMembership> MyMembership() {
			var result = await CallAsync("my_membership", Models.MyMembership.FromRpc)();
			return result;
		}

		/// <summary>
		/// The reply is [error, detail]. A non-empty error gives (false, error); otherwise the
		/// result is (true, detail). For example, ["x", null] gives (false, "x") and [null, "y"]
		/// gives (true, "y").
		/// </summary>
		private static Tuple<Boolean, String> ParseCouponInfo(object result) {
			var cps = (Object[])result;
			var ev = cps[0] as String;
			var dv = cps[1] as String;
			if (!String.IsNullOrEmpty(ev)) {
				return Tuple.Create(false, ev);
			} else {
				return Tuple.Create(true, dv);
			}
		}

		public async Task<Tuple<bool, String>> CouponPrecheck(string id) {
			var result = await CallAsync("coupon_precheck", ParseCouponInfo)(id);
			return result;
		}

		public async Task<Tuple<bool, String>> CouponApply(string id) {
			var result = await CallAsync("coupon_apply", ParseCouponInfo)(id);
			return result;
		}

		/// <summary>
		/// The birthday is sent as yyyy-MM-dd without a check against MagicNotSetDate, unlike
		/// EditUserBaby. Dialects are always sent empty, and the reply is converted to the new baby
		/// id.
		/// </summary>
		public async Task<int> CreateUserBaby(BabyInfo info) {
			if (info == null) {
				throw new ArgumentNullException(nameof(info));
			}
			var userBaby = new UserBaby {
				name = info.Name,
				birthday = info.Birthday.Date.ToString("yyyy-MM-dd"),
				gender = ConvertGenderTypeToStr(info.Gender),
				languages = ConvertLanguagesStrToArray(info.Languages),
				dialects = new String[] { }
			};
			var result = await CallAsync("create_user_baby", Convert.ToInt32)(userBaby);
			return result;
		}

		/// <summary>
		/// Returns null when the server replies null; otherwise the reply is converted to int.
		/// </summary>
		public async Task<int?> DropUserBaby(int babyId) {
			var result = await CallAsync("drop_user_baby", o => o != null ? new int?(Convert.ToInt32(o)) : null)(babyId);
			return result;
		}

		/// <summary>
		/// A birthday equal to MagicNotSetDate is sent as null, so the server never receives the
		/// placeholder date.
		/// </summary>
		public async Task EditUserBaby(BabyInfo info) {
			if (info == null) {
				throw new ArgumentNullException(nameof(info));
			}
			var userBaby = new UserBaby {
				baby_id = info.BabyId,
				name = info.Name,
				birthday = info.Birthday != CustomDatePicker.MagicNotSetDate ? info.Birthday.Date.ToString("yyyy-MM-dd") : null,
				gender = ConvertGenderTypeToStr(info.Gender),
				languages = ConvertLanguagesStrToArray(info.Languages),
				dialects = new String[] { }
			};
			await CallAsync("edit_user_baby")(userBaby);
		}

		public async Task<BabyInfo[]> GetUserBabies() {
			var result = await CallAsync("get_user_babies", ParseGetUserBabiesResult)();
			return result;
		}

		/// <summary>
		/// Entries with a null baby_id leave a null slot that is filtered out at the end. For
		/// example, three entries where the second has no id produce a two-element array. Birthday
		/// handling matches GetUserProfile, and languages are joined with '-'.
		/// </summary>
		private static BabyInfo[] ParseGetUserBabiesResult(object result) {
			var parseResult = (Object[])result;
			var babyInfos = new BabyInfo[parseResult.Length];
			for (int i = 0; i < parseResult.Length; ++i) {
				var babyInfo = (Dictionary<object, object>)parseResult[i];
				babyInfos[i] = new BabyInfo();
				var babyId = ConvertObjToNullableInt(babyInfo["baby_id"]);
				if (!babyId.HasValue) {
					babyInfos[i] = null;
					continue;
				}
				babyInfos[i].BabyId = babyId.Value;
				babyInfos[i].Name = (string)babyInfo["name"];
				try {
					if (babyInfo["birthday"] == null) {
						babyInfos[i].Birthday = CustomDatePicker.MagicNotSetDate;
					} else {
						babyInfos[i].Birthday = Convert.ToDateTime((string)babyInfo["birthday"]);
					}
				} catch (FormatException) {
					babyInfos[i].Birthday = DateTime.MinValue;
				}
				babyInfos[i].Gender = ConvertStrToGenderType((string)babyInfo["gender"]);
				var languagesParseResult = (Object[])babyInfo["languages"];
				var languagesCount = languagesParseResult.Count();
				var languages = new string[languagesCount];
				for (int j = 0; j < languagesCount; ++j) {
					languages[j] = (String)languagesParseResult[j];
				}
				babyInfos[i].Languages = ConvertLanguagesArrayToStr(languages);
			}
			return babyInfos.Where(info => info != null).ToArray();
		}

		/// <summary>
		/// Rejects null before any call; this method only waits for the connection, not for login.
		/// </summary>
		public async Task SetCurrentBaby(String name) {
			if (name == null) {
				throw new ArgumentNullException(nameof(name));
			}
			await CallAsync("set_current_baby")(name);
		}

		public async Task<List<ChannelInfo>> ListChannels() {
			var result = await CallAsync("list_channels", ChannelInfo.ParseFromTableHeadAndBody)();
			return result;
		}

		/// <summary>
		/// Negative ids are rejected locally before any call is made.
		/// </summary>
		public async Task<List<PlayQueueInfo>> PlayQueueOfChannel(int channelId) {
			if (channelId < 0) {
				throw new ArgumentOutOfRangeException(nameof(channelId));
			}
			var result = await CallAsync("play_queue_of_channel", PlayQueueInfo.ParseFromTableHeadAndBody)(channelId);
			return result;
		}

		public async Task<List<PlayQueueInfo>> PlayQueueOfBabyChannel() {
			var result = await CallAsync("play_queue_of_baby_channel", PlayQueueInfo.ParseFromTableHeadAndBody)();
			return result;
		}

		public async Task<List<PlayQueueInfo>> PlayQueueOfWhatIsNew() {
			var result = await CallAsync("play_queue_of_what_is_new", PlayQueueInfo.ParseFromTableHeadAndBody)();
			return result;
		}

		/// <summary>
		/// The source is sent as a (sourceType as int, channelId) pair. The initiative argument is
		/// appended only when ci is not NONE, so the server receives either two or three arguments;
		/// PqMarkEnd and PqMarkSkip follow the same rule.
		/// </summary>
		public async Task PqMarkStart(SourceType srcType, int? channelId, int mediaId, ContentInitiative ci = ContentInitiative.NONE) {
			if (ci == ContentInitiative.NONE) {
				await CallAsync("pq_mark_start")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId);
			} else {
				await CallAsync("pq_mark_start")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId, RpcParseHelper.CovertInitiative(ci));
			}
		}

		public async Task PqMarkEnd(SourceType srcType, int? channelId, int mediaId, ContentInitiative ci = ContentInitiative.NONE) {
			if (ci == ContentInitiative.NONE) {
				await CallAsync("pq_mark_end")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId);
			} else {
				await CallAsync("pq_mark_end")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId, RpcParseHelper.CovertInitiative(ci));
			}
		}

		/// <summary>
		/// lastTimeBalance comes right after mediaId, and the optional initiative comes last.
		/// </summary>
		public async Task PqMarkSkip(SourceType srcType, int? channelId, int mediaId, double lastTimeBalance, ContentInitiative ci = ContentInitiative.NONE) {
			if (ci == ContentInitiative.NONE) {
				await CallAsync("pq_mark_skip")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId, lastTimeBalance);
			} else {
				await CallAsync("pq_mark_skip")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId, lastTimeBalance, RpcParseHelper.CovertInitiative(ci));
			}
		}

		public async Task PqMarkFailSkip(SourceType srcType, int? channelId, int? mediaId) {
			await CallAsync("pq_mark_fail_skip")(Tuple.Create<object, object>((Int32)srcType, channelId), mediaId);
		}

		/// <summary>
		/// curId is always sent, as null when omitted.
		/// </summary>
		public async Task PqSetTemp(Int32[] mediaIds, Int32? curId = null) {
			await CallAsync("pq_set_temp")(mediaIds, curId);
		}

		public async Task PqSetCurrentPos(Int32 curPos) {
			await CallAsync("pq_set_current_pos")(curPos);
		}

		/// <summary>
		/// A null reply gives null; null results are never cached, so each such lookup reaches the
		/// server again.
		/// </summary>
		public async Task<MediaProductInfo> MediaProductDetails(int mediaProductId) {
			var result = await CallAsync("media_product_details", o => {
				if (o != null) {
					return MediaProductInfo.ParseFromObjectMap(o);
				} else {
					return null;
				}
			})(mediaProductId);
			return result;
		}

		public async Task<MediaInstDetail> MediaInstDetails(int mediaFileInstId) {
			var result = await CallAsync("media_inst_details", o => {
				if (o != null) {
					return MediaInstDetail.ParseFromObjectMap(o);
				} else {
					return null;
				}
			})(mediaFileInstId);
			return result;
		}

		/// <summary>
		/// Select is lazy, so products are parsed each time the result is enumerated, and parse
		/// errors surface at enumeration rather than inside this call.
		/// </summary>
		public async Task<IEnumerable<MediaProductInfo>> GetSuggestProducts(int mediaProductId) {
			var result = await CallAsync("suggest_media_for_media",
				 o => ((Object[])o).Select(product => MediaProductInfo.ParseFromObjectMap(product)))(mediaProductId);
			return result;
		}

		public async Task<List<PlayQueueInfo>> QueryMediaSummaries(int[] instIds) {
			var result = await CallAsync("some_media_inst_summaries", PlayQueueInfo.ParseFromTableHeadAndBody)(instIds);
			return result;
		}

		/// <summary>
		/// A null contribType returns null without any call. The server argument order is limit,
		/// offset, contribType, which differs from this method's parameter order.
		/// </summary>
		public async Task<UsersWithType> UserWithMediaContribType(string contribType, int limit, int offset) {
			if (contribType == null) {
				return null;
			}
			var result = await CallAsync("user_with_media_contrib_type", ParseUserWithMediaContribTypeResult)(limit, offset, contribType);
			return new UsersWithType {
				ContribType = contribType,
				Users = new System.Collections.ObjectModel.ObservableCollection<UserWithTypeItem>(result.Item1),
				TotalCount = result.Item2
			};
		}

		/// <summary>
		/// The reply is [users[], totalCount]. Each user map carries an optional [ident, url] icon,
		/// and the count is converted with Convert.ToInt32.
		/// </summary>
		private static Tuple<UserWithTypeItem[], int> ParseUserWithMediaContribTypeResult(object result) {
			var parseResult = (Object[])result;
			var users = ((Object[])parseResult[0]).Select(o => {
				var user = (Dictionary<object, object>)o;
				var userWithTypeItem = new UserWithTypeItem {
					UserId = Convert.ToInt32(user["user_id"]),
					DisplayName = (String)user["display_name"],
				};
				var icon = (object[])user["icon"];
				if (icon != null) {
					userWithTypeItem.Icon = new ImgInfo {
						Ident = (Byte[])icon[0],
						Url = (String)icon[1]
					};
				}
				userWithTypeItem.Count = Convert.ToInt32(user["count"]);
				return userWithTypeItem;
			}).ToArray();
			return Tuple.Create(users, Convert.ToInt32(parseResult[1]));
		}

		/// <summary>
		/// A null contribType returns null without any call. The reply is [mediaTable, totalCount],
		/// and arguments are sent as limit, offset, userId, contribType.
		/// </summary>
		public async Task<MediasByUserContrib> MediaInstByUserContrib(int userId, string contribType, int limit, int offset) {
			if (contribType == null) {
				return null;
			}
			var result = await CallAsync("media_inst_by_user_contrib", result => {
				var parseResult = (Object[])result;
				var mediaList = new MediaList {
					Medias = PlayQueueInfo.ParseFromTableHeadAndBody(parseResult[0]),
					TotalCount = Convert.ToInt32(parseResult[1])
				};
				return new MediasByUserContrib {
					ContribType = contribType,
					MediaList = mediaList
				};
			})(limit, offset, userId, contribType);
			return result;
		}

		public async Task<System.Collections.ObjectModel.ObservableCollection<MediaCountByDialect>> MediaCountByDialect() {
			var result = await CallAsync("media_count_by_dialect", ParseMediaCountByDialectResult)();
			return result;
		}

		/// <summary>
		/// Same shape and null rule as MediaInstByUserContrib, keyed by dialect instead of user.
		/// </summary>
		public async Task<MediasByDialect> MediaInstByDialect(string dialect, int limit, int offset) {
			if (dialect == null) {
				return null;
			}
			var result = await CallAsync("media_inst_by_dialect", result => {
				var parseResult = (Object[])result;
				var mediaList = new MediaList {
					Medias = PlayQueueInfo.ParseFromTableHeadAndBody(parseResult[0]),
					TotalCount = Convert.ToInt32(parseResult[1])
				};
				return new MediasByDialect {
					Dialect = dialect,
					MediaList = mediaList
				};
			})(limit, offset, dialect);
			return result;
		}

		/// <summary>
		/// Entries that RpcParseHelper.DictContainKeys rejects for code, name and count are skipped
		/// rather than failing the whole list.
		/// </summary>
		private static System.Collections.ObjectModel.ObservableCollection<MediaCountByDialect> ParseMediaCountByDialectResult(object result) {
			var collection = new System.Collections.ObjectModel.ObservableCollection<MediaCountByDialect>();
			var mediaInstByDialectParseResult = (Object[])result;
			string[] keys = { "code", "name", "count" };
			foreach (var item in mediaInstByDialectParseResult.Select(RpcParseHelper.ObjectToDict).Where(dict => RpcParseHelper.DictContainKeys(dict, keys))) {
				collection.Add(new MediaCountByDialect {
					Code = Convert.ToString(item["code"]),
					Count = Convert.ToInt32(item["count"]),
					Title = Convert.ToString(item["name"]),
				});
			}
			return collection;
		}

		/// <summary>
		/// Cast throws if any title is not a string.
		/// </summary>
		public async Task<string[]> ListPlayListTitles() {
			var result = await CallAsync("list_pl_title", result => {
				var o = (Object[])result;
				if (o.Length == 0) {
					return new string[] { };
				}
				return o.Cast<String>().ToArray();
			})();
			return result;
		}

		public async Task<PlayList> GetPlayListItems(string title = "") {
			var result = await CallAsync("get_pl_items", result => {
				var o = (Dictionary<object, object>)result;
				return new PlayList {
					PlayListId = Convert.ToInt32(o["play_list_id"]),
					Title = (string)o["title"],
					ItemList = PlayQueueInfo.ParseFromTableHeadAndBody(o["item_list"])
				};
			})(title);
			return result;
		}

		/// <summary>
		/// The server takes title first and instId second, the reverse of this method's parameters.
		/// </summary>
		public async Task AddItemToPlayList(Int32 instId, string title = "") {
			await CallAsync("append_to_pl")(title, instId);
		}

		public async Task<bool> IfBabyBookmarkMediaInst(Int32 instId) {
			bool result = await CallAsync("if_baby_bookmark_media_inst", Ident<Boolean>)(instId);
			return result;
		}

		public async Task BabyBookmarkMediaInst(Int32 instId) {
			await CallAsync("baby_bookmark_media_inst")(instId);
		}

		public async Task BabyUnBookmarkMediaInst(Int32 instId) {
			await CallAsync("baby_unbookmark_media_inst")(instId);
		}

		public async Task<List<GMediaId>> GetBabyBookmarks() {
			var result = await CallAsync("baby_bookmarked_media", GMediaId.ParseFromTableHeadAndBody)();
			return result;
		}

		/// <summary>
		/// expire is passed through unchanged to the server.
		/// </summary>
		public async Task BlacklistAddMedia(GMediaId gmId, Int64 expire) {
			await CallAsync("my_blacklist_add_media")(gmId.ToRpcClass(), expire);
		}

		public async Task BlacklistDelMedia(GMediaId gmId) {
			await CallAsync("my_blacklist_del_media")(gmId.ToRpcClass());
		}

		public async Task<List<BlackListItem>> GetBlacklist() {
			var result = await CallAsync("my_blacklist_of_media", BlackListItem.ParseFromRpcResult)();
			return result;
		}

		public async Task<PlayHistory> GetPlayHistory(int limit, int offset) {
			var result = await CallAsync("baby_play_media_history", PlayHistory.ParseFromRpcResult)(limit, offset);
			return result;
		}

		public async Task<Tuple<List<GMediaId>, Int32>> SearchMediaSimple(Int32 limit, Int32 offset, String keyword) {
			var result = await CallAsync("search_media_simple", GMediaId.ParseSimpleSearchResult)(limit, offset, keyword);
			return result;
		}

		public async Task<List<GartaBexMachineDir>> GetGartaBexMachineDirs() {
			var result = await CallAsync("gartabex_machine_list_dir", GartaBexMachineDir.ParseFromObjectMap)();
			return result;
		}

		public async Task<List<PlayQueueInfo>> GetDirInstances(string dirTitle) {
			var result = await CallAsync("gartabex_machine_get_one_dir", GartaBexMachineDir.ParseDirInstances)(dirTitle);
			return result;
		}

		public async Task<List<StoryCategoryTree>> GetCategories() {
			var result = await CallAsync("media_dir_forest", StoryCategoryTree.ParseRpcResult)();
			return result;
		}

		/// <summary>
		/// The reply must be [mediaTable, totalCount]; any other length throws RpcException from
		/// the parse step.
		/// </summary>
		public async Task<Tuple<List<PlayQueueInfo>, Int32>> GetCategorysInstances(Int32 limit, Int32 offset, String[] path, String orderType) {
			var result = await CallAsync("list_media_of_dir", result => {
				var parseResult = (Object[])result;
				if (parseResult.Length != 2) {
					throw new RpcException("Not Expect Result");
				}
				return Tuple.Create(PlayQueueInfo.ParseFromTableHeadAndBody(parseResult[0]), Convert.ToInt32(parseResult[1]));
			})(limit, offset, path, orderType);
			return result;
		}

		/// <summary>
		/// Same reply check as GetCategorysInstances; arguments are sent in parameter order.
		/// </summary>
		public async Task<Tuple<List<PlayQueueInfo>, Int32>> GetMediaBySysLabelAttr(Int32 limit, Int32 offset, String[] sysLabels, String attrCriterion, String orderType) {
			var result = await CallAsync("search_media_sl_attr", result => {
				var parseResult = (Object[])result;
				if (parseResult.Length != 2) {
					throw new RpcException("Not Expect Result");
				}
				return Tuple.Create(PlayQueueInfo.ParseFromTableHeadAndBody(parseResult[0]), Convert.ToInt32(parseResult[1]));
			})(limit, offset, sysLabels, attrCriterion, orderType);
			return result;
		}

		public async Task<IEnumerable<String>> GetUserSysLabel() {
			// Lazy Select, so labels are converted on each enumeration.
			var result = await CallAsync("get_user_sys_label", o => ((Object[])o).Select(label => Convert.ToString(label)))();
			return result;
		}

		/// <summary>
		/// Loads the stored dictionary and sends its MD5, or null when none is stored, via "ec",
		/// which only needs a connection. A non-null reply is a zlib-compressed dictionary that is
		/// decompressed and replaces the local one. A null reply keeps the local dictionary.
		/// Whatever results, null included, is installed on the client and stored.
		/// </summary>
		public async Task EnableCompress() {
			var compressDictionary = DependencyService.Get<ICompressDictionary>();
			var zlibDictionary = await compressDictionary.GetDictionaryAsync(CancellationToken.None);
			var cms = zlibDictionary != null ? compressDictionary.ComputeMd5(zlibDictionary) : null;
			var compressDictionaryS = await CallAsync("ec", o => (Byte[])o)(cms);
			Byte[] dictionary = null;
			if (compressDictionaryS != null) {
				StoryPlayer.ZlibHelper.Decompress(compressDictionaryS, 0, compressDictionaryS.Length, ref dictionary, null);
			} else {
				dictionary = zlibDictionary;
			}
			SetDictionary(dictionary);
			await compressDictionary.StoreDictionaryAsync(dictionary, CancellationToken.None);
		}

		/// <summary>
		/// Converts non-null values with Convert.ToInt32, so numeric boxes of any integer type are
		/// accepted.
		/// </summary>
		private static int? ConvertObjToNullableInt(object obj) {
			if (obj != null) {
				return Convert.ToInt32(obj);
			}
			return null;
		}

		/// <summary>
		/// notset and any other value map to null, so the server receives no gender.
		/// </summary>
		public static String ConvertGenderTypeToStr(GenderType gender) {
			switch (gender) {
				case GenderType.male:
					return "male";
				case GenderType.female:
					return "female";
				default:
					return null;
			}
		}

		/// <summary>
		/// Any string other than male or female, null included, maps to notset.
		/// </summary>
		public static GenderType ConvertStrToGenderType(String genderStr) {
			switch (genderStr) {
				case "male":
					return GenderType.male;
				case "female":
					return GenderType.female;
				default:
					return GenderType.notset;
			}
		}

		/// <summary>
		/// Splits on '-' and drops empty parts, so "a--b" gives ["a", "b"] and null gives an empty
		/// array.
		/// </summary>
		public static String[] ConvertLanguagesStrToArray(String languagesStr) {
			if (languagesStr == null) {
				return new String[] { };
			}
			return languagesStr.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Inverse of ConvertLanguagesStrToArray: ["a", "b"] gives "a-b", and null stays null.
		/// </summary>
		public static String ConvertLanguagesArrayToStr(String[] languages) {
			if (languages != null) {
				return String.Join("-", languages);
			}
			return null;
		}
	}
}
