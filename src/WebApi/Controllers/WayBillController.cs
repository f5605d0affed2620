/*
 * Web API actions for waybill work: cost setting, label data, shelving, pushing, statement import,
 * measuring, tracking numbers, holds and releases, payment status, exports and goods images. Each
 * action reads a token from its request body model and resolves it into a UserSession. Some
 * actions accept only the internal session, and others also accept the external one. Some then
 * stamp LoginCompany from the request URL, and every action hands the work to WayBillDALHelper.
 * Every action returns an HttpResponseModel that starts as Fail and becomes Success only on the
 * success path. Exceptions never escape: ex.Message goes into msg, and most handlers also write an
 * error log.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using System.Web;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 运单控制器
    /// </summary>
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 批量设置运单成本
        /// </summary>
        /// <param name="wayBillModels">运单集合</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchSetWayBillCost(WayBillModels wayBillModels)
        {
            // The response starts as Fail, so a validation failure, a thrown exception or an
            // unmatched branch all return Fail unless a later step sets Success.
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            // The empty session is passed by ref to the validator, which fills it with the
            // caller's identity on success; later DAL calls rely on that filled session.
            UserSession loginCookie = new UserSession();

            // Two accumulators collect waybill ids with a trailing comma per id, for example ids 5
            // and 7 give "5,7,", which is embedded as is in the reply message.
            string strSuccessNos = "";
            string strFailNos = "";
            try
            {
                // A null body model or missing token leads to an exception here, which the catch
                // below turns into a Fail reply with the exception message.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Each waybill is processed and saved on its own, so one failure does not stop the
                // others. An empty wayBills list leaves both accumulators empty and returns
                // Success with no ids in the message.
                foreach (var wayBillModel in wayBillModels.wayBills)
                {
                    WayBillCostModel wayBillCostModel = new WayBillCostModel();
                    // SubmitStatus "0" computes cost from freight rules. "1" marks the bill as
                    // needing no accounting. Any other value sends a cost model carrying only the
                    // WayBillId.
                    if (wayBillModels.SubmitStatus == "0")
                    {
                        // CalCostFreight derives unit price, chargeable volume and total freight
                        // from the waybill and session. Those three figures are copied field by
                        // field into the cost record.
                        WayBillFeeModel wayBillFeeModel = WayBillDALHelper.CalCostFreight(wayBillModel, loginCookie);
                        wayBillCostModel.UnitPrice = wayBillFeeModel.CostUnitPrice;
                        wayBillCostModel.ChargeVolume = wayBillFeeModel.CostChargeVolume;
                        wayBillCostModel.TotalAmount = wayBillFeeModel.CostFreight;
                    }
                    else if (wayBillModels.SubmitStatus == "1") // 无需核算录入
                    {
                        // No prices are filled on this branch; only the status is forwarded, so
                        // SetWayBillCost receives a record flagged as needing no accounting.
                        wayBillCostModel.SubmitStatus = wayBillModels.SubmitStatus; //无需核算录入
                    }

                    // The id must be set after either branch so every cost record, whatever its
                    // status, is tied to its waybill before saving.
                    wayBillCostModel.WayBillId = wayBillModel.Id;
                    // A false return is counted as a failure for this waybill only; cost records
                    // already saved for earlier waybills in the loop are not rolled back.
                    var success = WayBillDALHelper.SetWayBillCost(loginCookie, wayBillCostModel); //设置每单运费

                    if (success)
                    {
                        strSuccessNos = strSuccessNos + wayBillModel.Id.ToString() + ",";
                    }
                    else
                    {
                        strFailNos = strFailNos + wayBillModel.Id.ToString() + ",";
                    }
                }

                // One failed id is enough to make the whole batch Fail. The message then lists
                // only the failed ids, for example "运单7,设置成本失败", and the successful ids are not
                // reported.
                if (!string.IsNullOrWhiteSpace(strFailNos))
                {
                    hrm.code = HttpResponseCode.Fail;
                    hrm.msg = string.Format("运单{0}设置成本失败", strFailNos);
                }
                else
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = string.Format("运单{0}设置成本成功", strSuccessNos);
                }
            }
            catch (Exception ex)
            {
                // This catch does not write an error log, and ids gathered before the exception
                // are dropped from the reply.
                hrm.msg = string.Format("批量设置成本失败：{0}！", ex.Message);
            }
            return Json(hrm);
        }

        /// <summary>
        /// 获取拼团标签
        /// </summary>
        /// <param name="batchWaybillModel">运单Id集合</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchGetGroupPrintDataCOMONE(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                // Either session type is accepted. With && the external check runs only when the
                // internal one fails, and whatever the first call left in loginCookie is what the
                // second receives.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref loginCookie)&&
                    !CommonFunctionHelper.ExternalValidSession(batchWaybillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The DAL result is passed through unchanged as data; no count or paging is
                // applied here.
                var data = WayBillDALHelper.BatchGetGroupPrintDataCOMONE(loginCookie, batchWaybillModel);
                hrm.code = HttpResponseCode.Success;
                hrm.data = data;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("下载拼团标签失败：{0}！", ex.Message);
                // The error log receives the fuller text from GetExceptionMessage, while the
                // client only sees ex.Message.
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 运单上架
        /// </summary>
        /// <param name="batchWaybillDeclare">运单Id集合</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillPutShelf(BatchWaybillDeclare batchWaybillDeclare)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillDeclare.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // A false return leaves code as Fail and msg unset, so the caller gets a failure
                // without a reason.
                bool success = WayBillDALHelper.WayBillPutShelf(batchWaybillDeclare, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "上架成功";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("上架失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 运单推送
        /// </summary>
        /// <param name="batchWaybillDeclare">运单Id集合</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchPushWaybill(BatchWaybillDeclare batchWaybillDeclare)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillDeclare.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // LoginCompany is resolved from the lowercased full request URI through
                // CommonCache. It is set after validation and before the DAL call so the push
                // logic sees which company the request came in under.
                loginCookie.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The whole id batch is handed over at once; success is a single flag for the
                // batch, with no per-waybill breakdown as in BatchSetWayBillCost.
                bool success = WayBillDALHelper.BatchPushWaybill(batchWaybillDeclare, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "推送成功";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("推送失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 导入对账单
        /// </summary>
        /// <param name="accountStatementModel">对账单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchAddWayBill(AccountStatementModel accountStatementModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(accountStatementModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The statement model is passed to the DAL together with the session; any
                // row-level failures surface only as a false return or an exception.
                bool success = WayBillDALHelper.BatchAddWayBill(accountStatementModel, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "添加成功";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("添加失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 测量完成
        /// </summary>
        /// <param name="wayBillModel">待测量信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillCompletedMeasure(WayBillModel wayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                // The order is reversed from the other dual checks: the external session is tried
                // first and the internal one only if it fails. The result is the same for a token
                // that passes either.
                if (!CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref loginCookie) &&
                    !CommonFunctionHelper.ValidSession(wayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Company is stamped after the session is resolved, whichever validator succeeded,
                // so the measurement logic sees it for both internal and external callers.
                loginCookie.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool success = WayBillDALHelper.WayBillCompletedMeasure(wayBillModel, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "完成测量成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("完成测量失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 修改子订单的快递单号
        /// </summary>
        /// <param name="wayBillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ChangeSubOrderTrackNO(WayBillModel wayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                // Only when the internal check fails does the external path run below.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref loginCookie))
                {
                    if (loginCookie == null)
                    {
                        loginCookie = new UserSession();
                        loginCookie.UserId = Convert.ToInt32(wayBillModel.CustomerId);
                    }
                    // This overload takes loginCookie as out, so on this path the session used
                    // below is whatever the external check yields.
                    if (!CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out loginCookie))
                    {
                        hrm.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(hrm);
                    }
                }

                // Session goes first and the model second here, the reverse of several other DAL
                // calls in this controller.
                bool success = WayBillDALHelper.ChangeSubOrderTrackNO(loginCookie, wayBillModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 查询未付款运单信息（包括扣货）
        /// </summary>
        /// <param name="v_WayBillModel">查询参数</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryUnpaidWayBill(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginCookie) &&
                    !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The full unpaid list, held waybills included, is loaded first and any paging is
                // done in memory afterwards.
                var list = WayBillDALHelper.QueryUnpaidWayBill(loginCookie, v_WayBillModel);
                // Paging applies only when both page and limit are positive; otherwise the whole
                // list is returned and count keeps its default.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    // count is taken before slicing so it holds the total number of matches, not
                    // the page size.
                    hrm.count = list.Count;
                    // page is 1-based: page 3 with limit 20 skips 40 rows and takes rows 41 to 60.
                    // A page past the end yields an empty list while count still reports the
                    // total.
                    list = list.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = list;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 批量更新扣货状态
        /// </summary>
        /// <param name="wayBillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCheckDeductionState(WayBillModel wayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Only the session is passed; the body model is used solely for its token, so the
                // update is not limited to particular waybills.
                bool success = WayBillDALHelper.BatchCheckDeductionState(loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "更新扣货状态成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("更新扣货状态失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 手动扣货
        /// </summary>
        /// <param name="wayBillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillWithholding_A(WayBillModel wayBillModel)
        {        
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The session only gates access here; the DAL call receives the model alone, so
                // the hold is not tied to the calling user.
                bool success = WayBillDALHelper.WayBillWithholding_A(wayBillModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "手动扣货成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("手动扣货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 手动放货
        /// </summary>
        /// <param name="wayBillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillRelease_A(WayBillModel wayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // As with manual holding, the release receives only the model and not the
                // validated session.
                bool success = WayBillDALHelper.WayBillRelease_A(wayBillModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "手动放货成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("手动放货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 内部确认付款
        /// </summary>
        /// <param name="batchWaybillModel">运单ids</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillPaid(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                
                // Company is resolved before logging so the log line below can include it.
                loginCookie.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The attempt is logged with company, user id and the id list serialized to JSON
                // before the DAL call, so it is recorded even when the update fails or throws.
                logger.Info($"{loginCookie.LoginCompany} 用户 {loginCookie.UserId} 付款状态变更 {JsonConvert.SerializeObject(batchWaybillModel.WaybillIds)}");

                bool success = WayBillDALHelper.WayBillPaid(batchWaybillModel, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "直接转已付款成功！";

                    // The operation log is written only after a successful update. BillId is fixed
                    // at 0 because the batch has no single bill. Contents joins the ids, for
                    // example [3, 9] becomes "3,9", and JsonData keeps the whole request model.
                    CommonDALHelper.WriteOperateLog(new OperationLogModel
                    {
                        UserId = loginCookie.UserId,
                        BillId = 0,
                        TableName = "T_SAL_WAYBILL_FEE",
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = "华星内部确认付款",
                        Contents = string.Join(",", batchWaybillModel.WaybillIds),
                        JsonData = JsonConvert.SerializeObject(batchWaybillModel)
                    }, null, null);
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("直接转已付款失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 运单强制退回到待更新运费
        /// </summary>
        /// <param name="batchWaybillModel">运单ids</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ReturnWayBillPaymentStatus(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                loginCookie.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The batch is sent back to the pending-freight state in one DAL call; its single
                // flag decides the reply.
                bool success = WayBillDALHelper.ReturnWayBillPaymentStatus(batchWaybillModel, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "退回到待更新运费成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("退回到待更新运费失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 批量推送运单号到黑猫
        /// </summary>
        /// <param name="batchWaybillDeclare">运单Id集合</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchPushWaybill_TT(BatchWaybillDeclare batchWaybillDeclare)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillDeclare.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                loginCookie.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // As in BatchPushWaybill, company must be set before the push so the DAL call can
                // read it from the session.
                bool success = WayBillDALHelper.BatchPushWaybill_TT(batchWaybillDeclare, loginCookie);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "推送成功";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("推送失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 导出对账单
        /// </summary>
        /// <param name="v_WayBillModel">查询参数</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult LJLQueryWayBillExport(ExportWaybill v_WayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginCookie) &&
                    !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }


                loginCookie.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The DAL returns a string marker for the export, which goes back to the caller as
                // data rather than a list of rows.
                string exportMark = WayBillDALHelper.LJLExportWaybill(loginCookie, v_WayBillModel);
                hrm.data = exportMark;
                hrm.msg = "导出对运单成功";
                hrm.code = HttpResponseCode.Success;

            }
            catch (Exception ex)
            {
                // No error log is written in this handler; the failure is visible only in the
                // reply message.
                hrm.msg = string.Format("导出运单失败：{0}！", ex.Message);
            }


            return Json(hrm);
        }

        /// <summary>
        /// 查询运单信息
        /// </summary>
        /// <param name="v_WayBillModel">查询参数</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillExport(WayBillExportModel v_WayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginCookie) &&
                    !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The internal check is run again so the sales filter applies only to internal
                // sessions. A token accepted only by the external check skips this block.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginCookie))
                {
                    if (loginCookie != null && !string.IsNullOrWhiteSpace(loginCookie.PostName))
                    {
                        // A user whose PostName contains "销售" gets SalerId forced to their own
                        // UserId, so the query returns only their own waybills whatever SalerId
                        // the request sent.
                        if (loginCookie.PostName.Contains("销售"))
                        {
                            v_WayBillModel.SalerId = loginCookie.UserId;
                        }
                    }
                }

                int count = 0;
                // The DAL fills count by ref with the total number of matches, which is returned
                // next to the rows it gives back.
                var list = WayBillDALHelper.QueryWayBillExport(v_WayBillModel, ref count);
                hrm.count = count;
                hrm.code = HttpResponseCode.Success;
                hrm.data = list;
               
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 更新运单货物图片
        /// </summary>
        /// <param name="wayBillVolume">运单货物信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpdateWaybillGoodsImage(WayBillVolumeModel wayBillVolume)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            UserSession loginCookie = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillVolume.Token, ref loginCookie))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The session and the goods-image model go to the DAL together; a false return
                // leaves the reply as Fail with msg unset.
                bool success = WayBillDALHelper.UpdateWaybillGoodsImage(loginCookie, wayBillVolume);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginCookie, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }
    }
}
