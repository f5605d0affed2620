// Stand-in for the WeChat sign-in and messaging API: cgi-bin/token, sns/jscode2session and sns/oauth2/access_token (a code
// names a user: openid "o"+id, unionid "u"+id; a code beginning with "bad" is refused), wxa/business/getuserphonenumber,
// cgi-bin/ticket/getticket, wxa/getwxacodeunlimit (a PNG-headed image holding the scene), cgi-bin/qrcode/create,
// cgi-bin/menu/create and cgi-bin/message/subscribe/send and /bizsend (refused for a user whose openid it never issued, or no template). Calls other than token need an access_token it issued.
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    /// <summary>
    /// Answers each WeChat endpoint by path, building ids, tokens, tickets and phone digits from
    /// the request through Program.IdOf; unlike WeChat, it keeps no state, so it remembers no code,
    /// token or user between calls.
    /// </summary>
    public static class WeChat
    {
        public static Tuple<int, object> Handle(System.Net.HttpListenerRequest request, string path, string body)
        {
            Func<string, string> q = name => request.QueryString[name] ?? "";
            JObject json = body.StartsWith("{") ? JObject.Parse(body) : new JObject();
            if (path == "cgi-bin/token")
            {
                return q("appid") == "" || q("secret") == "" ? Error(40013, "invalid appid") : Ok(new { access_token = "AT" + Program.IdOf(q("appid") + q("secret")), expires_in = 7200 });
            }
            if (path == "sns/jscode2session" || path == "sns/oauth2/access_token")
            {
                string code = path == "sns/jscode2session" ? q("js_code") : q("code");
                if (code == "" || code.StartsWith("bad") || q("appid") == "")
                {
                    return Error(40029, "invalid code");
                }
                string id = Program.IdOf(code);
                return Ok(new { openid = "o" + id, unionid = "u" + id, session_key = "k" + id, access_token = "AT" + id });
            }
            // Any access_token that begins with "AT" passes here, whereas WeChat accepts only a
            // live token it has issued.
            if (!q("access_token").StartsWith("AT"))
            {
                return Error(40001, "invalid credential, access_token is invalid");
            }
            switch (path)
            {
                case "wxa/business/getuserphonenumber":
                    string digits = new string(Program.IdOf((string)json["code"] ?? "").Select(c => (char)('0' + c % 10)).ToArray()).Substring(0, 8);
                    return Ok(new { errcode = 0, errmsg = "ok", phone_info = new { phoneNumber = "+86 138" + digits, purePhoneNumber = "138" + digits, countryCode = "86" } });
                case "cgi-bin/ticket/getticket":
                    return Ok(new { errcode = 0, errmsg = "ok", ticket = "TK" + Program.IdOf(q("access_token") + q("type")), expires_in = 7200 });
                case "wxa/getwxacodeunlimit":
                    // WeChat answers with a real PNG image; this answer is only the PNG signature
                    // followed by the scene's UTF-8 bytes, which is not a decodable image.
                    byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
                    return Tuple.Create(200, (object)png.Concat(Encoding.UTF8.GetBytes((string)json["scene"] ?? "")).ToArray());
                case "cgi-bin/qrcode/create":
                    string scene = (string)json.SelectToken("action_info.scene.scene_str") ?? "";
                    return scene == "" ? Error(40053, "invalid scene") : Ok(new { ticket = "QR" + Program.IdOf(scene), expire_seconds = 0, url = "http://weixin.qq.com/q/" + Program.IdOf(scene) });
                case "cgi-bin/message/subscribe/send":
                case "cgi-bin/message/subscribe/bizsend":
                    string touser = (string)json["touser"] ?? "";
                    return !touser.StartsWith("o") || string.IsNullOrEmpty((string)json["template_id"]) ? Error(43101, "user refuse to accept the msg: " + touser)
                        : Ok(new { errcode = 0, errmsg = "ok", msgid = Program.IdOf(path + touser + json["data"]) });
                case "cgi-bin/menu/create":
                    JArray buttons = json["button"] as JArray;
                    return buttons == null || buttons.Count == 0 || buttons.Count > 3 ? Error(40016, "invalid button size") : Ok(new { errcode = 0, errmsg = "ok", buttons = buttons.Count });
            }
            return Tuple.Create(404, (object)new { errcode = 404, errmsg = "not found" });
        }

        private static Tuple<int, object> Ok(object answer)
        {
            return Tuple.Create(200, answer);
        }

        private static Tuple<int, object> Error(int code, string message)
        {
            return Tuple.Create(200, (object)new { errcode = code, errmsg = message });
        }
    }
}
