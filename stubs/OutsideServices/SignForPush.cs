// Stands in for the partner system of the push.tenant.example tenant, which SigForDALHelpr tells of each waybill signed for
// (SignFor/InsertSignForMsg, InsertWaybillSignForMsg, BatchInsertWaybillSignForMsg, DeliveryScan from that host).
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class SignForPush
    {
        /// <summary>
        /// POST /signforpush/signfor with {number, status, signRemarks, imageUri}: a receipt number made from the waybill number
        /// and status; a body without a number or with a status other than 已签收 answers 400.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject push = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            string number = (string)push["number"];
            if (request.HttpMethod != "POST" || path != "signfor" || string.IsNullOrWhiteSpace(number) || (string)push["status"] != "已签收")
            {
                return Tuple.Create(400, (object)new { success = false, message = "not a sign-for push: " + number });
            }
            return Tuple.Create(200, (object)new
            {
                success = true,
                number,
                receiptNo = "SF" + Program.IdOf(number + "/" + push["status"]).ToUpper(),
                images = push["imageUri"] is JArray ? ((JArray)push["imageUri"]).Count : 0
            });
        }
    }
}
