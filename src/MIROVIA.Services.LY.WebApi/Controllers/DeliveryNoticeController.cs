/*
 * Serves the HTTP POST endpoints for delivery notices: paged querying, editing, scan check-in in
 * two forms, check-out, two import variants, batch state change, batch delete, batch driver
 * transfer, a summary and putting goods on a shelf. Every action follows the same shape: a
 * response preset to Fail, a token check through CommonFunctionHelper.ValidSession that fills a
 * UserSession by reference, one call into DeliveryNoticeDALHelper, and Success only when that call
 * reports a usable result. Exceptions are caught in each action, turned into a message and written
 * to the error log with whatever session was obtained. The outcome travels in result.code inside
 * the JSON body, not in the HTTP status.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    // 出货
    public class DeliveryNoticeController : ApiController
    {
        /// <summary>
        /// 查询出货
        /// </summary>
        /// <param name="deliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDeliveryNotice(DeliveryNoticeModel deliveryNoticeModel)
        {
            // The code starts as Fail so that every path that does not explicitly succeed, whether
            // a rejected token, a falsy data-layer result or an exception, reports failure without
            // extra assignments.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            // The session is created before the try so the catch block can always hand it to
            // WriteErroLog; if validation never ran or failed, the log receives this empty
            // instance.
            UserSession userSession = new UserSession();
            try
            {
                // ValidSession fills userSession through the ref parameter only when the token is
                // accepted; a null request model makes this line throw, and the catch below turns
                // that into a failed response.
                if (CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // The data layer returns the full filtered list for this user, so any paging
                // happens in memory below.
                var list = DeliveryNoticeDALHelper.QueryDeliveryNotice(userSession, deliveryNoticeModel);

                // Paging applies only when both page and limit are positive; otherwise the whole
                // list is returned and count is left unset. Example: page 3, limit 20 skips 40
                // rows and takes rows 41 to 60; a page past the end yields an empty list while
                // count still reports the total.
                if (deliveryNoticeModel.page > 0 && deliveryNoticeModel.limit > 0)
                {
                    // The total must be read before the list variable is replaced by the sliced
                    // page, or the client would get the page size instead of the overall count.
                    result.count = list.Count;
                    list = list.Skip((deliveryNoticeModel.page - 1) * deliveryNoticeModel.limit).Take(deliveryNoticeModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception e)
            {
                // The exception text goes back to the client, while the fuller detail from
                // GetExceptionMessage goes only to the log.
                result.msg = string.Format("查询出货信息异常，错误信息为：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 修改出货
        /// </summary>
        /// <param name="deliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyDeliveryNotice(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // The modifier is taken from the validated session, overwriting any value the
                // client put in the model.
                deliveryNoticeModel.ModifierId = userSession.UserId;
                // The date is stored as a string in server local time, formatted with the current
                // culture.
                deliveryNoticeModel.ModifyDate = DateTime.Now.ToString();
                // A false result leaves code at Fail and msg unset, so the client gets a failure
                // with no explanatory text.
                bool success = DeliveryNoticeDALHelper.ModifyExpress(deliveryNoticeModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Modification succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("Modification failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 出货扫描
        /// </summary>
        /// <param name="deliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckIn(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // The data layer returns the scanned notice or null; null gives a failed response
                // with no message, and a non-null notice is echoed back in data.
                var deliveryNotice = DeliveryNoticeDALHelper.CheckIn(userSession, deliveryNoticeModel);
                if (deliveryNotice != null)
                {
                    result.code = HttpResponseCode.Success;
                    result.data = deliveryNotice;
                    result.msg = "CheckIn succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("CheckIn failed with error message：{0}！", e.Message);
                // The token is cleared before the model is serialized into the log text so the
                // session credential is not written to the error log; the null check avoids a
                // second exception when the request body was missing.
                if (deliveryNoticeModel != null)
                {
                    deliveryNoticeModel.Token = null;
                }
                // The serialized request model is appended to the exception detail so the failing
                // scan can be reproduced from the log.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e) + StringUtils.JsonToString(deliveryNoticeModel));
            }
            return Json(result);
        }

        /// <summary>
        /// 出货扫描
        /// </summary>
        /// <param name="deliveryScanModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckIn_XL(DeliveryScanModel deliveryScanModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(deliveryScanModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // This variant reports how many records the scan affected; zero or a negative
                // value counts as failure.
                var count = DeliveryNoticeDALHelper.CheckIn_XL(userSession, deliveryScanModel);
                if (count > 0)
                {
                    result.code = HttpResponseCode.Success;
                    // The count is wrapped in an anonymous object so the JSON data field reads as
                    // an object with a count property rather than a bare number.
                    result.data = new { count = count };
                    result.msg = "CheckIn succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("CheckIn failed with error message：{0}！", e.Message);
                if (deliveryScanModel != null)
                {
                    // As in CheckIn, the token is removed before the model is logged.
                    deliveryScanModel.Token = null;
                }
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e) + StringUtils.JsonToString(deliveryScanModel));
            }
            return Json(result);
        }

        /// <summary>
        /// 出场
        /// </summary>
        /// <param name="deliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckOut(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Same contract as CheckIn: a non-null notice means success and is returned in
                // data, null means failure without a message.
                var deliveryNotice = DeliveryNoticeDALHelper.CheckOut(userSession, deliveryNoticeModel);
                if (deliveryNotice != null)
                {
                    result.code = HttpResponseCode.Success;
                    result.data = deliveryNotice;
                    result.msg = "CheckOut succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("CheckOut failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 导出司机数据
        /// </summary>
        /// <param name="deliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportDriverData(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Only the session is checked here; data carries the physical directory of the
                // application root as resolved by MapPath, and code is not changed from its
                // initial value.
                result.data = System.Web.Hosting.HostingEnvironment.MapPath("~/");
            }
            catch (Exception e)
            {
                result.msg = string.Format("CheckOut failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 导入出货
        /// </summary>
        /// <param name="importDataModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportDeliveryNotice(ImportDataModel importDataModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(importDataModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Success is set whenever the import call returns without throwing, whatever the
                // returned list contains; the list goes back to the client as is.
                var list = DeliveryNoticeDALHelper.ImportData(userSession, importDataModel);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception e)
            {
                result.msg = string.Format("Import failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ImportDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 导入出货
        /// </summary>
        /// <param name="importDataModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportDeliveryNotice_DEX(ImportDataModel importDataModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(importDataModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Handled exactly like ImportDeliveryNotice apart from the data-layer routine
                // called, and logged under the same error type.
                var list = DeliveryNoticeDALHelper.ImportData_DEX(userSession, importDataModel);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception e)
            {
                result.msg = string.Format("Import failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ImportDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量修改状态
        /// </summary>
        /// <param name="batchDeliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCheckState(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // The session is passed along with the batch model so the data layer can act for
                // the current user; false yields a failure with no message.
                bool success = DeliveryNoticeDALHelper.BatchCheckState(userSession, batchDeliveryNoticeModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Batch CheckIn succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("Batch CheckIn failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="batchDeliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchDeleteDeliveryNotice(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Unlike the other batch calls, only the model is passed here, so the session
                // serves solely to authorize the request.
                bool success = DeliveryNoticeDALHelper.BatchDeleteDeliveryNotice(batchDeliveryNoticeModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Batch Delete succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("Batch Delete failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量司机转移
        /// </summary>
        /// <param name="batchDeliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchTransferDriver(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Same bool contract as the other batch actions: true means success, false leaves
                // the preset failure with no message.
                bool success = DeliveryNoticeDALHelper.BatchTransferDriver(userSession, batchDeliveryNoticeModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Batch Transfer Driver succeeded！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("Batch Transfer Driver failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询出货统计
        /// </summary>
        /// <param name="deliveryNoticeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QuerySummaryDeliveryNotice(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // Only the session reaches the data layer, so no field of the request model other
                // than Token affects the summary.
                var item = DeliveryNoticeDALHelper.QuerySummaryDeliveryNotice(userSession);
                result.code = HttpResponseCode.Success;
                result.data = item;
            }
            catch (Exception e)
            {
                result.msg = string.Format("Query Summary failed with error message：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// App出货上架
        /// </summary>
        /// <param name="onShelfModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PutOnShelf(OnShelfModel onShelfModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(onShelfModel.Token, ref userSession) == false)
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                // The shelf operation reports a bool; its failures are logged under the
                // ModifyExpress error type rather than a delivery notice type.
                bool success = DeliveryNoticeDALHelper.PutOnShelf(userSession, onShelfModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Successfully put on the shelf";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("Failed to put it on the shelf,error：{0}", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(result);
        }

        /// <summary>
        /// Reachable by GET with no token check; it returns a freshly constructed response model
        /// with none of its fields assigned.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Test()
        {
            HttpResponseModel result = new HttpResponseModel();

            return Json(result);
        }
    }
}
