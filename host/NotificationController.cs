// Stands in for the Android-only 003_BraroNo/src/NotificationController.cs (shared/DESIGN.md): each notification the app
// posts is written to standard output instead of the phone's notification bar.
using System;
using System.Collections.Generic;
using System.Linq;
using BraroNo.DependencyServices;
using Xamarin.Forms;

[assembly: Dependency(typeof(BraroNo.Host.NotificationController))]

namespace BraroNo.Host
{
    public class NotificationController : INotificationController
    {
        public void PushNotificationWithExtra(string title, string content, params KeyValuePair<string, string>[] extras) =>
            Console.WriteLine($"[notification] {title} | {content}" + string.Concat(extras.Select(e => $" | {e.Key}={e.Value}")));

        public void PushUrl(string title, string content, string url = null) =>
            Console.WriteLine($"[notification] {title} | {content} | {url}");
    }
}
