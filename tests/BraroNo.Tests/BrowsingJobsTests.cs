using BraroNo.Component;
using ImageButton = BraroNo.Component.ImageButton;
using BraroNo.Models;
using BraroNo.ViewModels;
using BraroNo.Views;
using StoryPlayer.Core;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;
using static BraroNo.Tests.RunningApp;

namespace BraroNo.Tests
{
    // J7-J12: browsing the channels, the catalogue and the story lists as a user's taps reach the pages.
    public class BrowsingJobsTests
    {
        static TabbedHomePage Home => (TabbedHomePage)((NavigationPage)Application.Current.MainPage).RootPage;

        static Task<T> OnMain<T>(Func<T> f) => Device.InvokeOnMainThreadAsync(f);

        // What f reads, read on the main thread that changes it (the test may already run there).
        static T Read<T>(Func<T> f) => Device.IsInvokeRequired ? OnMain(f).Result : f();

        static T Find<T>(Element root) => Tree(root).OfType<T>().First();

        static List<object> Rows(ListView list) => Read(() => list.ItemsSource?.Cast<object>().ToList() ?? new List<object>());

        static NavigationPage Nav => (NavigationPage)Application.Current.MainPage;

        // Once the start plays, the tab of type T is shown as the renderer shows a selected tab.
        static async Task<T> ShowTab<T>(RunningApp app) where T : Page
        {
            await RunningApp.Until(() => app.Called("pq_mark_start") && Read(() => Home.Children.OfType<T>().Any()));
            return await OnMain(() => (T)(Home.CurrentPage = Home.Children.OfType<T>().Single()));
        }

        // The page a tap pushed on top of the navigation stack, once it is there.
        static async Task<T> Pushed<T>() where T : Page
        {
            await RunningApp.Until(() => Read(() => Nav.CurrentPage is T));
            return (T)Read(() => Nav.CurrentPage);
        }

        // The row's cell as the list builds it for the item.
        static T Cell<T>(ListView list, object item) where T : Cell
        {
            var cell = (T)((DataTemplateSelector)list.ItemTemplate).SelectTemplate(item, list).CreateContent();
            cell.BindingContext = item;
            return cell;
        }

        static Task Tap(View view) => OnMain(() => { ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view); return 0; });

        static List<string> Titles(ListView list) => Rows(list).Cast<PlayQueueInfo>().Select(p => p.ShowTitle).ToList();

        // A channel list's view model that nothing holds any more.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static WeakReference DroppedStoryFmViewModel(Foundation fd) => new WeakReference(new StoryFmViewModel(fd));

        static bool Asked(RunningApp app, string method, int id)
        {
            lock (app.Calls) return app.Calls.Any(c => c.Method == method && Convert.ToInt32(c.Args[0]) == id);
        }

        // J7: the channel list shows my channel, recently and the server's channels and reloads when pulled; a tapped
        // channel plays its queue and the next start begins with it. The player keeps no dropped list's view model alive.
        [Fact]
        public async Task J7_TappedChannelPlaysAndTheNextStartBeginsWithIt()
        {
            using var app = await new RunningApp().Start();
            var fm = await ShowTab<StoryFmView>(app);
            var list = Read(() => Find<ListView>(fm));
            // A channel row's columns fit the screen's width.
            var row = Read(() => (Grid)new ChannelListCell().View);
            Assert.InRange(row.Padding.HorizontalThickness + row.ColumnDefinitions.Sum(c => c.Width.Value), 1,
                DependencyService.Get<DependencyServices.IDevice>().GetWidthDp() + 0.5);
            await RunningApp.Until(() => Rows(list).Count > 2);
            Assert.Equal(new[] { "我的频道", "最近更新", "卡哚故事频道", "睡前故事", "粤语故事" },
                Rows(list).Cast<ChannelInfo>().Select(c => c.Title));
            await OnMain(() => { list.BeginRefresh(); return 0; });
            await RunningApp.Until(() => { lock (app.Calls) return app.Calls.Count(c => c.Method == "list_channels") == 2; });

            await OnMain(() => { FormsPlatform.TapItem(list, Rows(list)[3]); return 0; });
            await RunningApp.Until(() => Asked(app, "play_queue_of_channel", 2) && app.Fd.StoryPlayer.CurrentChannelId == 2);
            var dropped = DroppedStoryFmViewModel(app.Fd);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(dropped.IsAlive);
            await app.Close();

            var again = await new RunningApp(app.Servers, app.DataDir).Start();
            await RunningApp.Until(() => Asked(again, "play_queue_of_channel", 2));
            await again.Close();
        }

