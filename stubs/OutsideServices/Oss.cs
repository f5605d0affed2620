// Stands in for Aliyun OSS, the object storage that uploaded files go to: OSSHelper.PutObject, GetObject and DeleteObject.
// Objects are kept in a folder of the stand-in's own (OSS_DIR, else oss/ under the system's temp folder).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace OutsideServices
{
    public static class Oss
    {
        private static readonly string root = Environment.GetEnvironmentVariable("OSS_DIR") ?? Path.Combine(Path.GetTempPath(), "oss");

        /// <summary>
        /// PUT /oss/{key} stores the body; GET /oss/{key} answers it (404 when there is none); DELETE /oss/{key} removes it.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Contains(".."))
            {
                return Tuple.Create(400, (object)new { Code = "InvalidObjectName", Message = "The object name is not valid." });
            }
            string file = Path.Combine(root, Uri.UnescapeDataString(path));
            switch (request.HttpMethod)
            {
                case "PUT":
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, Program.RawBody);
                    return Tuple.Create(200, (object)new { ETag = Program.IdOf(Convert.ToBase64String(File.ReadAllBytes(file))) });
                case "DELETE":
                    if (!File.Exists(file))
                    {
                        return Tuple.Create(404, (object)new { Code = "NoSuchKey", Message = "The specified key does not exist." });
                    }
                    File.Delete(file);
                    return Tuple.Create(204, (object)null);
                default:
                    return File.Exists(file)
                        ? Tuple.Create(200, (object)File.ReadAllBytes(file))
                        : Tuple.Create(404, (object)new { Code = "NoSuchKey", Message = "The specified key does not exist." });
            }
        }
    }
}
