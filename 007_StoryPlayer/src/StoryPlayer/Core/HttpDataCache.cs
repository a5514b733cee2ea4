using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using SQLite;
using storyplayer;

namespace StoryPlayer.Core
{
    /// <summary>
    /// One cache file on disk, preallocated to the full length, plus its database row. Data is
    /// addressed in 81,920-byte blocks. _lockObj serializes access to the stream and the row.
    /// </summary>
    public class HttpDataCache : IHttpDataCache
    {
        /// <summary>
        /// Gets the default size of the file.
        /// </summary>
        /// <value>The default size of the file.</value>
        public uint DefaultFileSize { get { return 20480000; } }

        /// <summary>
        /// The default size of the size per block,80KB
        /// </summary>
        private const int DefaultSizePerBlock = 1024*80;

        /// <summary>
        /// The database.
        /// </summary>
        private readonly SQLiteConnection _db;

        /// <summary>
        /// The cache dir.
        /// </summary>
        private readonly string _cacheDir;

        /// <summary>
        /// The cache file path.
        /// </summary>
        private string _cacheFilePath;

        /// <summary>
        /// File stream
        /// </summary>
        private FileStream _fileStream;

        /// <summary>
        /// The cache file entry.
        /// </summary>
        private CacheFileEntry _cacheEntry;


        /// <summary>
        /// Gets the block map.
        /// </summary>
        /// <value>The block map.</value>
        public List<bool> BlockMap {get { return ConvertBytesToBoolList(_cacheEntry.BlockMap); } }

        /// <summary>
        /// Gets the file ident.
        /// </summary>
        /// <value>The file ident.</value>
        public string FileIdent { get { return _cacheEntry.FileIdent; } }

        /// <summary>
        /// Gets the size per block.
        /// </summary>
        /// <value>The size per block.</value>
        public int SizePerBlock { get { return DefaultSizePerBlock; } }

        /// <summary>
        /// Gets the number of the block.
        /// </summary>
        /// <value>The block count.</value>
        public int BlockCount {get { return (int)CalcBlockCount (_cacheEntry.FileSize); }  }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        /// <value>The size of the file.</value>
        public int FileSize { get { return (int)_cacheEntry.FileSize; }}

        /// <summary>
        /// Gets the type of the media.
        /// </summary>
        /// <value>The type of the media.</value>
        public string MediaType { get { return _cacheEntry.MediaType; } }

