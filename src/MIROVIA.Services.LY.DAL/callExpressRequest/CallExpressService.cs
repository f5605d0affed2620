/*
 * Sends a business JSON payload to the express open platform configured under the SF: appSettings
 * keys, wrapped in a signed form post, and returns the raw reply body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using MIROVIA.Services.LY.DAL.AuthorToken;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.DAL.callExpressRequest
{
    /// <summary>
    /// 顺丰开放平台（appSettings SF:BaseAddress、SF:PartnerId、SF:CheckWord）
    /// </summary>
    public static class CallExpressService
    {
        /// <summary>
        /// Maps the caller's service name to the platform's service code; only one name is mapped,
        /// and any other name makes DownOrder throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> ServiceCodes = new Dictionary<string, string>
        {
            { "下订单", "EXP_RECE_CREATE_ORDER" },
        };

        /// <summary>
        /// 调用顺丰接口（serviceName 为服务名，如“下订单”），msgData 为业务 JSON；返回顺丰的应答 JSON
        /// </summary>
        public static string DownOrder(string serviceName, string msgData)
        {
            // Milliseconds since the Unix epoch in UTC, as text; the same value is sent as
            // timestamp and fed into the digest, so the two must match.
            string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                { "partnerID", ConfigHelper.GetConfigValue("SF:PartnerId") },
                { "requestID", Guid.NewGuid().ToString() },
                { "serviceCode", ServiceCodes[serviceName] },
                { "timestamp", timestamp },
                { "msgDigest", SFAuthorToken.MsgDigest(msgData, timestamp, ConfigHelper.GetConfigValue("SF:CheckWord")) },
                { "msgData", msgData },
            };
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                // Blocks until the reply arrives; the body is returned whatever the HTTP status,
                // and passing the 30-second timeout raises an exception through Result.
                HttpResponseMessage response = client.PostAsync(ConfigHelper.GetConfigValue("SF:BaseAddress") + "/std/service", new FormUrlEncodedContent(form)).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
