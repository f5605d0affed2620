// Stands in for the 管易 (Guanyi) ERP open API (gy.erp.trade.get) that WayBillDALHelper.bacthDownOrder reads a shop's orders from.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class GuanYi
    {
        /// <summary>
        /// The secret the program's Web.config shares with the platform (GuanYi:Secret).
        /// </summary>
        private const string Secret = "mirovia-secret";

        /// <summary>
        /// POST /guanyi/data.api with the request as JSON and its sign (MD5 of secret + JSON without sign + secret, upper case).
        /// gy.erp.trade.get answers the shop's orders, one a day from start_date to end_date (at most 31), code shop_code + yyyyMMdd,
        /// the page asked for; a wrong sign or an empty shop_code answers success=false with the reason.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            string sign = (string)json["sign"];
            json.Remove("sign");
            using (MD5 md5 = MD5.Create())
            {
                string expected = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(Secret + json.ToString(Formatting.None) + Secret)).Select(b => b.ToString("X2")));
                if (sign != expected)
                {
                    return Tuple.Create(200, (object)new { success = false, errorCode = "sign-error", errorDesc = "签名错误" });
                }
            }
            string shop = (string)json["shop_code"];
            DateTime start, end;
            if ((string)json["method"] != "gy.erp.trade.get" || string.IsNullOrWhiteSpace(shop)
                || !DateTime.TryParse((string)json["start_date"], out start) || !DateTime.TryParse((string)json["end_date"], out end))
            {
                return Tuple.Create(200, (object)new { success = false, errorCode = "param-error", errorDesc = "店铺或日期错误：" + shop });
            }
            int days = Math.Max(0, Math.Min(31, (int)(end.Date - start.Date).TotalDays + 1));
            int pageNo = Math.Max(1, (int?)json["page_no"] ?? 1), pageSize = Math.Max(1, (int?)json["page_size"] ?? 10);
            var orders = Enumerable.Range(0, days).Select(i => start.Date.AddDays(i)).Skip((pageNo - 1) * pageSize).Take(pageSize).Select(day => new
            {
                code = shop + day.ToString("yyyyMMdd"),
                platform_code = "TB" + shop + day.ToString("MMdd"),
                shop_code = shop,
                receiver_name = "收件人" + day.Day,
                receiver_mobile = "1380000" + day.ToString("MMdd"),
                receiver_province = "广东省",
                receiver_city = "深圳市",
                receiver_district = "宝安区",
                receiver_address = "测试路" + day.Day + "号",
                receiver_zip = "518000",
                details = new[] { new { item_name = "商品" + day.ToString("MMdd"), qty = day.Day % 3 + 1, price = 10 } }
            }).ToList();
            return Tuple.Create(200, (object)new { success = true, errorCode = "", errorDesc = "", orders, total = days });
        }
    }
}
