/*
 * Queries a tracking HTTP service for a bill code. The first QueryAsync builds the request URL,
 * checks the status and parses the JSON. The second maps three fields of that JSON into an
 * ExpressModel. A failed response becomes a TrackingApiException carrying the status code and the
 * raw body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 追踪接口客户端（appSettings Tracking:BaseAddress）
    /// </summary>
    public class TrackingAddressApiClient
    {
        /// <summary>
        /// One static client serves every instance, with a 30-second timeout per request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 按运单号（及快递公司）查询追踪地址；上游返回非成功状态时抛出 TrackingApiException
        /// </summary>
        public async Task<JToken> QueryAsync(string billCode, string expressCompany)
        {
            if (string.IsNullOrWhiteSpace(billCode))
            {
                throw new ArgumentException("billCode 不能为空。");
            }
            // A trailing slash on the base address is removed so the path joins with a single
            // slash. Both values are escaped, and a null company is sent as an empty value.
            string url = string.Format("{0}/tracking/query?billCode={1}&expressCompany={2}",
                (ConfigHelper.GetConfigValue("Tracking:BaseAddress") ?? "").TrimEnd('/'),
                Uri.EscapeDataString(billCode.Trim()), Uri.EscapeDataString(expressCompany ?? ""));
            using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
            {
                // The body is read before the status check so the exception can carry it.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new TrackingApiException(string.Format("追踪接口返回 {0}", (int)response.StatusCode), response.StatusCode, body);
                }
                // A success body that is not JSON makes JToken.Parse throw.
                return JToken.Parse(body);
            }
        }

        /// <summary>
        /// 库里没有的快递单号：按单号向追踪接口查询，得出快递单号、快递公司与当前位置
        /// </summary>
        public async Task<MIROVIA.Services.LY.Model.ExpressModel> QueryAsync(string billCode, MIROVIA.Services.LY.Model.UserSession userSession)
        {
            // Passes an empty company; fields missing from the reply become null in the model.
            JToken token = await QueryAsync(billCode, "").ConfigureAwait(false);
            return new MIROVIA.Services.LY.Model.ExpressModel { ExpressNO = (string)token["billCode"], Remarks = (string)token["expressCompany"], Status = (string)token["currentAddress"] };
        }
    }

    /// <summary>
    /// 追踪接口返回错误
    /// </summary>
    public class TrackingApiException : Exception
    {
        /// <summary>
        /// Keeps the upstream status and raw body so callers can report the service's own error
        /// text.
        /// </summary>
        public TrackingApiException(string message, HttpStatusCode statusCode, string responseBody) : base(message)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string ResponseBody { get; private set; }
    }
}