        // J8: the catalogue shows categories, narrators and dialects; "更多>" lists every category, a category opens its
        // stories, a dialect its stories.
        [Fact]
        public async Task J8_CatalogueOpensTheStoriesOfACategoryAndOfADialect()
        {
            using var app = await new RunningApp().Start();
            var fm = await ShowTab<OptionalFmView>(app);
            var grids = Read(() => Tree(fm).OfType<GridListView>().ToList());
            await RunningApp.Until(() => Read(() => grids.All(g => g.Children.Count == 3)));
            Assert.Equal(new[] { "童话", "睡前", "英语", "兔子姐姐", "月亮叔叔", "Miss Fox", "普通话", "粤语", "英语" },
                Read(() => grids.SelectMany(g => g.Children).Select(v => Find<Label>(v).Text)));

            await OnMain(() => { Tree(fm).OfType<CustomButton>().First().SendClicked(); return 0; });
            var more = Find<ListView>(await Pushed<OptionalFmMoreView>());
            Assert.Equal(new[] { "童话", "睡前", "英语" }, Read(() => Rows(more).Select(item => Cell<TextCell>(more, item).Text)));
            await OnMain(() => { FormsPlatform.TapItem(more, Rows(more)[0]); return 0; });
            var stories = Find<ExtendedListView>(await Pushed<MediaInstResultsView>());
            await RunningApp.Until(() => Rows(stories).Count == 4);
            Assert.Equal(new[] { "小兔子乖乖（上）", "小兔子乖乖（下）", "小兔子（粤语）", "小狐狸（粤语会员）" }, Titles(stories));

            await OnMain(() => Nav.PopToRootAsync());
            await Tap(Read(() => grids[2].Children[1]));
            stories = Find<ExtendedListView>(await Pushed<MediaInstResultsView>());
            await RunningApp.Until(() => Rows(stories).Count == 2);
            Assert.Equal(new[] { "小兔子（粤语）", "小狐狸（粤语会员）" }, Titles(stories));
        }

        // J9: a story list shows title, narrator, length and the VIP mark; the play button plays the row's story and a
        // second tap pauses it; the last row appearing loads the next page; a row tap opens the slide with the product info,
        // whose loading ends also when the server fails it.
        [Fact]
        public async Task J9_StoryListPlaysAndPausesLoadsTheNextPageAndOpensTheSlide()
        {
            using var app = new RunningApp();
            AddPaidStories(app.Servers.State, "睡前", 11);
            await app.Start();
            var fm = await ShowTab<OptionalFmView>(app);
            var themes = Read(() => Tree(fm).OfType<GridListView>().First());
            await RunningApp.Until(() => Read(() => themes.Children.Count == 3));
            await Tap(Read(() => themes.Children[1]));
            var list = Find<ExtendedListView>(await Pushed<MediaInstResultsView>());
            await RunningApp.Until(() => Rows(list).Count == 10);
            var (free, paid) = Read(() => (Cell<InstItemCell>(list, Rows(list)[0]), Cell<InstItemCell>(list, Rows(list)[1])));
            Assert.Equal(("月亮船", "讲读者: 月亮叔叔", " 时长: 0:04", false, true),
                Read(() => (free.TitleLabel.Text, free.NarratorLabel.Text, free.PlayTimeLabel.Text, free.VipImg.IsVisible, paid.VipImg.IsVisible)));

            var sp = app.Fd.StoryPlayer;
            var following = PlayerHandlers(sp);
            await OnMain(() => { free.PlayButton.SendClicked(); return 0; });
            await RunningApp.Until(() => sp.CurrentStoryInfo?.MediaId == 1003 && sp.CurrentStoryItem?.PlayState == PlayState.Playing);
            // The row's wait for the story's item ends with that item: it stays on the player no longer.
            Assert.Equal(following, PlayerHandlers(sp));
            await OnMain(() => { free.PlayButton.SendClicked(); return 0; });
            await RunningApp.Until(() => sp.CurrentStoryItem?.PlayState == PlayState.Paused);

            await OnMain(() => { list.SendCellAppearing(Cell<InstItemCell>(list, Rows(list)[9])); return 0; });
            await RunningApp.Until(() => Rows(list).Count == 12);

            await OnMain(() => { FormsPlatform.TapItem(list, Rows(list)[0]); return 0; });
            await RunningApp.Until(() => Read(() => Nav.Navigation.ModalStack.LastOrDefault() is MediaInstSlideView slide
                && Tree(slide).OfType<Label>().Any(l => l.Text == "        月亮船摇啊摇。")));
            var vm = (MediaInstResultsViewModel)Read(() => Nav.Navigation.ModalStack.Last().BindingContext);
            lock (app.Servers.State) app.Servers.State.C.Products.Single(p => p.ProductId == vm.SelectedItem.ProductId).Book = null;
            await Assert.ThrowsAnyAsync<RpcException>(() => vm.GetProductInfo());
            Assert.False(vm.IsGetProductInfo);

            // A push that failed (the slide is a modal page, with no navigation stack) leaves later pushes working: the
            // slide's expand button opens the story's extended content.
            var slide = Read(() => (MediaInstSlideView)Nav.Navigation.ModalStack.Last());
            await Assert.ThrowsAsync<InvalidOperationException>(() => Device.InvokeOnMainThreadAsync(() => slide.SafePushAsync(new ContentPage())));
            await OnMain(() => { Tree(slide).OfType<ImageButton>().Last().SendClicked(); return 0; });
            await Pushed<ExpandView>();
            await app.Close();
        }

