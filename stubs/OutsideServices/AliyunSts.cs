// Stands in for Aliyun STS (AssumeRole), which hands out temporary OSS credentials: BaseDataDALHelper.GetAliyunToken.
using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace OutsideServices
{
    public static class AliyunSts
    {
        /// <summary>
        /// GET /sts/AssumeRole?RoleArn=..&amp;RoleSessionName=..&amp;DurationSeconds=..: credentials derived from the role,
        /// the session name and the time, expiring DurationSeconds from now; no RoleArn answers 400.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string roleArn = request.QueryString["RoleArn"];
            // A missing RoleSessionName is taken as empty here, whereas the real AssumeRole
            // requires it.
            string sessionName = request.QueryString["RoleSessionName"] ?? "";
            if (string.IsNullOrWhiteSpace(roleArn))
            {
                return Tuple.Create(400, (object)new { Code = "MissingRoleArn", Message = "RoleArn is mandatory for this action." });
            }
            int seconds;
            // An unreadable DurationSeconds or one under 900 falls back to 3600 here, where the
            // real AssumeRole rejects an out-of-range value.
            if (!int.TryParse(request.QueryString["DurationSeconds"], out seconds) || seconds < 900)
            {
                seconds = 3600;
            }
            DateTime now = DateTime.UtcNow;
            DateTime expiration = now.AddSeconds(seconds);
            string seed = roleArn + "|" + sessionName + "|" + now.Ticks;
            return Tuple.Create(200, (object)new
            {
                RequestId = Guid.NewGuid().ToString().ToUpper(),
                AssumedRoleUser = new { Arn = roleArn + "/" + sessionName, AssumedRoleId = Hash(roleArn).Substring(0, 18) + ":" + sessionName },
                Credentials = new
                {
                    AccessKeyId = "STS." + Hash(roleArn + "|" + sessionName).Substring(0, 20),
                    AccessKeySecret = Hash(seed),
                    SecurityToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(seed + "|" + expiration.ToString("o"))),
                    Expiration = expiration.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                }
            });
        }

        private static string Hash(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }
    }
}
