// Stands in for the cloud printing platform (云打印) that WayBill/DGJPrintWayBillFaceSheet, DGJPrintWayBillFaceSheetByExpressNO and PrintWayBillFaceSheet get face sheets from.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class CloudPrint
    {
        /// <summary>
        /// POST /cloudprint/facesheet with {waybills:[{Number, Consignees, Tel, Address, Qty, Weight, ExpressNos}]}: refuses (code 1) a waybill
        /// without an address, else code 0 with the face sheet of each: {Number, lines} (the lines made from the waybill).
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JToken[] waybills = (JObject.Parse(body)["waybills"] ?? new JArray()).ToArray();
            JToken missing = waybills.FirstOrDefault(x => string.IsNullOrWhiteSpace((string)x["Address"]));
            if (missing != null)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "收件地址不能为空：" + missing["Number"] });
            }
            return Tuple.Create(200, (object)new
            {
                code = 0,
                data = waybills.Select(x => new
                {
                    Number = (string)x["Number"],
                    lines = new[] { "" + x["Number"], "To: " + x["Consignees"] + " " + x["Tel"], "" + x["Address"], "Pcs: " + x["Qty"] + "  Weight: " + x["Weight"], "Express: " + x["ExpressNos"] }
                })
            });
        }
    }
}
