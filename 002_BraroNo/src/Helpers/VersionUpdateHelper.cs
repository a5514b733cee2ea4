/*
 * Checks for and applies app updates through an IAppUpdateClient. Init sends the client's
 * platform, channel, system version and version name to the RPC server and treats the first
 * returned VersionInfo as the newest. It must run before DownloadNewestVersion, which deletes the
 * client's previous download and then fetches the newest URL. InstallNewestVersion then hands off
 * to the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraroNo.Models;
using storyplayer;

namespace BraroNo.Helpers
{
	public class VersionUpdateHelper
	{
		public List<VersionInfo> VersionInfos { get; private set; }
		public VersionInfo NewestVersion { get; set; }
		public bool HasNewVersion { get { return NewestVersion != null; }}
		public bool HasVersionError { get; private set; }

		readonly IAppUpdateClient _appUpdateClient;

		public VersionUpdateHelper(IAppUpdateClient client)
		{
			_appUpdateClient = client;
		}

		/// <summary>
		/// The reply's first item is the server's system version, not an error, so it does not
		/// set HasVersionError.
		/// </summary>
		public async Task Init()
		{
			var result = await App.RpcClient.CheckMyVersion (_appUpdateClient.Platform,
				_appUpdateClient.Channel, _appUpdateClient.SystemVersion, _appUpdateClient.VersionName);

			VersionInfos = result.Item2;
			// An empty reply list leaves NewestVersion null, so HasNewVersion becomes false.
			NewestVersion = VersionInfos.Any () ? VersionInfos [0] : null;
		}

		public Task DownloadNewestVersion()
		{
			if (!HasNewVersion) {
				// Thrown when Init found nothing or has not run yet.
				throw new AppUpdateException ("no new version");
			}

			_appUpdateClient.Delete ();
			return _appUpdateClient.DownloadAsync (NewestVersion.Url);
		}

		public void InstallNewestVersion()
		{
			_appUpdateClient.Install ();
		}

	}
	
}
