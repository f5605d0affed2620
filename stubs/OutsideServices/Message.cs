// Stand-in for the mail and SMS gateway: POST email or sms with {to, subject, content}.
// An email address needs an '@', a phone number only digits (a leading '+' allowed); an empty content is refused.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Message
    {
        public static Tuple<int, object> Handle(System.Net.HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body == "" ? "{}" : body);
            string to = (string)json["to"] ?? "";
            bool valid = path == "email" ? to.Contains("@") : path == "sms" && to.TrimStart('+').Length > 0 && to.TrimStart('+').All(char.IsDigit);
            if (!valid || string.IsNullOrEmpty((string)json["content"]))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "invalid " + path + " request to '" + to + "'" });
            }
            return Tuple.Create(200, (object)new { code = 0, msg = "sent to " + to, id = Program.IdOf(path + to + body) });
        }
    }
}
