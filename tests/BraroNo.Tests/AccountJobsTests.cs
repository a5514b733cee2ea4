using BraroNo.Component;
using BraroNo.Views;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;
using static BraroNo.Tests.RunningApp;

namespace BraroNo.Tests
{
    // The account jobs (issue 10), driven through the running app as a user's taps reach the pages.
    public class AccountJobsTests
    {
        /// <summary>
        /// The navigation page at the root of the app; Top reads its current page to learn where a
        /// tap led.
        /// </summary>
        static NavigationPage Nav => (NavigationPage)Application.Current.MainPage;

        /// <summary>
        /// Runs the action on the main thread and completes once it has run, so a test can await a
        /// tap before checking its effect.
        /// </summary>
        static Task Ui(Action a) => Device.InvokeOnMainThreadAsync(a);

        /// <summary>
        /// Walks the tree below root and gives the first element of type T that match accepts, or
        /// null; with no match given, the first of the type is taken.
        /// </summary>
        static T Find<T>(Element root, Func<T, bool> match = null) where T : Element =>
            Tree(root).OfType<T>().FirstOrDefault(x => match == null || match(x));

        /// <summary>
        /// A button counts only while it is visible and its parent is visible too. A parent that is
        /// not a VisualElement gives null, which passes the != false test. Gives null when no such
        /// button is shown.
        /// </summary>
        static Button Button(Page page, string text) => Find<Button>(page, b => b.Text == text && b.IsVisible && ((Element)b.Parent as VisualElement)?.IsVisible != false);

        /// <summary>
        /// Compares the type's simple name, so pages can be named by a string such as
        /// RegisterAndLoginView as well as by nameof.
        /// </summary>
        static async Task<Page> Top(string name)
        {
            await RunningApp.Until(() => Nav.CurrentPage.GetType().Name == name);
            return Nav.CurrentPage;
        }

        // The app after start-up, with its account made and the personal centre opened from the player's bottom bar.
        static async Task<CenterView> Center(RunningApp app)
        {
            // Waits until app.Called reports the play_queue_of_baby_channel call; only then is the
            // player looked up on the home page.
            await RunningApp.Until(() => app.Called("play_queue_of_baby_channel"));
            await Ui(() =>
            {
                var player = ((TabbedHomePage)Nav.RootPage).Children.OfType<PlayerView>().First();
                var center = player.ToolBarList.CenterButton;
                // Fires the centre button's first TapGestureRecognizer with the button as sender,
                // as a touch would.
                center.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(center);
            });
            return (CenterView)await Top(nameof(CenterView));
        }

        // As the keyboard leaves the field: the renderer reports the focus change.
        static void Leave(Entry entry)
        {
            ((IElementController)entry).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            ((IElementController)entry).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        static Backend.User ServerUser(RunningApp app)
        {
            lock (app.Servers.State) return app.Fd.Session.User.Account is { } a ? app.Servers.State.Sessions[Convert.ToHexString(a.Sid)] : null;
        }

        /// <summary>
        /// Babies tells the add icon from the edit icon by the bool in CommandParameter.
        /// </summary>
        static IEnumerable<Component.ImageButton> Icons(BabySelector selector) => Tree(selector).OfType<Component.ImageButton>().Where(b => b.IsVisible);

        /// <summary>
        /// Joins the texts of all visible labels with "|", so a Contains check finds a message
        /// anywhere on the page.
        /// </summary>
        static string ShownText(Element page) => string.Join("|", Tree(page).OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text));

