/*
 * Describes a block-based file cache: opened by identifier, filled per block or from a whole
 * stream, read per block, and converting between byte positions and block indexes.
 */
using System.IO;

namespace StoryPlayer.Core
{
    public interface IHttpDataCache
    {
        int SizePerBlock { get; }

        int FileSize { get; }

        string MediaType { get; }

        string FileIdent { get; }

        void Open(string fileIdent);

        void Close();

        void StoreBlock(uint idx, byte[] block);

        void StoreFile(Stream stream);

        byte[] GetBlock(uint idx);

        uint CovertPositionToBlockIdx(uint position);

        uint CovertBlockIdxToPosition(uint idx);
    }
}
