/*
 * Uploads, downloads and deletes files on an object store reached over HTTP at the OSS:BaseAddress
 * setting. Each public method builds the object URL from the key and hands a WebClient call to
 * Send. Send turns a WebException into a logged false result.
 */
using System;
using System.IO;
using System.Net;
using log4net;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 对象存储（OSS）：上传、下载、删除文件（appSettings OSS:BaseAddress）
    /// </summary>
    public static class OSSHelper
    {
        private static readonly ILog logger = LogManager.GetLogger("logger");

        private static string ObjectUrl(string key)
        {
            // Trailing slashes are trimmed from the base and the whole key is escaped, so a base
            // of B/ with key a b.pdf gives B/a%20b.pdf, and any slash inside the key becomes %2F.
            return (ConfigHelper.GetConfigValue("OSS:BaseAddress") ?? "").TrimEnd('/') + "/" + Uri.EscapeDataString(key);
        }

        /// <summary>
        /// 上传本地文件
        /// </summary>
        public static bool PutObject(string key, string localFile)
        {
            // The file is read fully into memory inside the lambda; a missing local file throws an
            // IO exception, which Send does not catch.
            return Send(key, "PUT", client => client.UploadData(ObjectUrl(key), "PUT", File.ReadAllBytes(fileoperate.LocalPath(localFile))));
        }

        /// <summary>
        /// 下载文件到本地
        /// </summary>
        public static bool GetObject(string key, string localFile)
        {
            string path = fileoperate.LocalPath(localFile);
            // DownloadFile needs the target folder to exist. This runs before Send, so its
            // failures propagate.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return Send(key, "GET", client => client.DownloadFile(ObjectUrl(key), path));
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        public static bool DeleteObject(string key)
        {
            return Send(key, "DELETE", client => client.UploadData(ObjectUrl(key), "DELETE", new byte[0]));
        }

        private static bool Send(string key, string method, Action<WebClient> request)
        {
            try
            {
                // A new client is created and disposed for every call.
                using (WebClient client = new WebClient())
                {
                    request(client);
                }
                return true;
            }
            catch (WebException ex)
            {
                // Only WebException is logged and mapped to false; every other exception reaches
                // the caller.
                logger.Error(string.Format("OSS {0} {1}: {2}", method, key, ex.Message));
                return false;
            }
        }
    }
}
