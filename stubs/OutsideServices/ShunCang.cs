// Stands in for 顺仓, the service DockingConfigurationPrintPush/Push creates orders with and Print gets their labels from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class ShunCang
    {
        private static readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();

        /// <summary>
        /// POST /shuncang/order/create with {appKey, orders:[{Number, Consignees, Tel, Address, ...}]}: refuses (code 1) an empty appKey or an order
        /// without consignee or address, else keeps each order and answers [{number, trackNo}], the number "SC" and 10 characters made from the waybill number.
        /// POST /shuncang/order/label with {trackNos:[...]}: [{trackNo, sortCode, consignee, address}] of the kept orders; code 1 for one never created.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            if (string.IsNullOrWhiteSpace((string)json["appKey"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "appKey 不能为空" });
            }
            if (path == "order/create")
            {
                JObject bad = json["orders"].Cast<JObject>().FirstOrDefault(o => string.IsNullOrWhiteSpace((string)o["Consignees"]) || string.IsNullOrWhiteSpace((string)o["Address"]));
                if (bad != null)
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "收件人、地址不能为空：" + bad["Number"] });
                }
                return Tuple.Create(200, (object)new
                {
                    code = 0,
                    data = json["orders"].Cast<JObject>().Select(o =>
                    {
                        string trackNo = "SC" + Program.IdOf((string)o["Number"]).Substring(0, 10).ToUpper();
                        orders[trackNo] = o;
                        return new { number = (string)o["Number"], trackNo };
                    }).ToList()
                });
            }
            List<object> labels = new List<object>();
            foreach (string trackNo in json["trackNos"].Select(t => (string)t))
            {
                JObject order;
                if (!orders.TryGetValue(trackNo, out order))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "订单不存在：" + trackNo });
                }
                labels.Add(new { trackNo, sortCode = ((string)order["Postcode"] ?? "").PadLeft(3, '0').Substring(0, 3), consignee = (string)order["Consignees"], address = (string)order["Address"] });
            }
            return Tuple.Create(200, (object)new { code = 0, data = labels });
        }
    }
}
