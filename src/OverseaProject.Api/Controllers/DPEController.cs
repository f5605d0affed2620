/*
 * Web API actions that check the caller's session token and then hand the request model to
 * DAL.DPEDALHelper to query waybills, push, print or fetch tracking records. Each action builds an
 * HttpResponseModel that starts as Fail and switches to Success only after the helper returns, and
 * every return path sends that model back as JSON, including token failures and exceptions.
 * Exceptions are caught per action: their message is put into msg, and the full exception text is
 * written through CommonController.WriteErroLog together with whatever session value was in hand
 * when the exception occurred.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Request;
using MIROVIA.Services.LY.Model.Response;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class DPEController : ApiController
    {
        private log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// NonAction keeps this public method from being routed as an endpoint; it only returns the
        /// token produced by DPEDALHelper.GetToken.
        /// </summary>
        [NonAction]
        public string test()
        {
            return DAL.DPEDALHelper.GetToken();
        }

        [HttpPost]
        public IHttpActionResult QueryWayBillInfo(DPEModel DPEModel)
        {
            // Starting at Fail means an early return or an exception leaves the failure code in
            // place without further assignment.
            Model.HttpResponseModel result = new Model.HttpResponseModel
            {
                code = Model.HttpResponseCode.Fail
            };
            // Initialised up front so the catch block always has a session to log, even when the
            // exception happens before ValidSession assigns its out parameter.
            Model.UserSession userSession = new Model.UserSession();
            try
            {
                // An invalid token returns at once with the Fail code and a re-login message, and
                // nothing is written to the error log.
                if (!Library.CommonFunctionHelper.ValidSession(DPEModel.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");
                    return Json(result);
                }

                int count = 0;

                // count is passed by ref so the helper can report a total alongside the returned
                // data; that total is sent back in result.count.
                var dt = DAL.DPEDALHelper.QueryWayBillInfo(DPEModel, ref count);

                result.code = Model.HttpResponseCode.Success;
                result.data = dt;
                result.count = count;
            }
            catch (Exception ex)
            {
                result.msg = ($"查询运单信息失败：{ex.Message}！");

                // The exception text is logged under the QueryWayBill error type.
                CommonController.WriteErroLog(userSession, Model.ErrorLogType.QueryWayBill, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        [HttpPost]            
        public IHttpActionResult DPEPush(DPEModel DPEModel)
        {
            Model.HttpResponseModel result = new Model.HttpResponseModel
            {
                code = Model.HttpResponseCode.Fail
            };
            Model.UserSession userSession = new Model.UserSession();
            try
            {
                if (!Library.CommonFunctionHelper.ValidSession(DPEModel.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The helper's boolean alone picks the response code; a false return gives Fail
                // with a message and nothing logged, while only thrown exceptions reach the catch
                // block.
                bool isSucceed = DAL.DPEDALHelper.DPEPush(DPEModel);

                if (isSucceed)
                {
                    result.code = Model.HttpResponseCode.Success;
                    result.msg = "推送成功";
                }
                else
                {
                    result.code = Model.HttpResponseCode.Fail;
                    result.msg = "推送失败";
                }
            }
            catch (Exception ex)
            {
                result.msg = ($"推送失败：{ex.Message}！");

                // Push failures are logged under the same QueryWayBill error type as queries.
                CommonController.WriteErroLog(userSession, Model.ErrorLogType.QueryWayBill, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        [HttpPost]
        public IHttpActionResult DPEPrint(DPEModel DPEModel)
        {
            Model.HttpResponseModel result = new Model.HttpResponseModel
            {
                code = Model.HttpResponseCode.Fail
            };
            Model.UserSession userSession = new Model.UserSession();
            try
            {
                if (!Library.CommonFunctionHelper.ValidSession(DPEModel.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The string returned by the helper goes back unchanged in result.data.
                string printUrl = DAL.DPEDALHelper.Print(DPEModel);

                result.code = Model.HttpResponseCode.Success;
                result.data = printUrl;
            }
            catch (Exception ex)
            {
                result.msg = ($"打单失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, Model.ErrorLogType.QueryWayBill, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        [HttpPost]
        public IHttpActionResult DPETrack(DPEModel DPEModel)
        {
            Model.HttpResponseModel result = new HttpResponseModel
            {
                code = HttpResponseCode.Fail
            };
            UserSession userSession = new UserSession();
            try
            {
                if (!Library.CommonFunctionHelper.ValidSession(DPEModel.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Only the tracking number field of the model is passed to the helper, and its
                // list of V_SupportTrackModel goes into result.data.
                List<V_SupportTrackModel> dt = DAL.DPEDALHelper.DPETrack(DPEModel.FTRACKNO);

                result.code = HttpResponseCode.Success;
                result.data = dt;
            }
            catch (Exception ex)
            {
                result.msg = ($"打单失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, Model.ErrorLogType.QueryWayBill, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        
    }
}
