/*
 * A single action imports waybill address data. It validates the token, stamps the creator id and
 * the URL-derived company onto the request, and then calls ImportTool.ImportWayBill_Address; only
 * a true return from that call yields Success.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class ImportToolController : ApiController
    {
        [HttpPost]
        public IHttpActionResult ImportWayBill_Address(ImportWayBillModel importWayBill)
        {
            HttpResponseModel result = new HttpResponseModel
            {
                code = HttpResponseCode.Fail
            };
            UserSession userSession = new UserSession();
            try
            {
                //1.0令牌验证
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");

                    return Json(result);
                }
                // CreaterId is taken from the validated session, overwriting any value the client
                // sent.
                importWayBill.CreaterId = userSession.UserId;
                // The company is resolved from the lower-cased request URL before the import runs
                // with this session.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSucceed = false;
                isSucceed = ImportTool.ImportWayBill_Address(userSession, importWayBill);

                // A false return leaves Fail with no message set.
                if (isSucceed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "导入运单成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned in msg, but this controller writes nothing to
                // the error log.
                result.msg = ($"导入运单失败：{ex.Message}！");
            }

            return Json(result);
        }

    }
}
