/*
 * Contract for platform services fetched through DependencyService: screen size and density, file
 * and folder handling, downloads and opening URLs. ToolBarList reads GetHeightDp and GetWidthDp
 * from it to size its bars.
 */
using System.Threading.Tasks;
using XLabs.Platform.Device;

namespace BraroNo.DependencyServices
{
    public interface IDevice
    {
        int GetHeight();
        int GetWidth();
        double GetXdpi();
        double GetYdpi();
        int GetWidthDp();
        int GetHeightDp();
        double GetDensity();
        string GetResoucePath();
        string GetDocumentFolderPath();
        bool IsFileExist(string path);
        bool IsDirectoryExists(string path);
        void CreateDirectory(string path);
        void CreateDirectoryIfNotExist(string path);
        Task<bool> DownloadAndSaveFile(string url, string path);
        void DeleteAllFiles(string path);
        void OpenUrl(string url);
        XLabs.Platform.Device.IDevice GetDevice();
    }
}
