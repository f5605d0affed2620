/*
 * Exposes POST endpoints for service providers, payable freight details, statements, payment
 * records, containers and profit reports, and hands the real work to ServersPaymentDALHelper.
 * Every action follows the same path: it builds an HttpResponseModel preset to Fail, resolves the
 * caller from the request body's Token, adjusts the request model from that session, calls the
 * data layer, and turns the result into a JSON reply. On many read paths ValidSession is tried
 * first, with ExternalValidSession as a fallback. Salesperson posts get their own user id written
 * into a SalerId or SaleerId filter, so the data layer only returns their rows. Exceptions raised
 * inside the try blocks become a Fail message, usually logged through
 * CommonController.WriteErroLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Payment;
using MIROVIA.Services.LY.Model.WayBill;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model.Container;
using log4net;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 应收款单、应付款单
    /// </summary>
    public class ServersPaymentController : ApiController
    {
        /// <summary>
        /// Shared log4net logger resolved by the fixed name "logger". Within this controller it is
        /// written to only when a send list is exported.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");

        #region 服务商管理

        /// <summary>
        /// 查询服务商
        /// </summary>
        /// <param name="model">查询对象</param>
        [HttpPost]
        public IHttpActionResult QueryServers(ServersModel model)
        {
            // Each action returns this one response object through Json(msg). Web API then
            // serialises it with a normal success status, so callers must read code rather than
            // the HTTP status to tell success from failure.
            HttpResponseModel msg = new HttpResponseModel();
            // Presetting Fail means every exit that never reaches the success branch still reports
            // failure without extra code. That covers a rejected token, a thrown exception and a
            // data-layer result of false.
            msg.code = HttpResponseCode.Fail;
            // A placeholder session exists before validation runs, so the catch block has an
            // object to pass to the error log even if the failure happens before a validator
            // writes one through out.
            UserSession us = new UserSession();

            // Keywords are trimmed before the try block, so this step is outside the error
            // handling below. If the body could not be bound and the model is null, the action
            // throws instead of returning a Fail message.
            if (!string.IsNullOrWhiteSpace(model.Keywords))
            {
                // Trimming keeps leading or trailing spaces typed into a search box from becoming
                // part of the filter value passed to the data layer.
                model.Keywords = model.Keywords.Trim();
            }

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    // The token is first tried as an internal staff session and only then as an
                    // external session. The request is rejected only when both checks refuse it.
                    // Both validators write the session through out, so later code uses whichever
                    // check accepted the token.
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        // The text tells the caller to log in again. The code stays Fail because
                        // it was preset above.
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // GetAllCompanyId takes the session by ref and updates it in place, before the
                // service-provider query runs.
                UserDALHelper.GetAllCompanyId(ref us);
                // The data layer returns the full match set as untyped objects. Any paging for
                // this endpoint happens in memory below.
                List<object> lstResult = ServersPaymentDALHelper.QueryServers(model);

                // Paging applies only when both page and limit are positive. Example: 45 matches
                // with page 3 and limit 20 give Skip(40).Take(20), which returns the last 5 rows
                // while count still reports 45. If page or limit is 0 or negative, every row is
                // returned and count keeps its default value.
                if (model.page > 0 && model.limit > 0)
                {
                    // The total is captured before slicing, so the client can compute the page
                    // count from it even though data holds only one page.
                    msg.count = lstResult.Count;
                    lstResult = lstResult.Skip((model.page - 1) * model.limit).Take(model.limit).ToList<object>();
                }

                msg.code = HttpResponseCode.Success;
                msg.data = lstResult;
            }
            catch (Exception ex)
            {
                // The caller sees only the exception's own message. GetExceptionMessage builds the
                // detail text that goes to the error log, which is tagged with the operation name
                // and a failure flag.
                msg.msg = string.Format("查询服务商信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "查询服务商", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 新增服务商
        /// </summary>
        /// <param name="model">参数</param>
        [HttpPost]
        public IHttpActionResult AddServers(ServersModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                // Adding a provider accepts only internal staff sessions. There is no
                // external-session fallback here, unlike the provider query.
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // The creator is stamped from the validated session, which replaces any CreaterId
                // sent in the request body.
                model.CreaterId = us.UserId;
                bool isSuccess = ServersPaymentDALHelper.AddServers(model);
                // A false result from the data layer leaves code at Fail and sets no message text,
                // so the caller receives a failure with an empty msg.
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "新增服务商成功！";

                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("新增服务商失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "新增服务商", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 修改服务商
        /// </summary>
        /// <param name="model">参数</param>
        [HttpPost]
        public IHttpActionResult ModifyServers(ServersModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    // Modifying a provider uses the same two-step token check as the query, so an
                    // external session can also reach this update.
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The modifier is taken from the session and not from the body, so the stored
                // audit fields reflect whoever owns the token.
                model.ModifierId = us.UserId;
                // The modification time is the server's local time, formatted by DateTime.ToString
                // with the current thread culture. The stored text therefore follows the server's
                // regional settings.
                model.ModifyDate = DateTime.Now.ToString();

                bool isSuccess = ServersPaymentDALHelper.ModifyServers(model);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改服务商成功！";

                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("修改服务商失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "修改服务商", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 删除服务商
        /// </summary>
        /// <param name="model">参数</param>
        [HttpPost]
        public IHttpActionResult DeleteServers(ServersModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                // Deleting a provider accepts internal staff sessions only.
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // The whole session is passed along with the model, so the data layer can use the
                // caller's identity while deleting.
                bool isSuccess = ServersPaymentDALHelper.DeleteServers(us, model);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "操作成功！";
                }
                else
                {
                    // Unlike add and modify, a false result here produces an explicit message
                    // asking the user to contact an administrator.
                    msg.msg = "删除服务商失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("删除服务商：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "删除服务商", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询所属运单对账单
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillStatement([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    // Statement queries accept external sessions as well, through the same
                    // fallback used by the provider query.
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Only an exact match on the salesperson post name narrows the query. Other post
                // names, even ones containing the same characters, leave SalerId as the client
                // sent it.
                if (us.PostName == "销售员")
                {
                    // Overwriting SalerId keeps a salesperson from asking for another
                    // salesperson's statements by putting a different id in the body.
                    waybillPayment.SalerId = us.UserId;
                }

                // The login company is looked up from the full request URI in lower case, so
                // mixed-case hosts or paths resolve the same way. The result travels to the data
                // layer inside the session.
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // count is passed by ref. The data layer sets the total itself, and this action
                // does no in-memory slicing of its own.
                int count = 0;
                List<WaybillPaymentModel> rult = ServersPaymentDALHelper.QueryWayBillStatement(us, waybillPayment, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Errors from this endpoint are logged under the QueryWayBill error type.
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询所有未生成的应付运费明细
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillFreight([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The salesperson narrowing for unbilled freight details works the same way as for
                // statements: the caller's id replaces any SalerId in the body.
                if (us.PostName == "销售员")
                {
                    waybillPayment.SalerId = us.UserId;
                }

                // The company name comes from the request URI and has to be set before the
                // data-layer call, which reads it from the session.
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // Unbilled freight rows come back with their total reported through count, as in
                // the statement query.
                List<WaybillPaymentModel> rult = ServersPaymentDALHelper.QueryWayBillFreight(us, waybillPayment, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询所有柜子运费状态
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult QueryCostShareStatusContainer([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {

                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Container cost-share status applies two separate post checks. A salesperson is
                // narrowed by SalerId.
                if (us.PostName == "销售员")
                {
                    waybillPayment.SalerId = us.UserId;
                }

                // A sales consultant is narrowed by CustServiceId instead of SalerId. Both checks
                // are exact string comparisons, so at most one of them matches a given post.
                if (us.PostName == "销售顾问")
                {
                    waybillPayment.CustServiceId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // The container status list is returned as NewContainerModel rows in data.
                List<NewContainerModel> rult = ServersPaymentDALHelper.QueryCostShareStatusContainer(us, waybillPayment, ref count);
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 柜子费用分摊
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult ContainerCostSharing([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Cost sharing does not narrow by post. Every accepted session reaches the data
                // layer with only the login company added.
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The data layer returns a WaybillPaymentModel, which is passed back unchanged as
                // data.
                WaybillPaymentModel rult = ServersPaymentDALHelper.ContainerCostSharing(us, waybillPayment);
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("柜子费用分摊失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 取消柜子费用分摊
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult CancelContainerCostSharing([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {

                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Cancelling a cost share mirrors the sharing call above, including the returned
                // model in data.
                WaybillPaymentModel rult = ServersPaymentDALHelper.CancelContainerCostSharing(us, waybillPayment);
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("取消柜子费用分摊失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询柜子费用分摊详情
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult QueryContainerCostSharingDetail([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {

                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Only ContainerId from the body is used. The other fields of the posted model do
                // not reach the detail lookup.
                ContainerCostShareInfo rult = ServersPaymentDALHelper.QueryContainerCostSharingDetail(us, waybillPayment.ContainerId);
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询对应服务商按运单、柜子、审核状态的票数
        /// </summary>
        /// <param name="serversModel"></param>
        [HttpPost]
        public IHttpActionResult QueryServersFreightCount([FromBody] ServersModel serversModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(serversModel.Token, out us))
                {
                    // Provider freight counts accept internal or external sessions. The login
                    // company is not set from the URI before this call.
                    if (!CommonFunctionHelper.ExternalValidSession(serversModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }


                // The data layer receives the session as the validator produced it, together with
                // the posted provider filter.
                List<ServersModel> rult = ServersPaymentDALHelper.QueryServersFreightCount(us, serversModel);

                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询服务商运单票数失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 导入应付明细
        /// </summary>
        /// <param name="importWayBill"></param>
        [HttpPost]
        public IHttpActionResult ImportPaymentInfo(ImportWayBillModel importWayBill)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, out us))
                {
                    // Importing payable details accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // The importing user is recorded as the creator, which replaces any value in the
                // body.
                importWayBill.CreaterId = us.UserId;
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                BatchWaybillDeclare batchResult = null;
                // The import result is a plain boolean. Success and failure each get a fixed
                // message, with no per-row detail.
                bool isImport = ServersPaymentDALHelper.ImportPaymentInfo(importWayBill, us);
                if (isImport)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "导入成功！";
                }
                else
                {
                    msg.msg = "导入失败！";
                }
                msg.data = batchResult;
            }
            catch (Exception ex)
            {
                // Import failures are reported in the message only. This catch block writes no
                // error log, unlike most others here.
                msg.msg = string.Format("导入失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量修改应付明细运费、已返金额
        /// </summary>
        /// <param name="batchPayment">查询对象</param>
        [HttpPost]
        public IHttpActionResult BatchModifyPaymentInfo(BatchPayments batchPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchPayment.Token, out us))
                {
                    // Batch edits of payable freight and returned amounts accept internal sessions
                    // only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The whole response is replaced by the data layer's own HttpResponseModel, so
                // code, msg and data come from there. The preset Fail matters only for an early
                // return or an exception, because an exception leaves the original object in
                // place.
                msg = ServersPaymentDALHelper.BatchModifyPaymentInfo(batchPayment, us);
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("保存失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量修改应付明细运费
        /// </summary>
        /// <param name="batchWaybillVolumeModel"></param>
        [HttpPost]
        public IHttpActionResult BatchBackSetFreight(BatchWaybillVolumeModel batchWaybillVolumeModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchWaybillVolumeModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }
                bool isSuccess = false;
                // The check is an exact, case-sensitive comparison with "FCL". For example, "fcl",
                // a blank value or null all take the general path below.
                if (!string.IsNullOrWhiteSpace(batchWaybillVolumeModel.FormNO) && batchWaybillVolumeModel.FormNO == "FCL")
                {
                    // Requests marked FCL go to a separate routine for setting returned freight.
                    // Every other value uses BatchBackSetFreight.
                    isSuccess = ServersPaymentDALHelper.BatchBackSetFreightByFCL(batchWaybillVolumeModel, us);
                }
                else
                {
                    isSuccess = ServersPaymentDALHelper.BatchBackSetFreight(batchWaybillVolumeModel, us);
                }

                // Success needs a true result from whichever routine ran. False leaves Fail with
                // no message.
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "批量返回设置运费成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("批量返回设置运费失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 生成应付明细
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        [HttpPost]
        public IHttpActionResult GeneratePaymentInfo(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // The login company has to be set before payable details are generated, because
                // the data layer receives it only through the session.
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Generation returns a boolean. A false result gives Fail and leaves msg empty.
                bool isSuccess = ServersPaymentDALHelper.GeneratePaymentInfo(batchWaybillModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "生成成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("生成失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量审核应付明细
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        [HttpPost]
        public IHttpActionResult BatchAuditPayment(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Batch audit of payable details passes the posted batch model and the session
                // through unchanged.
                bool isSuccess = ServersPaymentDALHelper.BatchAuditPayment(batchWaybillModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "审核成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("审核失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 生成对账单
        /// </summary>
        [HttpPost]
        public IHttpActionResult GenerateStatementInfo(BatchPayment batchPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchPayment.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Statement generation works like detail generation: login company first, then a
                // boolean result mapped to a fixed message.
                bool isSuccess = ServersPaymentDALHelper.GenerateStatementInfo(batchPayment, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "生成成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("生成失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 对账单确认 对账单退回待确认
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult VerifyStatement([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            // This label names the operation in both the result message and the error log, and
            // starts empty.
            string method = "";

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = ServersPaymentDALHelper.VerifyStatement(waybillPayment, us);

                // A blank Status is turned into an exception, so it ends up in the catch block and
                // is reported as a failure.
                if (string.IsNullOrWhiteSpace(waybillPayment.Status))
                {
                    throw new Exception("请传入需要做的操作");
                }

                // The label depends on Status compared with the WriteOffStatus constants: Verified
                // means confirming the statement, ToBeVerified means returning it for
                // confirmation. Any other non-blank value leaves the label empty, so the success
                // text is just the bare word for success.
                if (waybillPayment.Status == WriteOffStatus.Verified)
                {
                    method = "对账单确认";
                }
                else if (waybillPayment.Status == WriteOffStatus.ToBeVerified)
                {
                    method = "对账单退回待确认";
                }

                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = method + "成功";
                }
            }
            catch (Exception ex)
            {
                // The label is joined into the format string, so a failure reached while the label
                // is still empty shows only the generic failure text plus the exception message.
                msg.msg = string.Format(method + "失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, method, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 撤回 对账单
        /// </summary>
        /// <param name="waybillPaymentDetails"></param>
        [HttpPost]
        public IHttpActionResult WithdrawStatement(WaybillPaymentDetails waybillPaymentDetails)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillPaymentDetails.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Withdrawing a statement takes the posted detail model and the session, and
                // reports only success or failure.
                bool isSuccess = ServersPaymentDALHelper.WithdrawStatement(waybillPaymentDetails, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "撤回对账单成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("撤回对账单失败：{0}！", ex.Message);
                // The error log entry uses a literal operation name instead of an ErrorLogType
                // constant.
                CommonController.WriteErroLog(us, "撤回对账单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 根据运单ID查询运单财务信息（应付）
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillPaymentById([FromBody] V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out us))
                {
                    // Per-waybill payable lookups accept external sessions through the same
                    // fallback.
                    if (!CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The waybill Id is passed as a string, and the single WaybillPaymentDetails
                // result becomes data.
                WaybillPaymentDetails Collection = ServersPaymentDALHelper.QueryWayBillPaymentById(us, v_WayBillModel.Id.ToString());
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单应付单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 删除运单应付明细(明细)
        /// </summary>
        /// <param name="paymentInfoModel"></param>
        [HttpPost]
        public IHttpActionResult DeletePaymentInfo([FromBody] PaymentInfoModel paymentInfoModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(paymentInfoModel.Token, out us))
                {
                    // Deleting a payable detail line accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The boolean result decides between the fixed success message and a silent Fail.
                bool isCool = ServersPaymentDALHelper.DeletePaymentInfo(paymentInfoModel, us);
                if (isCool)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "删除成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("删除失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 保存运单应付明细(明细)
        /// </summary>
        /// <param name="paymentInfoModel"></param>
        [HttpPost]
        public IHttpActionResult SavePaymentInfo([FromBody] PaymentInfoModel paymentInfoModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(paymentInfoModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Saving a payable detail line follows the same path as deletion: login company,
                // data-layer call, then a boolean result.
                bool isRult = ServersPaymentDALHelper.SavePaymentInfo(paymentInfoModel, us);
                if (isRult)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "保存成功";
                }

            }
            catch (Exception ex)
            {
                msg.msg = string.Format("保存失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询付款明细水单信息
        /// </summary>
        /// <param name="receiptModel"></param>
        [HttpPost]
        public IHttpActionResult QueryWriteOffWaterList([FromBody] ReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    // The bank-slip query accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }



                // Only the record Id, as a string, and FormNO reach the data layer. The session is
                // not passed, so the lookup does not depend on who is asking.
                List<object> DetailsCollection = ServersPaymentDALHelper.QueryWriteOffWaterList(receiptModel.Id.ToString(), receiptModel.FormNO);
                msg.code = HttpResponseCode.Success;
                msg.data = DetailsCollection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询付款记录水单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 增加付款记录
        /// </summary>
        /// <param name="receiptModel"></param>
        [HttpPost]
        public IHttpActionResult AddReceiptPayment([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // CompanyId defaults to the session's company when it is missing or not positive.
                // Example: 0 or null becomes the caller's company, while 12 is kept as sent.
                if (receiptModel.CompanyId == null || receiptModel.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }

                // The creator is always taken from the session for new payment records.
                receiptModel.CreaterId = us.UserId;

                // The data layer receives both the adjusted record and the session.
                bool isSuccess = ServersPaymentDALHelper.AddReceiptPayment(receiptModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "新增付款记录成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("新增付款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 修改付款记录
        /// </summary>
        /// <param name="receiptModel"></param>
        [HttpPost]
        public IHttpActionResult ModifyReceiptPayment([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Modification applies the same CompanyId default as creation.
                if (receiptModel.CompanyId == null || receiptModel.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }

                // CreaterId is also set to the current user on modification, so the data layer
                // gets the editing user in that field.
                receiptModel.CreaterId = us.UserId;

                bool isSuccess = ServersPaymentDALHelper.ModifyReceiptPayment(receiptModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改付款单成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("修改付款单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询付款记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryReceipt([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    // The staff record is loaded by the session's user id to read its list of
                    // posts.
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    // Only the first returned staff record is checked. An empty or null result
                    // leaves the caller un-narrowed.
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            // This is a substring match on the word for sales. Any post whose name
                            // contains it, such as a sales manager, counts, and the loop stops at
                            // the first match.
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    if (isSalManger)
                    {
                        // Matching staff get their own id as SaleerId, which limits the payment
                        // records to their customers.
                        receiptModel.SaleerId = us.UserId;
                    }
                }


                List<PaymentReceiptModel> lstResult = ServersPaymentDALHelper.QueryReceipt(us, receiptModel);

                // In-memory paging works as in the provider query. Example: 7 records, page 2,
                // limit 5 give Skip(5).Take(5), which returns 2 rows while count stays 7.
                if (receiptModel.page > 0 && receiptModel.limit > 0)
                {
                    msg.count = lstResult.Count;
                    lstResult = lstResult.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList<PaymentReceiptModel>();
                }
                msg.code = HttpResponseCode.Success;
                msg.data = lstResult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询付款记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 作废/反作废付款记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult CancelReceipt([FromBody] ForbiddenModel forbiddenModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out us))
                {
                    // Voiding or restoring a payment record accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }


                // One call handles both voiding and restoring. The posted ForbiddenModel tells the
                // data layer which state to apply.
                bool isSuccess = ServersPaymentDALHelper.CancelReceipt(us, forbiddenModel);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "操作成功！";
                }
                else
                {
                    // A false result gets an explicit message asking the user to contact an
                    // administrator.
                    msg.msg = "作废/反作废失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("作废/反作废失败付款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 审核付款记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult AuditReceiptPayment([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Auditing applies the same CompanyId default and creator stamping as creating a
                // payment record.
                if (receiptModel.CompanyId == null || receiptModel.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }

                receiptModel.CreaterId = us.UserId;

                // The audit result is a boolean, and success is reported with a fixed message.
                bool isSuccess = ServersPaymentDALHelper.AuditReceiptPayment(receiptModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改付款单成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("修改付款单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 反审核付款记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeAuditReceiptPayment([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    // Reversing an audit accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }


                // A provider id of at least 1 is required before any further work. A missing or
                // zero ServersId throws and is reported through the catch block.
                if (receiptModel == null || receiptModel.ServersId == null || receiptModel.ServersId < 1)
                {
                    throw new Exception("反审核必须传入服务Id!");
                }


                // The login company is resolved only after the provider id check passes.
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                //先判断是否在线走这个流程
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    bool isInvalid = false;
                    // Only an exact match with one of the listed post names (administrator,
                    // finance, agent administrator, branch company, and three more specific
                    // finance posts) may reverse an audit. Any other post sets the invalid flag.
                    if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司" && us.PostName != "财务—Lena" && us.PostName != "财务—Mark" && us.PostName != "财务—Tina")
                    {
                        isInvalid = true;
                    }
                    if (isInvalid)
                    {
                        // The permission failure is raised as an exception, so the caller sees it
                        // in the failure message and it is logged under ModifyReceipt.
                        throw new Exception("您没有反审核的权限！！！");
                    }
                }

                // The modifier and a server-local, culture-formatted timestamp are stamped before
                // the reversal is sent to the data layer.
                receiptModel.ModifierId = us.UserId;
                receiptModel.ModifyDate = DateTime.Now.ToString();


                bool isSuccess = ServersPaymentDALHelper.DeAuditReceiptPayment(us, receiptModel);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "反审核付款记录成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("反审核付款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        ///批量审核付款记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchAuditReceiptPayment([FromBody] AuditReceiptModel auditReceiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(auditReceiptModel.Token, out us))
                {
                    // Batch audit of payment records accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // Each id is handled in turn and the per-record outcomes are appended to one
                // message. Every id must parse as a long: a value such as "abc" throws
                // FormatException, which skips the remaining ids and adds the outer failure text
                // after any results already appended.
                foreach (var id in auditReceiptModel.IdCollection)
                {
                    // Each record is reloaded from storage, so currency, provider and form number
                    // come from the stored record and only the audit status comes from the
                    // request. An id with no match returns null from FirstOrDefault, the property
                    // reads below throw, and the outer catch ends the loop.
                    var rModel = ServersPaymentDALHelper.QueryReceipt(us, new PaymentReceiptModel() { Id = long.Parse(id) }).FirstOrDefault();
                    PaymentReceiptModel model = new PaymentReceiptModel()
                    {
                        Id = rModel.Id,
                        AuditStatus = auditReceiptModel.AuditStatus.ToString(),
                        CurrencyId = rModel.CurrencyId,
                        ServersId = rModel.ServersId,
                        FormNO = rModel.FormNO
                    };

                    // Company and creator come from the session for every record, whatever the
                    // stored values are.
                    model.CompanyId = us.Company;
                    model.CreaterId = us.UserId;


                    bool isSuccess = false;
                    string message = "";
                    // The inner try lets one record fail without stopping the rest. The failure
                    // text is kept so it can go into that record's part of the message.
                    try
                    {
                        isSuccess = ServersPaymentDALHelper.AuditReceiptPayment(model, us);
                    }
                    catch(Exception ex)
                    {
                        message = ex.Message;
                    } 

                    // code becomes Success as soon as any single record succeeds, and later
                    // failures never reset it. Example: ids for records A, B and C where only B
                    // fails give Success, with a message reporting A succeeded, B failed with its
                    // reason, and C succeeded.
                    if (isSuccess)
                    {
                        msg.code = HttpResponseCode.Success;
                        // msg starts as null, and appending to a null string treats it as empty,
                        // so the first appended number starts the message without leading text.
                        msg.msg += $"{rModel.Number}审核成功！"; 
                    }
                    else
                    {
                        msg.msg += $"{rModel.Number}审核失败！{message}";
                    }
                }      
            }
            catch (Exception ex)
            {
                // The outer failure text is appended, not assigned, so per-record results gathered
                // before the exception stay in the reply.
                msg.msg += $"审核失败付款记录：{ex.Message}！";
                CommonController.WriteErroLog(us, ErrorLogType.CancelReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 查询付款记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryReceiptPayment([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }




                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    if (us.PostName == "销售员")
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                // Payment records are paged in memory using the same page and limit rule as
                // QueryReceipt.
                List<PaymentReceiptModel> lstResult = ServersPaymentDALHelper.QueryReceiptPayment(us, receiptModel);

                if (receiptModel.page > 0 && receiptModel.limit > 0)
                {
                    msg.count = lstResult.Count;
                    lstResult = lstResult.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList<PaymentReceiptModel>();
                }
                msg.code = HttpResponseCode.Success;
                msg.data = lstResult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询付款记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 修改对账单银行账户
        /// </summary>
        /// <param name="statementAccount"></param>
        [HttpPost]
        public IHttpActionResult ModifyStatementAccount([FromBody] StatementAccount statementAccount)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(statementAccount.Token, out us))
                {
                    // Changing a statement's bank account accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                bool isSuccess = ServersPaymentDALHelper.ModifyStatementAccount(statementAccount, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改对账单银行账户成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("修改对账单银行账户失败：{0}！", ex.Message);
                // The statement number is written into the error log entry as its description,
                // which ties the failure to a specific statement.
                CommonController.WriteErroLog(us, "修改对账单银行账户", statementAccount.StatementNumber, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 根据对账单ID查询运单财务信息（应付）
        /// </summary>
        /// <param name="waybillPaymentDetails"></param>
        [HttpPost]
        public IHttpActionResult QueryWayBillStatementById([FromBody] WaybillPaymentDetails waybillPaymentDetails)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillPaymentDetails.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPaymentDetails.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }



                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // StatementId is converted to a string, and the one detail object returned for
                // that statement becomes data.
                WaybillPaymentDetails Collection = ServersPaymentDALHelper.QueryWayBillStatementById(us, waybillPaymentDetails.StatementId.ToString());
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单应付单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 根据服务Id查询（银行支出，服务余额）
        /// </summary>
        /// <param name="v_ServersBalanceModel"></param>
        [HttpPost]
        public IHttpActionResult QueryServersBalanceV2([FromBody] V_ServersBalanceModel v_ServersBalanceModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(v_ServersBalanceModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(v_ServersBalanceModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // A caller whose token is null or is not an internal staff session, meaning it
                // came in through the external fallback, must name a provider Id. Without one the
                // request ends with a message saying the mini program must pass a provider.
                if (v_ServersBalanceModel.Token == null || !CommonFunctionHelper.ValidSession(v_ServersBalanceModel.Token, out us))
                {
                    if (string.IsNullOrEmpty(v_ServersBalanceModel.Id))
                    {
                        msg.msg = string.Format("小程序必须传入服务才可以查询！");
                        return Json(msg);
                    }
                }

                // The balance query gets only the posted model, with no session, so filtering
                // rests on the fields in the request.
                List<V_ServersBalanceModel> lstResult = ServersPaymentDALHelper.QueryServersBalanceV2(v_ServersBalanceModel);
                msg.code = HttpResponseCode.Success;
                msg.data = lstResult;
            }
            catch (Exception ex)
            {
                // Balance lookup failures are reported in the message only, with no error log
                // entry.
                msg.msg = string.Format("查询服务地址信息失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询运单未核销运单应付
        /// </summary>
        /// <param name="waybillPayment">查询对象</param>
        [HttpPost]
        public IHttpActionResult QueryUnverifiedWayBillPayment([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程

                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (us.PostName == "销售员")
                {
                    // A salesperson is limited to their own unverified payables by overwriting
                    // SalerId.
                    waybillPayment.SalerId = us.UserId;
                }
                List<WaybillPaymentModel> rult = ServersPaymentDALHelper.QueryUnverifiedWayBillPayment(us, waybillPayment);

                // The data layer returns every unverified row, and paging is applied here as in
                // the other in-memory paged lists.
                if (waybillPayment.page > 0 && waybillPayment.limit > 0)
                {
                    msg.count = rult.Count;
                    rult = rult.Skip((waybillPayment.page - 1) * waybillPayment.limit).Take(waybillPayment.limit).ToList<WaybillPaymentModel>();
                }

                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 结算核销
        /// </summary>
        [HttpPost]
        public IHttpActionResult BalanceWriteOff([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Settlement write-off defaults CompanyId from the session when it is missing or
                // not positive, as payment creation does.
                if (receiptModel.CompanyId == null || receiptModel.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }

                // The current user is stamped as creator before the write-off goes to the data
                // layer.
                receiptModel.CreaterId = us.UserId;

                bool isSuccess = ServersPaymentDALHelper.BalanceWriteOff(receiptModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "操作成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询银行流水
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCapitalFlow([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    if (isSalManger)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }


                int count = 0;
                // Unlike QueryReceipt, the data layer reports the total through ref, and no
                // slicing happens in this action.
                List<PaymentReceiptModel> rult = ServersPaymentDALHelper.QueryCapitalFlow(us, receiptModel, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                // Bank-flow failures are returned in the message without being logged.
                msg.msg = string.Format("查询银行流水信息失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询服务余额报表
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryServersBalanceReport([FromBody] PaymentReceiptModel receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    if (isSalManger)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                int count = 0;
                // Report rows come back as untyped objects, with the total reported through count.
                List<object> rult = ServersPaymentDALHelper.QueryServersBalanceReport(us, receiptModel, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询银行流水信息失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 获取计费值
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetChargeVolume([FromBody] WayBillModel objWayBill)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(objWayBill.Token, out us))
                {
                    // Computing the chargeable value accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // As with the batch payable edit, the data layer's own response object replaces
                // msg entirely, including code and message.
                msg = ServersPaymentDALHelper.GetChargeVolume(objWayBill, us);
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("获取计费值失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "获取计费值", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询利润分析
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryProfitAnalysis([FromBody] ProfitAnalysisCondition receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }

                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    if (isSalManger)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                int count = 0;
                // The data layer returns the profit rows and their total through count.
                List<ProfitAnalysisModel> rult = ServersPaymentDALHelper.QueryProfitAnalysis(us, receiptModel, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询银行流水信息失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量修改归属客服
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchUpdateCustServiceId([FromBody] BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out us))
                {
                    // Batch reassignment of customer service staff accepts internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // Only the boolean outcome is reported. Exceptions here are shown to the caller
                // but not logged.
                bool isSuccess = ServersPaymentDALHelper.BatchUpdateCustServiceId(batchWaybillModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("批量修改归属客服失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量修改汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchUpdateExchangeRate([FromBody] BatchReceivableExchangeRate batchReceivableExchange)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchReceivableExchange.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // Batch exchange-rate updates take the posted rate batch and the session, and
                // report failures in the message without logging them.
                bool isSuccess = ServersPaymentDALHelper.BatchUpdateExchangeRate(batchReceivableExchange, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("批量修改应收汇率失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 运单费用报表
        /// </summary>
        /// <param name="waybillReceivable"></param>
        [HttpPost]
        public IHttpActionResult WayBillFeeReport([FromBody] WaybillReceivableModel waybillReceivable)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The waybill fee report limits a salesperson to their own rows by exact post-name
                // match.
                if (us.PostName == "销售员")
                {
                    waybillReceivable.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // Report rows and the total count both come from the data layer.
                List<WaybillReceivableModel> Collection = ServersPaymentDALHelper.WayBillFeeReport(us, waybillReceivable, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单费用报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 运单费用明细
        /// </summary>
        /// <param name="waybillReceivable"></param>
        [HttpPost]
        public IHttpActionResult WayBillFeeDetailsReport([FromBody] WaybillReceivableModel waybillReceivable)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The fee detail report applies the same salesperson narrowing and login company
                // as the summary report.
                if (us.PostName == "销售员")
                {
                    waybillReceivable.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // Detail rows use WayBillReceivableDetailsModel, with the total reported through
                // count.
                List<WayBillReceivableDetailsModel> Collection = ServersPaymentDALHelper.WayBillFeeDetailsReport(us, waybillReceivable, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单费用报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 根据柜子ID查询柜子财务信息（应付）
        /// </summary>
        /// <param name="containerModel"></param>
        [HttpPost]
        public IHttpActionResult QueryContainerPaymentById([FromBody] ContainerModel containerModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(containerModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Container payables are looked up by the container Id as a string and returned as
                // a list of PaymentInfoModel lines.
                List<PaymentInfoModel> Collection = ServersPaymentDALHelper.QueryContainerPaymentById(us, containerModel.Id.ToString());
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询柜子应付单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量修改柜子应付明细运费、已返金额整柜
        /// </summary>
        /// <param name="batchPayments">查询对象</param>
        [HttpPost]
        public IHttpActionResult BatchModifyContainerPaymentInfo(BatchPayments batchPayments)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchPayments.Token, out us))
                {
                    // Batch edits of container payables accept internal sessions only.
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The data layer's response object replaces msg entirely, so its code and message
                // are what the caller sees.
                msg = ServersPaymentDALHelper.BatchModifyContainerPaymentInfo(batchPayments, us);
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("保存失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 柜子回退核计
        /// </summary>
        /// <param name="cm"></param>
        [HttpPost]
        public IHttpActionResult BackConfirmContainer([FromBody] ContainerModel cm)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(cm.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // Rolling a container back to the confirmation step passes the session and
                // container model, and maps the boolean result to a fixed message.
                bool isSuccess = ServersPaymentDALHelper.BackConfirmContainer(us, cm);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "回退到确认柜子成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("回退到确认柜子失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询服务商按柜子、审核状态的票数
        /// </summary>
        /// <param name="serversModel"></param>
        [HttpPost]
        public IHttpActionResult QueryContainerServersFreightCount([FromBody] ServersModel serversModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(serversModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(serversModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Per-provider container freight counts come back as ServersFeightCount rows. No
                // login company is set before this call.
                List<ServersFeightCount> rult = ServersPaymentDALHelper.QueryContainerServersFreightCount(us, serversModel);

                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询服务运单票数失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询所有未生成的柜子运费明细
        /// </summary>
        /// <param name="waybillPayment"></param>
        [HttpPost]
        public IHttpActionResult QueryContainerWayBillFreight([FromBody] WaybillPaymentModel waybillPayment)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The token is validated again to tell the two kinds of caller apart. If it is not
                // an internal session but passes external validation, CustomerId is set to the
                // caller's own id. Each validator writes the session through out, so the session
                // passed on afterwards is the one from the last check evaluated.
                if (!CommonFunctionHelper.ValidSession(waybillPayment.Token, out us) && CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us))
                {
                    waybillPayment.CustomerId = us.UserId;
                }
                //判定是否为销售员，如果是销售员，则只能查询自己客户的数据
                else if (!CommonFunctionHelper.ExternalValidSession(waybillPayment.Token, out us) 
                    && CommonFunctionHelper.ValidSession(waybillPayment.Token, out us))
                {
                    // Only internal tokens that do not also pass external validation reach the
                    // salesperson narrowing by SalerId.
                    if (us.PostName == "销售员")
                    {
                        waybillPayment.SalerId = us.UserId;
                    }
                }


                List<WaybillPaymentModel> rult = ServersPaymentDALHelper.QueryContainerWayBillFreight(us, waybillPayment);

                // Container freight rows are paged in memory. Example: 30 rows, page 1, limit 10
                // give Skip(0).Take(10) while count reports 30.
                if (waybillPayment.page > 0 && waybillPayment.limit > 0)
                {
                    msg.count = rult.Count;
                    rult = rult.Skip((waybillPayment.page - 1) * waybillPayment.limit).Take(waybillPayment.limit).ToList<WaybillPaymentModel>();
                }

                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 柜子添加业务费
        /// </summary>
        /// <param name="containerExpense">参数</param>
        [HttpPost]
        public IHttpActionResult AddContainerExpense([FromBody] ContainerExpenseV2Model containerExpense)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                // Adding a container expense accepts a token that passes either validator, which
                // the combined condition expresses in one test.
                if (!CommonFunctionHelper.ValidSession(containerExpense.Token, out us) && !CommonFunctionHelper.ExternalValidSession(containerExpense.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }
                // Only the posted expense reaches the data layer. The session is used only for the
                // identity check and for error logging.
                bool isSuccess = ServersPaymentDALHelper.AddContainerExpense(containerExpense);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "柜子业务员成本添加成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("柜子业务员成本添加失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 修改柜子费用
        /// </summary>
        /// <param name="containerExpense">参数</param>
        [HttpPost]
        public IHttpActionResult ModifyContainerExpense([FromBody] ContainerExpenseV2Model containerExpense)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                // Modifying a container expense uses the same combined internal-or-external check
                // as adding one.
                if (!CommonFunctionHelper.ValidSession(containerExpense.Token, out us) && !CommonFunctionHelper.ExternalValidSession(containerExpense.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                bool isSuccess = ServersPaymentDALHelper.ModifyContainerExpense(containerExpense);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改柜子业务员成本成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("修改柜子业务员成本失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 删除柜子费用
        /// </summary>
        /// <param name="containerExpense"></param>
        [HttpPost]
        public IHttpActionResult DeleteContainerExpense([FromBody] ContainerExpenseV2Model containerExpense)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                // Deleting a container expense accepts internal sessions only, and the session is
                // passed on with the expense.
                if (!CommonFunctionHelper.ValidSession(containerExpense.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                bool isSuccess = ServersPaymentDALHelper.DeleteContainerExpense(us, containerExpense);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "删除柜子业务员成本成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("删除柜子业务员成本失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询柜子详情
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryContainerDetail([FromBody] BatchSearchById batchSearchById)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The container is loaded by Id, with the requested customer ids and the session
                // passed along.
                V_ContainerModel container = ServersPaymentDALHelper.QueryContainerDetail(batchSearchById.Id, batchSearchById.CustomerIds, us);

                // Visibility flags are set only when the container has more than one waybill and
                // the session lists companies in AllCompany. With zero or one waybill, IsShow
                // stays as the data layer returned it.
                if (container != null && container.WayBillCollection != null && container.WayBillCollection.Count > 1 && us != null && !string.IsNullOrWhiteSpace(us.AllCompany))
                {
                    // AllCompany is a comma-separated list of ids, compared below as exact
                    // strings.
                    List<string> lstCompanyId = us.AllCompany.Split(',').ToList();

                    foreach (V_WayBillModel vw in container.WayBillCollection)
                    {
                        // A waybill is visible when its own company is in the caller's list, or
                        // failing that when the container's company is. Example: list "3,7",
                        // waybill company 5 and container company 7 give IsShow "1". With
                        // container company 9 instead, it is "0".
                        if (lstCompanyId.Contains(vw.CompanyId.ToString()))
                        {
                            vw.IsShow = "1";
                        }
                        else
                        {
                            if (lstCompanyId.Contains(container.CompanyId.ToString()))
                            {
                                vw.IsShow = "1";
                            }
                            else
                            {
                                vw.IsShow = "0";
                            }
                        }
                    }
                }
                msg.code = HttpResponseCode.Success;
                msg.data = container;

            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询柜子详情信息：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询整柜详情
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryZGContainerDetail([FromBody] BatchSearchById batchSearchById)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Full-container detail is loaded by Id alone and returned as a
                // ContainerZGExtendModel.
                ContainerZGExtendModel container = ServersPaymentDALHelper.QueryZGContainerDetail(batchSearchById.Id, us);
                msg.code = HttpResponseCode.Success;
                msg.data = container;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询整柜详情信息：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(msg);
        }

        /// <summary>
        /// 新增柜子
        /// </summary>
        /// <param name="containerModel">直航/转单</param>
        [HttpPost]
        public IHttpActionResult AddContainer([FromBody] NewContainerModel containerModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            //用系统审计
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }
                // The creator is stamped from the session before insert.
                containerModel.CreaterId = us.UserId;
                int containerId = ServersPaymentDALHelper.AddContainer(containerModel);
                // The data layer returns the new container id, and a positive id counts as
                // success.
                if (containerId > 0)
                {
                    // The new id is returned in code instead of the Success constant. Example: a
                    // container stored as 512 comes back with code 512, so clients read any
                    // positive code as success and as the id.
                    msg.code = containerId;
                    msg.msg = "新增柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("新增柜子信息失败：{0}！", ex.Message);
                // The inside number, or an empty string when it is null, is logged so the failed
                // insert can be traced.
                CommonController.WriteErroLog(us, ErrorLogType.AddContainer, containerModel.InsideNO ?? "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 修改柜子
        /// </summary>
        /// <param name="containerModel">直航/转单</param>
        [HttpPost]
        public IHttpActionResult ModifyContainer([FromBody] NewContainerModel containerModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            //用系统审计
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {


                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }
                // The login company must be set before modification, because the data layer
                // receives the session with the model.
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                bool isSuccess = ServersPaymentDALHelper.ModifyContainer(containerModel, us);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "修改柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("修改柜子信息失败：{0}！", ex.Message);
                // The log description includes the inside number when there is one. Otherwise it
                // is just the fixed prefix.
                string desc = !string.IsNullOrWhiteSpace(containerModel.InsideNO) ? containerModel.InsideNO : "";
                CommonController.WriteErroLog(us, ErrorLogType.ModifyContainer, $"修改柜子{desc}", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 导出派送单
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendList([FromBody] ContainerModel containerModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // The token is removed from the model while it is serialised for the info log and
                // restored right after. The log line records the request and the session without
                // the token, and the data-layer call still sees the original token.
                string token = containerModel.Token;
                containerModel.Token = null;
                logger.Info($@"ServersPayment ExportSendList导出派送单：{StringUtils.JsonToString(containerModel)}操作客户：{StringUtils.JsonToString(us)}");
                containerModel.Token = token;
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Callers on the ENT login company whose post is China operations may not export
                // send lists. The exception carries the refusal text to the caller.
                if (us.LoginCompany== "ENT" && us.PostName== "中国操作")
                {
                    throw new Exception("您没有导出派送单权限！！！");
                }

                // The export returns a string. A non-blank value counts as success and is sent
                // back in msg, not in data.
                string reulst = ServersPaymentDALHelper.ExportSendListToMarks_ZT(us, containerModel);
                if (!string.IsNullOrWhiteSpace(reulst))
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = reulst;
                }
            }
            catch (Exception ex)
            {
                // Failures show only the exception text and are logged under a literal operation
                // name for send-list export.
                msg.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(us, "柜子_导派送单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询柜子(团/散)
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryContainer([FromBody] ContainerModel containerModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;

            UserSession us = new UserSession();

            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                //如果当前是销售员则只查当前销售员客户下面的
                if (us.PostName == "销售员")
                {
                    // A salesperson is limited to their own containers through SalerId.
                    containerModel.SalerId = us.UserId;
                }



                // The current login company is initialised from the request URI before the name
                // lookup on the next line, so both steps see the same request.
                CommonCache.initCurrentLoginCompany(base.Request.RequestUri);
                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // The container query returns a page together with the total through count, with
                // no slicing here.
                List<ContainerModel> lstResult = ServersPaymentDALHelper.QueryContainer(containerModel, ref count, us);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = lstResult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 货量统计
        /// </summary>
        /// <param name="receiptModel"></param>
        [HttpPost]
        public IHttpActionResult CargoVolumeStatistics([FromBody] ProfitAnalysisCondition receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }

                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    if (isSalManger)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                int count = 0;
                // Statistics rows come back as CargoVolumeStatisticsModel, with the total reported
                // through count.
                List<CargoVolumeStatisticsModel> rult = ServersPaymentDALHelper.CargoVolumeStatistics(us, receiptModel, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询成本利润报表失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 查成本利润报表
        /// </summary>
        /// <param name="receiptModel"></param>
        [HttpPost]
        public IHttpActionResult ProfitReportByMarks([FromBody] ProfitAnalysisCondition receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }

                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    if (isSalManger)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                int count = 0;
                // Rows are grouped by marks on the data side and returned with their total.
                List<ReportProfitByMarksModel> rult = ServersPaymentDALHelper.ProfitReportByMarks(us, receiptModel, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询成本利润报表失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 查询业绩表
        /// </summary>
        /// <param name="receiptModel"></param>
        [HttpPost]
        public IHttpActionResult QueryPerformanceTable([FromBody] ProfitAnalysisCondition receiptModel)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }

                }

                //如果当前是销售员则只查当前销售员客户下面的应收
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    StaffModel sfm = new StaffModel();
                    sfm.Id = us.UserId;
                    List<StaffModel> lstValidStaff = UserDALHelper.QueryStaffInfo(sfm);
                    bool isSalManger = false;
                    if (lstValidStaff != null && lstValidStaff.Count > 0)
                    {
                        for (int i = 0; i < lstValidStaff[0].Post.Count; i++)
                        {
                            if (lstValidStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isSalManger = true;
                                break;
                            }
                        }
                    }
                    // The extra list checks repeat conditions already needed for the flag to
                    // become true, so narrowing still depends only on finding a sales-related
                    // post.
                    if (lstValidStaff != null && lstValidStaff.Count > 0 && isSalManger)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                int count = 0;
                // Performance rows come back as ProfitAnalysisModel, as in the profit analysis
                // query.
                List<ProfitAnalysisModel> rult = ServersPaymentDALHelper.QueryPerformanceTable(us, receiptModel, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = rult;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询业绩表信息失败：{0}！", ex.Message);
            }
            return Json(msg);
        }

        /// <summary>
        /// 票利润分析
        /// </summary>
        /// <param name="waybillReceivable"></param>
        [HttpPost]
        public IHttpActionResult WaybillProfitDetailsReport([FromBody] WaybillReceivableModel waybillReceivable)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Per-waybill profit details are limited to a salesperson's own rows by exact
                // post-name match.
                if (us.PostName == "销售员")
                {
                    waybillReceivable.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // ProfitDetailsModel rows and their total come from the data layer.
                List<ProfitDetailsModel> Collection = ServersPaymentDALHelper.WaybillProfitDetailsReport(us, waybillReceivable, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询单票利润报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 单票利润分析(分析)
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public IHttpActionResult WaybillProfitAnalysisReport([FromBody] ProfitAnalysisReportModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The profit analysis report narrows salespeople in the same way and sets the
                // login company from the URI.
                if (us.PostName == "销售员")
                {
                    model.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // The data layer returns the aggregated rows and the total count.
                List<ProfitAnalysisReportModel> lst = ServersPaymentDALHelper.WaybillProfitAnalysisReport(us, model, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = lst;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询单票利润报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        /// <summary>
        /// 柜子利润分析报表(分析)
        /// </summary>
        /// <param name="model">柜型</param>
        [HttpPost]
        public IHttpActionResult CabinetProfitAnalysisReport([FromBody] ProfitAnalysisReportModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                if (us.PostName == "销售员")
                {
                    model.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // FormNO "ZG" selects the full-container report. Every other value, including
                // null, uses the SG report. Example: "zg" in lower case does not match and goes to
                // SG.
                switch (model.FormNO)
                {
                    case "ZG":
                        msg.data = ServersPaymentDALHelper.CabinetProfitAnalysisReport_ZG(us, model, ref count);
                        msg.count = count;
                        break;
                    default:
                        msg.data = ServersPaymentDALHelper.CabinetProfitAnalysisReport_SG(us, model, ref count);
                        msg.count = count;
                        break;
                }

                // Success is set only after the selected report returns, so an exception in either
                // branch leaves Fail.
                msg.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询拼柜利润报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 导出业绩表
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public IHttpActionResult ExportWaybillProfitAnalysisReport([FromBody] ProfitAnalysisReportModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The export returns a location string. Only a non-blank value is treated as
                // success and placed in data.
                string url = "";

                url = ServersPaymentDALHelper.ExportWaybillProfitAnalysisReport(us, model);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    msg.code = HttpResponseCode.Success;
                    msg.data = url;
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("{0}！", ex.Message);
                // Failures are logged under a literal operation name for performance analysis
                // export.
                CommonController.WriteErroLog(us, "业绩分析导出", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 导出柜子利润分析
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public IHttpActionResult ExportCabinetProfitAnalysis([FromBody] ProfitAnalysisReportModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = "";

                // The same FormNO rule as the on-screen report applies: exactly "ZG" exports the
                // full-container version, and anything else exports the SG version.
                switch (model.FormNO)
                {
                    case "ZG":
                        url = ServersPaymentDALHelper.ExportCabinetProfitAnalysisZG(us, model);
                        break;
                    default:
                        url = ServersPaymentDALHelper.ExportCabinetProfitAnalysisSG(us, model);
                        break;
                }

                // A blank location from either export leaves Fail with no message.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    msg.code = HttpResponseCode.Success;
                    msg.data = url;
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("{0}！", ex.Message);
                // Both container export variants log failures under the same operation name as the
                // performance export.
                CommonController.WriteErroLog(us, "业绩分析导出", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 业绩分析报表(分析)
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public IHttpActionResult PerformanceAnalysisReport([FromBody] ProfitAnalysisReportModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // Performance analysis narrows a salesperson to their own figures before querying.
                if (us.PostName == "销售员")
                {
                    model.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // The data layer's result goes into data as returned, and the total comes through
                // count.
                msg.data = ServersPaymentDALHelper.PerformanceAnalysisReport(us, model, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询业绩分析报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 导出利润分析
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        public IHttpActionResult ExportPerformanceAnalysis([FromBody] ProfitAnalysisReportModel model)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(model.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(model.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = "";

                // The performance-analysis export follows the waybill export: a non-blank location
                // counts as success and goes into data.
                url = ServersPaymentDALHelper.ExportPerformanceAnalysisReport(us, model);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    msg.code = HttpResponseCode.Success;
                    msg.data = url;
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(us, "业绩分析导出", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 拼柜利润分析
        /// </summary>
        /// <param name="waybillReceivable"></param>
        [HttpPost]
        public IHttpActionResult LCLProfitDetailsReport([FromBody] WaybillReceivableModel waybillReceivable)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The LCL profit report limits salespeople to their own rows by exact post-name
                // match.
                if (us.PostName == "销售员")
                {
                    waybillReceivable.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // LCL rows come back as LCLProfitDetailsModel together with the total count.
                List<LCLProfitDetailsModel> Collection = ServersPaymentDALHelper.LCLProfitDetailsReport(us, waybillReceivable, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询拼柜利润报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 整柜利润分析
        /// </summary>
        /// <param name="waybillReceivable"></param>
        [HttpPost]
        public IHttpActionResult FCLProfitDetailsReport([FromBody] WaybillReceivableModel waybillReceivable)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                //先判断是否在线走这个流程
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out us))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out us))
                    {
                        msg.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(msg);
                    }
                }

                // The FCL profit report uses the same narrowing and login company handling as the
                // LCL report.
                if (us.PostName == "销售员")
                {
                    waybillReceivable.SalerId = us.UserId;
                }

                us.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // FCL rows come back as FCLProfitDetailsModel together with the total count.
                List<FCLProfitDetailsModel> Collection = ServersPaymentDALHelper.FCLProfitDetailsReport(us, waybillReceivable, ref count);
                msg.count = count;
                msg.code = HttpResponseCode.Success;
                msg.data = Collection;
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("查询整柜利润报表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }

        /// <summary>
        /// 批量保存员工业绩提点
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateSalesManCommission([FromBody] List<ProfitAnalysisModel> lst)
        {
            HttpResponseModel msg = new HttpResponseModel();
            msg.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();

            try
            {
                // The token is read from the first list element. An empty or null list gives a
                // null token to ValidSession, and the tokens on the other elements are not
                // checked.
                if (!CommonFunctionHelper.ValidSession(lst?.FirstOrDefault()?.Token, out us))
                {
                    msg.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(msg);
                }

                // The whole list is saved in one data-layer call without the session, and one
                // boolean decides the result.
                bool isSuccess = ServersPaymentDALHelper.UpdateSalesManCommission(lst);
                if (isSuccess)
                {
                    msg.code = HttpResponseCode.Success;
                    msg.msg = "设置成功";
                }
            }
            catch (Exception ex)
            {
                msg.msg = string.Format("设置失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(msg);
        }


        #endregion       
    }
}
