/*
 * Web API controller whose POST actions each build an HttpResponseModel, delegate the work to a
 * DAL helper and return the model as JSON. Most actions first validate the request's token through
 * CommonFunctionHelper.ValidSession, which fills a UserSession by ref; TestTranslate skips this
 * check. The waybill query may override the saler filter from that session and pages results in
 * memory. The other actions trigger message pushes, a number-to-words conversion or an email send.
 * Exceptions are caught, their message goes into msg and details are written through
 * CommonController.WriteErroLog.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class ZalreRoController : ApiController
    {
        log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult QueryWayBillFromZalreRo(V_WayBillModel ZalreRoWayBill)
        {
            // The response starts out as Fail, so every early return reports failure unless code
            // is explicitly set to Success later.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            // The session starts as a non-null instance, so the error log in the catch block still
            // receives an object if validation throws before filling it.
            UserSession userSession = new UserSession();
            try
            {
                // An invalid token ends the request here with the re-login message; a valid one
                // fills userSession by ref for the checks below.
                if (!CommonFunctionHelper.ValidSession(ZalreRoWayBill.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                if (CommonFunctionHelper.ValidSession(ZalreRoWayBill.Token, ref userSession))
                {
                    // When the caller's post name contains the sales term, the caller's own UserId
                    // replaces any SalerId the client sent before the model reaches the query.
                    if (userSession != null && !String.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                    {
                        ZalreRoWayBill.SalerId = userSession.UserId;
                    }
                }
                // The helper returns the full matching list, and any paging happens afterwards on
                // that in-memory list.
                var result = ZalreRoDALHelper.QueryWayBillFromZalreRo(ZalreRoWayBill);
                // Paging applies only when both page and limit are positive; otherwise the whole
                // list is returned and count is left unset. For example, page 3 with limit 20
                // records the total in count, skips 40 rows and takes the next 20.
                if (ZalreRoWayBill.page > 0 && ZalreRoWayBill.limit > 0)
                {
                    // Count is taken before slicing, so it holds the total number of matches
                    // rather than the size of the page.
                    httpResponse.count = result.Count;
                    result = result.Skip((ZalreRoWayBill.page - 1) * ZalreRoWayBill.limit).Take(ZalreRoWayBill.limit).ToList();
                }

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = result;
            }
            catch (Exception e)
            {
                // The client sees only the exception message, while the log receives the full text
                // from GetExceptionMessage under the QueryWayBill log type.
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }

        [HttpPost]
        public IHttpActionResult YCPush_Test(BaseModel baseModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(baseModel.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Runs the push with no arguments; the request model serves only to carry the
                // token, and no data is put into the response.
                AfulogisticsDALHelper.AfulogisticsPush_YC_New();
            }
            catch (Exception e)
            {
                // The catch blocks of the push and test actions reuse the waybill-query message
                // text and log type.
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }

        [HttpPost]
        public IHttpActionResult TestTranslate(decimal number)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            // No validation runs in this action, so userSession stays an empty instance when it is
            // logged.
            UserSession userSession = new UserSession();
            try
            {
                // Because the decimal parameter is a simple type, Web API binds it from the query
                // string rather than the body; the fixed arguments "ml" and 1 are passed as they
                // stand, and the returned string becomes data.
                string str= NumberToWordsHelper.ToWords(number, "ml", 1);
                httpResponse.data = str;
                return Json(httpResponse);
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 小程序推送
        /// </summary>
        /// <param name="appletMessageModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TestPush(AppletMessageModel appletMessageModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(appletMessageModel.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The helper's return value is passed to the client unchanged as data, and the
                // action returns from inside the try block.
                var result = AppletMessageDALHelper.PushWeChatSubscriptionMessage(appletMessageModel);
                httpResponse.data = result;
                return Json(httpResponse);
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }
        /// <summary>
        /// 订阅通知
        /// </summary>
        /// <param name="appletMessageModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TestPush2(AppletMessageModel appletMessageModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(appletMessageModel.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Follows the same flow as TestPush but calls the NewPushWeChatSubscriptionMessage
                // variant of the helper.
                var result = AppletMessageDALHelper.NewPushWeChatSubscriptionMessage(appletMessageModel);
                httpResponse.data = result;
                return Json(httpResponse);
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }

        [HttpPost]
        public IHttpActionResult TestPushEmail(AppletMessageModel appletMessageModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(appletMessageModel.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // PushDongMaEmail takes no arguments, so nothing from the request except its token
                // affects what is sent.
                MIROVIA.Services.LY.DAL.WstDAL.WstDALHelper.PushDongMaEmail();
                return Json(httpResponse);
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }

        [HttpPost]
        public IHttpActionResult SendEmailMessage(SendEmailInfo sendEmailInfo)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // An empty body binds to null, and without this check reading Token would throw
                // and be reported as a send failure.
                if (sendEmailInfo == null)
                {
                    httpResponse.msg = "请求参数不能为空！";
                    return Json(httpResponse);
                }
                // A token is accepted if either internal or external validation passes; because of
                // short-circuit evaluation, ExternalValidSession runs only when ValidSession
                // fails.
                if (!CommonFunctionHelper.ValidSession(sendEmailInfo.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(sendEmailInfo.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                if (String.IsNullOrWhiteSpace(sendEmailInfo.Content))
                {
                    httpResponse.msg = "邮件内容不能为空！";
                    return Json(httpResponse);
                }
                string sendResult = String.Empty;
                // SendMail reports success as a bool and writes its detail text into sendResult by
                // ref, and the failure message below shows that text.
                bool sendRet = AppletMessageDALHelper.SendMail(sendEmailInfo, ref sendResult);
                if (sendRet)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "邮件发送成功！";
                }
                else
                {
                    httpResponse.msg = string.Format("邮件发送失败：{0}", sendResult);
                }
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("邮件发送失败：{0}！", e.Message);
                // The log entry is recorded under a literal category and, when the request exists,
                // under its Number, with the serialized request appended to the exception message
                // for diagnosis.
                CommonController.WriteErroLog(userSession, "邮件发送", sendEmailInfo == null ? "" : sendEmailInfo.Number, false, e.Message + "," + StringUtils.JsonToString(sendEmailInfo));
            }
            return Json(httpResponse);
        }
    }
}
