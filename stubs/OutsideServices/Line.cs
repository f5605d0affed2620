// Stand-in for the LINE Login API: GET v2/profile with "Authorization: Bearer <token>" answers the user's profile.
// A missing token, or one beginning with "bad", is refused (401).
using System;
using System.Net;

namespace OutsideServices
{
    public static class Line
    {
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string auth = request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            if (path.TrimEnd('/') != "v2/profile")
            {
                return Tuple.Create(404, (object)new { message = "Not found" });
            }
            if (token.Length == 0 || token.StartsWith("bad"))
            {
                return Tuple.Create(401, (object)new { message = "invalid token" });
            }
            string id = Program.IdOf(token);
            return Tuple.Create(200, (object)new { userId = "U" + id, displayName = "LINE User " + id.Substring(0, 6) });
        }
    }
}
