// Stands in for the 志通 order API that WayBill/BatchCreateOrder_YM pushes a tenant's waybills to (WayBillDALHelper.PushWayBill_ZT).
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class ZhiTong
    {
        /// <summary>
        /// POST /zhitong/order/create with {CompanyName, ..., Order:{Number, Consignees, Tel, Address, ..., Boxes:[...]}}: refuses (code 1) 收件人电话不能为空,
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
            if (string.IsNullOrWhiteSpace((string)order["Tel"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "收件人电话不能为空：" + order["Number"] });
            }
            return Tuple.Create(200, (object)new { code = 0, data = new { Number = (string)order["Number"], TrackNo = "ZT" + Program.IdOf((string)order["Number"]).Substring(0, 10).ToUpper() } });
        }
    }
}
