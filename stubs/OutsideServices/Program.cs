// Stand-ins for outside services: one HttpListener on 127.0.0.1:<port>; the first path segment names the service
// (/facebook/..., /line/..., /tiktok/..., /sts/..., /tracking/..., /oss/..., /guanyi/...), whose handler computes the answer from the request;
// a handler that throws answers 500 with the message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutsideServices
{
    public static class Program
    {
        /// <summary>
        /// A handler gets the request, its path after the service segment and its body; it returns status and JSON body.
        /// </summary>
        public delegate Tuple<int, object> Handler(HttpListenerRequest request, string path, string body);

        private static readonly Dictionary<string, Handler> handlers = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase)
        {
            { "facebook", FaceBook.Handle },
            { "line", Line.Handle },
            { "tiktok", TikTok.Handle },
            { "sts", AliyunSts.Handle },
            { "tracking", TrackingService.Handle },
            { "oss", Oss.Handle },
            { "guanyi", GuanYi.Handle },
            { "signforpush", SignForPush.Handle },
            { "dgj", DaiGouJia.Handle },
            { "platform", PushPlatform.Handle },
            { "tcat", TCat.Handle },
            { "cloudprint", CloudPrint.Handle },
            { "dhl", Dhl.Handle },
            { "comone", ComOne.Handle },
            { "carrier", Carriers.Handle },
            { "mail", Mail.Handle },
            { "lanyi", Carriers.Order("LY", j => Carriers.Blank(j["Order"]["Address"]) ? "收件地址不能为空" : null) },
            { "zhitong", Carriers.Order("ZT", j => Carriers.Blank(j["Order"]["Tel"]) ? "收件人电话不能为空" : null) },
            { "exteam", Carriers.Order("EC", j => Carriers.Blank(j["Operator"]) || Carriers.Blank(j["Order"]["Address"]) ? "操作人、收件地址不能为空" : null) },
            { "junmin", Carriers.Order("JM", j => ((JArray)j["Order"]["Boxes"]).Count == 0 ? "没有箱信息" : null) },
            { "ym", YM.Handle },
            { "yh", YH.Handle },
            { "deliverywarehouse", DeliveryWarehouse.Handle },
            { "sf", ShunFeng.Handle },
            { "jt", JT.Handle },
            { "kdniao", KdNiao.Handle },
            { "ocr", Ocr.Handle },
            { "yijingtong", YiJingTong.Handle },
            { "message", Message.Handle },
            { "wechat", WeChat.Handle },
            { "wxpay", WxPay.Handle },
            { "hlb", WxPay.Hlb },
            { "shuncang", ShunCang.Handle },
            { "newwisdom", NewWisdom.Handle },
        };

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            Mail.Listen(int.Parse(args[0]) + 1);
            Console.WriteLine("outside services on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            MemoryStream raw = new MemoryStream();
            context.Request.InputStream.CopyTo(raw);
            string body = Encoding.UTF8.GetString(raw.ToArray());
            RawBody = raw.ToArray();
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split(new[] { '/' }, 2);
            Handler handler;
            Tuple<int, object> answer;
            try
            {
                answer = handlers.TryGetValue(parts[0], out handler)
                    ? handler(context.Request, parts.Length > 1 ? parts[1] : "", body)
                    : Tuple.Create(404, (object)new { error = "no such service" });
            }
            catch (Exception ex)
            {
                answer = Tuple.Create(500, (object)new { error = ex.Message });
            }
            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.PathAndQuery, answer.Item1);
            byte[] bytes = answer.Item2 as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.Item2));
            context.Response.StatusCode = answer.Item1;
            context.Response.ContentType = answer.Item2 is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The body of the request being served, as sent (files are not text); requests are served one at a time.
        /// </summary>
        public static byte[] RawBody;

        /// <summary>
        /// A stable id made from a token, so that the same token always names the same user.
        /// </summary>
        public static string IdOf(string token)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "").Substring(0, 16).ToLower();
            }
        }
    }
}
