/*
 * Web API endpoints for a WhatsApp sender: one returns a push message, and two record that a push
 * failed or succeeded. WhatsAppGetPushMsg validates the token and returns the model from
 * WhatsAppPushHelper, logging its phone, text and Id. The two report endpoints take an Id as a
 * separate parameter plus a WhatsAppPushFailModel, and hand the model to WhatsAppPushHelper to
 * record the outcome. Each action writes an info log line, and errors go both to msg and to the
 * error log.
 */
using log4net;
using System;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model.BD.WhatsAppPushModel;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// WhatsApp推送
    /// </summary>
    public class WhatsAppPushController : ApiController
    {
        #region 日志
        /// <summary>
        /// 日志
        /// </summary>
        private ILog logger = LogManager.GetLogger("logger");

        #endregion
        /// <summary>
        /// Whatsapp获取推送信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult WhatsAppGetPushMsg(V_WayBillModel ZalreRoWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();

            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(ZalreRoWayBill.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }
            try
            {
                // The model is dereferenced for the log line. If the helper returned null, the
                // resulting exception would land in the catch and the response would stay Fail.
                WhatsAppPushMsgModel model = WhatsAppPushHelper.WhatsAppGetPushMsg();
                logger.Info(string.Format("【whatsApp推送报文】:手机号码：{0}，内容：{1}，Id：{2}", model.PushPhone, model.Message, model.Id));
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = model;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// WhatsApp传回推送失败
        /// </summary>
        [HttpPost]
        public IHttpActionResult WhatsAppPushiFail(long Id, WhatsAppPushFailModel whatsAppPushFail)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            // This fresh session is what the catch block logs with when the Id check throws,
            // because validation has not run yet.
            UserSession session = new UserSession();
            try
            {
                var header = base.Request.Headers;

                // Id arrives as its own action parameter, which Web API binds from the URI by
                // default for a simple type. It overwrites any Id in the body.
                whatsAppPushFail.Id = Id;
                // An Id of 0 is rejected before token validation. The thrown message reaches the
                // client as "查询运单信息失败：请传入Id！" and is also written to the error log.
                if (whatsAppPushFail.Id == null || whatsAppPushFail.Id == 0)
                {
                    throw new Exception("请传入Id");
                }
                //验证Token 是否有效，并根据Token 返回登录信息
                if (!CommonFunctionHelper.ValidSession(whatsAppPushFail.Token, out session))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                logger.Info(string.Format("【whatsApp推送传回推送失败】:Id：{0}，原因：{1}", Id, whatsAppPushFail.FailReason));
                // The helper's boolean decides the code, and the outcome text goes in data, not in
                // msg.
                bool isSuccess = WhatsAppPushHelper.WhatsAppPushiFail(whatsAppPushFail);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = "录入成功";
                }
                else
                {
                    httpResponse.code = HttpResponseCode.Fail;
                    httpResponse.data = "录入失败";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// WhatsApp传回推送成功
        /// </summary>
        [HttpPost]
        public IHttpActionResult WhatsAppPushiSuccess(long Id, WhatsAppPushFailModel whatsAppPushFail)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                var header = base.Request.Headers;

                // The success report reuses the failure model and follows the same Id check, token
                // check and boolean mapping. Only the Id is logged here.
                whatsAppPushFail.Id = Id;
                if (whatsAppPushFail.Id == null || whatsAppPushFail.Id == 0)
                {
                    throw new Exception("请传入Id");
                }
                //验证Token 是否有效，并根据Token 返回登录信息
                if (!CommonFunctionHelper.ValidSession(whatsAppPushFail.Token, out session))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                logger.Info(string.Format("【whatsApp推送传回成功】:Id：{0}", Id));
                // A true return sets Success with "录入成功" in data; a false one keeps Fail with
                // "录入失败".
                bool isSuccess = WhatsAppPushHelper.WhatsAppPushiSuccess(whatsAppPushFail);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = "录入成功";
                }
                else
                {
                    httpResponse.code = HttpResponseCode.Fail;
                    httpResponse.data = "录入失败";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }
    }
}
