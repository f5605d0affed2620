// Stand-in for the billing services WeChat Pay (v2 XML pay/unifiedorder and pay/orderquery, v3 JSON v3/pay/transactions/jsapi)
// and HLB (trade/<productCode>). Orders it takes are kept; every order is unpaid (NOTPAY) until a test's own call
// POST wxpay/test/setpaid?out_trade_no=... sets it paid. A non-positive amount is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    /// <summary>
    /// Handles the v2 XML and v3 JSON WeChat Pay calls and the HLB trade call, recording each
    /// accepted order number in one dictionary that all of them share, so an order placed through
    /// any of them can be marked paid by test/setpaid.
    /// </summary>
    public static class WxPay
    {
        private static readonly Dictionary<string, string> orders = new Dictionary<string, string>();

        public static Tuple<int, object> Handle(System.Net.HttpListenerRequest request, string path, string body)
        {
            if (path == "test/setpaid")
            {
                string no = request.QueryString["out_trade_no"] ?? "";
                bool known = orders.ContainsKey(no);
                if (known) orders[no] = "SUCCESS";
                return Tuple.Create(known ? 200 : 404, (object)new { out_trade_no = no, trade_state = known ? "SUCCESS" : "UNKNOWN" });
            }
            if (path == "v3/pay/transactions/jsapi")
            {
                // WeChat Pay v3 refuses a request without a valid signed Authorization header;
                // this stub reads only the body and ignores the headers.
                JObject json = JObject.Parse(body);
                string no = (string)json["out_trade_no"] ?? "";
                if ((int?)json.SelectToken("amount.total") <= 0 || no == "")
                {
                    return Tuple.Create(400, (object)new { code = "PARAM_ERROR", message = "amount.total or out_trade_no invalid" });
                }
                orders[no] = "NOTPAY";
                return Tuple.Create(200, (object)new { prepay_id = "wx" + Program.IdOf(no) });
            }
            // The v2 sign field is never read, while WeChat Pay refuses a request whose signature
            // is missing or wrong.
            Dictionary<string, string> data = XElement.Parse(body).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            Func<string, string> v = k => data.ContainsKey(k) ? data[k] : "";
            Dictionary<string, string> answer = new Dictionary<string, string> { { "return_code", "SUCCESS" }, { "appid", v("appid") }, { "mch_id", v("mch_id") } };
            if (path == "pay/unifiedorder")
            {
                int fee;
                if (!int.TryParse(v("total_fee"), out fee) || fee <= 0 || v("out_trade_no") == "")
                {
                    return Xml(new Dictionary<string, string> { { "return_code", "FAIL" }, { "return_msg", "total_fee or out_trade_no invalid" } });
                }
                orders[v("out_trade_no")] = "NOTPAY";
                answer["result_code"] = "SUCCESS";
                answer["trade_type"] = v("trade_type");
                answer["prepay_id"] = "wx" + Program.IdOf(v("out_trade_no"));
                answer["code_url"] = "weixin://wxpay/bizpayurl?pr=" + Program.IdOf(v("out_trade_no")).Substring(0, 8);
            }
            else if (path == "pay/orderquery")
            {
                string no = v("out_trade_no") != "" ? v("out_trade_no") : orders.Keys.FirstOrDefault(k => "42" + Program.IdOf(k) == v("transaction_id")) ?? "";
                if (!orders.ContainsKey(no))
                {
                    answer["result_code"] = "FAIL";
                    answer["err_code"] = "ORDERNOTEXIST";
                }
                else
                {
                    answer["result_code"] = "SUCCESS";
                    answer["out_trade_no"] = no;
                    answer["trade_state"] = orders[no];
                    if (orders[no] == "SUCCESS") answer["transaction_id"] = "42" + Program.IdOf(no);
                }
            }
            else
            {
                return Tuple.Create(404, (object)new { error = "not found" });
            }
            return Xml(answer);
        }

        private static Tuple<int, object> Xml(Dictionary<string, string> values)
        {
            return Tuple.Create(200, (object)Encoding.UTF8.GetBytes(new XElement("xml", values.Select(p => new XElement(p.Key, p.Value))).ToString()));
        }

        /// <summary>
        /// HLB: trade/<productCode> with {customerNumber, content (JSON with orderNo, orderAmount), sign}.
        /// </summary>
        public static Tuple<int, object> Hlb(System.Net.HttpListenerRequest request, string path, string body)
        {
            JObject json = JObject.Parse(body);
            JObject content = JObject.Parse((string)json["content"] ?? "{}");
            string no = (string)content["orderNo"] ?? "";
            // The sign is only tested for being non-empty; it is never checked against the
            // content.
            if (!path.StartsWith("trade/") || string.IsNullOrEmpty((string)json["customerNumber"]) || string.IsNullOrEmpty((string)json["sign"]))
            {
                return Tuple.Create(200, (object)new { retCode = "0001", retMsg = "customerNumber or sign missing" });
            }
            if (no == "" || ((decimal?)content["orderAmount"] ?? 0) <= 0)
            {
                return Tuple.Create(200, (object)new { retCode = "0002", retMsg = "orderNo or orderAmount invalid" });
            }
            orders[no] = "NOTPAY";
            string serial = "HLB" + Program.IdOf(no);
            return Tuple.Create(200, (object)new { retCode = "0000", retMsg = "success", orderNo = no, serialNumber = serial, productCode = path.Substring(6), orderStatus = "NOTPAY", payInfo = "https://pay.hlb.example/" + path.Substring(6).ToLower() + "/" + serial });
        }
    }
}
