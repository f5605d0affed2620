/*
 * Business endpoints that accept either an internal session token or an external one and then
 * query WelmeViaDALHelper for group-buy data, a teacher list or a WeChat QR code. Each action
 * starts at Fail, returns JSON on every path, and logs exceptions through
 * CommonController.WriteErroLog under the QueryShippingMarks error type.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 业务接口
    /// </summary>
    public class WelmeViaController : ApiController
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult PingTu(PingTu model)
        {
            HttpResponseModel result = new HttpResponseModel
            {
                code = HttpResponseCode.Fail
            };

            UserSession userSession = new UserSession();

            try
            {
                // The external check runs only when the internal check returns false; the session
                // used afterward comes from whichever call last assigned it.
                if (!CommonFunctionHelper.ValidSession(model.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(model.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");

                    return Json(result);
                }

                // The company comes from the session set by token validation; unlike the other
                // controllers, it is not taken from the request URL.
                var data = WelmeViaDALHelper.PingTu(userSession.LoginCompany);

                result.code = HttpResponseCode.Success;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.msg = ($"查询客户参与的未成团拼团信息失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingMarks, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        [HttpPost]
        public IHttpActionResult QueryTeach(BaseModel model)
        {
            HttpResponseModel result = new HttpResponseModel
            {
                code = HttpResponseCode.Fail
            };

            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(model.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(model.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");

                    return Json(result);
                }

                // Apart from the token, nothing from the request model is used here.
                var data = WelmeViaDALHelper.QueryTeachs();

                result.code = HttpResponseCode.Success;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.msg = ($"查询老师列表失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingMarks, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        [HttpPost]
        public IHttpActionResult GetWxQRCode(GetWxQRCode model)
        {
            HttpResponseModel result = new HttpResponseModel
            {
                code = HttpResponseCode.Fail
            };

            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(model.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(model.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");

                    return Json(result);
                }

                // CustomerId is read from the request body, not from the session, and the second
                // argument is a fixed string passed as written.
                var data = WelmeViaDALHelper.GetWxQRCode(model.CustomerId, "好线鹿");

                result.code = HttpResponseCode.Success;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.msg = ($"获得微信二维码失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingMarks, "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

    }
}
