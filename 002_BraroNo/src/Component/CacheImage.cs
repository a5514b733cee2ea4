using System.IO;
using BraroNo.DependencyServices;
using BraroNo.Models;
using Xamarin.Forms;

namespace BraroNo.Component
{
	/// <summary>
	/// Image that downloads ImageInfo's Url into CacheImagePath once and shows the cached file;
	/// until then (and with UpdateToDefault, whenever ImageInfo changes) it shows the default.
	/// </summary>
	public class CacheImage : Image
	{
		public static string CacheImagePath => Directory.CreateDirectory(Path.Combine(SharedObjects.Foundation.CacheDir, "images")).FullName;

		public static readonly BindableProperty ImageInfoProperty =
			BindableProperty.Create(nameof(ImageInfo), typeof(ImgInfo), typeof(CacheImage), null,
				propertyChanged: (b, o, n) => ((CacheImage)b).Load((ImgInfo)n));

		public ImgInfo ImageInfo
		{
			get { return (ImgInfo)GetValue(ImageInfoProperty); }
			set { SetValue(ImageInfoProperty, value); }
		}

		public bool UpdateToDefault { get; set; } = true;

		readonly ImageSource _default;

		public CacheImage()
		{
		}

		public CacheImage(ImageSource defaultSource)
		{
			_default = defaultSource;
			Source = defaultSource;
		}

		async void Load(ImgInfo info)
		{
			if (UpdateToDefault)
				Source = _default;
			if (info?.Url == null)
				return;
			var device = DependencyService.Get<IDevice>();
			device.CreateDirectoryIfNotExist(CacheImagePath);
			var path = Path.Combine(CacheImagePath, info.FileName);
			if (device.IsFileExist(path) || await device.DownloadAndSaveFile(info.Url, path))
				Device.BeginInvokeOnMainThread(() => { if (ImageInfo == info) Source = ImageSource.FromFile(path); });
		}
	}

	/// <summary>
	/// Holds an image inside a padded frame.
	/// </summary>
	public class CacheImageWrapped : ContentView
	{
		public CacheImageWrapped(View image)
		{
			Content = image;
		}
	}
}
