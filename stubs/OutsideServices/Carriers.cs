// Stands in for the carriers the program sends waybills to. Order(...) plays the order APIs that WayBill/BatchCreateOrder_YM pushes a
// tenant's waybills to: 蓝翼 (/lanyi/), 志通 (/zhitong/), 易仓 Exteam (/exteam/) and 骏铭 (/junmin/). Handle plays every other carrier
// at /carrier/{carrier}/...: it keeps the orders it is sent, answers an order with a tracking number made from it, a label or track
// request with the label or the events of a number it issued, and refuses what it never received.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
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

        private static readonly List<JObject> pushes = new List<JObject>();
        private static readonly HashSet<string> customers = new HashSet<string>();

        private static readonly Dictionary<string, Tuple<JObject, DateTime>> orders = new Dictionary<string, Tuple<JObject, DateTime>>();

        /// <summary>
        /// POST /carrier/{carrier}/order with {reference, receiver:{name, phone, address}, ...}: refuses (code 1) an order without a reference
        /// or a receiver's address, or one whose reference it already has, else keeps it and answers {reference, trackingNumber}.
        /// POST /carrier/{carrier}/label or /track with {trackingNumber}: the label lines or the events of an order it has (received, then
        /// in transit a day later once that day has come), code 1 for a number it never issued. POST /carrier/{carrier}/cancel removes it.
        /// POST /carrier/{carrier}/token with {account} answers a token made from it; POST /carrier/{carrier}/push with {type, expressno, data}
        /// keeps the push and answers how many it has for that express number (refusing one without expressno).
        /// POST /carrier/{carrier}/customer with {code, name, ...} (a partner's customer push): refuses one without code or name, or sent twice.
        /// POST /carrier/{carrier}/products with {country} answers that country's products (standard, express).
        /// POST /carrier/xzh/api/v5/shipment/create plays 新智慧 (NewWisdom): {status:1, data:{shipment:{shipment_id}}}, or status 0 with info.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string[] parts = path.Split('/');
            string carrier = parts[0], action = parts.Length > 1 ? parts[1] : "";
            JObject json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            if (action == "api")
            {
                // 新智慧 (XZH) api/v5/shipment/create: {shipment:{service, to_address:{name, tel, address_1, ...}, parcels:[...]}} with a Bearer token
                JToken to = json.SelectToken("shipment.to_address") ?? new JObject();
                if (!(request.Headers["Authorization"] ?? "").StartsWith("Bearer ") || Blank(to["address_1"]) || !((json.SelectToken("shipment.parcels") as JArray) ?? new JArray()).Any())
                {
                    return Tuple.Create(200, (object)new { status = 0, info = "Bearer token, to_address.address_1 and parcels are required" });
                }
                string id = carrier.ToUpper() + Program.IdOf(body).Substring(0, 10).ToUpper();
                orders[id] = Tuple.Create(new JObject { ["reference"] = id, ["receiver"] = new JObject { ["name"] = to["name"], ["phone"] = to["tel"], ["address"] = to["address_1"] } }, DateTime.Now);
                return Tuple.Create(200, (object)new { status = 1, info = "ok", data = new { shipment = new { shipment_id = id } } });
            }
            if (action == "order")
            {
                string reference = (string)json["reference"];
                if (Blank(reference) || Blank(json.SelectToken("receiver.address")))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "reference and receiver address are required: " + reference });
                }
                string number = carrier.ToUpper().Substring(0, Math.Min(3, carrier.Length)) + Program.IdOf(carrier + reference).Substring(0, 10).ToUpper();
                if (orders.ContainsKey(number))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "order already received: " + reference });
                }
                orders[number] = Tuple.Create(json, DateTime.Now);
                return Tuple.Create(200, (object)new { code = 0, data = new { reference, trackingNumber = number } });
            }
            if (action == "token")
            {
                return Blank(json["account"]) ? Tuple.Create(200, (object)new { code = 1, msg = "account is required" })
                    : Tuple.Create(200, (object)new { code = 0, data = new { token = Program.IdOf(carrier + (string)json["account"]), expiresIn = 3600 } });
            }
            if (action == "push")
            {
                if (Blank(json["expressno"]))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "expressno is required" });
                }
                pushes.Add(json);
                return Tuple.Create(200, (object)new { code = 0, data = new { received = pushes.Count(p => (string)p["expressno"] == (string)json["expressno"]) } });
            }
            if (action == "customer")
            {
                string code = (string)json["code"];
                if (Blank(code) || Blank(json["name"]) || !customers.Add(carrier + "/" + code))
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "customer code and name are required, once: " + code });
                }
                return Tuple.Create(200, (object)new { code = 0, data = new { customerCode = code } });
            }
            if (action == "products")
            {
                return Tuple.Create(200, (object)new { code = 0, data = new[] { "STD", "EXP" }.Select(s => new { code = carrier.ToUpper() + "-" + (string)json["country"] + "-" + s, name = (string)json["country"] + " " + s }) });
            }
            string trackingNumber = (string)json["trackingNumber"] ?? "";
            Tuple<JObject, DateTime> order;
            if (!orders.TryGetValue(trackingNumber, out order))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "no such tracking number: " + trackingNumber });
            }
            switch (action)
            {
                case "label":
                    return Tuple.Create(200, (object)new { code = 0, data = new { trackingNumber, lines = new[] { carrier.ToUpper(), trackingNumber, (string)order.Item1["reference"],
                        (string)order.Item1.SelectToken("receiver.name"), (string)order.Item1.SelectToken("receiver.phone"), (string)order.Item1.SelectToken("receiver.address") } } });
                case "track":
                    var events = new[] { new { time = order.Item2, status = "Order received" }, new { time = order.Item2.AddDays(1), status = "In transit" } };
                    return Tuple.Create(200, (object)new { code = 0, data = new { trackingNumber, events = events.Where(e => e.time <= DateTime.Now).Select(e => new { time = e.time.ToString("yyyy-MM-dd HH:mm:ss"), e.status }) } });
                case "cancel":
                    orders.Remove(trackingNumber);
                    return Tuple.Create(200, (object)new { code = 0, data = new { trackingNumber } });
                default:
                    return Tuple.Create(404, (object)new { code = 1, msg = "no such method" });
            }
        }

        public static bool Blank(JToken value)
        {
            return string.IsNullOrWhiteSpace((string)value);
        }
    }
}
