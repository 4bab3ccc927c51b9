using System.IO;
using System.IO.Compression;

namespace lanvaria.Objects
{
    public static class ZipLib
    {
        /// <summary>Unpacks a zip archive into dir; throws on a bad archive.</summary>
        public static void UnZip(string zipPath, string dir)
        {
            // This throws when a file being extracted already exists in dir.
            ZipFile.ExtractToDirectory(zipPath, dir);
        }

        public static byte[] UnGZipBytes(byte[] data)
        {
            // Disposing the GZipStream also disposes the MemoryStream over data.
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                gzip.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
