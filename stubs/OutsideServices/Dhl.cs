// Stands in for DHL's label service that WayBill/PrintWayBillFaceSheet_DHL reprints labels from.
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Dhl
    {
        /// <summary>
        /// POST /dhl/label with {shipment:{Number, Consignees, Address, Weight, TrackNo, ...}}: refuses (code 1) a shipment without an address,
        /// else code 0 with the tracking number (the shipment's own, else one made from the waybill number) and the label's lines.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JToken shipment = JObject.Parse(body)["shipment"] ?? new JObject();
            if (string.IsNullOrWhiteSpace((string)shipment["Address"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "Receiver address is missing: " + shipment["Number"] });
            }
            string tracking = string.IsNullOrWhiteSpace((string)shipment["TrackNo"]) ? "JD" + Program.IdOf((string)shipment["Number"] ?? "").ToUpper() : (string)shipment["TrackNo"];
            return Tuple.Create(200, (object)new
            {
                code = 0,
                trackingNumber = tracking,
                lines = new[] { "DHL " + tracking, "Ref: " + shipment["Number"], "To: " + shipment["Consignees"] + " " + shipment["Tel"], "" + shipment["Address"], "Weight: " + shipment["Weight"] + " kg" }
            });
        }
    }
}
