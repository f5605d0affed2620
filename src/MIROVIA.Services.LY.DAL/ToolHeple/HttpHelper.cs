/*
 * Fetches a page with a blocking GET that follows redirects and decodes the body with a named
 * encoding.
 */
using System.IO;
using System.Net;
using System.Text;

namespace MIROVIA.Services.LY.DAL.ToolHeple
{
    /// <summary>
    /// 网页请求
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// 取网址（跟随跳转）的网页内容，按 encoding 解码
        /// </summary>
        public static string getwebcode1(string url, string encoding)
        {
            // Encoding.GetEncoding throws for unknown names, and GetResponse throws WebException
            // for error status codes, so no body is returned in either case.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encoding)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
