// Stands in for 易境通 (YiJingTong), the platform DiPaiOrder tracks are pushed to (DiPaiOrder/TEST and the YiJingTongWork timer).
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class YiJingTong
    {
        /// <summary>
        /// POST /yijingtong/track/push with [{Id, Number, TrackName, Remarks, TrackDate}]: code 0 with {Id, Number, Success} for each track,
        /// Success false for a track without a number, a track name or a date it can read; code 1 for a body that isn't a list.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JArray tracks;
            try
            {
                tracks = JArray.Parse(body);
            }
            catch (Exception)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "轨迹格式错误" });
            }
            DateTime date;
            return Tuple.Create(200, (object)new
            {
                code = 0,
                data = tracks.Select(t => new
                {
                    Id = (string)t["Id"],
                    Number = (string)t["Number"],
                    Success = !string.IsNullOrWhiteSpace((string)t["Number"]) && !string.IsNullOrWhiteSpace((string)t["TrackName"]) && DateTime.TryParse((string)t["TrackDate"], out date)
                })
            });
        }
    }
}
