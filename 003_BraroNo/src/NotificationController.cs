/*
 * Posts server push notifications. A tap either opens a URL or reopens MainActivity with the given
 * extras, and incoming intent extras can be turned back into a dictionary. One builder is reused
 * for every notification. The ids cycle, so posts do not replace each other until the counter
 * wraps.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.Support.V4.App;
using System;
using System.Collections.Generic;
using BraroNo.Droid;
using BraroNo.DependencyServices;
using Java.Lang;



namespace BraroNo
{
	public class NotificationController : Java.Lang.Object, INotificationController
	{
		private int _serverNotifyId = 112;
		/// <summary>
		/// Each read advances the id: 112 gives 113, and so on up to 1000. The read after 1000
		/// resets to 112 and returns it, so ids repeat after 889 posts.
		/// </summary>
		private int NewNotifyId
		{
			get
			{
				return _serverNotifyId < 1000 ? ++_serverNotifyId : (_serverNotifyId = 112);
			}
		}

		private NotificationManager _mMgr;
		private NotificationCompat.Builder _mServerNotifyBuilder;

		/// <summary>
		/// Requires Xamarin.Forms to be initialized, because it reads Forms.Context.
		/// </summary>
		public NotificationController()
		{
			_mMgr = (NotificationManager) Xamarin.Forms.Forms.Context.GetSystemService(Android.Content.Context.NotificationService);
			_mServerNotifyBuilder = new NotificationCompat.Builder(Xamarin.Forms.Forms.Context);
		}

        public void PushNotificationWithExtra(string title, string content, params KeyValuePair<string, string>[] extras)
        {
            _mServerNotifyBuilder
                .SetContentTitle(title)
                .SetAutoCancel(true)
                .SetContentText(content)
                .SetSmallIcon(Resource.Drawable.icon)
                .SetPriority(NotificationCompat.PriorityMax);
            var dict = new Dictionary<string, string>();
            // If a key appears twice, the later value overwrites the earlier one.
            foreach (var pair in extras)
            {
                dict[pair.Key] = pair.Value;
            }
            // With an openurl extra, a tap opens that URL through ACTION_VIEW and no other extras
            // are sent. Otherwise each extra is put on an intent for MainActivity, whose
            // OnNewIntent passes them on.
            if (dict.ContainsKey("openurl"))
            {
                var intent = new Intent(Intent.ActionView);
                intent.SetData(Android.Net.Uri.Parse(dict["openurl"]));
                // The request code is the current millisecond, and CancelCurrent drops any earlier
                // pending intent that matches it.
                var pendintIntent = PendingIntent.GetActivity(Xamarin.Forms.Forms.Context, DateTime.Now.Millisecond, intent, PendingIntentFlags.CancelCurrent);
                _mServerNotifyBuilder.SetContentIntent(pendintIntent);
            }
            else
            {
                var intent = new Intent(Xamarin.Forms.Forms.Context, typeof(MainActivity));
                foreach (var item in dict.Keys)
                {
                    intent.PutExtra(item, dict[item]);
                }
                var pintent = PendingIntent.GetActivity(Xamarin.Forms.Forms.Context, System.DateTime.Now.Millisecond, intent, PendingIntentFlags.CancelCurrent);
                _mServerNotifyBuilder
                    .SetContentIntent(pintent);
            }
            _mMgr.Notify(NewNotifyId, _mServerNotifyBuilder.Build());
        }

        public void PushUrl(string title, string content, string url = null)
        {
            // A null url posts a notification that reopens MainActivity with no extras.
            PushNotificationWithExtra(title, content, url == null ? new KeyValuePair<string, string>[0] : new[] { new KeyValuePair<string,string>("openurl", url) });
        }

		/// <summary>
		/// Missing extras give an empty dictionary, and each value is read as a string.
		/// </summary>
		public static Dictionary<string, string> GetExtraDictOfIntent(Intent intent)
		{
			var dict = new Dictionary<string, string>();
			foreach (var key in intent.Extras?.KeySet() ?? new string[0])
			{
				dict[key] = intent.Extras.GetString(key);
			}
			return dict;
		}

	}
}
