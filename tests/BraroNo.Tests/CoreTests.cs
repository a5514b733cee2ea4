using System.Net;
using System.Net.Sockets;
using BraroNo.DependencyServices;
using BraroNo.Helpers;
using BraroNo.Models;
using MessagePack;
using SQLite.Net.Platform.XamarinAndroid;
using StoryPlayer.Core;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;

namespace BraroNo.Tests
{
    // The core's storage, news, notifications and RPC envelope (issue 4).
    public class CoreTests
    {
        /// <summary>
        /// Each call gives a new empty directory, so each database starts with no rows.
        /// </summary>
        static string TempDir() => Directory.CreateTempSubdirectory().FullName;

        // As Foundation.Init opens the database on each start.
        static DBConn Open(string dir)
        {
            // The file name is fixed, so a second Open on the same directory reads what the first
            // connection wrote.
            var db = new DBConn(new SQLitePlatformAndroid(), Path.Combine(dir, "app.db"));
            // Reopening calls CreateTable again on tables that already exist, and the test relies
            // on their rows surviving that.
            db.CreateTable<SystemSettings>();
            db.CreateTable<AccountInfo>();
            db.CreateTable<BabyInfo>();
            db.CreateTable<AppNews>();
            return db;
        }

        [Fact]
        public void AccountsBabiesNewsAndSettingsAreReadBackAfterReopening()
        {
            var dir = TempDir();
            var db = Open(dir);
            // Loaded from an empty database. After reopening, the test expects Id 1, CacheSize
            // 314572800 (300 × 1024 × 1024) and IsChanged false.
            var settings = SystemSettings.Load(db);
            var account = new AccountInfo { TempUser = true, Sid = new byte[] { 1, 2, 3 } };
            account.Save(db);
            new AccountInfo { UserName = "other" }.Save(db);
            account.UserName = "anna";
            account.TempUser = false;
            account.CurrentBabyId = 7;
            // A second Save of the same object must update its row: after reopening there are two
            // accounts, this one and "other".
            account.Save(db);
            new BabyInfo { BabyId = 7, Name = "Mia", Birthday = new DateTime(2020, 3, 7), Gender = GenderType.female, Languages = "en-zh" }.Save(db);
            var dropped = new BabyInfo { BabyId = 8, Name = "Leo" };
            // Saved and then deleted, so the reopened BabyInfo table holds only Mia.
            dropped.Save(db);
            dropped.Delete(db);
            AppNews.SaveToDB(db, new AppNews { Id = 3, Title = "New stories", Url = "http://127.0.0.1/n", Priority = 2 });
            // Uid is read after the saves, and the reload must find exactly one account with it.
            settings.LastUserId = account.Uid;
            settings.IsLogin = true;
            settings.SerializedChannelInfo = new byte[] { 0, 1, 2, 3 };
            settings.Save(db);

            db = Open(dir);
            var accounts = AccountInfo.Load(db).ToList();
            Assert.Equal(2, accounts.Count);
            var a = accounts.Single(x => x.Uid == account.Uid);
            Assert.Equal(("anna", false, (int?)7), (a.UserName, a.TempUser, a.CurrentBabyId));
            Assert.Equal(new byte[] { 1, 2, 3 }, a.Sid);
            var baby = db.Table<BabyInfo>().Single();
            Assert.Equal((7, "Mia", new DateTime(2020, 3, 7), GenderType.female, "en-zh"), (baby.BabyId, baby.Name, baby.Birthday, baby.Gender, baby.Languages));
            Assert.Equal(("New stories", 2, false), (db.Find<AppNews>(3).Title, db.Find<AppNews>(3).Priority, db.Find<AppNews>(3).HadBeenSeen));
            var s = SystemSettings.Load(db);
            Assert.Equal((1u, true, account.Uid, 314572800L, false), (s.Id, s.IsLogin, s.LastUserId, s.CacheSize, s.IsChanged));
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, s.SerializedChannelInfo);
        }

        [Fact]
        public void PulledNewsAreParsedAndTheHighestPriorityUnseenOneIsPushedFirst()
        {
            var db = Open(TempDir());
            // Each entry is a map with object keys holding id, title, desc, url and priority, the
            // shape ParseFromRpcResult is given.
            object Reply(params (int Id, int Priority)[] news) => news.Select(n => (object)new Dictionary<object, object>
            {
                ["id"] = n.Id, ["title"] = "title " + n.Id, ["desc"] = "desc", ["url"] = "http://127.0.0.1/" + n.Id, ["priority"] = n.Priority
            }).ToArray();

            AppNews.SaveToDB(db, AppNews.ParseFromRpcResult(Reply((1, 1), (2, 5), (3, 3))));
            // Priorities 1, 5 and 3, none seen yet, so id 2 with priority 5 comes first.
            var first = AppNews.GetHighestPriorityNews(db);
            Assert.Equal((2, "title 2", "desc", "http://127.0.0.1/2"), (first.Id, first.Title, first.Desc, first.Url));
            first.HadBeenSeen = true;
            AppNews.SaveToDB(db, first);
            // The second pull lists id 2 again. The expected 3 means the seen mark on 2 outlasts
            // saving the pulled copy.
            AppNews.SaveToDB(db, AppNews.ParseFromRpcResult(Reply((2, 5), (3, 3))));
            Assert.Equal(3, AppNews.GetHighestPriorityNews(db).Id);
        }

