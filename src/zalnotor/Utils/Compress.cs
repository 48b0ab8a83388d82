using System.IO;
using System.IO.Compression;

namespace zalnotor.Utils
{
    internal static class Compress
    {
        internal static void CopyStream(Stream source, Stream destination, bool closeSource)
        {
            source.CopyTo(destination);
            if (closeSource)
                source.Dispose();
        }

        /// <summary>
        /// Inflates a zlib stream read from the current position; the result is at position 0.
        /// </summary>
        internal static MemoryStream UnPack(MemoryStream packed)
        {
            var unpacked = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionMode.Decompress, true))
            {
                zlib.CopyTo(unpacked);
            }
            unpacked.Position = 0;
            return unpacked;
        }
    }
}
