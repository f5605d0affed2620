/*
 * Fetches a page's text from a URL and decides whether a URL may be fetched by the server.
 * IsFetchableUri lets through URLs under the configured file visit address, and otherwise only
 * http(s) hosts whose every resolved address lies outside loopback, private, link-local and
 * unspecified ranges.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL.ToolHeple
{
    /// <summary>
    /// 网页请求
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// 取网址（不跟随跳转，跳转的去处未经检查）的网页内容，按 encoding 解码
        /// </summary>
        public static string getwebcode1(string url, string encoding)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A redirect response is read as it is instead of being followed, so only the
            // requested host is contacted.
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(encoding)))
            {
                // Encoding.GetEncoding throws for an unknown encoding name.
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// 网址可否由服务器代取：程序配置的文件访问地址之下的，或解析到的地址都不在本机、内网、链路本地之内的 http(s) 网址
        /// </summary>
        public static bool IsFetchableUri(string url)
        {
            Uri uri;
            // Relative URLs and any scheme other than http or https are refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;
            string visitUrl = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
            // A URL under the configured visit address is allowed without resolving its host.
            if (!string.IsNullOrEmpty(visitUrl) && uri.AbsoluteUri.StartsWith(visitUrl)) return true;
            IPAddress[] addresses;
            // A failed DNS lookup counts as not fetchable.
            try { addresses = Dns.GetHostAddresses(uri.DnsSafeHost); } catch { return false; }
            if (addresses == null || addresses.Length == 0) return false;
            foreach (IPAddress ip in addresses)
            {
                IPAddress addr = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
                if (IPAddress.IsLoopback(addr) || addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal || addr.Equals(IPAddress.Any) || addr.Equals(IPAddress.IPv6Any)) return false;
                byte[] b = addr.GetAddressBytes();
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (b[0] == 10 || b[0] == 127 || b[0] == 0 || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)) return false;
                }
                else if ((b[0] & 0xFE) == 0xFC) return false;
            }
            // Reached only when every resolved address passed.
            return true;
        }
    }
}
