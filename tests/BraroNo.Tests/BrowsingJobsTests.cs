using BraroNo.Models;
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
    }
}
