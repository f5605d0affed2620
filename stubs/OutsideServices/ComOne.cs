// Stands in for the COMONE label platform that WayBill/GetPrintDataCOMONE and GetPrintDataCOMONE_FY get print data from.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class ComOne
    {
        /// <summary>
        /// POST /comone/printdata with {items:[{Number, Consignees, Tel, Address, Qty, Weight}]}: refuses (code 1) an item without an address,
        /// else code 0 with the print data of each: {Number, Barcode (made from the number), Receiver, Address, Qty, Weight}.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JToken[] items = (JObject.Parse(body)["items"] ?? new JArray()).ToArray();
            JToken missing = items.FirstOrDefault(x => string.IsNullOrWhiteSpace((string)x["Address"]));
            if (missing != null)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "收件地址不能为空：" + missing["Number"] });
            }
            return Tuple.Create(200, (object)new
            {
                code = 0,
                data = items.Select(x => new
                {
                    Number = (string)x["Number"], Barcode = "C1" + Program.IdOf((string)x["Number"]).Substring(0, 12).ToUpper(),
                    Receiver = x["Consignees"] + " " + x["Tel"], Address = (string)x["Address"], Qty = x["Qty"], Weight = x["Weight"]
                })
            });
        }
    }
}
