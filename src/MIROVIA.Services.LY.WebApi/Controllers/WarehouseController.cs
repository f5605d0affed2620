/*
 * Manages warehouse records over Web API with bulk delete, add, modify, enable/disable and query
 * endpoints, each returning an HttpResponseModel as JSON. Each endpoint first turns the body's
 * token into a UserSession through CommonFunctionHelper. The four maintenance endpoints accept
 * only sessions passing ValidSession, while the query also accepts sessions passing
 * ExternalValidSession. Bulk delete builds and runs its own SQL through SqlHelper, and the other
 * endpoints delegate to WarehouseDALHelper. Each response starts as Fail, and exceptions are
 * logged with the session and a key such as the warehouse name or the id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.DAL.ToolClass;
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 仓库管理
    /// </summary>
    public class WarehouseController : ApiController
    {
        /// <summary>
        /// 批量删除仓库
        /// </summary>
        [HttpPost]
        public IHttpActionResult BacthDelWarehouse(WarehouseModel warehouseModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                // The session is passed by ref, so the helper can fill it with the caller's
                // details that later steps and the error log use.
                if (!CommonFunctionHelper.ValidSession(warehouseModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel); ;
                }
                List<long> idList = new List<long>();
                // Ids arrive as one comma-separated string. Each piece is trimmed of spaces and
                // single quotes and kept only if it parses as a long, so "1, '2',x" yields [1, 2],
                // and a null ids value is treated as an empty string.
                foreach (string id in (warehouseModel.ids ?? "").Split(','))
                {
                    long value;
                    if (long.TryParse(id.Trim().Trim('\''), out value))
                    {
                        idList.Add(value);
                    }
                }
                // Only the parsed numbers are joined into the IN list, so the example above
                // produces "fid in(1,2)".
                string sql = "delete from T_BD_WAREHOUSE where fid in(" + string.Join(",", idList) + ")";


                int count = SqlHelper.ExecuteSQL(sql, null);
                // Success needs at least one affected row. Zero affected rows leaves the Fail
                // default with no message set.
                if (count > 0)
                {

                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "删除成功！";
                }



            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("删除仓库：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "删除仓库", warehouseModel.ids, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 新增仓库
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWarehouse(WarehouseModel warehouseModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel); ;
                }
                // The creator id always comes from the session and overwrites any value sent in
                // the body.
                warehouseModel.CreaterId = userSession.UserId;
                bool flag = WarehouseDALHelper.AddWarehouse(warehouseModel);
                if (flag)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "新增仓库成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("新增仓库失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddWarehouse, warehouseModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 修改仓库
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyWarehouse(WarehouseModel warehouseModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(warehouseModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel); ;
                }
                warehouseModel.ModifierId = userSession.UserId;
                // The modify date is set to the server's local time, formatted as a string by the
                // current culture.
                warehouseModel.ModifyDate = DateTime.Now.ToString();
                bool flag = WarehouseDALHelper.ModifyWarehouse(warehouseModel);
                if (flag)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "修改仓库成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("修改仓库失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWarehouse, warehouseModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 禁用反禁用仓库
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenWarehouse(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The whole session is passed to the DAL, not just the user id.
                bool flag = WarehouseDALHelper.ForbiddenWarehouse(userSession, forbiddenModel);
                if (flag)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "操作成功！";
                }
                else
                {
                    // Unlike add and modify, a false result here gets an explicit failure message.
                    httpResponseModel.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("禁用反禁用仓库：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWarehouse, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询仓库
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWarehouse(WarehouseModel warehouseModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                // External customer tokens are tried first, and the internal check runs only when
                // that fails. The request is rejected only if both checks fail.
                if (!CommonFunctionHelper.ExternalValidSession(warehouseModel.Token, ref userSession))
                {
                    //如果不是外部客户，验证是不是内部客户
                    if (!CommonFunctionHelper.ValidSession(warehouseModel.Token, ref userSession))
                    {
                        httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(httpResponseModel);
                    }
                }
                // The checks run again to choose the filter. An external session scopes the query
                // by CustomerId and an internal one by StaffId, both taken from the session's
                // UserId.
                if (CommonFunctionHelper.ExternalValidSession(warehouseModel.Token, ref userSession))
                {
                    warehouseModel.CustomerId = userSession.UserId;
                }
                else if (CommonFunctionHelper.ValidSession(warehouseModel.Token, ref userSession))
                {
                    warehouseModel.StaffId = userSession.UserId;
                }                                      

                List<WarehouseModel> dtWarehouse = WarehouseDALHelper.QueryWarehouse(warehouseModel, userSession);
                // Success is reported whatever the list contains, so an empty result comes back as
                // Success with empty data and no message.
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = dtWarehouse;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询仓库异常：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWarehouse, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
    }
}
