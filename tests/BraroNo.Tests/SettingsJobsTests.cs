using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using BraroNo.Component;
using BraroNo.ViewModels;
using BraroNo.Views;
using LeanCloudFeedBack;
using Refractored.Xam.Settings;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;
using static BraroNo.Tests.RunningApp;

namespace BraroNo.Tests
{
    // J19-J25: the settings screens, update, about, server pushes and feedback, driven as a user's taps reach them.
    public class SettingsJobsTests
    {
        // What the app writes to standard output (its notifications) while a test runs.
        sealed class Output : TextWriter
        {
            readonly TextWriter _was = Console.Out;
            readonly StringBuilder _text = new();
            public Output() => Console.SetOut(this);
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (_text) _text.Append(value); _was.Write(value); }
            public int Count(string part) { lock (_text) return _text.ToString().Split(part).Length - 1; }
            protected override void Dispose(bool disposing) => Console.SetOut(_was);
        }

        // As a fresh process: an RPC client of its own (the global instance of an earlier start still carries that app's
        // notification handlers) and the host's notifications (a test before may have put its own in their place).
        static Task<RunningApp> Start(RunningApp app)
        {
            DependencyService.Register<StoryPlayer.Core.IMsgPackRpcClient, StoryPlayer.Core.TcpMsgPackRpcClient>();
            DependencyService.Register<DependencyServices.INotificationController, Host.NotificationController>();
            return app.Start();
        }

        static int Shown(RunningApp app, string start) { lock (app.Shown) return app.Shown.Count(l => l.StartsWith(start)); }

        static Task OnMain(Action action) => Device.InvokeOnMainThreadAsync(action);

        static Page Top => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault()
            ?? Application.Current.MainPage.Navigation.NavigationStack.Last();

        static SettingItem Row(Page page, string title) =>
            Tree(page).OfType<ListView>().SelectMany(l => l.ItemsSource.OfType<SettingItem>()).First(i => i.Title == title);

        static void Tap(Page page, string title)
        {
            var item = Row(page, title);
            FormsPlatform.TapItem(Tree(page).OfType<ListView>().First(l => l.ItemsSource.OfType<SettingItem>().Contains(item)), item);
        }

