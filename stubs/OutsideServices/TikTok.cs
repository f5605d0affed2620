// Stand-in for the TikTok Login Kit user API: POST user/info/ with JSON {access_token, open_id, fields} answers the user.
// The open_id must be the one the token was issued for (here: made from the token), else error code 10002.
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class TikTok
    {
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            if (path.TrimEnd('/') != "user/info")
            {
                return Tuple.Create(404, (object)new { message = "error", data = new { description = "Not found" } });
            }
            JObject json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            string token = (string)json["access_token"] ?? "";
            string openId = (string)json["open_id"] ?? "";
            if (token.Length == 0 || openId != "tt" + Program.IdOf(token))
            {
                return Tuple.Create(200, (object)new { data = new { }, error = new { code = 10002, message = "access_token or open_id is invalid" } });
            }
            return Tuple.Create(200, (object)new { data = new { user = new { open_id = openId, display_name = "TikTok User " + openId.Substring(2, 6) } }, error = new { code = 0, message = "" } });
        }
    }
}
