using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace _3uWebServices
{
    /// <summary>
    /// 压缩：GZip 后 Base64
    /// </summary>
    public class CompressionHelper
    {
        public static string Compress(string text)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gz.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(ms.ToArray());
        }
    }
}
