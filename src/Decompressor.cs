/*
 * Turns GZip-compressed bytes back into text: the array is wrapped in a memory stream,
 * decompressed while read, and decoded as UTF-8 to its end.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DorbeRix
{
    // Unpacks the update service's answers: GZip-compressed UTF-8 text.
    public static class Decompressor
    {
        public static string Decompress(byte[] data)
        {
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
