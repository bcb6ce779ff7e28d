/*
 * Compresses data with GZip before it is sent. A byte array is compressed as it stands, and any
 * other object is first turned into UTF-8 JSON by Newtonsoft.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Garvifen.BusinessObjects.Archiver
{
    public static class ArchiverSerializer
    {
        /// <summary>
        /// GZip of the bytes given, or of the object's JSON.
        /// </summary>
        public static byte[] ArchiveObject(object value)
        {
            // A null value is not a byte[], so it is serialized and compresses the JSON text null.
            var data = value as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

            using (var output = new MemoryStream())
            {
                // This inner using must end before ToArray so that the GZip footer is flushed into
                // output.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);

                return output.ToArray();
            }
        }
    }
}
