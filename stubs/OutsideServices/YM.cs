// Stands in for the forwarder order API (YM) that WayBill/BatchCreateOrder_YM pushes waybills to, and that WayBill/GetWayBill and
// GetWayBillTrack read them back from.
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class YM
    {
        private static readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();

        /// <summary>
        /// POST /ym/order/create with {CompanyName, Sender:{Phone, AddDetail, ...}, Order:{Number, Address, ...}}: refuses (code 1) a sender
        /// without phone or address and a waybill without address, else keeps the order and answers {Number, TrackNo}.
        /// POST /ym/order/get and /ym/order/track with {Number}: the kept order (or its {Number, TrackNo}); code 1 for an order never created.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            if (path == "order/create")
            {
                JObject order = (JObject)json["Order"];
                if (string.IsNullOrWhiteSpace((string)json["Sender"]?["Phone"]) || string.IsNullOrWhiteSpace((string)json["Sender"]?["AddDetail"]))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "发件人电话、地址不能为空" });
                }
                if (string.IsNullOrWhiteSpace((string)order["Address"]))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "收件地址不能为空：" + order["Number"] });
                }
                order["TrackNo"] = "YM" + Program.IdOf((string)order["Number"]).Substring(0, 10).ToUpper();
                order["Sender"] = json["Sender"];
                orders[(string)order["Number"]] = order;
                return Tuple.Create(200, (object)new { code = 0, data = new { Number = (string)order["Number"], TrackNo = (string)order["TrackNo"] } });
            }
            JObject kept;
            if (!orders.TryGetValue((string)json["Number"] ?? "", out kept))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "订单不存在：" + json["Number"] });
            }
            if (path == "order/get")
            {
                return Tuple.Create(200, (object)new { code = 0, msg = "ok", data = kept });
            }
            return Tuple.Create(200, (object)new { code = 0, msg = "ok", data = new { Number = (string)kept["Number"], TrackNo = (string)kept["TrackNo"] } });
        }
    }
}
