/*
 * Gzips the encoded bytes of a string and decodes gzip data back into text, using UTF-8 when no
 * encoding is passed; text only round-trips when both calls use the same encoding.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WelreRel.DotNetAgent.Util
{
    /// <summary>
    /// Gzip of text, UTF-8 unless another encoding is given.
    /// </summary>
    public static class Zip
    {
        public static byte[] Compress(this string text, Encoding encoding = null)
        {
            // A null text is treated as empty, so it still yields a valid gzip stream rather than
            // an exception.
            byte[] bytes = (encoding ?? Encoding.UTF8).GetBytes(text ?? string.Empty);
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                // Read only after the inner using has disposed the GZipStream, since the final
                // block and the gzip trailer are written on dispose.
                return output.ToArray();
            }
        }

        public static string Decompress(byte[] data, Encoding encoding = null)
        {
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, encoding ?? Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
