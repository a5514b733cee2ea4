using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using storyplayer;
using SQLite;

namespace StoryPlayer.Core
{
    /// <summary>
    /// One row per cached file, keyed by FileIdent. BlockMap holds one byte per block.
    /// </summary>
    class CacheFileEntry
    {
        /// <summary>
        /// The file ident.Primary Key
        /// </summary>
        [SQLite.PrimaryKey]
        public string FileIdent { get; set; }

        /// <summary>
        /// Media type
        /// </summary>
        public string MediaType { get; set; }

        /// <summary>
        /// The size of the file
        /// </summary>
        public uint FileSize { get; set; }

        /// <summary>
        /// The real size that local data from befinning.
        /// </summary>
        public uint RealSize { get; set; }

        /// <summary>
        /// The block map that a byte is 0 when not have corresponding data in cache.
        /// </summary>
        public byte[] BlockMap { get; set; }
    }
    /// <summary>
    /// Keeps cache files under CacheDir in step with their rows in the database. When space runs
    /// short, every file except the current one is evicted.
    /// </summary>
    public class DataCacheManager : IDataCacheManager
    {

        /// <summary>
        /// Gets or sets the database dir.
        /// </summary>
        /// <value>The database dir.</value>
        private string DbDir { get; set; }

        /// <summary>
        /// Gets or sets the cache dir.
        /// </summary>
        /// <value>The cache dir.</value>
        private string CacheDir { get; set; }

        /// <summary>
        /// The name of the db.
        /// </summary>
        private const string DbName = "/DataCache.db";

        /// <summary>
        /// The min total cache data size
        /// </summary>
        private const long MinTotalCacheDataSize = 1024L * 1024 * 30;

        /// <summary>
        /// The max total cache data size
        /// </summary>
        private const long MaxTotalCacheDataSize = 1024L * 1024 * 300;

        /// <summary>
        /// Gets the total size of the used cache data.
        /// </summary>
        /// <value>The size of the used cache data.</value>
        public long UsedCacheDataSize
        {
            get
            {
                Init();
                var cl = _db.Query<CacheFileEntry>("select * from CacheFileEntry");
                // Sums declared FileSize, not RealSize, so a partly downloaded file counts at its
                // full size. The long cast keeps the sum from wrapping at uint range.
                return cl.Sum(s => (long)s.FileSize);
            }
        }

        /// <summary>
        /// The db.
        /// </summary>
        private SQLiteConnection _db;

        /// <summary>
        /// The _cur file ident.
        /// </summary>
        private string _curFileIdent;

        /// <summary>
        /// Total, Max size of cache data.
        /// </summary>
        private long _totalDataCacheSize;

