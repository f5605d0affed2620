// Stands in for the delivery warehouse that Container/SynchronizingContainerData, UnsynchronizingContainerData, DeleteContainerData and
// SynchronizingContainerData_YH send containers to, and for TT, which Container/BatchPushContainer_YH pushes containers to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class DeliveryWarehouse
    {
        private static readonly Dictionary<string, string> containers = new Dictionary<string, string>();

        /// <summary>
        /// POST /deliverywarehouse/container/sync, container/push and tt/push with [{InsideNO, LadingNO, WayBills:[{Number, ...}]}]: refuses (code 1)
        /// a container without waybills, else answers [{InsideNO, No}] (No made from the container number: DW, YH or TT); sync keeps the container as synced.
        /// POST container/unsync with [InsideNO]: refuses a container not synced, else keeps it as cancelled; container/delete: refuses one never synced, else forgets it.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JToken[] items = JArray.Parse(body).ToArray();
            if (path == "container/unsync" || path == "container/delete")
            {
                string state;
                string unknown = items.Select(x => (string)x).FirstOrDefault(x => !containers.TryGetValue(x ?? "", out state) || (path == "container/unsync" && state != "synced"));
                if (unknown != null)
                {
                    return Tuple.Create(200, (object)new { code = 1, msg = "柜子未同步：" + unknown });
                }
                foreach (string insideNO in items.Select(x => (string)x))
                {
                    if (path == "container/delete") containers.Remove(insideNO);
                    else containers[insideNO] = "cancelled";
                }
                return Tuple.Create(200, (object)new { code = 0, msg = "ok" });
            }
            JToken empty = items.FirstOrDefault(x => !((JArray)x["WayBills"]).Any());
            if (empty != null)
            {
                return Tuple.Create(200, (object)new { code = 1, msg = "柜子没有运单：" + empty["InsideNO"] });
            }
            string prefix = path == "tt/push" ? "TT" : path == "container/push" ? "YH" : "DW";
            if (path == "container/sync")
            {
                foreach (JToken item in items) containers[(string)item["InsideNO"]] = "synced";
            }
            return Tuple.Create(200, (object)new { code = 0, data = items.Select(x => new { InsideNO = (string)x["InsideNO"], No = prefix + Program.IdOf((string)x["InsideNO"]).Substring(0, 10).ToUpper() }) });
        }
    }
}
