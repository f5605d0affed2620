/*
 * Serves the list of countries that are not disabled, with no token check. GetCountry asks
 * CommonDALHelper.QuerySupportInfo for support info of type 3 filtered by "UnForbid", passing an
 * empty UserSession. It returns the HttpResponseModel object directly instead of through Json:
 * either code Success with the list, or Fail with the exception message after logging it.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class NoTokenController : ApiController
    {
        [HttpPost]
        public HttpResponseModel GetCountry()
        {
            HttpResponseModel responseData = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession user = new UserSession();

            try
            {
                SupportInfoModel supportInfo = new SupportInfoModel();
                supportInfo.SupportInfoTypeId = 3;//国家
                supportInfo.MethodTypeName = "UnForbid";//查未禁用的
                var suportList = CommonDALHelper.QuerySupportInfo(supportInfo, user);
                responseData.code = HttpResponseCode.Success;
                responseData.data = suportList;
            }
            catch (Exception ex)
            {
                responseData.msg = string.Format("获取失败，原因：{0}", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return responseData;
        }

    }
}
