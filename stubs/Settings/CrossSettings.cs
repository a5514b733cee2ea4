// Stands for Refractored.Xam.Settings (Xam.Plugins.Settings): CrossSettings.Current's GetValueOrDefault and
// AddOrUpdateValue as Helpers/Settings and UserFeedbackViewModel call them, kept as a small JSON key/value file
// (settings.json) in the app's data folder (stubs/Android's Application.DataFolder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Refractored.Xam.Settings.Abstractions;

namespace Refractored.Xam.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue = default(T));
        void AddOrUpdateValue<T>(string key, T value);
    }
}

namespace Refractored.Xam.Settings
{
    public static class CrossSettings
    {
        private static FileSettings _instance;

        /// <summary>The store of the app's data folder as it is now (a test starts each app on a folder of its own).</summary>
        public static ISettings Current
        {
            get
            {
                var path = Path.Combine(Android.App.Application.DataFolder, "settings.json");
                lock (typeof(CrossSettings))
                    return _instance?._path == path ? _instance : _instance = new FileSettings(path);
            }
        }

        private class FileSettings : ISettings
        {
            internal readonly string _path;
            private readonly Dictionary<string, string> _values;

            public FileSettings(string path)
            {
                _path = path;
                _values = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    : new Dictionary<string, string>();
            }

            public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
            {
                lock (_values)
                    return _values.TryGetValue(key, out var s)
                        ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture)
                        : defaultValue;
            }

            public void AddOrUpdateValue<T>(string key, T value)
            {
                lock (_values)
                {
                    _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.WriteAllText(_path, JsonSerializer.Serialize(_values));
                }
            }
        }
    }
}
