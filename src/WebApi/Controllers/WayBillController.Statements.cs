/*
 * Web API POST actions for the waybill receivable and customer statement workflow: reading
 * statement, freight, receivable and unverified data, and creating, auditing, saving, deleting,
 * withdrawing, confirming and exporting receivables and statements. Every action follows the same
 * pattern: start a response marked Fail, resolve a UserSession from the request token, adjust the
 * input or session, hand the work to one WayBillDALHelper method, and switch the response to
 * Success only when that call returns a result. Read-only actions also accept an external session,
 * while most write actions accept only an internal one. Any exception becomes the response message
 * and is written to the error log.
 */
using System;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 查询运单对账信息
        /// </summary>
        /// <param name="waybillReceivable"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillStatement(WaybillReceivableModel waybillReceivable)
        {
            // The response starts as Fail, so an early return, a helper result of false or an
            // exception all report failure. Only the success branch below changes the code.
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            // The variable is assigned before the try because the catch block reads it, and C#
            // will not let a catch use a variable that is only assigned inside the try. After the
            // session checks, it holds whatever the out parameter returned.
            UserSession userSession = new UserSession();
            try
            {
                // The internal session is checked first. If that check fails, the same token is
                // tried as an external session. Each call writes to userSession through out, so
                // the second call replaces whatever the first one left there.
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out userSession))
                    {
                        // Authentication failure returns at once with code Fail. Nothing is
                        // written to the error log on this path.
                        response.msg = $"身份识别错误，请重新登录！";
                        return Json(response);
                    }
                }
                // For a caller whose post name is the salesperson post, SalerId is replaced with
                // the caller's own UserId. Any SalerId the client sent is ignored, so the helper
                // gets that user's id as its filter value.
                if (userSession.PostName == "销售员")
                {
                    waybillReceivable.SalerId = userSession.UserId;
                }
                // LoginCompany is taken from the full request URI, lowercased and passed to
                // CommonCache.GetCompanyName. It replaces whatever the session held, so the
                // company depends on the URI the request used. It is set before the helper call,
                // which receives the modified session.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var count = 0;
                // The helper returns the current page of rows and reports the total row count
                // through the out parameter. That count goes to response.count so the client can
                // page.
                var results = WayBillDALHelper.QueryWayBillStatement(userSession, waybillReceivable,out count);
                response.count = count;

                // Success and data are set only after the helper returns without throwing. If it
                // throws, code stays Fail and data stays unset.
                response.code = HttpResponseCode.Success;
                response.data = results;
            }
            catch (Exception e)
            {
                // The client message carries only e.Message. The log entry gets the text from
                // CommonFunctionHelper.GetExceptionMessage(e).
                response.msg = $"查询运单信息失败：{e.Message}！";
                // Read failures are logged under ErrorLogType.QueryWayBill, with the same empty
                // second argument and false flag used throughout this controller.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询运单运费信息
        /// </summary>
        /// <param name="waybillReceivable"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFreight(WaybillReceivableModel waybillReceivable)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out userSession))
                    {
                        response.msg = $"身份识别错误，请重新登录！";
                        return Json(response);
                    }
                }
                // This uses the same salesperson override as the statement query, so a salesperson
                // cannot read freight rows for another SalerId.
                if (userSession.PostName == "销售员")
                {
                    waybillReceivable.SalerId = userSession.UserId;
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var count = 0;
                // Works like QueryWayBillStatement, but calls the freight helper, which fills the
                // out count the same way.
                var results = WayBillDALHelper.QueryWayBillFreight(userSession, waybillReceivable, out count);
                response.count = count;

                response.code = HttpResponseCode.Success;
                response.data = results;
            }
            catch (Exception e)
            {
                response.msg = $"查询运单信息失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询客户应收运费-待对账运单票数和待对账总金额
        /// </summary>
        /// <param name="customerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCustoemrFreightCount(CustomerModel customerModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Both session checks apply here as well. The token comes from CustomerModel, not
                // from a waybill model.
                if (!CommonFunctionHelper.ValidSession(customerModel.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(customerModel.Token, out userSession))
                    {
                        response.msg = $"身份识别错误，请重新登录！";
                        return Json(response);
                    }
                }
                if (userSession.PostName == "销售员")
                {
                    // On CustomerModel the salesperson filter field is named SaleerId. The
                    // caller's UserId is written into it.
                    customerModel.SaleerId = userSession.UserId;
                }
                // Unlike most actions here, this one leaves LoginCompany as the session returned
                // it and does not resolve it from the URI. It sets no count, and the helper result
                // goes straight into data.
                var results = WayBillDALHelper.QueryCustoemrFreightCount(userSession, customerModel);

                response.code = HttpResponseCode.Success;
                response.data = results;
            }
            catch (Exception e)
            {
                response.msg = $"查询客户运单票数失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 生成应收信息(运单批量)
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GenerateReceivableInfo(BatchWaybillModel batchWaybillModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Only the internal session is accepted here. An externally issued token fails
                // this check, and there is no fallback to ExternalValidSession.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The helper reports the outcome as a bool. When it returns false without
                // throwing, the response keeps code Fail and no message is set.
                var results = WayBillDALHelper.GenerateReceivableInfo(batchWaybillModel, userSession);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"生成成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"生成失败：{e.Message}！";
                // Write failures are logged under ErrorLogType.ModifyWayBill, not QueryWayBill.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(response);

        }

        /// <summary>
        /// 批量应收单审核
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchAuditReceivable(BatchWaybillModel batchWaybillModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // Audit has the same contract as generation: true sets Success and "审核成功", false
                // leaves Fail with no message.
                var results = WayBillDALHelper.BatchAuditReceivable(batchWaybillModel, userSession);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"审核成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"审核失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 根据Id查询运单应收单
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillReceivableById(V_WayBillModel v_WayBillModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                    {
                        response.msg = $"身份识别错误，请重新登录！";
                        return Json(response);
                    }
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The model's Id is converted to a string before it is passed, and the helper
                // receives the session first.
                var results = WayBillDALHelper.QueryWayBillReceivableById(userSession, v_WayBillModel.Id.ToString());
                response.code = HttpResponseCode.Success;
                response.data = results;
            }
            catch (Exception e)
            {
                response.msg = $"查询运单应收单信息失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 删除应收信息
        /// </summary>
        /// <param name="receivableInfoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteReceivableInfo(ReceivableInfoModel receivableInfoModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receivableInfoModel.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // ReceivableInfoModel serves both delete and save. Which operation runs depends
                // only on the action that was called.
                var results = WayBillDALHelper.DeleteReceivableInfo(receivableInfoModel, userSession);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"删除成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"删除失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);

        }

        /// <summary>
        /// 生成对账单
        /// </summary>
        /// <param name="batchReceivable"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GenerateStatementInfo(BatchReceivable batchReceivable)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchReceivable.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The statement is built from the BatchReceivable payload. As in the other write
                // actions, only a true return counts as success.
                var results = WayBillDALHelper.GenerateStatementInfo(batchReceivable, userSession);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"生成成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"生成失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);

        }

        /// <summary>
        /// 保存应收信息
        /// </summary>
        /// <param name="receivableInfoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SaveReceivableInfo(ReceivableInfoModel receivableInfoModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receivableInfoModel.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The save outcome is reported the same way as delete: a bool, with the response
                // message set only on true.
                var results = WayBillDALHelper.SaveReceivableInfo(receivableInfoModel, userSession);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"保存成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"保存失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询未核销的运单运费信息
        /// </summary>
        /// <param name="waybillReceivable"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryUnverifiedWayBillReceivable(WaybillReceivableModel waybillReceivable)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, out userSession))
                    {
                        response.msg = $"身份识别错误，请重新登录！";
                        return Json(response);
                    }
                }
                // This uses the same salesperson override as the other waybill queries, and
                // LoginCompany is not resolved from the URI here.
                if (userSession.PostName == "销售员")
                {
                    waybillReceivable.SalerId = userSession.UserId;
                }
                // The helper returns the full unpaged list, and any paging happens in memory
                // below.
                var results = WayBillDALHelper.QueryUnverifiedWayBillReceivable(userSession, waybillReceivable);
                // Paging applies only when page and limit are both positive. Otherwise the whole
                // list is returned and response.count is never assigned.
                if (waybillReceivable.page > 0 && waybillReceivable.limit > 0)
                {
                    // The total is captured before the list is trimmed, so count reports every
                    // matching row, not just the page.
                    response.count = results.Count;
                    // page is 1-based. For example, page=3 and limit=20 skips 40 rows and takes
                    // the next 20. A page past the end gives an empty list, while count still
                    // holds the total.
                    results = results.Skip((waybillReceivable.page - 1) * waybillReceivable.limit).Take(waybillReceivable.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = results;
            }
            catch (Exception e)
            {
                response.msg = $"查询运单信息失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 运单关联销售渠道
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RelateSalesChannel(WayBillModels wayBillModels)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // This action accepts only the internal session and does not overwrite
                // LoginCompany before calling the helper.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }

                // The helper takes the session first and the waybill list second, the reverse of
                // the batch write actions above.
                var results = WayBillDALHelper.RelateSalesChannel(userSession, wayBillModels);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"关联销售渠道成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"关联销售渠道失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }

            return Json(response);
        }

        /// <summary>
        /// 撤回对账单
        /// </summary>
        /// <param name="waybillReceivableDetails"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WithdrawStatement(WaybillReceivableDetails waybillReceivableDetails)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillReceivableDetails.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The helper returns true on success. false leaves code Fail with no message.
                var results = WayBillDALHelper.WithdrawStatement(waybillReceivableDetails, userSession);
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"撤回对账单成功";
                }

            }
            catch (Exception e)
            {
                response.msg = $"撤回对账单失败：{e.Message}！";
                // The log type here is a literal label, not an ErrorLogType value.
                CommonController.WriteErroLog(userSession, "撤回对账单", "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 客户对账确认
        /// </summary>
        /// <param name="waybillReceivable"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult VerifyStatement(WaybillReceivableModel waybillReceivable)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            // errorKeyValue names the operation in both the success and failure messages and is
            // also the log type. It is declared outside the try so the catch can use it.
            var errorKeyValue = "";
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The helper runs before Status is checked. The check below decides only the label
                // and whether an exception is thrown after the call.
                var results = WayBillDALHelper.VerifyStatement(waybillReceivable, userSession);
                // A blank Status throws. Control then reaches the catch while errorKeyValue is
                // still empty, so the message starts directly with "失败".
                if (string.IsNullOrWhiteSpace(waybillReceivable.Status))
                {
                    throw new Exception("请传入需要做的操作");
                }
                else
                {
                    // Status Verified is labelled as confirmation, and ToBeVerified as a return to
                    // pending confirmation. Any other value leaves the label empty, so the success
                    // message would be just "成功".
                    if (waybillReceivable.Status == WriteOffStatus.Verified) {errorKeyValue = "对账单确认"; } else if (waybillReceivable.Status == WriteOffStatus.ToBeVerified) errorKeyValue = "对账单退回待确认";
                }
                // The response code follows the helper's bool result. The label only changes the
                // message text.
                if (results)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"{errorKeyValue}成功";
                }

            }
            catch (Exception e)
            {
                // The same label prefixes the message and is passed as the log type, so an empty
                // label produces an untyped log entry.
                response.msg = $"{errorKeyValue}失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, errorKeyValue, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }

        /// <summary>
        /// 生成对账单并导出
        /// </summary>
        /// <param name="batchReceivable"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GenerateStatementInfoAndExport(BatchReceivable batchReceivable)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchReceivable.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // This helper returns a string, not a bool. A non-blank string counts as success.
                var results = WayBillDALHelper.GenerateStatementInfoAndExport(batchReceivable, userSession);
                if (!string.IsNullOrWhiteSpace(results))
                {
                    response.code = HttpResponseCode.Success;
                    // On success, the helper's string goes into msg, not data, so the client reads
                    // the export result from the message field.
                    response.msg = $"{results}";
                }

            }
            catch (Exception e)
            {
                response.msg = $"生成并导出对账单失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);

        }

        /// <summary>
        /// 导出对账单-两步骤生成
        /// </summary>
        /// <param name="waybillReceivableModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportAccountStatement_LK(WaybillReceivableModel waybillReceivableModel)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillReceivableModel.Token, out userSession))
                {
                    response.msg = $"身份识别错误，请重新登录！";
                    return Json(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // results stays empty unless one of the two export helpers returns text, and empty
                // means the response remains Fail.
                string results = "";
                // 指定公司走YS导出逻辑
                if (userSession.LoginCompany == "志通" || userSession.LoginCompany == "六象")
                {
                    // The company check reads the LoginCompany just resolved from the request URI,
                    // so the export path depends on the URI used, not on the stored session. For
                    // the two listed names the YS export runs, and for every other company the LK
                    // export runs.
                    results = WayBillDALHelper.ExportAccountStatement_YS(userSession, waybillReceivableModel);
                } else
                {
                    // Both branches take the same arguments and return a string, so the code after
                    // them does not depend on which export ran.
                    results = WayBillDALHelper.ExportAccountStatement_LK(userSession, waybillReceivableModel);
                }
                // As in GenerateStatementInfoAndExport, a non-blank result is returned in msg with
                // code Success.
                if (!string.IsNullOrWhiteSpace(results))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = $"{results}";
                }

            }
            catch (Exception e)
            {
                // The client message here is only the exception text, with no operation prefix.
                response.msg = $"{e.Message}！";
                // Besides the error log, the full exception object is passed to logger.Error,
                // which keeps the stack trace available in that log.
                logger.Error("ExportAccountStatement Error ", e);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);

        }


        /// <summary>
        /// 根据Id查询对账单详情
        /// </summary>
        /// <param name="waybillReceivableDetails"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillStatementById(WaybillReceivableDetails waybillReceivableDetails)
        {
            var response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Reading statement details accepts either an internal or an external session,
                // like the other read actions.
                if (!CommonFunctionHelper.ValidSession(waybillReceivableDetails.Token, out userSession))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(waybillReceivableDetails.Token, out userSession))
                    {
                        response.msg = $"身份识别错误，请重新登录！";
                        return Json(response);
                    }
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The lookup key is StatementId, converted to a string, not the model's other ids.
                var results = WayBillDALHelper.QueryWayBillStatementById(userSession, waybillReceivableDetails.StatementId.ToString());
                response.code = HttpResponseCode.Success;
                response.data = results;
            }
            catch (Exception e)
            {
                // The failure message uses the same text as the receivable lookup above, and the
                // entry is logged as QueryWayBill.
                response.msg = $"查询运单应收单信息失败：{e.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }
    }
}
