// Stands in for 黑猫 (T-Cat), the carrier WayBill/BatchPushWaybill_TT pushes waybills to; it answers a consignment number for each.
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class TCat
    {
        /// <summary>
        /// POST /tcat/order/create with [{Number, Consignees, Tel, Address, Postcode, Qty, Weight}]: refuses (code 1) a waybill without
        /// a consignee, a phone of digits or an address, else code 0 with {Number, TrackNo} for each, a 12-digit number made from the waybill number.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JToken[] waybills = JArray.Parse(body).ToArray();
            JToken bad = waybills.FirstOrDefault(x => string.IsNullOrWhiteSpace((string)x["Consignees"]) || string.IsNullOrWhiteSpace((string)x["Address"])
                || !Regex.IsMatch((string)x["Tel"] ?? "", @"^[0-9+\- ]{6,}$"));
            if (bad != null)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "收件人、电话或地址有误：" + bad["Number"] });
            }
            return Tuple.Create(200, (object)new
            {
                code = 0,
                data = waybills.Select(x => new { Number = (string)x["Number"], TrackNo = string.Concat(Program.IdOf((string)x["Number"]).Select(c => (char)('0' + c % 10))).Substring(0, 12) })
            });
        }
    }
}
