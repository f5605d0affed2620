// Stands in for the carriers' order APIs that WayBill/BatchCreateOrder_YM pushes a tenant's waybills to:
// 蓝翼 (/lanyi/, WayBillDALHelper.PushWayBill_LY), 志通 (/zhitong/, _ZT), 易仓 Exteam (/exteam/, _Exteam) and 骏铭 (/junmin/, _JunMin).
using System;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Carriers
    {
        /// <summary>
        /// POST /{carrier}/order/create with {CompanyName, Operator, ..., Order:{Number, Consignees, Tel, Address, ..., Boxes:[...]}}:
        /// code 1 with the carrier's refusal (refuse gives it, or null), else code 0 with {Number, TrackNo}, the tracking number made from the waybill number.
        /// </summary>
        public static Program.Handler Order(string trackPrefix, Func<JObject, string> refuse)
        {
            return (request, path, body) =>
            {
                JObject json = JObject.Parse(body);
                string number = (string)json["Order"]["Number"];
                if (path != "order/create")
                {
                    return Tuple.Create(404, (object)new { code = 1, msg = "no such method" });
                }
                string refusal = refuse(json);
                return refusal != null
                    ? Tuple.Create(200, (object)new { code = 1, msg = refusal + "：" + number })
                    : Tuple.Create(200, (object)new { code = 0, data = new { Number = number, TrackNo = trackPrefix + Program.IdOf(number).Substring(0, 10).ToUpper() } });
            };
        }

        public static bool Blank(JToken value)
        {
            return string.IsNullOrWhiteSpace((string)value);
        }
    }
}