        // J8, J10: what failed to load comes on the next try: the catalogue, whose dialects failed, shows each category
        // once; a dialect's and a search's next page come when the last row appears again.
        [Fact]
        public async Task J8_J10_WhatFailedToLoadComesOnTheNextTry()
        {
            using var app = new RunningApp();
            AddPaidStories(app.Servers.State, "睡前", 11);
            app.Servers.State.C.Products.Last().Title = "会员";
            app.FailOnce("media_count_by_dialect", p => true);
            app.FailOnce("media_inst_by_dialect", p => Convert.ToInt32(p[1]) == 10);
            app.FailOnce("search_media_simple", p => Convert.ToInt32(p[1]) == 10);
            await app.Start();
            var fm = await ShowTab<OptionalFmView>(app);
            var (catalogue, grids) = Read(() => ((OptionalFmViewModel)fm.BindingContext, Tree(fm).OfType<GridListView>().ToList()));
            await RunningApp.Until(() => Read(() => catalogue.LoadingTask?.IsCompleted == true));
            await OnMain(() => { Find<NetworkFailLayout>(fm).RetryCommand.Execute(null); return 0; });
            await RunningApp.Until(() => Read(() => grids[2].Children.Count == 3 && !catalogue.IsBusy));
            Assert.Equal(3, Read(() => grids[0].Children.Count));

            await Tap(Read(() => grids[2].Children[0]));
            await NextPageAfterAFailure(await Pushed<MediaInstResultsView>(), 14);

            await OnMain(() => Nav.PopToRootAsync());
            var player = await ShowTab<PlayerView>(app);
            await Tap(Read(() => player.ToolBarList.SearchButton));
            var search = await Pushed<MediaInstResultsView>();
            await OnMain(() => { Find<CustomEntry>(search).Text = "故事"; Find<ImageButton>(search).SendClicked(); return 0; });
            await NextPageAfterAFailure(search, 11);
        }

        // The list's first page shown, its last row appearing asks for the next page, which fails, and then asks again.
        static async Task NextPageAfterAFailure(MediaInstResultsView page, int all)
        {
            var (list, vm) = Read(() => (Find<ExtendedListView>(page), (MediaInstResultsViewModel)page.BindingContext));
            Task LastRowAppears() => OnMain(() => { list.SendCellAppearing(Cell<InstItemCell>(list, Rows(list)[9])); return 0; });
            await RunningApp.Until(() => Rows(list).Count == 10 && !Read(() => vm.IsBusy));
            await LastRowAppears();
            await RunningApp.Until(() => Read(() => vm.IsLoadFail && !vm.IsBusy));
            await LastRowAppears();
            await RunningApp.Until(() => Rows(list).Count == all);
        }

        // J10: from the bottom bar's search, a hot-search suggestion runs its search (no match: the empty text shows);
        // a typed keyword lists the stories whose titles match, also one sent while a search still waits for its results.
        [Fact]
        public async Task J10_SuggestionAndKeywordSearchFromTheBottomBar()
        {
            using var app = await new RunningApp().Start();
            var player = await ShowTab<PlayerView>(app);
            var following = Read(() => PlayerHandlers(app.Fd.StoryPlayer));
            await Tap(Read(() => player.ToolBarList.SearchButton));
            var page = await Pushed<MediaInstResultsView>();
            var (suggestions, list) = Read(() => (Find<ListView>(page), Find<ExtendedListView>(page)));
            await OnMain(() => { FormsPlatform.TapItem(suggestions, "魔法画册"); return 0; });
            await RunningApp.Until(() => Read(() => Tree(page).OfType<Label>().Any(l => l.IsVisible && l.Text == "没有找到故事哟~")));
            lock (app.Calls) Assert.Contains(app.Calls, c => c.Method == "search_media_simple" && (string)c.Args[2] == "魔法画册");

            await OnMain(() => { Find<CustomEntry>(page).Text = "小兔子"; Find<ImageButton>(page).SendClicked(); return 0; });
            await RunningApp.Until(() => Rows(list).Count > 0 && !Read(() => ((SearchViewModel)page.BindingContext).IsBusy));
            var found = Titles(list);
            Assert.Equal(new[] { "小兔子（粤语）", "小兔子乖乖（上）", "小兔子乖乖（下）" }, found);

            using var held = new SemaphoreSlim(0);
            app.Servers.Called += (method, args) => { if (method == "search_media_simple" && (string)args[2] == "魔法画册") held.Wait(); };
            await OnMain(() => { FormsPlatform.TapItem(suggestions, "魔法画册"); return 0; });
            await OnMain(() => { Find<CustomEntry>(page).Text = "小兔子"; Find<ImageButton>(page).SendClicked(); return 0; });
            held.Release();
            await RunningApp.Until(() => Titles(list).SequenceEqual(found) && !Read(() => ((SearchViewModel)page.BindingContext).IsBusy));

            // Closed, the search page's view model no longer follows the player.
            await OnMain(() => Nav.PopAsync());
            Assert.Equal(following, Read(() => PlayerHandlers(app.Fd.StoryPlayer)));
        }

