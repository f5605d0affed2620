// Stands in for the SF Express open platform (顺丰), which ThirdPartyInterfaces/ShunFengDownOrder asks for a pickup order.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class ShunFeng
    {
        /// <summary>
        /// POST /sf/std/service, a form with partnerID, serviceCode, timestamp, msgDigest and msgData (the order as JSON): refuses a request
        /// without partner or digest (apiResultCode A1001); for EXP_RECE_CREATE_ORDER refuses (errorCode 8016) an order whose sender or
        /// receiver has no address or phone, else answers S0000 with a waybill number made from the order id.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            Func<string, string> get = k => form.ContainsKey(k) ? form[k] : "";
            if (get("partnerID") == "" || get("msgDigest") == "" || get("serviceCode") != "EXP_RECE_CREATE_ORDER")
            {
                return Tuple.Create(200, (object)new { apiResultCode = "A1001", apiErrorMsg = "partnerID、msgDigest 或 serviceCode 有误", apiResultData = (string)null });
            }
            JObject order = JObject.Parse(get("msgData"));
            JToken[] contacts = (order["contactInfoList"] as JArray ?? new JArray()).ToArray();
            bool complete = new[] { 1, 2 }.All(t => contacts.Any(c => (int?)c["contactType"] == t && !string.IsNullOrWhiteSpace((string)c["address"]) && !string.IsNullOrWhiteSpace((string)c["mobile"])));
            string orderId = (string)order["orderId"] ?? "";
            object result = complete
                ? (object)new { success = true, errorCode = "S0000", errorMsg = (string)null, msgData = new { orderId, waybillNoInfoList = new[] { new { waybillType = 1, waybillNo = "SF" + string.Concat(Program.IdOf(orderId + get("partnerID")).Select(c => (char)('0' + c % 10))).Substring(0, 12) } } } }
                : new { success = false, errorCode = "8016", errorMsg = "寄件人或收件人的地址、电话不能为空", msgData = (object)null };
            return Tuple.Create(200, (object)new { apiResultCode = "A1000", apiErrorMsg = "", apiResponseID = Guid.NewGuid().ToString("N"), apiResultData = JsonConvert.SerializeObject(result) });
        }
    }
}
