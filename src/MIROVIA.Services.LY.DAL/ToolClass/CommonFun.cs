using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// HTTP 请求
    /// </summary>
    public static class CommonFun
    {
        /// <summary>
        /// POST 数据，返回应答正文（出错的应答也返回其正文）
        /// </summary>
        public static string HttpPostData(string url, string content, Encoding encoding, string contentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            byte[] body = encoding.GetBytes(content ?? "");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return Read(request, encoding);
        }

        /// <summary>
        /// GET，返回应答正文
        /// </summary>
        public static string HttpGet(string url)
        {
            return Read((HttpWebRequest)WebRequest.Create(url), Encoding.UTF8);
        }

        private static string Read(HttpWebRequest request, Encoding encoding)
        {
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    
        /// <summary>
        /// POST 数据（带请求头、指定应答类型），返回应答正文
        /// </summary>
        public static string HttpPostData(string url, string content, Encoding encoding, string contentType, Dictionary<string, string> headers, string accept)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = accept;
            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            byte[] body = encoding.GetBytes(content ?? "");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return Read(request, encoding);
        }
    }
}
