using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 通用方法
    /// </summary>
    public static class CommonFun
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// POST 数据：正文按 contentType 编码，附加请求头，Accept 为 accept，返回应答正文
        /// </summary>
        public static string HttpPostData(string url, string data, Encoding encoding, string contentType, Dictionary<string, string> headers, string accept)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(data ?? "", encoding, contentType);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
                foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (HttpResponseMessage response = client.SendAsync(request).Result)
                {
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }
    }
}