        static void Tap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);

        // The app has started and played; the player's centre button, then the centre's "设置" row.
        static async Task<SettingView> OpenSettings(RunningApp app)
        {
            await RunningApp.Until(() => app.Called("pq_mark_start"));
            await OnMain(() => Tap(((PlayerView)((TabbedPage)((NavigationPage)Application.Current.MainPage).RootPage).Children[0]).ToolBarList.CenterButton));
            await RunningApp.Until(() => Top is CenterView);
            await OnMain(() => Tap(Top, "设置"));
            await RunningApp.Until(() => Top is SettingView);
            return (SettingView)Top;
        }

        // J19: a row's columns fit the screen's width; the two switches store their settings; with auto-play off the next
        // start does not play.
        [Fact]
        public async Task J19_PlaybackSettings()
        {
            using var app = await Start(new RunningApp());
            var settings = await OpenSettings(app);
            var row = (Grid)new SettingItemCell().View;
            Assert.InRange(row.Padding.HorizontalThickness + row.ColumnDefinitions.Sum(c => c.Width.Value), 1,
                DependencyService.Get<DependencyServices.IDevice>().GetWidthDp() + 0.5);
            await OnMain(() => { Tap(settings, "自动播放"); Tap(settings, "在3G/4G下播放"); });
            Assert.Equal(("停用", "启用"), (Row(settings, "自动播放").Text, Row(settings, "在3G/4G下播放").Text));
            await app.Close();

            var again = await Start(new RunningApp(app.Servers, app.DataDir));
            await RunningApp.Until(() => again.Fd.StoryPlayer?.CurrentStoryItem != null);
            await Task.Delay(1000);
            Assert.NotEqual(StoryPlayer.Core.PlayState.Playing, again.Fd.StoryPlayer.CurrentStoryItem.PlayState);
            Assert.True(BraroNo.Helpers.Settings.PlayInCellular);
            await again.Close();
        }

        // J20: the five switches are stored as the filter string, also when Foundation's filter is changed and assigned back;
        // a push of a kind switched off is not shown.
        [Fact]
        public async Task J20_NotificationFilter()
        {
            using var output = new Output();
            using var app = await Start(new RunningApp());
            var settings = await OpenSettings(app);
            await OnMain(() => Tap(settings, "通知选项"));
            await RunningApp.Until(() => Top.BindingContext is NotifyFilterViewModel);
            await OnMain(() =>
            {
                var list = Tree(Top).OfType<ListView>().First();
                FormsPlatform.TapItem(list, list.ItemsSource.OfType<NotifyFilterItem>().First(i => i.Text == "节日问候"));
            });
            Assert.Equal("11110", BraroNo.Helpers.Settings.NotifyFilter);
            app.Servers.Push("pushtext", "greeting", "节日快乐", "问候");
            app.Servers.Push("pushtext", "ad", "优惠", "广告");
            await RunningApp.Until(() => output.Count("[notification] 优惠 | 广告") > 0);
            Assert.Equal(0, output.Count("节日快乐"));
            var filter = app.Fd.NotifyFilter;
            filter[4] = true;
            app.Fd.NotifyFilter = filter;
            Assert.Equal("11111", BraroNo.Helpers.Settings.NotifyFilter);
            await app.Close();
        }

        // J21: the row shows used/total MB; a new total goes to the cache manager and the settings; clearing empties the
        // cache folder but for the story that plays, and the row shows the new sizes.
        [Fact]
        public async Task J21_MediaCache()
        {
            using var app = await Start(new RunningApp());
            await RunningApp.Until(() => app.Calls.Count(c => c.Method == "pq_mark_start") >= 2);
            var settings = await OpenSettings(app);
            var cached = Directory.GetFiles(app.Fd.CacheDir);
            Assert.True(cached.Length >= 2);
            Assert.Equal("1/300", Row(settings, "媒体文件缓存").Text);
            await OnMain(() => Tap(settings, "媒体文件缓存"));
            await RunningApp.Until(() => Top is DataCacheView);
            var view = Top;
            await OnMain(() =>
            {
                Tree(view).OfType<Entry>().Single().Text = "30";
                Tree(view).OfType<Button>().Single(b => b.Text == "修改总缓存大小").SendClicked();
            });
            Assert.Equal((30L << 20, 30L << 20), (app.Fd.DataCacheManager.TotalCacheSize, app.Fd.Settings.CacheSize));
            // A total past 4 GiB is refused as out of range, not taken as what is left of it past 2^32 bytes.
            await OnMain(() =>
            {
                Tree(view).OfType<Entry>().Single().Text = "4126";
                Tree(view).OfType<Button>().Single(b => b.Text == "修改总缓存大小").SendClicked();
            });
            await RunningApp.Until(() => Shown(app, "alert: 修改总缓存大小 | 缓存大小应在30到300之间") > 0);
            Assert.Equal((30L << 20, 30L << 20), (app.Fd.DataCacheManager.TotalCacheSize, app.Fd.Settings.CacheSize));
            await OnMain(() => Tap(view, "清空缓存"));
            await RunningApp.Until(() => Shown(app, "alert: 清空缓存 | 缓存已清空") > 0);
            Assert.Single(Directory.GetFiles(app.Fd.CacheDir).Intersect(cached));
            await OnMain(() => Tree(view).OfType<Button>().Single(b => b.Text == "返回").SendClicked());
            await RunningApp.Until(() => Top is SettingView);
            Assert.Equal("1/30", Row(settings, "媒体文件缓存").Text);
            await app.Close();
        }

        // J22: a versionupdate push or the row "软件更新" checks; a newer version shows with its changes and "下载" downloads
        // the update file into the files folder with progress, a failed download shows "下载新版本出错"; with none the
        // checking view just closes. A version error message downloads under an overlay that comes down when it ends.
        [Fact]
        public async Task J22_AppUpdate()
        {
            using var output = new Output();
            using var app = await Start(new RunningApp());
            var newest = app.Servers.State.C.Versions.Single(v => v.Version == "1.2.0");
            async Task Download()
            {
                await RunningApp.Until(() => Top is NewVersionInfoView);
                var texts = Tree(Top).OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("新版本 1.2.0-develop 已发布！", texts);
                Assert.Contains("\n1.2.0\n1、睡前定时更准确\n2、频道列表加载更快\n", texts);
                await OnMain(() => Tap(Tree(Top).OfType<LabelButton>().Single(b => b.Text == "下载")));
            }

            await RunningApp.Until(() => app.Called("pq_mark_start") && Application.Current.MainPage.Navigation.ModalStack.Count == 0);
            await OnMain(() => MessagingCenter.Send<object>(new BraroNo.Helpers.VersionUpdateHelper(app.Fd.AppUpdateClient), "AppVersionError"));
            await RunningApp.Until(() => Shown(app, "alert: 警告 | 下载新版本出错") > 0);
            await RunningApp.Until(() => Application.Current.MainPage.Navigation.ModalStack.Count == 0, 10);
            (newest.Url, var url) = ("missing.apk", newest.Url);
            app.Servers.Push("pushaction", "versionupdate", "{}");
            await Download();
            await RunningApp.Until(() => Shown(app, "alert: 发生错误 | 下载新版本出错") > 0);

            newest.Url = url;
            var settings = await OpenSettings(app);
            await OnMain(() => Tap(settings, "软件更新"));
            await Download();
            var update = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "update.apk"));
            await RunningApp.Until(() => output.Count($"[notification] 正在下载 | {update.Length}/{update.Length}") == 1);
            Assert.Equal(update, File.ReadAllBytes(Path.Combine(app.DataDir, "files", "newVersion.apk")));

            lock (app.Servers.State) app.Servers.State.C.Versions.Remove(newest);
            await OnMain(() => Tap(settings, "软件更新"));
            await RunningApp.Until(() => Shown(app, "page disappeared: AppUpdateView") == 3 && Top is SettingView);
            Assert.Equal(2, Shown(app, "page appeared: NewVersionInfoView"));
            await app.Close();
        }

        // J23: the about page shows its texts and the version the host declares.
        [Fact]
        public async Task J23_About()
        {
            using var app = await Start(new RunningApp());
            var settings = await OpenSettings(app);
            await OnMain(() => Tap(settings, "关于"));
            await RunningApp.Until(() => Top is AboutView);
            var texts = Tree(Top).OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("哄睡伴读，启智神器", texts);
            Assert.Contains("当前版本号：" + typeof(Host.Program).Assembly.GetName().Version.ToString(3), texts);
            await app.Close();
        }

        // J24: newsupdate shows the newest unseen news once; pushtext and pushurl show a notification; pushaction
        // storyfmupdate loads and plays the recent channel.
        [Fact]
        public async Task J24_ServerPushes()
        {
            using var output = new Output();
            using var app = await Start(new RunningApp());
            await RunningApp.Until(() => app.Called("pq_mark_start"));
            lock (app.Servers.State)
                app.Servers.State.C.News.Add(new Backend.News { Id = 3, Title = "新频道上线", Desc = "最近更新", Url = "news1.html", Priority = 2 });
            app.Servers.Push("newsupdate");
            app.Servers.Push("pushtext", "greeting", "节日快乐", "问候");
            app.Servers.Push("pushurl", "ad", "优惠", "广告", "http://127.0.0.1/ad.html");
            app.Servers.Push("pushaction", "storyfmupdate", "{}");
            await RunningApp.Until(() => output.Count("[notification] 新频道上线 | 最近更新") > 0 && output.Count("[notification] 节日快乐 | 问候") > 0
                && output.Count("[notification] 优惠 | 广告 | http://127.0.0.1/ad.html") > 0
                && app.Called("play_queue_of_what_is_new") && app.Fd.StoryPlayer.CurrentChannelId == -2);
            var pulls = app.Calls.Count(c => c.Method == "pull_news");
            app.Servers.Push("newsupdate");
            await RunningApp.Until(() => app.Calls.Count(c => c.Method == "pull_news") > pulls);
            await Task.Delay(500);
            Assert.Equal(1, output.Count("新频道上线"));
            await app.Close();
        }

        // J25: the feedback page (no screen of the app opens it; the test shows it as one would): a message creates the
        // thread on the stand-in and stores its id, the next adds a reply to it, an empty one is not sent; the next start
        // fetches the thread by the stored id and replies to it.
        [Fact]
        public async Task J25_Feedback()
        {
            using var app = await Start(new RunningApp());
            var http = new HttpClient { BaseAddress = LeanCloudHttpClient.BaseUrl = new Uri(app.Servers.State.BaseUrl + "1.1/") };
            async Task<string[]> Contents(string path) =>
                JsonNode.Parse(await http.GetStringAsync(path))["results"].AsArray().Select(r => (string)r["content"]).ToArray();
            async Task Send(RunningApp on, string text, string answer)
            {
                var page = (Page)Activator.CreateInstance(typeof(App).Assembly.GetType("BraroNo.Views.UserFeedbackPage"));
                await OnMain(() => Application.Current.MainPage.Navigation.PushModalAsync(page));
                await RunningApp.Until(() => ((UserFeedbackViewModel)page.BindingContext).IsFree);
                var answers = Shown(on, answer);
                await OnMain(() =>
                {
                    Tree(page).OfType<Editor>().Single(e => e.Placeholder.StartsWith("亲")).Text = text;
                    Tree(page).OfType<Button>().Single(b => b.Text == "提交").SendClicked();
                });
                await RunningApp.Until(() => Shown(on, answer) > answers);
            }

            await Send(app, "故事很好听", "alert: 反馈结果 | 反馈成功");
            var id = CrossSettings.Current.GetValueOrDefault<string>(UserFeedbackViewModel.FeedbackObjectIdKey, null);
            Assert.Equal(new[] { "故事很好听" }, await Contents($"feedback?where={{\"objectId\":\"{id}\"}}"));
            await Send(app, "希望多些粤语故事", "alert: 反馈结果 | 反馈成功");
            await Send(app, "", "alert: 温馨提醒 | 亲，反馈内容不能为空喔~");
            Assert.Equal(new[] { "故事很好听", "希望多些粤语故事" }, await Contents($"feedback/{id}/threads"));
            await app.Close();

            // As the process ends, the agent's thread goes with it.
            typeof(UserFeedbackAgent).GetField("_userFeedbackThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(UserFeedbackAgent.ShareInstance.Value, null);
            var again = await Start(new RunningApp(app.Servers, app.DataDir));
            LeanCloudHttpClient.BaseUrl = http.BaseAddress;
            await Send(again, "谢谢", "alert: 反馈结果 | 反馈成功");
            Assert.Equal(new[] { "故事很好听", "希望多些粤语故事", "谢谢" }, await Contents($"feedback/{id}/threads"));
            Assert.Single(await Contents("feedback"));
            await again.Close();
        }
    }
}
