/*
 * Platform contract for posting notifications, either with key-value extras or with an optional
 * URL.
 */
using System.Collections.Generic;

namespace BraroNo.DependencyServices
{
    public interface INotificationController
    {
        void PushNotificationWithExtra(string title, string content, params KeyValuePair<string, string>[] extras);
        void PushUrl(string title, string content, string url = null);
    }
}