        /// <summary>
        /// The lock object.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpDataCache"/> class.
        /// </summary>
        /// <param name="db">Db.</param>
        /// <param name="cacheDir">Cache dir.</param>
        public HttpDataCache(SQLiteConnection db, string cacheDir)
        {
            _db = db;
            _cacheDir = cacheDir;
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the <see cref="HttpDataCache"/> is
        /// reclaimed by garbage collection.
        /// </summary>
        ~HttpDataCache()
        {
            Close();
        }

        /// <summary>
        /// Init the specified fileIdent, fileSize and mimiType.
        /// </summary>
        /// <param name="fileIdent">File ident.</param>
        /// <param name="fileSize">File size.</param>
        /// <param name="mediaType">Media type.</param>
        public bool Init(string fileIdent,uint fileSize,string mediaType)
        {
            if (fileIdent == null)
                throw new ArgumentNullException("fileIdent");

            if (mediaType == null)
                throw new ArgumentNullException("mediaType");

            // An existing entry returns true without touching its file or row, even if the size or
            // type differs.
            if (Exists(fileIdent))
                return true;

            var tmp = new CacheFileEntry
            {
                FileIdent = fileIdent,
                MediaType = mediaType,
                FileSize  = fileSize,
                BlockMap = new byte[CalcBlockCount(fileSize)]                                                           
            };

            string cachePath = _cacheDir + "/" + tmp.FileIdent;
            lock (_lockObj)
            {
                // Create truncates any old file. SetLength preallocates the full size so any block
                // can be written by seeking to it.
                using (var fs = new FileStream (cachePath, FileMode.Create, FileAccess.Write, FileShare.None) )
                {
                    fs.SetLength (tmp.FileSize);
                }
                // A row left without its file is overwritten with an empty block map.
                if(_db.Find<CacheFileEntry>(fileIdent) != null){
                        //update
                        return _db.Update(tmp) == 1;
                }else{
                    if (_db.Insert(tmp) == 1)
                        return true;
                }
                // Reached when the insert did not add exactly one row. The preallocated file is
                // removed so it is not left without a row.
                File.Delete (cachePath);
                return false;
            }
           
        }

        /// <summary>
        /// Destroy the specified fileIdent.
        /// </summary>
        /// <param name="fileIdent">File ident.</param>
        public void Destroy(string fileIdent)
        {
            if (fileIdent == null|| !Exists(fileIdent))
                return;

            lock (_lockObj)
            {
                //delete from file sys
                string cachePath = _cacheDir + "/" + fileIdent;
                File.Delete(cachePath);

                //delete from db
                _db.Delete<CacheFileEntry>(fileIdent);
            }
        }

        /// <summary>
        /// Open the specified fileIdent. throw FileNotFoundException if the cache data of specified fileIdent is not exist.
        /// </summary>
        /// <param name="fileIdent">File ident.</param>
        public void Open(string fileIdent)
        {

            if (fileIdent == null)
                throw new ArgumentNullException("fileIdent");

            lock (_lockObj)
            {
                _cacheFilePath = _cacheDir + "/" + fileIdent;
                // FileShare.ReadWrite lets other instances open the same file at the same time.
                _fileStream = new FileStream(_cacheFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    // A missing row raises InvalidOperationException here. The file without a row
                    // is then deleted and the miss is reported as FileNotFoundException.
                    _cacheEntry = _db.Get<CacheFileEntry>(fileIdent);
                }
                catch (InvalidOperationException e)
                {
                    _fileStream.Close();
                    _fileStream.Dispose();
                    _fileStream = null;
                    File.Delete(_cacheFilePath);
                    _cacheEntry = null;
                    throw new FileNotFoundException("fileIdnet not in db", fileIdent, e);
                }
                
                
            }
            
        }

        /// <summary>
        /// Close this instance.
        /// </summary>
        public void Close()
        {
            lock (_lockObj)
            {
                // Returns early on a second call, so an explicit Close followed by the finalizer
                // is harmless.
                if(_fileStream == null)
                    return;
                _fileStream.Close();
                _fileStream.Dispose();
                _fileStream = null;
                _cacheFilePath = null;
                _cacheEntry = null;
            }
        }


        /// <summary>
        /// Store the specified block.
        /// </summary>
        /// <param name="block">Block.</param>
        public void StoreBlock(uint idx, byte[] block)
        {
            this.ValidBlock(idx, block);
            lock (_lockObj)
            {
                if(_fileStream == null)
                    throw new InvalidOperationException("do not open");
                this.Seek(idx);
                _fileStream.Write(block, 0, block.Length);
                _fileStream.Flush();
                // RealSize grows only the first time a block is stored, so rewriting a block does
                // not count it twice.
                if (_cacheEntry.BlockMap[(int)idx] == 0)
                    _cacheEntry.RealSize += (uint)block.Length;
                _cacheEntry.BlockMap[(int)idx] = 1;
                // The block map and RealSize are persisted after every block.
                _db.Update(_cacheEntry);
            }
        }

        /// <summary>
        /// Store the whole file, as sent by a server that ignores Range: every block is then present.
        /// </summary>
        /// <param name="stream">The file's data.</param>
        public void StoreFile(Stream stream)
        {
            lock (_lockObj)
            {
                if(_fileStream == null)
                    throw new InvalidOperationException("do not open");
                // Drops the preallocated length so the file ends up exactly as long as the stream.
                _fileStream.SetLength(0);
                stream.CopyTo(_fileStream);
                _fileStream.Flush();
                _cacheEntry.RealSize = (uint)_fileStream.Length;
                // A FileSize of 0 means unknown; it then takes the received length, e.g. 100,000
                // bytes gives FileSize 100,000 and 2 blocks marked present.
                if (_cacheEntry.FileSize == 0)
                    _cacheEntry.FileSize = _cacheEntry.RealSize;
                // BlockCount is computed from the possibly updated FileSize.
                _cacheEntry.BlockMap = Enumerable.Repeat((byte)1, BlockCount).ToArray();
                _db.Update(_cacheEntry);
            }
        }

        /// <summary>
        /// Validates the specified block.
        /// </summary>
        /// <returns><c>true</c> if block.</returns>
        /// <param name="block">Block.</param>
        private void ValidBlock(uint idx,byte[] block)
        {
            
            if (block == null)
                throw new ArgumentNullException("block");

            if (block.Length > this.SizePerBlock)
                throw new ArgumentOutOfRangeException("block");

            if (idx >= this.BlockCount)
                throw new ArgumentOutOfRangeException("idx");

            // Every block except the last must be exactly 81,920 bytes. The last may be any length
            // up to that.
            if ((idx + 1) != this.BlockCount && block.Length != this.SizePerBlock)
            {
                throw new IllegalBlockException("block is not the last, but it's length != sizePerBlock");
            }

        }

        /// <summary>
        /// Gets the block.
        /// </summary>
        /// <returns>The block.</returns>
        /// <param name="idx">Index.</param>
        public byte[] GetBlock(uint idx)
        {
            
            lock (_lockObj)
            {
                if(_fileStream == null)
                    throw new InvalidOperationException("do not open");
                // Seek runs before the map lookup, so an out-of-range idx throws
                // ArgumentOutOfRangeException instead of returning null.
                this.Seek(idx);

                // Returns null for a block that has not been stored yet.
                if (_cacheEntry.BlockMap.ElementAt((int)idx) == 0)
                    return null;

                var block = new byte[DefaultSizePerBlock];

                int realSize = _fileStream.Read(block, 0, block.Length);

                // Trimmed to the bytes read, e.g. the 36,160-byte last block of a 200,000-byte
                // file.
                if (realSize < block.Length)
                    Array.Resize(ref block, realSize);
                
                return block;
            }
        }

        /// <summary>
        /// Exists the specified fileIdent.
        /// </summary>
        /// <param name="fileIdent">File ident.</param>
        public bool Exists(string fileIdent)
        {
            if (fileIdent == null)
                return false;

            lock(_lockObj)
            {
                string path = _cacheDir + "/" + fileIdent;
                return (File.Exists(path) && _db.Find<CacheFileEntry>(fileIdent) != null);
            }
        }

        /// <summary>
        /// Covert the position to block index
        /// </summary>
        /// <returns>The block index.</returns>
        /// <param name="position">Position.</param>
        public uint CovertPositionToBlockIdx(uint position)
        {
            // A position equal to FileSize is accepted. Otherwise this is plain division, e.g.
            // 100,000 gives block 1.
            if (position > _cacheEntry.FileSize)
                throw new ArgumentOutOfRangeException("position");

            return position/(uint)DefaultSizePerBlock;
        }

        /// <summary>
        /// Covert the block index to position
        /// </summary>
        /// <returns>The position.</returns>
        /// <param name="position">Block index.</param>
        public uint CovertBlockIdxToPosition(uint idx)
        {
            if (idx >= this.BlockCount)
                throw new ArgumentOutOfRangeException("idx");
            // e.g. idx 2 gives position 163,840.
            return idx * (uint)DefaultSizePerBlock;
        }

        /// <summary>
        /// Calculate block count,pubic for test
        /// </summary>
        /// <returns>The block count.</returns>
        /// <param name="block">Block.</param>
        public static uint CalcBlockCount(uint fileSize)
        {
            // A zero size gives no blocks, so no index passes ValidBlock or Seek until StoreFile
            // sets the size.
            if (fileSize == 0)
                return 0;

            uint count = fileSize/(uint)DefaultSizePerBlock;
            if (fileSize % DefaultSizePerBlock != 0)
                count++;

            return count;
        }

        /// <summary>
        /// Seek the specified idx.
        /// </summary>
        /// <param name="idx">Block index.</param>
        private void Seek(uint idx)
        {
            // The lock is reentrant, so callers that already hold _lockObj can call this.
            lock (_lockObj)
            {
                if (idx >= this.BlockCount)
                    throw new ArgumentOutOfRangeException("idx");

                uint position = this.CovertBlockIdxToPosition(idx);
                _fileStream.Seek(position, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Converts the bytes to bool list.
        /// </summary>
        /// <returns>The bytes to bool list.</returns>
        /// <param name="bytes">Bytes.</param>
        private List<bool> ConvertBytesToBoolList(IEnumerable<byte> bytes)
        {
            if (bytes == null)
                return null;

            var bl = new List<byte>(bytes);
            // Any nonzero byte counts as a present block.
            return bl.ConvertAll(b => b != 0);
        
        }
    }

}