        // J13: leaving the name field checks it; "注册" completes the anonymous account, which is no longer temporary. A
        // registration page left before (not yet collected) does not take up the result.
        [Fact]
        public async Task Register()
        {
            using var app = await new RunningApp().Start();
            var center = await Center(app);
            // A user named "taken" is put on the server first, so the name check reports that name
            // as used.
            lock (app.Servers.State) app.Servers.State.Users.Add(new Backend.User { Id = 99, Name = "taken" });
            await Ui(() => Button(center, "注册").SendClicked());
            // This first registration page is popped unused and held in left until GC.KeepAlive at
            // the end. It is still alive when the second page registers, and the single success
            // message asserted below shows it took no part.
            var left = await Top("RegisterAndLoginView");
            await Ui(() => left.Navigation.PopAsync());
            await Top(nameof(CenterView));
            await Ui(() => Button(center, "注册").SendClicked());
            var page = await Top("RegisterAndLoginView");
            Entry[] entries = null;
            await Ui(() =>
            {
                entries = Tree(page).OfType<Entry>().ToArray();
                entries[0].Text = "taken";
                // Leave sets IsFocused true and then false, so the field sees a loss of focus and
                // runs its check.
                Leave(entries[0]);
            });
            await RunningApp.Until(() => ShownText(page).Contains("用户名已被占用"));
            await Ui(() => { entries[0].Text = "newmum"; Leave(entries[0]); });
            await RunningApp.Until(() => ShownText(page).Contains("用户名可以使用"));
            // A matching password shorter than six is refused: the tap sends nothing.
            var registering = await Device.InvokeOnMainThreadAsync(() =>
            {
                // entries[1] and entries[2] are the password and its repeat, taken in tree order.
                entries[1].Text = entries[2].Text = "abc";
                Button(page, "注册").SendClicked();
                // IsBusy is read in the same main-thread call as the tap, so false means the
                // command stopped before sending any request.
                return ((ViewModels.QuickRegisterViewModel)page.BindingContext).IsBusy;
            });
            Assert.False(registering);
            Assert.Contains("密码长度至少需要6位", ShownText(page));
            // The answer is queued before the tap, so the next alert the app raises receives it
            // without the test waiting for that alert.
            FormsPlatform.EnqueueAlertAnswer("确认");
            await Ui(() => { entries[1].Text = entries[2].Text = "secret1"; Button(page, "注册").SendClicked(); });
            await RunningApp.Until(() => app.Shown.Any(s => s.Contains("注册成功")));
            // ServerUser goes through the Sid the app now holds, so this checks the name on the
            // account the app kept after registering.
            Assert.Equal("newmum", ServerUser(app).Name);
            Assert.False(app.Fd.Session.User.Account.TempUser);
            await Top(nameof(TabbedHomePage));
            // Exactly one success message, though two registration pages were opened.
            Assert.Single(app.Shown.ToArray(), s => s.Contains("注册成功"));
            GC.KeepAlive(left);
        }

        // J14: an empty or short name is refused on the page; a registered name logs in, its babies load and its channel plays.
        [Fact]
        public async Task LogIn()
        {
            using var app = await new RunningApp().Start();
            var center = await Center(app);
            var lily = new Backend.Baby { Id = 900, Name = "Lily" };
            // Baby 900 is this user's current baby, so after log-in Lily's channel is the one
            // expected to load.
            lock (app.Servers.State) app.Servers.State.Users.Add(new Backend.User { Id = 98, Name = "grandpa", Babies = { lily }, Baby = 900 });
            await Ui(() => Button(center, "登录").SendClicked());
            var page = await Top("RegisterAndLoginView");
            await Ui(() => Button(page, "登录").SendClicked());
            await RunningApp.Until(() => ShownText(page).Contains("用户名不能为空"));
            var entries = Tree(page).OfType<Entry>().ToArray();
            await Ui(() => entries[0].Text = "gra");
            // No Leave is sent here, and the assert runs straight after the main-thread call, so
            // the length message must appear as soon as the text is set.
            Assert.Contains("用户名至少需要4位", ShownText(page));
            await Ui(() => { entries[0].Text = "grandpa"; entries[1].Text = "any password"; Button(page, "登录").SendClicked(); });
            await Top(nameof(CenterView));
            // An entry in Lily's server History is taken as the sign that her channel was played.
            await RunningApp.Until(() => lily.History.Count > 0);
            Assert.Equal("Lily", app.Fd.Session.User.CurrentBaby.Name);
        }

