/*
 * Routes server push notifications. RpcNotifyEventHandler accepts four method names and checks the
 * notification's type against the per-type filter in shared settings. It then either shows a
 * system notification through the platform notification service or raises VersionUpdateHandler or
 * StoryFmUpdateHandler. DealNotifyAction decodes a JSON parameter string into NotifyEventArgs for
 * those two handlers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using BraroNo.Utils;
using System.Linq;
using BraroNo.DependencyServices;
using StoryPlayer.Core;
using Xamarin.Forms;

namespace BraroNo.Models
{
    public class NotifyEventArgs : EventArgs
    {
        public Dictionary<string, object> NotifyParams;

        public NotifyEventArgs(Dictionary<string, object> param)
        {
            NotifyParams = param;
        }
    }

    public class NotifyActionManager
    {
        /// <summary>
        /// Filter position i is read as NotifyType value i, so the filter order must match the
        /// enum; the name lookup runs only for enabled positions because of the &amp;&amp;
        /// short-circuit.
        /// </summary>
        public static bool IsValidType(string type)
        {
            var filter = SharedObjects.Foundation.NotifyFilter;
            for (var i = 0; i < filter.Count; i++)
            {
                var notifyType = (NotifyType) i;
                if (filter[i] && DictRpcTypeName[notifyType] == type)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsNewsValid() => IsValidType("news");

        /// <summary>
        /// These are plain delegate fields rather than events, so subscribers must combine with +=
        /// and any holder can invoke or replace them.
        /// </summary>
        public EventHandler NewsUpdate;
        public EventHandler VersionUpdateHandler;
        public EventHandler StoryFmUpdateHandler;

        private static Dictionary<NotifyType, string> DictRpcTypeName = new Dictionary<NotifyType, string>
        {
            {NotifyType.Ad, "ad"},
            {NotifyType.VersionUpdate, "versionupdate"},
            {NotifyType.StoryFmUpdate, "storyfmupdate"},
            {NotifyType.News, "news"},
            {NotifyType.Greeting, "greeting"},
        };

        private static string[] AllowMethod = {"pushtext", "pushurl", "pushaction", "newsupdate"};

        /// <summary>
        /// The server's notifications: newsupdate(); pushtext(type, title, content);
        /// pushurl(type, title, content, url); pushaction(type, param). Each passes only when its
        /// type's filter bit is on (newsupdate is of type "news").
        /// </summary>
        public void RpcNotifyEventHandler(object sender, RpcNotify notify)
        {
            if (!AllowMethod.Contains(notify.Method))
                return;
            if (notify.Method == "newsupdate")
            {
                if (IsNewsValid())
                    NewsUpdate?.Invoke(this, EventArgs.Empty);
                return;
            }
            // All parameters are stringified; p[0] is the notification type, and the later indices
            // assume the parameter counts listed in the summary, e.g. pushurl needs four.
            var p = notify.Params.Select(Convert.ToString).ToArray();
            if (!IsValidType(p[0]))
                return;
            switch (notify.Method)
            {
                case "pushtext":
                    DependencyService.Get<INotificationController>().PushNotificationWithExtra(p[1], p[2]);
                    break;
                case "pushurl":
                    DependencyService.Get<INotificationController>().PushUrl(p[1], p[2], p[3]);
                    break;
                case "pushaction":
                    // pushaction forwards the type and JSON param to DealNotifyAction, which only
                    // acts on versionupdate and storyfmupdate.
                    DealNotifyAction(p[0], p[1]);
                    break;
            }
        }

        public void DealNotifyAction(Dictionary<string, string> dict)
        {
            // Missing keys default instead of throwing KeyNotFoundException.
            var type = dict.ContainsKey("type") ? dict["type"] : "";
            var param = dict.ContainsKey("param") ? dict["param"] : "";
            DealNotifyAction(type, param);
        }

        public void DealNotifyAction(string type, string param)
        {
            var so = SharedObjects.Foundation;
            // The JSON is decoded before the type switch, so a malformed param throws even for
            // types that no handler handles.
            var kv = JsonConvert.DeserializeObject<Dictionary<string, object>>(param);
            var args = new NotifyEventArgs(kv);
            switch (type)
            {
                case "versionupdate":
                        VersionUpdateHandler?.Invoke(this, args);
                        break;

                case "storyfmupdate":
                        StoryFmUpdateHandler?.Invoke(this, args);
                        break;
            }
        }
    }
}
