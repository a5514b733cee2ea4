/*
 * Declares a progress callback and an app update client that reports app identity and version
 * details, downloads from a URL while raising progress events, and offers Cancel, Delete and
 * Install.
 */
using System.Threading.Tasks;

namespace storyplayer
{
    /// <summary>
    /// Delegate declaration
    /// </summary>
    /// <param name="e">ProgressEventArgs</param>
    public delegate void ProgressEventHandler(ProgressEventArgs e);


    public interface IAppUpdateClient
    {
        event ProgressEventHandler ProgressChanged;

        string AppAbsoluteName { get; }
        string PackageName { get; }
        string VersionName { get; }
        int VersionCode { get; }
        string SystemVersion { get; }
        string Platform { get; }
        string Channel { get; }

        void Cancel();

        void Delete();

        void Install();

        Task DownloadAsync(string url);
    }
}
