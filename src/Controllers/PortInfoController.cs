/*
 * Returns port (码头) information for one PortId to a caller with a valid session. A rejected token
 * gives Fail with a re-login message; otherwise the result is Success carrying
 * PortInfoDALHelper.SelectPortInfo's data.
 */
using System;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class PortInfoController : ApiController
    {
        #region 码头处理
        /// <summary>
        /// 查询码头信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SelectPortInfo(PortInfoModel portInfoModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(portInfoModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    responseModel.data = PortInfoDALHelper.SelectPortInfo(portInfoModel.PortId);
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception)
            {
                // Rethrown unchanged, so any exception skips the Fail response and reaches the Web
                // API pipeline.
                throw;
            }
            return Json(responseModel);
        }

        #endregion
    }
}
