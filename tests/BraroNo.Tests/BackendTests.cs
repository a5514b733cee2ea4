using BraroNo.Helpers;
using BraroNo.Models;
using Stubs.Forms;
using Xamarin.Forms;
using Xunit;

namespace BraroNo.Tests
{
    // The app's RPC client and Application.Current are one per process: these tests run alone.
    [CollectionDefinition("Backend", DisableParallelization = true)]
    public class BackendCollection
    {
    }

    // The stand-in servers (stubs/Backend) answer the app's own RpcHelper on the rules the jobs rest on.
    [Collection("Backend")]
    public class BackendTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts its own servers, and its
        /// first Connect starts them.
        /// </summary>
        readonly Backend.Servers servers = new Backend.Servers();
        RpcHelper rpc;
        /// <summary>
        /// Starts as a completed task so that the first Connect's wait on the previous loop returns
        /// at once.
        /// </summary>
        Task loop = Task.CompletedTask;

        // A new connection once the last one's read loop has ended: its end disconnects the client whatever it holds then.
        async Task Connect()
        {
            if (rpc == null)
            {
                FormsPlatform.Init();
                (UriManager.RpcHost, UriManager.RpcPort) = (servers.Host, servers.Start().Rpc);
                var fd = RunningApp.BareFoundation();
                rpc = fd.RpcClient;
            }
            await rpc.Disconnect();
            // The old loop must have ended before ConnectAsync, because its end disconnects the
            // client, and that would drop the new connection.
            await Ended(loop);
            await rpc.ConnectAsync();
            loop = rpc.Loop();
        }

        static async Task Ended(Task task)
        {
            // A read loop ends by failing when its connection is closed, so its exception is
            // expected and dropped.
            try { await task; } catch (Exception) { }
        }

        public void Dispose()
        {
            servers.Stop();
            // Dispose is synchronous, so it blocks on the loop's end.
            Ended(loop).Wait();
        }

        static BabyInfo Baby(string name) => new BabyInfo { Name = name, Birthday = new DateTime(2020, 3, 7), Gender = GenderType.female };

        [Fact]
        public async Task AQuickRegisteredSessionIsRecoveredOnALaterConnection()
        {
            await Connect();
            var sid = await rpc.QuickRegisterUser();

            // A new connection, so the recovered account shows that the session outlives the
            // connection that made it.
            await Connect();
            var account = await rpc.RecoverLogin(sid);

            Assert.Equal((true, null), (account.TempUser, account.UserName));
            await Assert.ThrowsAsync<SessionNotAuth>(() => rpc.RecoverLogin(new byte[16]));
        }

        [Fact]
        public async Task ANewBabySetCurrentByNameIsAmongTheUsersBabies()
        {
            await Connect();
            var sid = await rpc.QuickRegisterUser();
            var mia = await rpc.CreateUserBaby(Baby("Mia"));
            var leo = await rpc.CreateUserBaby(Baby("Leo"));

            await rpc.SetCurrentBaby("Mia");

            // The expected order is creation order, Mia then Leo.
            Assert.Equal(new[] { (mia, "Mia"), (leo, "Leo") }, (await rpc.GetUserBabies()).Select(b => (b.BabyId, b.Name)));
            Assert.Equal(mia, (await rpc.RecoverLogin(sid)).CurrentBabyId);
        }

        [Fact]
        public async Task ABookmarkShowsInThePlayQueueRowsAndInTheBabysBookmarks()
        {
            await Connect();
            await rpc.QuickRegisterUser();
            await rpc.CreateUserBaby(Baby(""));

            await rpc.BabyBookmarkMediaInst(1003);

            var rows = await rpc.PlayQueueOfBabyChannel();
            // Bookmarked is compared with true, so rows whose flag is null or false are left out.
            Assert.Equal(new[] { 1003 }, rows.Where(r => r.Bookmarked == true).Select(r => r.MediaId));
            var bookmarks = await rpc.GetBabyBookmarks();
            Assert.Equal(new[] { (GMediaId.MediaType.MediaFileInstance, 1003) }, bookmarks.Select(b => (b.Type, b.Id)));
        }

        [Fact]
        public async Task ATakenUserNameIsAnswered405()
        {
            await Connect();
            await rpc.QuickRegisterUser();
            await rpc.CompleteNamePwd("anna", new byte[] { 1 });
            // A second quick registration switches the client to a new temporary user, so "anna"
            // now belongs to another account.
            await rpc.QuickRegisterUser();

            // The password differs, so the refusal comes from the name alone.
            var e = await Assert.ThrowsAsync<AppLevelRpcException>(() => rpc.CompleteNamePwd("anna", new byte[] { 2 }));

            Assert.Equal(AppLevelRpcException.ErrorCode.UserNameExists, e.Code);
        }
    }
}
