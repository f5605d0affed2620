// Stands in for the partner system YH (银合) that Container/AddContainerToYH pushes a container to and DeleteContainerToYH removes it from,
// and that ExternalAPI/QueryWayBillTrackbyExternal asks (for tenant 骐盛) for the track of a container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class YH
    {
        private static readonly Dictionary<string, JObject> containers = new Dictionary<string, JObject>();

        /// <summary>
        /// POST /yh/container/add with {InsideNO, LadingNO, LoadingDate, WayBills:[{Number, Qty, Weight, Volume}]}: refuses (code 1) a container
        /// without waybills, else keeps it and answers {InsideNO, Count}. POST /yh/container/delete with {InsideNO}: code 1 for a container never added.
        /// POST /yh/track/query with {number}: the track of a container it was given (loaded on its LoadingDate), code 1 for any other.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            string insideNo = (string)json["InsideNO"] ?? "";
            if (path == "container/add")
            {
                JArray waybills = json["WayBills"] as JArray;
                if (waybills == null || waybills.Count == 0)
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "柜内没有运单：" + insideNo });
                }
                containers[insideNo] = json;
                return Tuple.Create(200, (object)new { code = 0, data = new { InsideNO = insideNo, Count = waybills.Count, Qty = waybills.Sum(w => (int?)w["Qty"] ?? 0) } });
            }
            if (path == "track/query")
            {
                string number = (string)json["number"] ?? "";
                JObject container;
                return containers.TryGetValue(number, out container)
                    ? Tuple.Create(200, (object)new { code = 0, msg = "", data = new { number, tracks = new[] { new { trackName = "柜号" + number + "已装柜", createDate = (string)container["LoadingDate"] } } } })
                    : Tuple.Create(200, (object)new { code = 1, msg = "柜子不存在：" + number });
            }
            if (!containers.Remove(insideNo))
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "柜子不存在：" + insideNo });
            }
            return Tuple.Create(200, (object)new { code = 0, data = new { InsideNO = insideNo } });
        }
    }
}
