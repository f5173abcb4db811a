/*
 * Static helpers that gzip-compress or decompress one file into another by pushing the bytes
 * through CopyStream, which both directions share.
 */
using System.ServiceModel;
using System.Data.SQLite;
using System.IO;
using Newtonsoft.Json;
using System.IO.Compression;

namespace Telmetra.Data
{
    public class Utilities
    {
        public static void CompressFile(string srcName, string dstName)
        {
            using (FileStream sourceFile = File.OpenRead(srcName))
            {
                using (FileStream destinationFile = File.Create(dstName))
                {
                    // The GZipStream is disposed before the destination file, so the gzip trailer
                    // is written before the file closes.
                    using (GZipStream output = new GZipStream(destinationFile, CompressionMode.Compress))
                    {
                        CopyStream(sourceFile, output);
                    }
                }
            }
        }

        public static void DecompressFile(string srcName, string dstName)
        {
            using (FileStream sourceFile = File.OpenRead(srcName))
            {
                // The destination is created or truncated before the source is read as gzip, so a
                // source that fails to decode leaves an empty or partial file.
                using (FileStream destinationFile = File.Create(dstName))
                {
                    using (GZipStream input = new GZipStream(sourceFile, CompressionMode.Decompress))
                    {
                        CopyStream(input, destinationFile);
                    }
                }
            }
        }

        /// <summary>
        /// Copies in 32768-byte chunks until Read returns zero, writing only the count read each
        /// time. For example, 70000 bytes can go as 32768, 32768 and 4464. Neither stream is closed
        /// here; the caller owns both.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32768];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    return;
                }

                output.Write(buffer, 0, read);
            }
        }
    }
}
