// Stands in for the KdNiao (快递鸟) API that KdApiSearchDALHelper posts to: 1002 (a parcel's traces) and 2002 (which carrier a number belongs to).
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class KdNiao
    {
        private static readonly string[][] Shippers = { new[] { "SF", "顺丰速运" }, new[] { "YTO", "圆通速递" }, new[] { "ZTO", "中通快递" }, new[] { "YD", "韵达速递" }, new[] { "JTSD", "极兔速递" } };
        private static readonly string[] Cities = { "深圳", "广州", "东莞", "义乌", "上海" };

        /// <summary>
        /// POST /kdniao/Ebusiness/EbusinessOrderHandle.aspx, a form with RequestType and RequestData (JSON).
        /// 2002: the carrier is chosen by the number's letter prefix (SF, YT, ZT, YD, JT), else by its last digit.
        /// 1002: traces computed from the number (its digits choose the cities, its length the number of stops); a number with no digits has none.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            Dictionary<string, string> form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
            Func<string, string> field = k => form.ContainsKey(k) ? form[k] : null;
            JObject data = JObject.Parse(field("RequestData") ?? "{}");
            string code = (string)data["LogisticCode"] ?? "";
            if (string.IsNullOrWhiteSpace(field("DataSign")))
            {
                return Tuple.Create(200, (object)new { Success = false, Reason = "DataSign is missing" });
            }
            if (field("RequestType") == "2002")
            {
                string[] shipper = Shippers.FirstOrDefault(s => code.ToUpper().StartsWith(s[0].Substring(0, 2)))
                    ?? (code.Any(char.IsDigit) ? Shippers[(code.Last(char.IsDigit) - '0') % Shippers.Length] : null);
                return Tuple.Create(200, (object)new { Success = shipper != null, LogisticCode = code, Shippers = shipper == null ? new object[0] : new object[] { new { ShipperCode = shipper[0], ShipperName = shipper[1] } } });
            }
            int[] digits = code.Where(char.IsDigit).Select(c => c - '0').ToArray();
            var traces = Enumerable.Range(0, digits.Length == 0 ? 0 : 2 + code.Length % 3).Select(i => new
            {
                AcceptTime = new DateTime(2024, 1, 1).AddHours(digits.Sum() + i * 6).ToString("yyyy-MM-dd HH:mm:ss"),
                AcceptStation = Cities[(digits[i % digits.Length] + i) % Cities.Length] + (i == 0 ? " 已揽收" : " 运输中")
            }).ToList();
            return Tuple.Create(200, (object)new { EBusinessID = field("EBusinessID"), OrderCode = (string)data["OrderCode"], ShipperCode = (string)data["ShipperCode"], LogisticCode = code, Success = traces.Count > 0, State = traces.Count > 0 ? "2" : "0", Traces = traces });
        }
    }
}
