/*
 * Turns a Base64 string of gzip-compressed bytes back into text, reading the bytes as ISO-8859-1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Renvinia.Quality2Go.Modules.SynchronizationEngine
{
    internal class DatabaseFormatUtilities
    {
        internal static string DecodeAndExpand(string encodedAndCompressedTreeJson)
        {
            byte[] Decompress(byte[] gzip)
            {
                using var stream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress);

                const int size = 4096;
                var buffer = new byte[size];
                using var memory = new MemoryStream();
                int count;
                do
                {
                    // Read may return fewer than 4096 bytes, and only a return of 0 ends the
                    // stream, so the loop keeps copying until then.
                    count = stream.Read(buffer, 0, size);
                    if (count > 0)
                    {
                        memory.Write(buffer, 0, count);
                    }
                }
                while (count > 0);
                return memory.ToArray();
            }

            // Input that is not valid Base64 throws FormatException here, before any decompression
            // runs.
            byte[] decoded = Convert.FromBase64String(encodedAndCompressedTreeJson);
            var decompressed = Decompress(decoded);
            // ISO-8859-1 maps each byte to exactly one char, so any byte sequence decodes without
            // error.
            return Encoding.GetEncoding("ISO-8859-1").GetString(decompressed);
        }
    }
}
