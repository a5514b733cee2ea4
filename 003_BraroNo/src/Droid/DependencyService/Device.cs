/*
 * Android implementation of the app's device interface, registered with the Xamarin.Forms
 * DependencyService through the assembly attribute so shared code can resolve it. Screen queries
 * all go through Metrics, fetched from the application context on each call. The file helpers are
 * thin wrappers over System.IO. DownloadAndSaveFile streams a download to disk and reports success
 * as a bool instead of throwing. OpenUrl hands links to the system.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using BraroNo.Utils;
using XLabs.Platform.Device;
[assembly: Xamarin.Forms.Dependency(typeof(BraroNo.Droid.DependencyService.Device))]
namespace BraroNo.Droid.DependencyService
{
    public class Device : Java.Lang.Object, BraroNo.DependencyServices.IDevice
    {
        public Android.Util.DisplayMetrics Metrics
        {
            get { return Android.App.Application.Context.Resources.DisplayMetrics; }
        }
        public int GetHeight()
        {
            return Metrics.HeightPixels;
        }

        public int GetWidth()
        {
            return Metrics.WidthPixels;
        }

        public double GetXdpi()
        {
            return Metrics.Xdpi;
        }

        public double GetYdpi()
        {
            return Metrics.Ydpi;
        }

        public int GetWidthDp()
        {
            // Converts pixels to dp by dividing by the density and truncating, e.g. 1080 px at
            // density 2.625 gives 411.43, returned as 411.
            return (int)(GetWidth() / Metrics.Density);
        }

        public int GetHeightDp()
        {
            return (int)(GetHeight() / Metrics.Density);
        }

        public double GetDensity()
        {
            return Metrics.Density;
        }

        public string GetResoucePath()
        {
            return "file:///android_asset";
        }

        public string GetDocumentFolderPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }

        public bool IsDirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void CreateDirectoryIfNotExist(string path)
        {
            // Checking first means an existing directory is left alone.
            if (!IsDirectoryExists(path))
            {
                CreateDirectory(path);
            }
        }

        public bool IsFileExist(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Returns true only when the download completes and the written file's length equals the
        /// length reported with the download; cancellation and any other exception give false.
        /// </summary>
        public async Task<bool> DownloadAndSaveFile(string url, string path)
        {
            try
            {
                using (var downloadInfo = await Utils.Utils.DownloadAsStream(url))
                {
                    var target = path;
                    // File.Create overwrites an existing file at this path.
                    using (var fileStream = System.IO.File.Create(target))
                    {
                        await downloadInfo.Stream.CopyToAsync(fileStream);
                    }
                    var size = downloadInfo.Length;
                    var fileInfo = new FileInfo(target);
                    // A length mismatch counts as an incomplete download, e.g. 5000 bytes expected
                    // but 4096 written; the file is deleted so callers checking IsFileExist do not
                    // see it.
                    if (size != fileInfo.Length)
                    {
                        System.IO.File.Delete(target);
                        return false;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void DeleteAllFiles(string path)
        {
            // Deletes only the files directly inside path; subdirectories and their contents are
            // untouched.
            Array.ForEach(Directory.GetFiles(path), System.IO.File.Delete);
        }

        public void OpenUrl(string url)
        {
            var uri = Android.Net.Uri.Parse(url);
            var intent = new Intent(Intent.ActionView, uri);
            // An ACTION_VIEW intent lets the system choose an app that handles the URI's scheme.
            Xamarin.Forms.Forms.Context.StartActivity(intent);
        }

        public IDevice GetDevice()
        {
            return AndroidDevice.CurrentDevice;
        }
    }
}