        /// <summary>
        /// Gets or sets the size of the total cache.
        /// </summary>
        /// <value>The size of the total cache.</value>
        public long TotalCacheSize
        {
            get { return _totalDataCacheSize; }
            set
            {
                // Inclusive range of 31,457,280 to 314,572,800 bytes (30 MB to 300 MB).
                if (value < MinTotalCacheDataSize || value > MaxTotalCacheDataSize)
                {

                    string message = string.Format("total size range must be [{0}, {1}].\n", MinTotalCacheDataSize,
                                                    MaxTotalCacheDataSize);
                    throw new ArgumentOutOfRangeException(message);
                }

                _totalDataCacheSize = value;
                // Lowering the limit to or below current usage evicts every file except the
                // current one.
                if (_totalDataCacheSize <= UsedCacheDataSize)
                    FreeDataSpace();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataCacheManager"/> class.
        /// </summary>
        /// <param name="dbDir">Db dir.</param>
        /// <param name="cacheDir">Cache dir.</param>
        /// <param name="maxCacheSize">Max cache size.</param>
        public DataCacheManager(string dbDir, string cacheDir, long maxCacheSize)
        {
            DbDir = dbDir;
            CacheDir = cacheDir;
            // Assigned through the setter, so an out-of-range size makes the constructor throw.
            // The setter may also evict files during construction.
            TotalCacheSize = maxCacheSize;
        }

        /// <summary>
        /// Init this instance.
        /// </summary>
        public void Init()
        {
            if (_db == null)
            {
                var db = new SQLiteConnection(DbDir + DbName, false);
                // A connection that lost the race to another thread's is closed.
                if (Interlocked.CompareExchange(ref _db, db, null) != null)
                    db.Close();
                // Runs on the stored connection and tolerates an existing table.
                _db.CreateTable<CacheFileEntry>();
            }
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="DataCacheManager"/> is
        /// reclaimed by garbage collection.
        /// </summary>
        ~DataCacheManager()
        {
            // This connection is shared with every HttpDataCache this manager has handed out.
            if (_db != null)
            {
                _db.Close();
                _db = null;
            }
        }

        /// <summary>
        /// Create the specified fileIdent, fileSize and mediaType.
        /// </summary>
        /// <param name="fileIdent">File ident.</param>
        /// <param name="fileSize">File size.</param>
        /// <param name="mediaType">Media type.</param>
        public IHttpDataCache Create(string fileIdent, uint fileSize, string mediaType)
        {
            if (fileIdent == null)
                throw new ArgumentNullException("fileIdent");
            if (mediaType == null)
                throw new ArgumentNullException("fileIdent");

            // Runs before _curFileIdent changes, so the previously current file is spared rather
            // than fileIdent.
            EnsureSpace(fileSize);

            _curFileIdent = fileIdent;

            Init();

            var cache = new HttpDataCache(_db, CacheDir);

            // An existing cache is reopened with its stored blocks. The fileSize and mediaType
            // arguments are then ignored.
            if (Exists(fileIdent))
            {
                //not destroy,just open it
                cache.Open(fileIdent);
                return cache;
            }

            if (!cache.Init(fileIdent, fileSize, mediaType))
                throw new Exception("create fail");

            cache.Open(fileIdent);
            return cache;
        }

        /// <summary>
        /// Destroy the specified cache.
        /// </summary>
        /// <param name="cache">Cache.</param>
        public void Destroy(IHttpDataCache cache)
        {
            if (cache == null)
                return;

            Init();

            cache.Close();
            string path = CacheDir + "/" + cache.FileIdent;
            File.Delete(path);
            _db.Delete<CacheFileEntry>(cache.FileIdent);
            // With no current ident, the next eviction may remove every file.
            _curFileIdent = null;
        }

        /// <summary>
        /// Open the specified fileIdent.
        /// </summary>
        /// <param name="fileIdent">File ident.</param>
        public IHttpDataCache Open(string fileIdent)
        {
            Init();
            var cache = new HttpDataCache(_db, CacheDir);
            cache.Open(fileIdent);
            _curFileIdent = fileIdent;
            return cache;
        }

        /// <summary>
        /// Exists the specified fileIdent.
        /// </summary>
        /// <returns>Whether the cache data of specified fileIdent is exist.</returns>
        /// <param name="fileIdent">File ident.</param>
        public bool Exists(string fileIdent)
        {
            if (fileIdent == null)
                throw new ArgumentNullException("fileIdent");

            Init();

            string path = CacheDir + "/" + fileIdent;

            // Both the file and its row must exist; either one alone counts as absent.
            return (File.Exists(path) && _db.Find<CacheFileEntry>(fileIdent) != null);
        }

        /// <summary>
        /// Ensures that has size.
        /// </summary>
        /// <param name="fileSize">File size.</param>
        public void EnsureSpace(uint fileSize)
        {
            // Eviction is all or nothing: every other file is removed, not just enough to fit
            // fileSize.
            if (UsedCacheDataSize + fileSize > TotalCacheSize)
                FreeDataSpace();
        }

        /// <summary>
        /// Frees the data space.
        /// </summary>
        public void FreeDataSpace()
        {
            Init();
            IEnumerable<string> l = from c in _db.Query<CacheFileEntry>("select * from CacheFileEntry")
                                    select c.FileIdent into f
                                    where f != _curFileIdent
                                    select f;

            foreach (string id in l)
            {
                string fpath = CacheDir + "/" + id;
                File.Delete(fpath);
                _db.Delete<CacheFileEntry>(id);
            }
        }


    }
}
