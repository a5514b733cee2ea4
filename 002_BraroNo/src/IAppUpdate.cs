/*
 * Contract for downloading an app from a URL, installing it, or cancelling.
 */
using System.Threading.Tasks;

namespace BraroNo
{
    public interface IAppUpdate
    {
		Task DownloadApp(string url);
        void InstallApp();
		void Cancel();
    }
}
