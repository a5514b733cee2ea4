/*
 * Static wrappers that look up the platform IPlayer through Xamarin.Forms DependencyService on
 * every call and pass the call on to it. Playback is opened with a session id, given a file, then
 * played, paused, stopped or closed. Close and Stop await the player's tasks.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroNo.Helpers
{
    public class PlayerHelper
    {
        public static void Open(byte[] sessionId)
        {
            DependencyService.Get<IPlayer>().Open(sessionId);
        }
        public static async Task Close()
        {
            await DependencyService.Get<IPlayer>().Close();
        }
        public static void SelectNewFile(string name, string url, ulong channelId = 0ul)
        {
            DependencyService.Get<IPlayer>().SetNewFile(name, url, channelId);
        }
        public static void Play()
        {
            DependencyService.Get<IPlayer>().Play();
        }
        public static void Pause()
        {
            DependencyService.Get<IPlayer>().Pause();
        }
        public static async Task Stop()
        {
            await DependencyService.Get<IPlayer>().Stop();
        }
        /// <summary>
        /// The state is read from the player each time and is not cached here.
        /// </summary>
        public static PlayerState GetState()
        {
            return DependencyService.Get<IPlayer>().State();
        }
    }
}
