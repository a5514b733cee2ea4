/*
 * Shows and changes the data cache limit and clears the cache. Byte counts from
 * Foundation.DataCacheManager are turned into whole megabytes, rounded up, and shown both in the
 * three Items rows and in the UsedCacheSize and TotalCacheSize strings. RefreshData must be called
 * to fill them, because the constructor creates the rows with no text. Setting TotalCacheSizeOfMb
 * changes the live limit and also saves it to the settings database. ClearCache frees the data,
 * refreshes the figures and deletes the cached image files.
 */
using System;
using System.Collections.Generic;
using BraroNo.Component;
using BraroNo.DependencyServices;
using Xamarin.Forms;

namespace BraroNo.ViewModels
{
    public class DataCacheViewModel : BaseViewModel
    {
        private readonly Foundation _fd;
        /// <summary>
        /// Rows are matched by title in ItemByTitle, so each title must stay unique.
        /// </summary>
        private List<SettingItem> _items;
        private string _usedCacheSize;
        private string _totalCacheSize;

        public List<SettingItem> Items
        {
            get
            {
                return _items;
            }

            set
            {
                if (Equals(_items, value))
                {
                    return;
                }
                _items = value;
                OnPropertyChanged(nameof(Items));
            }
        }

        /// <summary>
        /// Also used as the lookup key for this row, so changing the text must not make it match
        /// another row.
        /// </summary>
        public string UsedCacheSizeTitle {
            get {
                return "已使用缓存大小(MB)";
            }
        }

        public string UsedCacheSize
        {
            get
            {
                return _usedCacheSize;
            }

            set
            {
                if (string.Equals(_usedCacheSize, value, StringComparison.Ordinal))
                {
                    return;
                }

                _usedCacheSize = value;
                OnPropertyChanged(nameof(UsedCacheSize));
            }
        }

        public string TotalCacheSizeTitle {
            get {
                return "总缓存大小(MB)";
            }
        }

        public string TotalCacheSize
        {
            get
            {
                return _totalCacheSize;
            }

            set
            {
                if (string.Equals(_totalCacheSize, value, StringComparison.Ordinal))
                {
                    return;
                }

                _totalCacheSize = value;
                OnPropertyChanged(nameof(TotalCacheSize));
            }
        }

        public string TotalCacheSizeModifyActionTitle {
            get {
                return "修改总缓存大小";
            }
        }

        public string CacheClearActionTitle {
            get {
                return "清空缓存";
            }
        }

        public uint TotalCacheSizeOfMb
        {
            get
            {
                // Rounds up to whole megabytes: 1,572,864 bytes is 1.5 MB and shows as 2.
                return (uint)Math.Ceiling(_fd.DataCacheManager.TotalCacheSize / 1024.0 / 1024.0);
            }

            set
            {
                // Compares against the rounded value, so setting 2 while the limit is 1.5 MB
                // changes nothing.
                if (TotalCacheSizeOfMb == value)
                {
                    return;
                }

                // long arithmetic, as the limit is stored, so 4096 MB (2^32 bytes) or more does not
                // wrap.
                var bootstrap = value * 1024L * 1024L;
                // The live manager limit and the saved setting both get the same byte count, so
                // the limit survives a restart.
                _fd.DataCacheManager.TotalCacheSize = bootstrap;
                _fd.Settings.CacheSize = bootstrap;
                // Writes the setting at once; the new limit is stored even if the page is left
                // straight away.
                _fd.Settings.Save(_fd.DefaultDb);

                OnPropertyChanged(nameof(TotalCacheSizeOfMb));
            }
        }

        public DataCacheViewModel(Foundation fd)
        {
            _fd = fd;
            // The clear-cache row is never given text by RefreshData; only the two size rows are.
            Items = new List<SettingItem>
            {
                new SettingItem(UsedCacheSizeTitle, "")
                {
                    HasMore = false
                },
                new SettingItem(TotalCacheSizeTitle, "")
                {
                    HasMore = false
                },
                new SettingItem(CacheClearActionTitle, "")
                {
                    HasMore = false
                }
            };
        }

        public void RefreshData()
        {
            // Same rounding up as TotalCacheSizeOfMb, so an almost empty cache of a few bytes
            // shows as 1 MB.
            var usedCacheSize = Math.Ceiling(_fd.DataCacheManager.UsedCacheDataSize / 1024.0 / 1024.0);
            var totalCacheSize = Math.Ceiling((_fd.DataCacheManager.TotalCacheSize / 1024.0 / 1024.0));

            // The row text and the string properties are set from the same computed values, so
            // both always show the same figures.
            ItemByTitle(UsedCacheSizeTitle).Text = usedCacheSize.ToString();
            ItemByTitle(TotalCacheSizeTitle).Text = totalCacheSize.ToString();

            UsedCacheSize = usedCacheSize.ToString();
            TotalCacheSize = totalCacheSize.ToString();
        }

        /// <summary>
        /// Any exception gives false, but steps that already finished stay done. For example, if
        /// deleting the image files throws, the data is already freed and the figures are already
        /// refreshed.
        /// </summary>
        public bool ClearCache()
        {
            try
            {
                _fd.DataCacheManager.FreeDataSpace();
                RefreshData();
                // Image files live in a separate folder, so they are deleted through the platform
                // device service.
                DependencyService.Get<IDevice>().DeleteAllFiles(CacheImage.CacheImagePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private SettingItem ItemByTitle(string title)
        {
            // Returns null when there are no rows or no title is given; otherwise Find returns the
            // first row whose title matches, or null.
            if (Items == null || title == null)
            {
                return null;
            }

            return Items.Find(i => i.Title == title);
        }
    }
}
