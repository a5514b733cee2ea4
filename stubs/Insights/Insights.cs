// Stands in for Xamarin.Insights, a retired analytics service: whatever the app reports or tracks
// is written to standard error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Xamarin
{
    public static class Insights
    {
        public enum Severity
        {
            Warning,
            Error,
            Critical
        }

        public static bool IsInitialized { get; private set; }

        public static void Initialize(string apiKey, object context)
        {
            // Only sets the flag here: the key and context are ignored, and no session with the
            // service starts.
            IsInitialized = true;
        }

        public static void Report(Exception exception, Severity warningLevel = Severity.Error)
        {
            Console.Error.WriteLine($"Insights {warningLevel}: {exception}");
        }

        public static void Report(Exception exception, string key, string value, Severity warningLevel = Severity.Error)
        {
            Console.Error.WriteLine($"Insights {warningLevel} ({key}: {value}): {exception}");
        }

        public static void Track(string trackIdentifier, IDictionary<string, string> table = null)
        {
            var data = table == null ? "" : " " + string.Join(", ", table.Select(kv => kv.Key + "=" + kv.Value));
            Console.Error.WriteLine($"Insights track: {trackIdentifier}{data}");
        }

        public static IDisposable TrackTime(string identifier)
        {
            return new TimeTracker(identifier);
        }

        private class TimeTracker : IDisposable
        {
            private readonly string _identifier;
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public TimeTracker(string identifier)
            {
                _identifier = identifier;
            }

            public void Dispose()
            {
                Console.Error.WriteLine($"Insights time: {_identifier} {_watch.ElapsedMilliseconds} ms");
            }
        }
    }
}
