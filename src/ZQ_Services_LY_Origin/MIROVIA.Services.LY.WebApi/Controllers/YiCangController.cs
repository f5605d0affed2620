/*
 * Serves YiCang waybill actions over Web API: a waybill query with a total count, pushing orders,
 * printing, and fetching tracking. Each action builds an HttpResponseModel preset to Fail and
 * validates the request Token with CommonFunctionHelper.ValidSession, returning an identity error
 * if it fails. It then hands the work to YiCangDALHelper. Caught exceptions become a Fail message
 * and are written to the error log through CommonController.WriteErroLog, together with the
 * session filled during validation.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class YiCangController : ApiController
    {
        /// <summary>
        /// 日志组件
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");
        [HttpPost]
        public IHttpActionResult QueryWayBillInfo(YiCangModel yiCangModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(yiCangModel.Token, ref session)) //session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // count is set by the DAL through ref and returned beside the rows, so the client
                // receives a total along with the data.
                int count = 0;
                var dt = YiCangDALHelper.QueryWayBillInfo(yiCangModel, ref count);
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = dt;
                httpResponseModel.count = count;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 一仓推送
        /// </summary>
        /// <param name="YiCangModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult YiCangPush(YiCangModel YiCangModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(YiCangModel.Token, ref session))//session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // LoginCompany is taken from the lower-cased request URL and replaces the
                // session's value before the session is passed into YiCangPush. This way the push
                // sees the company that matches the address called.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                JObject rejson = YiCangDALHelper.YiCangPush(YiCangModel, session);
                // The reply counts as success only when its ask field reads exactly "Success"; a
                // missing ask field throws and lands in the catch.
                if (rejson["ask"].ToString() == "Success")
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }
                else
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    // On failure, the message shown is the errMessage of the first entry in the
                    // Result array. An empty or missing Result, or a first entry with no Error,
                    // throws and is reported through the catch instead.
                    JArray rtc = rejson["Result"].Value<JArray>();
                    var errjson = rtc[0]["Error"]["errMessage"];
                    httpResponseModel.msg = errjson.ToString();
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("推送失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 一仓打单
        /// </summary>
        /// <param name="YiCangModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult YiCangPrint(YiCangModel YiCangModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(YiCangModel.Token, ref session))//session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The print result is returned as data as it comes back from
                // YiCangDALHelper.Print, with no checks on its content.
                var strMsg = YiCangDALHelper.Print(YiCangModel);
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = strMsg;

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("打单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 一仓轨迹
        /// </summary>
        /// <param name="YiCangModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult YiCangTrack(YiCangModel YiCangModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(YiCangModel.Token, ref session))//session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // Only FTRACKNO from the posted model is passed to the tracking call; the other
                // request fields play no part beyond the Token check.
                var data = YiCangDALHelper.YiCangTrack(YiCangModel.FTRACKNO);
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("打单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
    }
}