        // J15: "注销" leaves the named account for a new anonymous one, whose baby channel then plays; a queue whose load
        // fails once with an RPC error is loaded again.
        [Fact]
        public async Task LogOut()
        {
            using var app = await new RunningApp().Start();
            var center = await Center(app);
            lock (app.Servers.State) app.Servers.State.Users.Add(new Backend.User { Id = 98, Name = "grandpa" });
            // The log-in goes through the session rather than the page, so only the log-out is
            // done with taps.
            await app.Fd.Session.User.Login("grandpa", "any password");
            // named keeps the record of the logged-in account, so the wait below can tell a new
            // account from it by reference.
            var named = ServerUser(app);
            await Ui(() => Button(center, "注销").SendClicked());
            // The wait ends on a record other than named that has a baby with history: a fresh
            // account whose baby channel has played.
            await RunningApp.Until(() => ServerUser(app) is { } u && u != named && u.Babies.Any(b => b.History.Count > 0));
            // A null Name marks the server record as anonymous.
            Assert.Null(ServerUser(app).Name);
            Assert.NotNull(Button(center, "注册"));

            var sp = app.Fd.StoryPlayer;
            await sp.Stop();
            // The player's own feeder is saved first. The replacement throws RemoteRpcException on
            // its first call and hands on to the saved feeder on later calls.
            var feeder = sp.PlayQueueFeeder;
            var failed = false;
            sp.SelectMedia((Models.ChannelInfo)null, () =>
            {
                if (failed)
                    return feeder();
                failed = true;
                throw new StoryPlayer.Core.RemoteRpcException("busy");
            });
            // CurrentStoryInfo is set only if ReloadAndPlay got past the failing first load.
            await sp.ReloadAndPlay();
            Assert.NotNull(sp.CurrentStoryInfo);
            await app.Close();
        }

