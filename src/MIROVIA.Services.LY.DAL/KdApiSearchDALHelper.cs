/*
 * Calls the Kdniao express API. SendPost signs the JSON request data with the configured app key,
 * posts it as a form with the business ID and request type, and returns the raw reply. The
 * tracking query returns that reply unchanged, while the company lookup parses it and takes the
 * first listed shipper. An HTTP status outside the success range becomes an exception that carries
 * the code and body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 快递鸟接口（appSettings KdApi:BaseAddress、KdApi:EBusinessID、KdApi:AppKey）
    /// </summary>
    public static class KdApiSearchDALHelper
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 按指令（1002 即时查询轨迹，2002 单号识别）向快递鸟提交请求数据，返回应答原文
        /// </summary>
        private static string SendPost(string requestType, string requestData)
        {
            // A missing key becomes empty, so a signature is still computed, over the request data
            // alone.
            string appKey = ConfigHelper.GetConfigValue("KdApi:AppKey") ?? "";
            string dataSign;
            using (MD5 md5 = MD5.Create())
            {
                // DataSign is the Base64 of the lowercase hex MD5 of requestData followed by the
                // app key. The 16 hash bytes become 32 hex characters, and the UTF-8 bytes of
                // those characters are encoded, not the raw hash.
                dataSign = Convert.ToBase64String(Encoding.UTF8.GetBytes(BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(requestData + appKey))).Replace("-", "").ToLower()));
            }
            FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "RequestData", requestData }, { "EBusinessID", ConfigHelper.GetConfigValue("KdApi:EBusinessID") ?? "" }, { "RequestType", requestType }, { "DataSign", dataSign }, { "DataType", "2" } });
            HttpResponseMessage response = client.PostAsync((ConfigHelper.GetConfigValue("KdApi:BaseAddress") ?? "").TrimEnd('/') + "/Ebusiness/EbusinessOrderHandle.aspx", content).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            // The body is read before the status check so that the error message can include it.
            if (!response.IsSuccessStatusCode) throw new Exception(string.Format("快递鸟接口返回 {0}：{1}", (int)response.StatusCode, body));
            return body;
        }

        /// <summary>
        /// 即时查询快递轨迹，返回快递鸟的 JSON
        /// </summary>
        public static string getOrderTracesByJson(KdApiSearchModel model)
        {
            // Null fields are sent as empty strings, so the JSON always carries all three keys.
            return SendPost("1002", JsonConvert.SerializeObject(new { OrderCode = model.OrderCode ?? "", ShipperCode = model.ShipperCode ?? "", LogisticCode = model.LogisticCode ?? "" }));
        }

        /// <summary>
        /// 按快递单号识别快递公司，返回最可能的公司名（识别不出时为空）
        /// </summary>
        public static string GetExpressCompany(string expressNO)
        {
            JObject answer = JObject.Parse(SendPost("2002", JsonConvert.SerializeObject(new { LogisticCode = expressNO ?? "" })));
            JArray shippers = answer["Shippers"] as JArray;
            // Only the first shipper is taken as the best guess; a missing or empty Shippers array
            // yields an empty string rather than null.
            return shippers == null || shippers.Count == 0 ? "" : (string)shippers[0]["ShipperName"];
        }
    }
}