        [Fact]
        public void ACachedReplyIsFoundAgainByEqualArguments()
        {
            var cache = StoryPlayer.SimpleObjectCache.Instance;
            // A new array on each call, so Get and Remove must match the arguments by value, byte
            // array contents included, not by reference.
            object[] Args() => new object[] { 7u, new byte[] { 1, 2 } };

            cache.Insert("channel_info", Args(), "info", 60);

            Assert.Equal("info", cache.Get("channel_info", Args()));
            // Remove reports true when an entry was there to remove.
            Assert.True(cache.Remove("channel_info", Args()));
        }

        class Notifications : INotificationController
        {
            /// <summary>
            /// Static, because DependencyService creates the instance, and the test reads what was
            /// posted through the class.
            /// </summary>
            public static readonly List<string> Posted = new List<string>();

            public void PushNotificationWithExtra(string title, string content, params KeyValuePair<string, string>[] extras) =>
                Posted.Add(title + "|" + content);

            public void PushUrl(string title, string content, string url = null) => Posted.Add(title + "|" + content + "|" + url);
        }

        [Fact]
        public void ServerNotifiesPassOnlyWhenListedAndTheirFilterBitIsOn()
        {
            // Foundation is given a fresh data folder here before it is built.
            Android.App.Application.DataFolder = TempDir();
            FormsPlatform.Init();
            DependencyService.Register<INotificationController, Notifications>();
            // The Foundation is also stored in SharedObjects.Foundation.
            var manager = (SharedObjects.Foundation = new Foundation()).NotifyActonManager;
            var (news, storyFm) = (0, 0);
            manager.NewsUpdate += (s, e) => news++;
            manager.StoryFmUpdateHandler += (s, e) => storyFm++;
            void NotifyAll()
            {
                // Five notifies, one for each character of the five-character filter strings
                // below.
                foreach (var (method, p) in new[]
                {
                    ("newsupdate", new object[0]), ("pushtext", new object[] { "ad", "Hello", "text" }),
                    ("pushurl", new object[] { "greeting", "Hi", "text", "http://127.0.0.1/g" }),
                    ("pushaction", new object[] { "storyfmupdate", "{}" }), ("pushsecret", new object[0])
                })
                    manager.RpcNotifyEventHandler(null, new RpcNotify(method, p));
            }

            Settings.NotifyFilter = "11111";
            NotifyAll();
            Settings.NotifyFilter = "00000";
            // With every filter bit off, the second round must reach neither the events nor the
            // controller.
            NotifyAll();

            // Each event fired once, in the first round only.
            Assert.Equal((1, 1), (news, storyFm));
            // Only pushtext and pushurl post, and the posted title comes from the second argument,
            // not the first.
            Assert.Equal(new[] { "Hello|text", "Hi|text|http://127.0.0.1/g" }, Notifications.Posted);
        }

        [Fact]
        public async Task ReplyCodes301And403RaiseTheirAppLevelErrorsAndNilGivesTheValue()
        {
            FormsPlatform.Init();
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UriManager.RpcHost = "127.0.0.1";
            UriManager.RpcPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            var peer = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                using var reader = new MessagePackStreamReader(stream);
                foreach (var reply in new[] { new object[] { 301, null }, new object[] { 403, null }, new object[] { null, "2.1" } })
                {
                    var request = MessagePackSerializer.Deserialize<object[]>((await reader.ReadAsync(default)).Value);
                    // The response echoes the request's id, taken from its second element, so the
                    // client can match it. The pair in the last slot holds a code, or null and the
                    // value.
                    await stream.WriteAsync(MessagePackSerializer.Serialize(new object[] { 1, request[1], null, reply }));
                }
            });
            var fd = RunningApp.BareFoundation();
            await fd.RpcClient.ConnectAsync();
            // The read loop runs unawaited, delivering the peer's replies while the calls below
            // wait.
            _ = fd.RpcClient.Loop();

            // Each Version call consumes one reply, in order: 301, then 403, then the value.
            await Assert.ThrowsAsync<SessionNotAuth>(() => fd.RpcClient.Version());
            await Assert.ThrowsAsync<WrongPassword>(() => fd.RpcClient.Version());
            Assert.Equal("2.1", await fd.RpcClient.Version());
            // Awaiting the peer surfaces any failure it met while reading or writing.
            await peer;
            listener.Stop();
        }
    }
}
