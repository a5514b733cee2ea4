/*
 * Downloads an update package from a URL into the app's private files directory under one fixed
 * name, and reports the app's package, version, OS and channel details. DownloadAsync stores the
 * URL, creates a fresh cancellation source in a shared field and runs the transfer on a background
 * task. The task reads in 80 KB chunks, raising ProgressChanged after each one, and checks the
 * size once the stream ends. Cancel triggers whichever source is currently in the field, under a
 * lock that the task's finally block also takes.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using storyplayer;

namespace StoryPlayer.Core
{
	public class AppUpdateClient : IAppUpdateClient
	{
		#region IAppUpdateClient implementation

		public string Url {
			get;
			set;
		}

		public string AppAbsoluteName {
			get {
				// Matches where OpenFileOutput writes TempAppName, since that call places files in
				// the context's FilesDir.
				return Android.App.Application.Context.FilesDir.AbsolutePath + "/" + TempAppName;
			}
		}

		private const string TempAppName = "newVersion.apk";
		CancellationTokenSource _tokenSource;
		readonly object _tokenLock = new object ();
		public event ProgressEventHandler ProgressChanged;

		public string PackageName {
			get{ return Android.App.Application.Context.PackageName;}
		}
		public string VersionName {
			// Each read queries the PackageManager again; nothing is cached.
			get{ return Android.App.Application.Context.PackageManager.GetPackageInfo (PackageName, 0).VersionName;}
		}
		public int VersionCode {
			get{ return  Android.App.Application.Context.PackageManager.GetPackageInfo (PackageName, 0).VersionCode;}
		}

		public string SystemVersion {
			get{ return Android.OS.Build.VERSION.Release;}
		}
		public string Platform {
			get{return "android";}
		}

		public string Channel { get {return "develop";}}

		public void Cancel ()
		{
			lock (_tokenLock)
				if(_tokenSource != null)
					_tokenSource.Cancel ();
		}

		public void Delete ()
		{
			if (File.Exists (AppAbsoluteName))
				File.Delete (AppAbsoluteName);
		}

		public void Install ()
		{
			throw new NotImplementedException ("don't use this");
		}

		public Task DownloadAsync (string url)
		{
			if (url == null)
				throw new ArgumentNullException ("url");

			Url = url;
			// The loop checks this local copy, so a later DownloadAsync that replaces the field
			// does not change which token this transfer watches.
			var tokenSource = _tokenSource = new CancellationTokenSource ();

			return Task.Run (async () => {
				HttpWebResponse response = null;
				try{
					long totalSize = 0;
					var wr = WebRequest.Create(Url) as HttpWebRequest;
					if(wr == null)
						//返回空，可能是地址错误
						throw new AppUpdateException("下载新版本出错");
					// This limit of 20000 ms (20 s) applies to reads from the response stream, not
					// to getting the response.
					wr.ReadWriteTimeout = 20000;

					response = await wr.GetResponseAsync()as HttpWebResponse;
					if(response == null)
						//返回空，可能是地址错误
						throw new AppUpdateException("下载新版本出错");
					// HttpWebResponse gives -1 when the server sends no length.
					var totalBytes = response.ContentLength;
					using (Stream responseStream = response.GetResponseStream())
					using (BinaryWriter bw = new BinaryWriter (Android.App.Application.Context.OpenFileOutput (TempAppName, FileCreationMode.WorldReadable))) {
						byte[] data = new byte[1024 * 80];
						int amount = 0;
						while((amount = await responseStream.ReadAsync(data, 0, data.Length)) > 0){ //while read data ok
							bw.Write(data,0,amount);
							bw.Flush();
							totalSize += amount;
							if(ProgressChanged != null)
								ProgressChanged(new ProgressEventArgs(totalBytes,totalSize,false));
							// Cancellation is checked only after a chunk has been written and
							// reported.
							tokenSource.Token.ThrowIfCancellationRequested ();
							// The delay per chunk sets a floor on the time taken: 10 MB is at
							// least 128 chunks of 80 KB, so at least 6.4 s.
							await Task.Delay (50);
						}
						// Unknown length needs at least 5,242,880 bytes, and a known length must
						// match exactly. For example, 999,000 bytes read against ContentLength
						// 1,000,000 raises a failure event, then throws.
						if(totalBytes == -1 && totalSize < 5*1024*1024 || totalBytes != -1 && totalBytes != totalSize){
							if(ProgressChanged != null)
								ProgressChanged(new ProgressEventArgs(0,0,true));
							throw new AppUpdateException("下载时，网络错误");
						}
						// With an unknown length, listeners get one last event (-1, -1) to mark
						// the end.
						if(totalBytes == -1 && ProgressChanged != null)
							ProgressChanged(new ProgressEventArgs(totalBytes,totalBytes,false));
					}
				}catch(Exception ex){
					if (
						ex is NotSupportedException || // scheme type not recognized when creating request
						ex is UriFormatException || // uri invalid
						ex is WebException || // network missing or bad hostname
						ex is ProtocolViolationException|| // bad ftp username/password
						ex is IOException) {  // bad file or directory name
						throw new AppUpdateException(ex.Message, ex); //whatever you do with underlying exception
					} else if (ex is OperationCanceledException) {
						// The partial file is removed and the task completes without a fault, so
						// callers cannot tell a cancel from a success by an exception.
						Delete ();
					} else {
						// AppUpdateExceptions thrown inside the try land here and propagate
						// unchanged.
						throw;    // not ours, so throw for someone higher else
					}
					
				}finally{
					if(response != null)
						response.Close ();
					// Only this download's own token source is released; a newer download keeps its own.
					lock (_tokenLock)
						if(_tokenSource == tokenSource){
							_tokenSource.Dispose();
							_tokenSource = null;
						}
				}
			});

		}

		#endregion
    }
}
