// Stand-in for the Facebook Graph API: GET me?fields=id,name&access_token=... answers the user the token belongs to.
// A token beginning with "bad" is refused (400), as Facebook refuses an invalid or expired one.
using System;
using System.Net;

namespace OutsideServices
{
    public static class FaceBook
    {
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string token = request.QueryString["access_token"];
            if (path.TrimEnd('/') != "me")
            {
                return Tuple.Create(404, (object)new { error = new { message = "Unknown path components: /" + path, type = "OAuthException", code = 2500 } });
            }
            if (string.IsNullOrEmpty(token) || token.StartsWith("bad"))
            {
                return Tuple.Create(400, (object)new { error = new { message = "Invalid OAuth access token.", type = "OAuthException", code = 190 } });
            }
            string id = Program.IdOf(token);
            return Tuple.Create(200, (object)new { id, name = "FB User " + id.Substring(0, 6) });
        }
    }
}
