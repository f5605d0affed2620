// Stands in for the 银合 system, which ExternalAPI/QueryWayBillTrackbyExternal asks (for tenant 骐盛) for the tracks of a container.
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class YinHe
    {
        /// <summary>
        /// POST /yh/track/query with {number}: refuses (code 1) an empty container number, else code 0 with the container's
        /// number and its track, dated by the request.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string number = (string)JObject.Parse(body)["number"];
            if (string.IsNullOrWhiteSpace(number))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "柜号不能为空" });
            }
            return Tuple.Create(200, (object)new
            {
                code = 0,
                msg = "",
                data = new { number, tracks = new[] { new { trackName = "柜号" + number + "已装柜", createDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } } }
            });
        }
    }
}
