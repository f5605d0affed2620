// Stands in for the J&T Express (极兔) open API that Track/JTCreateOrder, JTGetLabel and JTGetTrackingInfo call; it keeps the orders it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class JT
    {
        private static readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();

        /// <summary>
        /// POST /jt/order/addOrder with {txlogisticId, receiver:{name, mobile, address}, ...}: refuses (code "0") a receiver without name,
        /// mobile or address, else keeps the order and answers code "1" with {txlogisticId, billCode} ("JT" and 12 digits from the order number).
        /// POST /jt/order/printOrder with {billCode}: {billCode, urlContent}; POST /jt/logistics/trace with {billCodes}: the order's events
        /// (created, then picked up); code "0" for a bill never created.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            lock (orders)
            {
                if (path == "order/addOrder")
                {
                    JToken receiver = json["receiver"];
                    if (new[] { "name", "mobile", "address" }.Any(k => string.IsNullOrWhiteSpace((string)receiver?[k])))
                    {
                        return Tuple.Create(200, (object)new { code = "0", msg = "收件人姓名、电话、地址不能为空：" + json["txlogisticId"] });
                    }
                    string billCode = "JT" + string.Concat(Program.IdOf((string)json["txlogisticId"]).Select(c => (char)('0' + c % 10))).Substring(0, 12);
                    orders[billCode] = json;
                    return Tuple.Create(200, (object)new { code = "1", msg = "success", data = new { txlogisticId = json["txlogisticId"], billCode } });
                }
                string code = (string)(json["billCode"] ?? json["billCodes"]);
                JObject order;
                if (code == null || !orders.TryGetValue(code, out order))
                {
                    return Tuple.Create(200, (object)new { code = "0", msg = "运单不存在：" + code });
                }
                if (path == "order/printOrder")
                {
                    return Tuple.Create(200, (object)new { code = "1", msg = "success", data = new { billCode = code, urlContent = "http://" + request.Url.Authority + "/jt/label/" + code + ".pdf" } });
                }
                return Tuple.Create(200, (object)new
                {
                    code = "1",
                    msg = "success",
                    data = new[] { new { billCode = code, details = new[] {
                        new { scanType = "快件揽收", desc = "已下单：" + order["txlogisticId"] },
                        new { scanType = "派件", desc = "派送至 " + order["receiver"]["address"] } } } }
                });
            }
        }
    }
}
