/*
 * Builds the request digest for this open platform. msgData, timestamp and checkWord are joined,
 * URL-encoded as UTF-8, and those bytes are hashed with MD5. The 16-byte hash is returned as
 * Base64. HttpUtility.UrlEncode writes spaces as '+', so the receiver must use the same encoding
 * for the digests to match.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace MIROVIA.Services.LY.DAL.AuthorToken
{
    /// <summary>
    /// 顺丰开放平台的请求签名
    /// </summary>
    public static class SFAuthorToken
    {
        /// <summary>
        /// msgDigest = Base64(MD5(UrlEncode(msgData + timestamp + checkWord)))
        /// </summary>
        public static string MsgDigest(string msgData, string timestamp, string checkWord)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(msgData + timestamp + checkWord, Encoding.UTF8))));
            }
        }
    }
}
