// Stand-in for the mail and SMS gateway: POST email or sms with {to, subject, content}; it keeps what it sends.
// An email address needs an '@', a phone number only digits (a leading '+' allowed); an empty content is refused.
// GET /message/sent?to=<address or phone> answers what was sent there ({kind, to, subject, content}).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Message
    {
        private static readonly List<JObject> sent = new List<JObject>();

        public static Tuple<int, object> Handle(System.Net.HttpListenerRequest request, string path, string body)
        {
            if (request.HttpMethod == "GET" && path == "sent")
            {
                lock (sent) { return Tuple.Create(200, (object)sent.Where(m => (string)m["to"] == request.QueryString["to"]).ToList()); }
            }
            JObject json = JObject.Parse(body == "" ? "{}" : body);
            string to = (string)json["to"] ?? "";
            bool valid = path == "email" ? to.Contains("@") : path == "sms" && to.TrimStart('+').Length > 0 && to.TrimStart('+').All(char.IsDigit);
            if (!valid || string.IsNullOrEmpty((string)json["content"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "invalid " + path + " request to '" + to + "'" });
            }
            json["kind"] = path;
            lock (sent) { sent.Add(json); }
            return Tuple.Create(200, (object)new { code = 0, msg = "sent to " + to, id = Program.IdOf(path + to + body) });
        }
    }
}
