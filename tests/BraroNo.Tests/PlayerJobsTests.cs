using BraroNo.Component;
using BraroNo.Models;
using BraroNo.ViewModels;
using BraroNo.Views;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;
using static BraroNo.Tests.RunningApp;
using ImageButton = BraroNo.Component.ImageButton;
using PlayState = StoryPlayer.Core.PlayState;

namespace BraroNo.Tests
{
    // Issue 8: the jobs on the player (J2-J6), driven as a user's taps reach the pages of the running app.
    public class PlayerJobsTests
    {
        // The player's buttons as PlayerButtons gives them.
        const int Story = 0, Speaker = 1, Expand = 2, Timer = 3, Dislike = 4, Play = 6, Next = 7, Like = 8;

        static TabbedPage Home => (TabbedPage)((NavigationPage)Application.Current.MainPage).RootPage;
        static Page Top => ((NavigationPage)Application.Current.MainPage).CurrentPage;
        static ImageButton[] PlayerButtons() => Tree(Home.Children[0]).OfType<ImageButton>().TakeLast(9).ToArray();
        static ListView[] Lists(Page page) => Tree(page).OfType<ListView>().ToArray();
        static IEnumerable<object> Items(ListView list) => list.ItemsSource.Cast<object>();
        static Task OnMain(Action action) => Device.InvokeOnMainThreadAsync(action);
        static Task Click(int button) => OnMain(() => PlayerButtons()[button].SendClicked());
        static Task TapItem<T>(ListView list, Func<T, bool> which) => OnMain(() => FormsPlatform.TapItem(list, Items(list).OfType<T>().First(which)));
        static void TapView(View view) => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view);
        static PlayState? State(RunningApp app) => app.Fd.StoryPlayer.CurrentStoryItem?.PlayState;
        static long Pcm(RunningApp app) => new FileInfo(Path.Combine(app.DataDir, "out.pcm")).Length;
        // Marked among the calls after the first `after` ones.
        static bool Marked(RunningApp app, string method, int id, int after = 0)
        {
            lock (app.Calls) return app.Calls.Skip(after).Any(c => c.Method == method && Convert.ToInt32(c.Args[1]) == id);
        }

        // The player stopped with nothing selected, as while a new queue is chosen.
        static async Task NoStory(RunningApp app)
        {
            await app.Fd.StoryPlayer.Stop();
            app.Fd.StoryPlayer.SelectMedia((ChannelInfo)null, () => Task.FromResult(new List<PlayQueueInfo>()));
        }

        static async Task<RunningApp> Playing()
        {
            var app = await new RunningApp().Start();
            // Playing, and the loading overlay (努力连接中...) gone.
            await RunningApp.Until(() => app.Fd.StoryPlayer != null && State(app) == PlayState.Playing && Application.Current.MainPage.Navigation.ModalStack.Count == 0);
            return app;
        }

        class Cellular : IConnectivity
        {
            public IEnumerable<ConnectionType> ConnectionTypes => new[] { ConnectionType.Cellular };
        }

        // J2: play/pause toggles the story; like bookmarks it for the baby and a second tap removes it; next skips it
        // (pq_mark_skip); dislike blacklists it and skips it; on a cellular network without "play on 3G/4G" the app asks
        // before playing, and "不是" keeps it silent.
        [Fact]
        public async Task PlayerControls()
        {
            using var app = await Playing();
            var baby = app.Servers.State.Users.Single().Babies.Single();
            await Click(Play);
            await RunningApp.Until(() => State(app) == PlayState.Paused);
            var liked = app.Fd.StoryPlayer.CurrentStoryInfo.MediaId;
            await Click(Like);
            // The app takes a second tap once its first request has come back (Bookmarked is null while one is out).
            await RunningApp.Until(() => baby.Bookmarks.Contains(liked) && app.Fd.StoryPlayer.CurrentStoryInfo.Bookmarked == true);
            await Click(Like);
            await RunningApp.Until(() => !baby.Bookmarks.Contains(liked));
            await Click(Play);
            await RunningApp.Until(() => State(app) == PlayState.Playing);
            await Click(Next);
            await RunningApp.Until(() => Marked(app, "pq_mark_skip", liked) && State(app) == PlayState.Playing);
            var disliked = 0;
            await OnMain(() => { disliked = app.Fd.StoryPlayer.CurrentStoryInfo.MediaId; PlayerButtons()[Dislike].SendClicked(); });
            await RunningApp.Until(() => Marked(app, "pq_mark_skip", disliked));
            Assert.Contains(app.Servers.State.Users.Single().Blacklist, b => b.Id == disliked);

            var machine = CrossConnectivity.Current;
            CrossConnectivity.Current = new Cellular();
            try
            {
                await RunningApp.Until(() => State(app) == PlayState.Paused);
                FormsPlatform.EnqueueAlertAnswer("不是");
                await Click(Play);
                await RunningApp.Until(() => app.Shown.ToArray().Any(l => l.Contains("3G/4G") && l.EndsWith("-> 不是")));
                var heard = Pcm(app);
                await Task.Delay(1000);
                Assert.Equal(heard, Pcm(app));
            }
            finally
            {
                CrossConnectivity.Current = machine;
            }
            await app.Close();
        }

