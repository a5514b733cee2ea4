using System.Reflection;
using System.Threading.Tasks.Dataflow;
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

        // The session's gatekeeper stopped and started again while it logs in (MainActivity's back press, then a new
        // OnCreate): one loop goes on. Its block runs one pass at a time, so a second loop's passes would wait in its queue.
        [Fact]
        public async Task GatekeeperRestartedWhileLoggingInRunsOneLoop()
        {
            using var app = new RunningApp();
            var restarted = 0;
            app.Servers.Called += (method, args) =>
            {
                if (method == "ec" && Interlocked.Exchange(ref restarted, 1) == 0)
                {
                    SharedObjects.Foundation.Session.StopGateKeeper();
                    SharedObjects.Foundation.Session.StartGateKeeper();
                }
            };
            await app.Start();
            await RunningApp.Until(() => restarted == 1);
            // The stopped pass's call on the dropped connection ends with its timeout (10 s); then the pass ends too.
            await Task.Delay(TimeSpan.FromSeconds(13));
            var gatekeeper = (ActionBlock<Tuple<TimeSpan, Task, bool>>)typeof(Models.Session)
                .GetField("_gatekeeper", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.Fd.Session);
            var waiting = 0;
            for (var i = 0; i < 10; i++, await Task.Delay(100))
                if (gatekeeper.InputCount > 0)
                    waiting++;
            Assert.InRange(waiting, 0, 2);
        }
    }
}
