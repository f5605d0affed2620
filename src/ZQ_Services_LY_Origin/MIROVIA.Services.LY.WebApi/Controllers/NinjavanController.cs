/*
 * Serves Ninjavan waybill actions over Web API: a waybill query with a total count, pushing
 * orders, printing labels, and receiving tracking webhooks. The first three actions check the
 * request Token with CommonFunctionHelper.ValidSession and answer with an identity error when it
 * fails; the webhook action has no such step. Work is delegated to NinjavanDALHelper, and results
 * are wrapped in an HttpResponseModel that starts at Fail. Caught exceptions become a Fail
 * message, and the token-checked actions also write an error log through
 * CommonController.WriteErroLog.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class NinjavanController : ApiController
    {
        /// <summary>
        /// 日志组件
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");
        [HttpPost]
        public IHttpActionResult QueryWayBillInfo(NinjavanModel ninjavanModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(ninjavanModel.Token, ref session)) //session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // count is filled by the DAL through ref, so the response carries the total beside
                // the rows returned in data.
                int count = 0;
                var dt = NinjavanDALHelper.QueryWayBillInfo(ninjavanModel, ref count);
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
        /// Ninjavan推送
        /// </summary>
        /// <param name="NinjavanModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult NinjavanPush(NinjavanModel NinjavanModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(NinjavanModel.Token, ref session))//session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The company name is looked up from the lower-cased request URL, so the same
                // action picks its behaviour by the address it was called on. It overwrites any
                // LoginCompany the session already held.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // Only this one company name is routed to the _SG order call; every other name,
                // including a lookup that matches nothing, goes to Ninjavan_CreateOrder.
                if(session.LoginCompany == "银合") //新加坡
                {
                    JObject rejson = NinjavanDALHelper.Ninjavan_CreateOrder_SG(NinjavanModel);
                    // Success requires the FailureCount field, read as text, to be exactly "0"; if
                    // the field is absent, reading it throws and the catch reports a push failure.
                    // Otherwise msg lists SuccessCount and FailureCount followed by ErrorMessages,
                    // so 3 successes and 2 failures read as 推送成功:3; 推送失败:2 and then the error
                    // text.
                    if(rejson["FailureCount"].ToString() == "0")
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                    }
                    else
                    {
                        httpResponseModel.code = HttpResponseCode.Fail;
                        string msg = "推送成功:" + rejson["SuccessCount"] + "; 推送失败:" + rejson["FailureCount"] + " " + rejson["ErrorMessages"];
                        httpResponseModel.msg = msg.ToString();
                    }

                }
                else
                {
                    // The same success test and message as the branch above, applied to the reply
                    // from Ninjavan_CreateOrder.
                    JObject rejson = NinjavanDALHelper.Ninjavan_CreateOrder(NinjavanModel);
                    if (rejson["FailureCount"].ToString() == "0")
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                    }
                    else
                    {
                        httpResponseModel.code = HttpResponseCode.Fail;
                        string msg = "推送成功:" + rejson["SuccessCount"] + "; 推送失败:" + rejson["FailureCount"] + " " + rejson["ErrorMessages"];
                        httpResponseModel.msg = msg.ToString();
                    }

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
        /// Ninjavan打单
        /// </summary>
        /// <param name="NinjavanModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult NinjavanPrint(NinjavanModel NinjavanModel)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(NinjavanModel.Token, ref session))//session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // Whatever Ninjavan_Print returns is sent back as data; its content is not checked
                // here.
                var strMsg = NinjavanDALHelper.Ninjavan_Print(NinjavanModel);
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
        ///  Ninjavan—保存webhook轨迹
        /// </summary>
        /// <param name="reack"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult NinjavanTrack_Receive(Track_ReceiveModel reack)
        {
            // This is the webhook entry point: no Token is read and no session is built, so a
            // failure is not written to the error log and only shows in msg.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            try
            {
                string strJSon = Newtonsoft.Json.JsonConvert.SerializeObject(reack);
                // code becomes Success whenever Ninjavan_TrackReceive returns without throwing,
                // whether its bool is true or false; null is passed as its second argument.
                bool mRevel = NinjavanDALHelper.Ninjavan_TrackReceive(reack, null);
                httpResponseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("保存webhook运单Ninjavan轨迹失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
    }
}