        // J16: babies are added (the first into the anonymous account's unnamed one; an empty name and a fourth baby are
        // refused), edited, switched with the arrows (the queue follows) and deleted after the confirmation.
        [Fact]
        public async Task Babies()
        {
            using var app = await new RunningApp().Start();
            var center = await Center(app);
            var selector = Find<BabySelector>(center);
            // The selector's StackLayoutButtons in child order. The test moves forward with
            // arrows[1] after each add and steps back with arrows[0].
            var arrows = selector.Children.OfType<StackLayoutButton>().ToArray();
            BaseView page = null;
            async Task Open(bool edit)
            {
                // Waits for a visible icon whose CommandParameter equals edit (true edits the baby
                // on show, false adds one), then taps the first such icon.
                await RunningApp.Until(() => Icons(selector).Any(b => (bool)b.CommandParameter == edit));
                await Ui(() => Icons(selector).First(b => (bool)b.CommandParameter == edit).SendClicked());
                page = (BaseView)await Top(nameof(BabyInfoView));
            }
            async Task Submit(string name)
            {
                await Ui(() =>
                {
                    Find<Entry>(page).Text = name;
                    // Date 2020-05-17 and picker index 1 are checked below against the stored
                    // Birthday "2020-05-17" and Gender "female".
                    Find<DatePicker>(page).Date = new DateTime(2020, 5, 17);
                    Find<Picker>(page).SelectedIndex = 1;
                    Button(page, "提交").SendClicked();
                });
            }
            // ServerUser takes the lock on State again inside this one; C# monitors allow that on
            // the same thread.
            Backend.Baby[] Stored() { lock (app.Servers.State) return ServerUser(app).Babies.ToArray(); }

            await Open(false);
            await Submit("");
            await RunningApp.Until(() => app.Shown.Any(s => s.Contains("没有填写宝宝名字")));
            // Queued only after the empty-name alert was seen, so "是" answers a later alert, not
            // that one.
            FormsPlatform.EnqueueAlertAnswer("是");
            // Each pass adds a baby, returns to the centre, steps the selector with arrows[1] and
            // opens the add page again. After Cara, the add page is open for a fourth.
            foreach (var name in new[] { "Anna", "Ben", "Cara" })
            {
                await Submit(name);
                await Top(nameof(CenterView));
                await Ui(() => arrows[1].SendClicked());
                await Open(false);
            }
            await Submit("Dora");
            await RunningApp.Until(() => app.Shown.Any(s => s.Contains("最多只能添加三个宝宝哦")));
            // Dora was refused, so exactly three babies are stored, in the order they were added.
            Assert.Equal(new[] { "Anna", "Ben", "Cara" }, Stored().Select(b => b.Name));
            Assert.Equal(("2020-05-17", "female"), (Stored()[0].Birthday, Stored()[0].Gender));
            // Pops the add page that the refused fourth baby left open.
            await Ui(() => Nav.PopAsync());
            await Ui(() => arrows[0].SendClicked());
            await Open(true);
            await Submit("Carla");
            // Stored()[2] becoming Carla shows that the step back with arrows[0] put Cara on show.
            await RunningApp.Until(() => Stored()[2].Name == "Carla");
            await Top(nameof(CenterView));
            // Ben's Cursor is cleared here, so a filled one later can only come from the queue
            // load that follows the switch.
            lock (app.Servers.State) Stored()[1].Cursor.Clear();
            await Ui(() => arrows[0].SendClicked());
            // The switch must set Ben as the account's current baby on the server and load his
            // queue.
            await RunningApp.Until(() => ServerUser(app).Baby == Stored()[1].Id && Stored()[1].Cursor.Count > 0);

            await Open(true);
            // The confirmation's answer is queued before the delete tap.
            FormsPlatform.EnqueueAlertAnswer("确定");
            await Ui(() => Button(page, "删除宝宝").SendClicked());
            await RunningApp.Until(() => Stored().Length == 2);
            // Ben, the baby on show when the edit page opened, is the one removed.
            Assert.Equal(new[] { "Anna", "Carla" }, Stored().Select(b => b.Name));
        }

        // J17: "账号" shows the real name and birthday; "编辑" then "保存" sends them, and they show again after the next start.
        [Fact]
        public async Task AccountProfile()
        {
            using var app = await new RunningApp().Start();
            // The profile is put on the server before log-in, so the page has it to show.
            lock (app.Servers.State) app.Servers.State.Users.Add(new Backend.User { Id = 98, Name = "grandpa", RealName = "Wang Li", Birthday = "1960-03-08" });
            await app.Fd.Session.User.Login("grandpa", "any password");
            var page = await Profile(app);
            await Ui(() =>
            {
                Assert.Equal(("Wang Li", new DateTime(1960, 3, 8)), (Find<Entry>(page).Text, Find<DatePicker>(page).Date));
                // The toolbar's item button is tapped twice: once to start editing and, after the
                // changes, once to save.
                page.ToolBarList.ItemButton.SendClicked();
                Find<Entry>(page).Text = "Wang Hua";
                Find<DatePicker>(page).Date = new DateTime(1961, 4, 9);
                page.ToolBarList.ItemButton.SendClicked();
            });
            await RunningApp.Until(() => ServerUser(app).RealName == "Wang Hua");
            Assert.Equal("1961-04-09", ServerUser(app).Birthday);
            await app.Close();

            // A second app on the same servers and data folder checks that the profile is read
            // again after a restart.
            using var again = await new RunningApp(app.Servers, app.DataDir).Start();
            page = await Profile(again);
            await Ui(() => Assert.Equal(("Wang Hua", new DateTime(1961, 4, 9)), (Find<Entry>(page).Text, Find<DatePicker>(page).Date)));
        }