        // J11: "我的收藏" lists the current baby's bookmarks in bookmark order, with the story just liked on the player last.
        [Fact]
        public async Task J11_FavouritesListTheBookmarksWithTheStoryLikedOnThePlayer()
        {
            using var app = await new RunningApp().Start();
            var player = await ShowTab<PlayerView>(app);
            lock (app.Servers.State) Backend.State.Current(app.Servers.State.Users.Single()).Bookmarks.Add(1004);
            await RunningApp.Until(() => app.Fd.StoryPlayer.CurrentStoryInfo?.MediaId == 1001);
            await OnMain(() =>
            {
                var bar = Tree(player).OfType<StackLayout>().First(l => l.Children.Count == 3 && l.Children.All(c => c is ImageButton || c is StackLayout));
                ((ImageButton)bar.Children[2]).SendClicked();
                return 0;
            });
            await RunningApp.Until(() => app.Called("baby_bookmark_media_inst"));

            var list = Find<ExtendedListView>(await OpenFromCentre(player, "我的收藏"));
            await RunningApp.Until(() => Rows(list).Count == 2);
            Assert.Equal(new[] { "The Little Fox", "小兔子乖乖（上）" }, Titles(list));
        }

        // J12: "收听历史" lists the stories the current baby played, newest first, each with its play time.
        [Fact]
        public async Task J12_HistoryListsThePlayedStoriesNewestFirst()
        {
            using var app = await new RunningApp().Start();
            var player = await ShowTab<PlayerView>(app);
            await RunningApp.Until(() => app.Fd.StoryPlayer.CurrentStoryInfo?.MediaId == 1002);

            var list = Find<ExtendedListView>(await OpenFromCentre(player, "收听历史"));
            await RunningApp.Until(() => Rows(list).Count > 0);
            Assert.Equal(new[] { "小兔子乖乖（下）", "小兔子乖乖（上）" }, Titles(list));
            Assert.StartsWith("播放时间: " + DateTime.Now.ToString("yyyy-MM-dd"), Read(() => Cell<InstRecordItemCell>(list, Rows(list)[0]).PlayTimeLabel.Text));
        }

        // The personal centre from the bottom bar, and the page its row opens.
        static async Task<MediaInstResultsView> OpenFromCentre(PlayerView player, string row)
        {
            await Tap(Read(() => player.ToolBarList.CenterButton));
            var rows = Find<ListView>(await Pushed<CenterView>());
            await OnMain(() => { FormsPlatform.TapItem(rows, Rows(rows).Cast<SettingItem>().Single(i => i.Title == row)); return 0; });
            return await Pushed<MediaInstResultsView>();
        }

        // Paid stories in the folder, as the stand-in's catalogue would hold them: one paid file recorded many times.
        static void AddPaidStories(Backend.State s, string dir, int count)
        {
            var file = new Backend.MediaFile { FileId = 99, Title = "会员故事", Paid = true };
            var product = new Backend.Product { ProductId = 99, Title = "会员故事", Dirs = { new() { dir } }, Files = { file } };
            s.C.Products.Add(product);
            for (var k = 0; k < count; k++)
            {
                var inst = s.Insts[1003];
                file.Insts.Add(s.Insts[2000 + k] = new Backend.Inst { InstId = 2000 + k, Audio = inst.Audio, Dialect = inst.Dialect,
                    Narrator = inst.Narrator, TimeLen = inst.TimeLen, ByteLen = inst.ByteLen, Ident = new byte[] { 99, (byte)k }, File = file, Product = product });
            }
        }
    }
}
