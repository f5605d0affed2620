// Stands in for the platform that WayBill/BatchSynchronousPushData pushes newly ordered waybills to; it answers a tracking number for each.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class PushPlatform
    {
        /// <summary>
        /// POST /platform/waybill/push with [{Number, Consignees, Tel, Address, ...}]: refuses (code 1) a waybill without an address,
        /// else code 0 with {Number, TrackNo} for each, the tracking number made from the waybill number.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JToken[] waybills = JArray.Parse(body).ToArray();
            JToken missing = waybills.FirstOrDefault(x => string.IsNullOrWhiteSpace((string)x["Address"]));
            if (missing != null)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "收件地址不能为空：" + missing["Number"] });
            }
            return Tuple.Create(200, (object)new
            {
                code = 0,
                data = waybills.Select(x => new { Number = (string)x["Number"], TrackNo = "PT" + Program.IdOf((string)x["Number"]).Substring(0, 10).ToUpper() })
            });
        }
    }
}