        static async Task<PersonalInfoView> Profile(RunningApp app)
        {
            var center = await Center(app);
            // The "账号" button is polled for, since it need not show as soon as the centre opens.
            await RunningApp.Until(() => Button(center, "账号") != null);
            await Ui(() => Button(center, "账号").SendClicked());
            return (PersonalInfoView)await Top(nameof(PersonalInfoView));
        }

        // J18: the membership level, its expiry and the bound story machines show; an empty, unknown or not added code or
        // machine id is refused; the code and the machine a test adds to the stand-in are taken and then show.
        [Fact]
        public async Task MembershipAndStoryMachine()
        {
            using var app = await new RunningApp().Start();
            lock (app.Servers.State) app.Servers.State.Users.Add(new Backend.User { Id = 98, Name = "grandpa" });
            await app.Fd.Session.User.Login("grandpa", "any password");
            var center = await Center(app);
            // Taps the option titled "升级权限" through its ListView, as a tap on that row would.
            await Ui(() => FormsPlatform.TapItem(Find<ListView>(center), ((ViewModels.CenterViewModel)center.BindingContext).OptionItems.First(o => o.Title == "升级权限")));
            var mine = (BaseView)await Top(nameof(MyGartaBexView));
            var list = Find<ListView>(mine);
            // The header shows the level. The items start as the single placeholder string "No
            // machine".
            await RunningApp.Until(() => ShownText((View)list.Header).Contains("普通用户") && list.ItemsSource.Cast<object>().SequenceEqual(new[] { "No machine" }));
            // Waits for the add page, queues any alert answers, then enters the code and submits
            // it with the toolbar's item button.
            async Task Enter(string code, params string[] answers)
            {
                var add = (BaseView)await Top(nameof(AddGartaBexView));
                foreach (var answer in answers) FormsPlatform.EnqueueAlertAnswer(answer);
                await Ui(() => { Find<Entry>(add).Text = code; add.ToolBarList.ItemButton.SendClicked(); });
            }
            Task Add() => Ui(() => mine.ToolBarList.ItemButton.SendClicked());
            // Alerts are matched by their text in app.Shown, where the expected strings hold a
            // title and message joined by " | ".
            bool Alert(string text) => app.Shown.Any(s => s.Contains(text));

            await Add();
            await Enter("");
            await RunningApp.Until(() => Alert("激活码无效 | 请输入激活码"));
            await Enter("GIFT-30");
            await RunningApp.Until(() => Alert("出错啦 | 激活码无效或已被使用"));
            await Enter("M2001");
            await RunningApp.Until(() => Alert("发生错误 | 不是有效序列号"));
            // Pops the add page left open after the refusals.
            await Ui(() => Nav.PopAsync());

            // Only now does GIFT-30 exist on the server, as a 30-day junior code; the answer "是"
            // confirms its use.
            app.Servers.AddActivationCode("GIFT-30", "junior", 30, "兑换30天高级会员", "已是高级会员");
            await Add();
            await Enter("GIFT-30", "是");
            await RunningApp.Until(() => Alert("使用激活码成功 | 已是高级会员"));
            // The expiry shown must be today plus the code's 30 days, written as yyyy-MM-dd.
            await RunningApp.Until(() => ShownText((View)list.Header).Contains("高级会员") && ShownText((View)list.Header).Contains("有效期至 " + DateTime.Now.AddDays(30).ToString("yyyy-MM-dd")));

            // Adds machine M2001 with one category holding id 1006, so the id refused earlier is
            // now accepted.
            app.Servers.AddStoryMachine("M2001", ("睡前", new[] { 1006 }));
            await Add();
            await Enter("M2001");
            await RunningApp.Until(() => list.ItemsSource.Cast<object>().OfType<Models.GartaBexInfo>().Any(g => g.Id == "M2001"));
            // Kados holds the ids of the machines bound to the account on the server.
            Assert.Equal(new[] { "M2001" }, ServerUser(app).Kados);
        }
    }
}
