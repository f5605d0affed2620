using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace OutsideServices
{
    /// <summary>
    /// Stand-ins for outside services: an HttpListener on 127.0.0.1:PORT (first argument) that hands each request
    /// to the handler whose path prefix it starts with. Add a service by adding its file and one line to Handlers.
    /// </summary>
    public static class Program
    {
        private static readonly Dictionary<string, Func<HttpListenerRequest, string, (int status, string json)>> Handlers =
            new Dictionary<string, Func<HttpListenerRequest, string, (int status, string json)>>
            {
                { "/sts/", AliyunSts.Handle },
                { "/tracking/", TrackingService.Handle },
            };

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args.Length > 0 ? args[0] : "8090"));
            listener.Start();
            Console.WriteLine("outside services listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            string path = context.Request.Url.AbsolutePath;
            var handler = Handlers.FirstOrDefault(h => path.StartsWith(h.Key, StringComparison.OrdinalIgnoreCase));
            (int status, string json) answer = handler.Value == null
                ? (404, "{\"message\":\"no stand-in for " + path.Replace("\"", "") + "\"}")
                : handler.Value(context.Request, body);
            Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.PathAndQuery, answer.status);
            byte[] bytes = Encoding.UTF8.GetBytes(answer.json);
            context.Response.StatusCode = answer.status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
