// Stands in for the J&T Express (极兔) open API that Track/JTCreateOrder, JTGetLabel and JTGetTrackingInfo call; it keeps the orders it is given
// and serves the label address it hands out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class JT
    {
        private static readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();

        /// <summary>
        /// POST /jt/order/addOrder with {txlogisticId, receiver:{name, mobile, address}, ...}: refuses (code "0") a receiver without name,
        /// mobile or address, else keeps the order and answers code "1" with {txlogisticId, billCode} ("JT" and 12 digits from the order number).
        /// POST /jt/order/printOrder with {billCode}: {billCode, urlContent}; POST /jt/logistics/trace with {billCodes}: the order's events
        /// (created, then picked up); code "0" for a bill never created. GET /jt/label/{billCode}.pdf: the label, 404 for a bill never created.
        /// </summary>
        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            lock (orders)
            {
                JObject order;
                if (path.StartsWith("label/"))
                {
                    string labelCode = path.Substring(6).Replace(".pdf", "");
                    return orders.TryGetValue(labelCode, out order) ? Tuple.Create(200, (object)Label(labelCode, order)) : Tuple.Create(404, (object)new { code = "0", msg = "运单不存在：" + labelCode });
                }
                JObject json = JObject.Parse(body);
                if (path == "order/addOrder")
                {
                    JToken receiver = json["receiver"];
                    if (new[] { "name", "mobile", "address" }.Any(k => string.IsNullOrWhiteSpace((string)receiver?[k])))
                    {
                        return Tuple.Create(200, (object)new { code = "0", msg = "收件人姓名、电话、地址不能为空：" + json["txlogisticId"] });
                    }
                    string billCode = "JT" + string.Concat(Program.IdOf((string)json["txlogisticId"]).Select(c => (char)('0' + c % 10))).Substring(0, 12);
                    orders[billCode] = json;
                    return Tuple.Create(200, (object)new { code = "1", msg = "success", data = new { txlogisticId = json["txlogisticId"], billCode } });
                }
                string code = (string)(json["billCode"] ?? json["billCodes"]);
                if (code == null || !orders.TryGetValue(code, out order))
                {
                    return Tuple.Create(200, (object)new { code = "0", msg = "运单不存在：" + code });
                }
                if (path == "order/printOrder")
                {
                    return Tuple.Create(200, (object)new { code = "1", msg = "success", data = new { billCode = code, urlContent = "http://" + request.Url.Authority + "/jt/label/" + code + ".pdf" } });
                }
                return Tuple.Create(200, (object)new
                {
                    code = "1",
                    msg = "success",
                    data = new[] { new { billCode = code, details = new[] {
                        new { scanType = "快件揽收", desc = "已下单：" + order["txlogisticId"] },
                        new { scanType = "派件", desc = "派送至 " + order["receiver"]["address"] } } } }
                });
            }
        }

        /// <summary>
        /// GET /jt/label/{billCode}.pdf: a one-page PDF label with the bill code, the order number and the receiver's name, phone and address,
        /// written in Adobe's standard Chinese font (STSong-Light, UCS-2 text).
        /// </summary>
        private static byte[] Label(string billCode, JObject order)
        {
            string[] lines = { "J&T " + billCode, "订单号: " + order["txlogisticId"], "收件人: " + order["receiver"]["name"] + " " + order["receiver"]["mobile"], "地址: " + order["receiver"]["address"] };
            string text = string.Concat(lines.Select((l, i) => string.Format("BT /F1 12 Tf 20 {0} Td <{1}> Tj ET\n", 260 - 30 * i, string.Concat(l.Select(c => ((int)c).ToString("X4"))))));
            string[] objects = {
                "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 283 283] /Resources << /Font << /F1 4 0 R >> >> /Contents 6 0 R >>",
                "<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [5 0 R] >>",
                "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "endstream" };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            offsets.ForEach(o => pdf.AppendFormat("{0:D10} 00000 n \n", o));
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
