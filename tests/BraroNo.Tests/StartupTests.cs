using Xamarin.Forms;
using Xunit;

namespace BraroNo.Tests
{
    public class StartupTests
    {
        // J1: a fresh data folder registers an anonymous account with a baby and plays the baby channel; the next start
        // on the same folder recovers that account.
        [Fact]
        public async Task FirstStartRegistersAndPlays_SecondStartRecovers()
        {
            using var app = await new RunningApp().Start();
            await RunningApp.Until(() => app.Called("pq_mark_start") && new FileInfo(Path.Combine(app.DataDir, "out.pcm")) is { Exists: true, Length: > 0 });
            Assert.True(app.Called("quick_register_user") && app.Called("create_user_baby"));
            var sid = app.Fd.Session.User.Account.Sid;
            // A styled label takes the app's font family through its style's base.
            var font = await Device.InvokeOnMainThreadAsync(() => RunningApp.Tree(Application.Current.MainPage).OfType<Label>()
                .First(l => l.Style != null).FontFamily);
            Assert.Equal("Droid Sans Fallback", font);
            await app.Close();

            var again = await new RunningApp(app.Servers, app.DataDir).Start();
            await RunningApp.Until(() => again.Called("recover_login") && again.Fd.Session?.User?.Account != null);
            Assert.False(again.Called("quick_register_user"));
            Assert.Equal(sid, again.Fd.Session.User.Account.Sid);
            await again.Close();
        }
    }
}
