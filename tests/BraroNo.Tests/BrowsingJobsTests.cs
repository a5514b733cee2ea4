using BraroNo.Component;
using BraroNo.Models;
using BraroNo.ViewModels;
using BraroNo.Views;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;

namespace BraroNo.Tests
{
    // J7-J12: browsing the channels, the catalogue and the story lists as a user's taps reach the pages.
    public class BrowsingJobsTests
    {
        static TabbedHomePage Home => (TabbedHomePage)((NavigationPage)Application.Current.MainPage).RootPage;

        static Task<T> OnMain<T>(Func<T> f) => Device.InvokeOnMainThreadAsync(f);

        // What f reads, read on the main thread that changes it (the test may already run there).
        static T Read<T>(Func<T> f) => Device.IsInvokeRequired ? OnMain(f).Result : f();

        static IEnumerable<Element> Walk(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Walk));

        static T Find<T>(Element root) => Walk(root).OfType<T>().First();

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

        static List<string> Titles(ListView list) => Rows(list).Cast<PlayQueueInfo>().Select(p => p.ShowTitle).ToList();

        static bool Asked(RunningApp app, string method, int id)
        {
            lock (app.Calls) return app.Calls.Any(c => c.Method == method && Convert.ToInt32(c.Args[0]) == id);
        }

        // J7: the channel list shows my channel, recently and the server's channels; a tapped channel plays its queue
        // and the next start begins with it.
        [Fact]
        public async Task J7_TappedChannelPlaysAndTheNextStartBeginsWithIt()
        {
            using var app = await new RunningApp().Start();
            await RunningApp.Until(() => app.Called("pq_mark_start") && Home.Children.OfType<StoryFmView>().Any());
            var fm = await OnMain(() => Home.CurrentPage = Home.Children.OfType<StoryFmView>().Single());
            var list = await OnMain(() => Find<ListView>(fm));
            await RunningApp.Until(() => Rows(list).Count > 2);
            Assert.Equal(new[] { "我的频道", "最近更新", "卡哚故事频道", "睡前故事", "粤语故事" },
                Rows(list).Cast<ChannelInfo>().Select(c => c.Title));

            await OnMain(() => { FormsPlatform.TapItem(list, Rows(list)[3]); return 0; });
            await RunningApp.Until(() => Asked(app, "play_queue_of_channel", 2) && app.Fd.StoryPlayer.CurrentChannelId == 2);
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
            var grids = Read(() => Walk(fm).OfType<GridListView>().ToList());
            await RunningApp.Until(() => Read(() => grids.All(g => g.Children.Count == 3)));
            Assert.Equal(new[] { "童话", "睡前", "英语", "兔子姐姐", "月亮叔叔", "Miss Fox", "普通话", "粤语", "英语" },
                Read(() => grids.SelectMany(g => g.Children).Select(v => Find<Label>(v).Text)));

            await OnMain(() => { Walk(fm).OfType<CustomButton>().First().SendClicked(); return 0; });
            var more = Find<ListView>(await Pushed<OptionalFmMoreView>());
            Assert.Equal(new[] { "童话", "睡前", "英语" }, Read(() => Rows(more).Select(item =>
            {
                var cell = (TextCell)((DataTemplateSelector)more.ItemTemplate).SelectTemplate(item, more).CreateContent();
                cell.BindingContext = item;
                return cell.Text;
            })));
            await OnMain(() => { FormsPlatform.TapItem(more, Rows(more)[0]); return 0; });
            var stories = Find<ExtendedListView>(await Pushed<MediaInstResultsView>());
            await RunningApp.Until(() => Rows(stories).Count == 4);
            Assert.Equal(new[] { "小兔子乖乖（上）", "小兔子乖乖（下）", "小兔子（粤语）", "小狐狸（粤语会员）" }, Titles(stories));

            await OnMain(() => Nav.PopToRootAsync());
            var cantonese = Read(() => grids[2].Children[1]);
            await OnMain(() => { ((TapGestureRecognizer)cantonese.GestureRecognizers[0]).SendTapped(cantonese); return 0; });
            stories = Find<ExtendedListView>(await Pushed<MediaInstResultsView>());
            await RunningApp.Until(() => Rows(stories).Count == 2);
            Assert.Equal(new[] { "小兔子（粤语）", "小狐狸（粤语会员）" }, Titles(stories));
        }
    }
}
