using BraroNo.Component;
using BraroNo.Views;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;

namespace BraroNo.Tests
{
    // J19-J25: the settings screens, update, about, server pushes and feedback, driven as a user's taps reach them.
    public partial class SettingsJobsTests
    {
        static Task OnMain(Action action) => Device.InvokeOnMainThreadAsync(action);

        static Page Top => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault()
            ?? Application.Current.MainPage.Navigation.NavigationStack.Last();

        static IEnumerable<Element> All(Element e) => ((IElementController)e).LogicalChildren.SelectMany(All).Prepend(e);

        static SettingItem Row(Page page, string title) =>
            All(page).OfType<ListView>().SelectMany(l => l.ItemsSource.OfType<SettingItem>()).First(i => i.Title == title);

        static void Tap(Page page, string title)
        {
            var item = Row(page, title);
            FormsPlatform.TapItem(All(page).OfType<ListView>().First(l => l.ItemsSource.OfType<SettingItem>().Contains(item)), item);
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

        // J19: the two switches store their settings; with auto-play off the next start does not play.
        [Fact]
        public async Task J19_PlaybackSettings()
        {
            using var app = await new RunningApp().Start();
            var settings = await OpenSettings(app);
            await OnMain(() => { Tap(settings, "自动播放"); Tap(settings, "在3G/4G下播放"); });
            Assert.Equal(("停用", "启用"), (Row(settings, "自动播放").Text, Row(settings, "在3G/4G下播放").Text));
            await app.Close();

            var again = await new RunningApp(app.Servers, app.DataDir).Start();
            await RunningApp.Until(() => again.Fd.StoryPlayer?.CurrentStoryItem != null);
            await Task.Delay(1000);
            Assert.NotEqual(StoryPlayer.Core.PlayState.Playing, again.Fd.StoryPlayer.CurrentStoryItem.PlayState);
            Assert.True(BraroNo.Helpers.Settings.PlayInCellular);
            await again.Close();
        }

        // J23: the about page shows its texts and the version the host declares.
        [Fact]
        public async Task J23_About()
        {
            using var app = await new RunningApp().Start();
            var settings = await OpenSettings(app);
            await OnMain(() => Tap(settings, "关于"));
            await RunningApp.Until(() => Top is AboutView);
            var texts = All(Top).OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("哄睡伴读，启智神器", texts);
            Assert.Contains("当前版本号：" + typeof(Host.Program).Assembly.GetName().Version.ToString(3), texts);
            await app.Close();
        }
    }
}
