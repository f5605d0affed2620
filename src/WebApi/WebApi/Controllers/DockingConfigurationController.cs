/*
 * Exposes four POST actions that delete, add, modify and query docking configuration records. Each
 * one hands the data work to DockingConfigurationDALHelper and returns the outcome as an
 * HttpResponseModel serialized to JSON. Every action starts with the response code at Fail and
 * sets Success only after the token check passes and the DAL call succeeds. The three write
 * actions validate the token with ValidSession, then set a company name on the session, looked up
 * from the lowercased request URL, before calling the DAL. Any exception becomes a failure message
 * and is written to the error log with the session as it stood.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class DockingConfigurationController : ApiController
    {
        /// <summary>
        /// 删除对接接口
        /// </summary>
        /// <param name="JobOrderInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteDockingConfiguration(DockingConfigurationModel JobOrderInfo)
        {
            HttpResponseModel response = new HttpResponseModel();
            // Fail is the default, so every early return and every false result from the DAL
            // reaches the client as a failure without further assignments.
            response.code = HttpResponseCode.Fail;
            // Starts as an empty session so the catch block can still log when validation never
            // filled it in.
            UserSession userSession = new UserSession();
            try
            {
                // A null JobOrderInfo throws here, inside the try, so it comes back as a 删除失败
                // message rather than an unhandled error; ValidSession fills userSession through
                // the ref argument.
                if (!CommonFunctionHelper.ValidSession(JobOrderInfo.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                // The company is resolved from the full request URL in lower case, so the lookup
                // gets the same key however the client cased the host or path.
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool requestContent = DockingConfigurationDALHelper.DeleteDockingConfigurationModel(JobOrderInfo, userSession);
                // A false return from the DAL leaves code at Fail and msg unset, so the client
                // receives a failure with no text.
                if (requestContent)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "删除配置查询", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }
        /// <summary>
        /// 添加对接接口
        /// </summary>
        /// <param name="JobOrderInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddDockingConfiguration(DockingConfigurationModel JobOrderInfo)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JobOrderInfo.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Same flow as the delete action: success needs a true return from the DAL, and
                // only the messages and log label differ.
                bool requestContent = DockingConfigurationDALHelper.AddDockingConfigurationModel(JobOrderInfo, userSession);
                if (requestContent)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "添加成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("添加失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "添加配置查询", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }
        /// <summary>
        /// 修改对接接口
        /// </summary>
        /// <param name="JobOrderInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyDockingConfiguration(DockingConfigurationModel JobOrderInfo)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JobOrderInfo.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                 userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Success again requires the DAL to return true; false leaves the Fail default
                // with no message.
                bool requestContent = DockingConfigurationDALHelper.ModifyDockingConfiguration(JobOrderInfo, userSession);
                if (requestContent)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "修改配置查询", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }
        /// <summary>
        /// 查询对接接口
        /// </summary>
        /// <param name="JobOrderInfo"></param>
        /// <returns></returns>

        [HttpPost]
        public IHttpActionResult QueryDockingConfiguration(DockingConfigurationModel JobOrderInfo)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Either kind of session is accepted. The external check runs first, and the
                // ordinary one runs only if it fails; both write into the same userSession.
                if (!CommonFunctionHelper.ExternalValidSession(JobOrderInfo.Token, ref userSession) && !CommonFunctionHelper.ValidSession(JobOrderInfo.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                // Any returned list, including an empty one, is reported as Success; only an
                // exception produces Fail.
                List<DockingConfigurationModel> requestContent = DockingConfigurationDALHelper.QueryDockingConfiguration(JobOrderInfo, userSession);
                response.data = requestContent;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "对接配置查询", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }

    }
}
