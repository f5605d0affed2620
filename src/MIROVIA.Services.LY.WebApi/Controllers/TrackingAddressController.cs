/*
 * Exposes a POST endpoint that checks a bill code, passes it and the express company to a tracking
 * client, and returns the client's response as JSON. Errors are turned into status codes by type:
 * tracking API errors become 502, argument errors become 400, and anything else becomes 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 追踪地址接口。
    /// </summary>
    public class TrackingAddressController : ApiController
    {
        /// <summary>
        /// 追踪地址查询，调用追踪接口并返回响应。
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> Query(TrackingAddressQueryModel model)
        {
            // A missing body binds to a null model, and a blank bill code is also rejected, both
            // before any outside call; ExpressCompany is not checked here.
            if (model == null || string.IsNullOrWhiteSpace(model.BillCode))
            {
                return BadRequest("billCode 不能为空。");
            }

            try
            {
                // A new client is created for each request.
                var client = new TrackingAddressApiClient();
                var response = await client
                    .QueryAsync(model.BillCode, model.ExpressCompany)
                    .ConfigureAwait(false);

                return Json(response);
            }
            catch (TrackingApiException ex)
            {
                // This catch comes before the general one, so tracking API failures return 502
                // with the upstream status code and body, not a plain 500.
                return Content(HttpStatusCode.BadGateway, new
                {
                    success = false,
                    code = "UPSTREAM_RESPONSE_ERROR",
                    message = ex.Message,
                    statusCode = (int)ex.StatusCode,
                    responseBody = ex.ResponseBody
                });
            }
            catch (ArgumentException ex)
            {
                // Argument errors raised during the query are treated as bad input.
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure returns 500 with only the exception message.
                return Content(HttpStatusCode.InternalServerError, new
                {
                    success = false,
                    code = "TRACKING_QUERY_ERROR",
                    message = ex.Message
                });
            }
        }

    }
    /// <summary>
    /// 追踪地址处理请求。
    /// </summary>
    public sealed class TrackingAddressQueryModel
    {
        /// <summary>
        /// Required: Query rejects null, empty or whitespace values.
        /// </summary>
        public string BillCode { get; set; }
        public string ExpressCompany { get; set; }
    }
}
