// Stands in for the DaiGouJia (代购家) platform that WayBill/RefreshExpress_DGJ and RefreshExpressInterface_DGJ push refreshed express numbers to.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class DaiGouJia
    {
        /// <summary>
        /// POST /dgj/express/refresh with {token, list:[{OrderNo, ExpressNo}]}: refuses a missing token or an express number that is
        /// not letters and digits (code 1 and the reason), else code 0 with the orders received.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            JToken[] list = (json["list"] ?? new JArray()).ToArray();
            string bad = list.Select(x => (string)x["ExpressNo"] ?? "").FirstOrDefault(x => x.Length == 0 || !x.All(char.IsLetterOrDigit));
            if (string.IsNullOrWhiteSpace((string)json["token"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "token不能为空" });
            }
            if (bad != null)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "快递单号格式错误：" + bad });
            }
            return Tuple.Create(200, (object)new { code = 0, msg = "ok", count = list.Length, received = list.Select(x => (string)x["OrderNo"]) });
        }
    }
}