        // J3: "Story" shows the playing story's book info, abstract, related and suggested stories; a story the account
        // may not play alerts and plays nothing; another requestable story plays. With no suggestions their list hides
        // with its title, and with no story in the player the info still loads.
        [Fact]
        public async Task StoryDetails()
        {
            using var app = await Playing();
            app.Servers.State.C.Products[0].Files[1].Paid = true;
            await Click(Play);
            await Click(Story);
            await RunningApp.Until(() => Top is BookInfoView v && v.ViewModel.NeedShowSuggest);
            var texts = await Device.InvokeOnMainThreadAsync(() => Tree(Top).OfType<Label>().Select(l => l.Text).ToList());
            Assert.Equal(1001, app.Fd.StoryPlayer.CurrentStoryInfo.MediaId);
            Assert.Contains("童话出版社", texts);
            Assert.Contains("兔妈妈出门前的叮嘱。", texts);
            var lists = Lists(Top);
            FormsPlatform.EnqueueAlertAnswer("迟点再说");
            await TapItem<PlayQueueInfo>(lists[0], i => i.MediaId == 1002);
            await RunningApp.Until(() => app.Shown.ToArray().Any(l => l.Contains("抱歉！此故事目前未完全开放收听权限！")));
            await TapItem<PlayQueueInfo>(lists[1], i => i.MediaId == 1003);
            await RunningApp.Until(() => Marked(app, "pq_mark_start", 1003));
            Assert.False(Marked(app, "pq_mark_start", 1002));

            // Closed, the page's view model no longer follows the player, however often the page is opened.
            var following = await Closed(app);
            await Click(Story);
            await RunningApp.Until(() => Top is BookInfoView v && v.ViewModel.NeedShowSuggest && !v.ViewModel.IsBusy);
            Assert.Equal(following, await Closed(app));
            var vm = new BookInfoViewModel(app.Fd, app.Fd.StoryPlayer.CurrentStoryInfo);
            Assert.False(Lists(await Device.InvokeOnMainThreadAsync(() => new BookInfoView(app.Fd) { BindingContext = vm }))[1].IsVisible);
            await NoStory(app);
            await vm.GetInfos();
            Assert.False(vm.IsBusy);
            await app.Close();
        }

        // The top page closed (popped), how many handlers the player holds.
        static async Task<int> Closed(RunningApp app)
        {
            await OnMain(() => Top.Navigation.PopAsync());
            return await Device.InvokeOnMainThreadAsync(() => PlayerHandlers(app.Fd.StoryPlayer));
        }

