/*
 * Checks login tokens by turning them back into session objects. Every validator funnels into
 * ReadToken with one of two keys, and a token counts as valid only when it decrypts and
 * deserializes to a non-null session. The file also formats an exception chain into text.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public static class CommonFunctionHelper
    {
        /// <summary>
        /// 验证员工、同行登录令牌
        /// </summary>
        public static bool ValidSession(string token, out UserSession userSession)
        {
            return ReadToken(token, LoginContextEncryKey.Key, out userSession);
        }

        /// <summary>
        /// 验证员工、同行登录令牌（ref 调用形式；验证失败时保留调用方传入的会话）
        /// </summary>
        public static bool ValidSession(string token, ref UserSession userSession, int form = 0)
        {
            UserSession session;
            bool valid = ValidSession(token, out session);
            // On failure the caller's existing session is kept, unlike ExternalValidSession's ref
            // form, which leaves null.
            userSession = valid ? session : userSession;
            return valid;
        }

        /// <summary>
        /// 验证外部（客户）登录令牌
        /// </summary>
        public static bool ExternalValidSession(string token, out UserSession userSession)
        {
            return ReadToken(token, LoginContextEncryKey.ExternalKey, out userSession);
        }

        /// <summary>
        /// 验证外部（客户）登录令牌（ref 调用形式）
        /// </summary>
        public static bool ExternalValidSession(string token, ref UserSession userSession, int form = 0)
        {
            return ExternalValidSession(token, out userSession);
        }

        /// <summary>
        /// 验证接口登录令牌
        /// </summary>
        public static bool ValidInterfaceSession(string token, out InterfaceUserSession userSession)
        {
            // Uses the same key as ValidSession, so the type requested alone decides which session
            // shape is read from the token.
            return ReadToken(token, LoginContextEncryKey.Key, out userSession);
        }

        /// <summary>
        /// 验证接口登录令牌（ref 调用形式）
        /// </summary>
        public static bool ValidInterfaceSession(string token, ref InterfaceUserSession userSession, int form = 0)
        {
            return ValidInterfaceSession(token, out userSession);
        }

        /// <summary>
        /// 读出令牌中的登录信息，读不出则验证失败
        /// </summary>
        private static bool ReadToken<T>(string token, string key, out T session) where T : class
        {
            session = null;
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            try
            {
                // The token is URL-unescaped and trimmed, hex-decoded and DES-decrypted, then
                // parsed as JSON. Any exception on the way, such as bad hex or unparseable JSON,
                // counts as an invalid token.
                session = JsonConvert.DeserializeObject<T>(EncryDecryHelper.DESDecrypt(Uri.UnescapeDataString(token).Trim(), key));
            }
            catch (Exception)
            {
                session = null;
            }
            return session != null;
        }

        /// <summary>
        /// 取异常及其内部异常的信息和堆栈
        /// </summary>
        public static string GetExceptionMessage(this Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Walks from the outer exception through each inner one, writing its message and then
            // its stack trace; a null exception gives an empty string.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                sb.AppendLine(e.Message);
                sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }
    }
}
