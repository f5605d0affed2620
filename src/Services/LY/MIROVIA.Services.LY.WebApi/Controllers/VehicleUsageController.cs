/*
 * Serves POST endpoints that add, modify, fetch, list, enable or disable, and delete vehicle usage
 * records. Each action starts with a Fail response and resolves the caller from the model's Token
 * through CommonFunctionHelper.ValidSession. It then hands the model, and for some actions the
 * resulting UserSession, to DAL.VehicleUsageDALHelper. Only a successful DAL call changes the code
 * to Success. Exceptions become a Fail response that embeds the exception text, and only the
 * delete action also records the failure through CommonController.WriteErroLog.
 */
using Log4NetApply;
using log4net;
using System;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;
using MIROVIA.Services.LY.WebApi.Controllers;

namespace MIROVIA.Services.LY.WebApi
{
    public class VehicleUsageController : ApiController
    {
        /// <summary>
        /// 添加用车记录
        /// </summary>
        /// <param name="_VehicleUsage"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddVehicleUsage(VehicleUsageModel _VehicleUsage)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(_VehicleUsage.Token, out userSession))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }
                // The creator comes from the validated session, so any CreaterId sent by the
                // client is overwritten.
                _VehicleUsage.CreaterId = userSession.UserId;

                bool isSucess = DAL.VehicleUsageDALHelper.AddVehicleUsage(_VehicleUsage);
                // A false result from the DAL leaves the code at Fail with an empty message.
                if (isSucess)
                {
                    hrModel.code = HttpResponseCode.Success;
                    hrModel.msg = "用车记录添加成功！";
                }
            }
            catch (Exception ex)
            {
                hrModel.msg = string.Format("用车记录添加失败：{0}！", ex.Message);
            }
            return this.Json(hrModel);
        }

        /// <summary>
        /// 更新用车记录
        /// </summary>
        /// <param name="_VehicleUsage"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyVehicleUsage(VehicleUsageModel _VehicleUsage)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(_VehicleUsage.Token, out userSession))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }

                _VehicleUsage.ModifierId = userSession.UserId;
                // The modification time is the server's local time, formatted as text in the
                // current culture's default format rather than taken from the client.
                _VehicleUsage.ModifyDate = DateTime.Now.ToString();
                // ModifierId and ModifyDate are set on the model just before the update, so the
                // DAL receives them together with the record.
                bool isSucess = DAL.VehicleUsageDALHelper.ModifyVehicleUsage(_VehicleUsage);
                if (isSucess)
                {
                    hrModel.code = HttpResponseCode.Success;
                    hrModel.msg = "用车记录修改成功！";
                }
            }
            catch (Exception ex)
            {
                hrModel.msg = string.Format("用车记录修改失败：{0}！", ex.Message);
            }
            return this.Json(hrModel);
        }

        /// <summary>
        /// 查看用车记录详情
        /// </summary>
        /// <param name="_VehicleUsage"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryVehicleUsageById(VehicleUsageModel _VehicleUsage)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(_VehicleUsage.Token, out userSession))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }
                // The DAL receives the session and the Id converted to a string; whatever it
                // returns, including null, is reported as Success.
                var Model = DAL.VehicleUsageDALHelper.QueryVehicleUsageById(userSession,_VehicleUsage.Id.ToString());
                hrModel.data = Model;
                hrModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                hrModel.msg = string.Format("用车记录查询失败：{0}！", ex.Message);
            }
            return this.Json(hrModel);
        }

        /// <summary>
        /// 查询用车记录 列表
        /// </summary>
        /// <param name="_VehicleUsage"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryVehicleUsageInfoList(V_VehicleUsageModel _VehicleUsage)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Either an internal or an external session is accepted: when ValidSession fails,
                // ExternalValidSession is tried, and its out value replaces userSession.
                if (!CommonFunctionHelper.ValidSession(_VehicleUsage.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(_VehicleUsage.Token, out userSession))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }
                var resultList = DAL.VehicleUsageDALHelper.QueryVehicleUsageInfoList(userSession, _VehicleUsage);

                // Paging happens in memory after the DAL returns the full list, and count holds
                // the total before paging. For example, 45 rows with page 3 and limit 20 skip 40
                // and return the last 5, with count 45. When page or limit is zero or negative,
                // the whole list is returned and count is left unset.
                if (_VehicleUsage.page > 0 && _VehicleUsage.limit > 0)
                {
                    hrModel.count = resultList.Count;
                    resultList = resultList.Skip((_VehicleUsage.page - 1) * _VehicleUsage.limit).Take(_VehicleUsage.limit).ToList();
                }

                hrModel.data = resultList;
                hrModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                hrModel.msg = string.Format("用车记录查询失败：{0}！", ex.Message);
            }
            return this.Json(hrModel);
        }

        /// <summary>
        /// 禁用/反禁用
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ForbiddenVehicleUsage(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out userSession))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }
                // Unlike the other write actions, a false result here gets an explicit failure
                // message.
                var isSucess = DAL.VehicleUsageDALHelper.ForbiddenVehicleUsage(userSession, forbiddenModel);
                if (isSucess)
                {
                    hrModel.code = HttpResponseCode.Success;
                    hrModel.msg = "操作成功！";
                }
                else {
                    hrModel.msg = "禁用/反禁用失败，请联系管理员！";
                }

            }
            catch (Exception ex)
            {
                hrModel.msg = string.Format("禁用反禁用通知：{0}！", ex.Message);
            }
            return this.Json(hrModel);


        }

        /// <summary>
        /// 删除用车记录
        /// </summary>
        /// <param name="_VehicleUsage"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteVehicleUsage(V_VehicleUsageModel _VehicleUsage)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;
            // Initialised before the try so the catch block still has a session object to pass to
            // WriteErroLog if validation throws before assigning it.
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(_VehicleUsage.Token, out userSession))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }

                // Only the model goes to the DAL; the session is used for the token check and for
                // error logging.
                bool isSucess = DAL.VehicleUsageDALHelper.DeleteVehicleUsage(_VehicleUsage);
                if (isSucess)
                {
                    hrModel.code = HttpResponseCode.Success;
                    hrModel.msg = "删除用车记录信息成功！";
                }
            }
            catch (Exception ex)
            {
                // Besides the returned message, the failure is logged with the record Id, a false
                // success flag and the text from CommonFunctionHelper.GetExceptionMessage.
                hrModel.msg = string.Format("删除用车记录信息失败：{0}！", ex.Message);

				//写入错误日志
				CommonController.WriteErroLog(userSession,"删除用车记录", _VehicleUsage.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
			}
            return this.Json(hrModel);
        }
    }
}