        // J4: "Speaker" shows the playing story's narrator and their stories (one row template), more at the end of the list
        // (once, however often the last row appears); tapping one plays it, also one that shares the playing story's audio
        // (1005 and 1001), and also with no story in the player; a narrator of the catalogue's grid with no stories shows
        // "还没有故事哦~".
        [Fact]
        public async Task Narrator()
        {
            using var app = await Playing();
            var s = app.Servers.State;
            lock (s)
            {
                var fox = s.Insts[1004];
                for (var id = 3000; id < 3008; id++)
                    s.Insts[id] = new Backend.Inst { InstId = id, Narrator = 9001, Audio = fox.Audio, Ident = new byte[] { 98, (byte)id }, File = fox.File, Product = fox.Product, TimeLen = fox.TimeLen };
                s.C.Narrators.Add(new Backend.Narrator { UserId = 9004, DisplayName = "新来的" });
            }
            await Click(Speaker);
            await RunningApp.Until(() => Top is NarratorInfoView v && !v.ViewModel.IsBusy && v.ViewModel.NarratorInfos.Count == 10);
            var list = Lists(Top).Single();
            var header = await Device.InvokeOnMainThreadAsync(() => Tree(((IListViewController)list).HeaderElement).OfType<Label>().Select(l => l.Text).ToList());
            Assert.Contains("兔子姐姐", header);
            Assert.Equal(1001, app.Fd.StoryPlayer.CurrentStoryInfo.MediaId);
            var handlers = PlayerHandlers(app.Fd.StoryPlayer);
            var rows = Items(list).OfType<PlayQueueInfo>().ToArray();
            var selector = ((ExtendedListView)list).ItemTemplateSelector;
            Assert.Same(selector.SelectTemplate(rows[0], list), selector.SelectTemplate(rows[1], list));
            await TapItem<PlayQueueInfo>(list, i => i.MediaId == 1005);
            await RunningApp.Until(() => Marked(app, "pq_mark_start", 1005));
            await OnMain(() =>
            {
                var last = new ViewCell { BindingContext = Items(list).Last() };
                list.SendCellAppearing(last);
                list.SendCellAppearing(last);
            });
            await RunningApp.Until(() => Items(list).Count() == 11);
            await TapItem<PlayQueueInfo>(list, i => i.MediaId == 3007);
            await RunningApp.Until(() => Marked(app, "pq_mark_start", 3007));
            // Each story played from the list leaves no handler of its row on the player.
            await RunningApp.Until(() => PlayerHandlers(app.Fd.StoryPlayer) == handlers, 10);
            Assert.Equal(11, Items(list).Count());
            await NoStory(app);
            int heard;
            lock (app.Calls) heard = app.Calls.Count;
            await TapItem<PlayQueueInfo>(list, i => i.MediaId == 3006);
            await RunningApp.Until(() => Marked(app, "pq_mark_start", 3006, heard));

            await OnMain(() => Top.Navigation.PopAsync());
            await OnMain(() => Tree(Home.Children[0]).OfType<ImageButton>().ElementAt(2).SendClicked());
            GridListView[] grids = null;
            await RunningApp.Until(() => Home.CurrentPage is OptionalFmView v && (grids = Tree(v).OfType<GridListView>().ToArray()).All(g => g.Children.Count > 0));
            var newcomer = grids.SelectMany(g => g.Children).Single(c => (c.BindingContext as UserWithTypeItem)?.UserId == 9004);
            await OnMain(() => TapView(newcomer));
            await RunningApp.Until(() => Top is NarratorInfoView v && !v.ViewModel.IsBusy && v.ViewModel.CurrentNarratorInfo.NarratorName == "新来的");
            Assert.True(Tree(Top).OfType<Label>().Single(l => l.Text == "还没有故事哦~").IsVisible);

            // Closed, the page's view model no longer follows the player, however often the page is opened.
            var following = await Closed(app);
            await OnMain(() => TapView(newcomer));
            await RunningApp.Until(() => Top is NarratorInfoView v && !v.ViewModel.IsBusy && v.ViewModel.CurrentNarratorInfo.NarratorName == "新来的");
            Assert.Equal(following, await Closed(app));
            await app.Close();
        }

        // J5: "Expend" shows the playing story's extra content (media_inst_details) grouped by kind, its book last; a
        // server error for it shows.
        [Fact]
        public async Task ExtendedContent()
        {
            using var app = await Playing();
            await Click(Expand);
            await RunningApp.Until(() => Top is ExpandView v && Items(Lists(v).Single()).Any());
            var groups = Items(Lists(Top).Single()).Cast<Grouping<MediaContentExtCore.ExtType, MediaContentExtCore>>().ToList();
            Assert.Equal(new[] { MediaContentExtCore.ExtType.Question, MediaContentExtCore.ExtType.Book }, groups.Select(g => g.Key));
            Assert.Equal("小兔子为什么不开门？", groups[0].Single().Content);
            lock (app.Servers.State) app.Servers.State.Insts[4000] = new Backend.Inst { InstId = 4000 };
            await new ExpandViewModel(app.Fd, 4000).LoadContent();
            await RunningApp.Until(() => app.Shown.ToArray().Any(l => l.StartsWith("alert: 发生错误 | 获取扩展内容出错")));
            await app.Close();
        }

        // J6: 10 minutes picked from Settings' "定时停止播放" starts the timer and the row shows the time left; "取消定时"
        // clears it; when the time runs out (the timer's own ticks, its time left cut short) the player stops.
        [Fact]
        public async Task SleepTimer()
        {
            using var app = await Playing();
            await OnMain(() => TapView(Tree(Home.Children[0]).OfType<RelativeLayoutButton>().First()));
            await RunningApp.Until(() => Top is CenterView);
            await TapItem<SettingItem>(Lists(Top).Single(), i => i.Title == "设置");
            await RunningApp.Until(() => Top is SettingView);
            var settings = Lists(Top).Single();
            var row = Items(settings).Cast<SettingItem>().Single(i => i.Title == "定时停止播放");
            async Task Pick(string choice)
            {
                await TapItem<SettingItem>(settings, i => i == row);
                await RunningApp.Until(() => Top is TimerView);
                await TapItem<TimerItem>(Lists(Top).Single(), t => t.Text == choice);
                await RunningApp.Until(() => Top is SettingView);
            }
            await Pick("10分钟");
            await RunningApp.Until(() => row.Text?.StartsWith("09:5") == true);
            await Pick("取消定时");
            Assert.Equal("", row.Text);
            await Pick("10分钟");
            var timer = app.Fd.PlayerTimer;
            timer.Left = TimeSpan.FromSeconds(1);
            await RunningApp.Until(() => app.Fd.PlayerTimer != timer);
            Assert.Equal("", row.Text);
            var heard = Pcm(app);
            await Task.Delay(1000);
            Assert.Equal(heard, Pcm(app));
            await app.Close();
        }
    }
}
