// Stands in for the NewWisdom shipping API that NewWisdom/Push creates shipments with.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class NewWisdom
    {
        /// <summary>
        /// POST /newwisdom/api/v5/shipment/create with "Authorization: Bearer token" and {shipment:{service, to_address:{name, address_1, country, ...}, parcels:[...]}}:
        /// refuses (code 401) a missing token, (code 1) a shipment without recipient name, address or country or without parcels, else code 0 with
        /// {shipment:{shipment_id}}, "NW" and 12 characters made from the recipient, the address and the parcel numbers.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            if ((request.Headers["Authorization"] ?? "").Trim() == "Bearer")
            {
                return Tuple.Create(401, (object)new { code = 401, message = "Unauthorized" });
            }
            JToken shipment = JObject.Parse(body)["shipment"];
            JToken to = shipment["to_address"];
            if (new[] { "name", "address_1", "country" }.Any(k => string.IsNullOrWhiteSpace((string)to[k])) || !shipment["parcels"].Any())
            {
                return Tuple.Create(200, (object)new { code = 1, message = "收件人、地址、国家或包裹不能为空" });
            }
            string id = "NW" + Program.IdOf((string)to["name"] + (string)to["address_1"] + string.Join(",", shipment["parcels"].Select(p => (string)p["number"]))).Substring(0, 12).ToUpper();
            return Tuple.Create(200, (object)new { code = 0, message = "ok", data = new { shipment = new { shipment_id = id } } });
        }
    }
}
