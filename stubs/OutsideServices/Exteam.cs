// Stands in for the 易仓（Exteam） order API that WayBill/BatchCreateOrder_YM pushes a tenant's waybills to (WayBillDALHelper.PushWayBill_Exteam).
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Exteam
    {
        /// <summary>
        /// POST /exteam/order/create with {CompanyName, ..., Order:{Number, Consignees, Tel, Address, ..., Boxes:[...]}}: refuses (code 1) 操作人、收件地址不能为空,
        /// else code 0 with {Number, TrackNo}, the tracking number made from the waybill number.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            JToken order = json["Order"];
            if (path != "order/create")
            {
                return Tuple.Create(404, (object)new { code = 1, msg = "no such method" });
            }
            if (string.IsNullOrWhiteSpace((string)json["Operator"]) || string.IsNullOrWhiteSpace((string)order["Address"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "操作人、收件地址不能为空：" + order["Number"] });
            }
            return Tuple.Create(200, (object)new { code = 0, data = new { Number = (string)order["Number"], TrackNo = "EC" + Program.IdOf((string)order["Number"]).Substring(0, 10).ToUpper() } });
        }
    }
}
