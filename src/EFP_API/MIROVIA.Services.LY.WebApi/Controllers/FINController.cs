/*
 * Serves the finance endpoints of the Web API. These cover receipts (add, edit, audit, de-audit,
 * delete, void, query), receivables, customer credit lines, manual, coupon and balance write-offs,
 * bank accounts and account names, expenditures, agency collection and two file uploads. Nearly
 * every action builds an HttpResponseModel preset to Fail, resolves a UserSession from the request
 * token, applies post-name or customer-ownership checks, and passes the model to a static DAL
 * helper. It switches the code to Success only when that helper returns true or data. Several
 * actions first set LoginCompany on the session from the request URL. List queries load the full
 * result and then slice one page in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.Web.Http;

using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 财务模块
    /// </summary>
    public class FINController : ApiController
    {
        /// <summary>
        /// 测试1122
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult Test2()
        {
            // Reads no input, checks no token and touches no data; it only returns a freshly
            // constructed HttpResponseModel, so the reply carries whatever defaults that model
            // has.
            HttpResponseModel hrm = new HttpResponseModel();
            return Json(hrm);
        }

        /// <summary>
        /// 收款-新增付款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddReceipt(ReceiptModel receiptModel)
        {
            // The reply starts as Fail, and only a true result from the DAL call below switches it
            // to Success. When the helper returns false, this action has no else branch, so the
            // reply is Fail with msg left unset.
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            // us is given a value before the try so that it is definitely assigned when the catch
            // block hands it to the error log, even if the failure happens before a session is
            // resolved.
            UserSession us = new UserSession();
            try
            {
                // The token is tried first as an internal staff session and, only if that fails,
                // as an external session; whichever succeeds fills us. If both fail, the action
                // returns at once with the identity error. A null body throws on .Token and ends
                // up in the catch instead.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // A missing or non-positive CompanyId is replaced by the session's company, so a
                // receipt sent without a company is filed under the caller's own. With CompanyId
                // null or 0 the session value is used; with 12 the request value is kept.
                if (receiptModel?.CompanyId == null || receiptModel?.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }
                // The creator is always taken from the session, overwriting any CreaterId the
                // client sent.
                receiptModel.CreaterId = us.UserId;
                long newReceiptId = 0;
                // The DAL inserts the receipt and hands back the new id through the out parameter;
                // the reply carries only the code and message.
                bool success = ReceiptDALHelper.AddReceipt(receiptModel, out newReceiptId);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message reaches the caller; the fuller text from GetExceptionMessage
                // goes to the error log under the AddReceipt type with no table name.
                hrm.msg = string.Format("新增收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 收款-修改收款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyReceipt(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Unlike AddReceipt, only an internal staff session is accepted here; an external
                // token gets the identity error.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Modifier and modify time are stamped server-side before the update, so client
                // values for these two fields are replaced.
                receiptModel.ModifierId = us.UserId;
                // DateTime.Now.ToString() formats with the server's current culture, so the stored
                // text depends on that machine's regional settings.
                receiptModel.ModifyDate = DateTime.Now.ToString();
                bool success = ReceiptDALHelper.ModifyReceipt(receiptModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改收款记录失败：{0}！", ex.Message);
                // The log entry names the receipt table through DBTableName.Receipt, unlike most
                // actions here, which pass an empty table name.
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceipt, DBTableName.Receipt, false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 收款-审核
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AuditReceipt(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Only internal sessions may audit; external tokens are turned away here before
                // any other check.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // A customer id of at least 1 is required before auditing. A null model, a null
                // CustomerId or 0 all throw, and the catch turns the text into the Fail message.
                // Id 5 passes.
                if (receiptModel == null || receiptModel.CustomerId == null || receiptModel.CustomerId < 1)
                {
                    throw new Exception("反审核必须传入客户Id!");
                }
                // The token is validated again and us is reassigned. The caller passes only if its
                // PostName exactly equals one of four allowed admin or finance posts; any other
                // post throws, and the catch reports the permission text.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    bool isChecker = false;
                    if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司")
                    {
                        isChecker = true;
                    }
                    if (isChecker)
                    {
                        throw new Exception("您没有审核的权限！！！");
                    }
                }

                // The modifier and modify time are stamped only after the permission checks pass,
                // and they travel inside the model to the audit DAL call.
                receiptModel.ModifierId = us.UserId;
                receiptModel.ModifyDate = DateTime.Now.ToString();
                // LoginCompany comes from CommonCache, keyed by the lowercased full request URL.
                // It is set before the DAL call because that call receives the session with this
                // company filled in.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The audit itself runs through WriteOffDALHelper with the session and model; its
                // boolean result alone decides Success.
                bool success = WriteOffDALHelper.AuditReceipt(us,receiptModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "审核收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("审核收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 收款-批量审核
        /// </summary>
        /// <param name="auditReceiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchAuditReceipt(AuditReceiptModel auditReceiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Batch audit accepts internal sessions only.
                if (!CommonFunctionHelper.ValidSession(auditReceiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Same four-post rule as single audit, checked once for the whole batch before any
                // record is touched. A failing caller gets the permission text appended to msg by
                // the outer catch.
                if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司")
                {
                    throw new Exception("您没有审核的权限！！！");
                }
                // LoginCompany is set once for the whole batch because the same session object is
                // reused for every record's query and audit.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Each id arrives as a string and is parsed with long.Parse. A non-numeric id
                // throws into the outer catch, which ends the loop. Records before it stay
                // audited, and their messages are kept because that catch appends.
                foreach (string id in auditReceiptModel.IdCollection)
                {                
                    // Each record is re-read from storage by id and the batch's FormNO. If no
                    // record matches, FirstOrDefault yields null, the property reads below throw,
                    // and the outer catch ends the loop.
                    ReceiptModel receiptModel = ReceiptDALHelper.QueryReceipt(us,new ReceiptModel{ Id = long.Parse(id) ,FormNO= auditReceiptModel.FormNO }).FirstOrDefault();

                    // The audit model is rebuilt from the stored record's amount, currency,
                    // customer, modifier and modify date. Only the new AuditStatus, FormNO and
                    // token come from the batch request, so each record is audited with its stored
                    // values.
                    ReceiptModel model = new ReceiptModel
                    {
                        Id = receiptModel.Id,
                        Amount = receiptModel.Amount,
                        AuditStatus = auditReceiptModel.AuditStatus.ToString(),
                        CurrencyId = receiptModel.CurrencyId,
                        CustomerId = receiptModel.CustomerId,
                        FormNO= auditReceiptModel.FormNO,
                        ModifierId = receiptModel.ModifierId,
                        ModifyDate = receiptModel.ModifyDate,
                        Token = auditReceiptModel.Token,
                    };
                    bool success = false;
                    // The per-record try keeps one failing record from stopping the rest. Its
                    // exception text is appended, success stays false, and the record also gets
                    // the failure suffix below.
                    try
                    {
                        success = WriteOffDALHelper.AuditReceipt(us,model);
                    }
                    catch(Exception ex)
                    {
                        hrm.msg+= string.Format("审核失败收款记录：{0}！", ex.Message);
                    }
                    // The code becomes Success as soon as any one record succeeds and stays so
                    // even if later ones fail. Example: ids 5 and 6 with numbers R5 and R6, where
                    // 5 passes and 6 fails, give code Success and msg "R5审核成功！R6审核失败！".
                    if (success)
                    {
                        hrm.code = HttpResponseCode.Success;
                        hrm.msg = hrm.msg+receiptModel.Number + "审核成功！";
                    }
                    else
                    {
                        hrm.msg = hrm.msg + receiptModel.Number + "审核失败！";
                    }
                }              
            }
            catch (Exception ex)
            {
                // The outer catch appends rather than replaces, so results already gathered for
                // earlier records stay in msg. It logs under the CancelReceipt type.
                hrm.msg += string.Format("审核失败收款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-反审核
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeAuditReceipt(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // De-audit accepts internal sessions only.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The allowed posts are the four used for auditing plus three further finance post
                // names, all compared as exact strings; anything else throws the permission text.
                if (us.PostName != "管理员"&& us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司" && us.PostName != "财务—Lena" && us.PostName != "财务—Owen" && us.PostName != "财务—Rita")
                {
                    throw new Exception("您没有审核的权限！！！");
                }
                // A customer id of at least 1 is required because the balance check below looks up
                // that customer's balance.
                if (receiptModel == null || receiptModel.CustomerId == null || receiptModel.CustomerId < 1)
                {
                    throw new Exception("反审核必须传入客户Id!");
                }

                // The lookup model carries only the receipt id, and LoginCompany is set first
                // because the query receives the session.
                var receiptInfo = new ReceiptModel();
                receiptInfo.Id = receiptModel.Id;
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var entity = ReceiptDALHelper.QueryReceipt(us,receiptInfo).FirstOrDefault();
                if (entity != null)
                {
                    // A found receipt with a non-blank SerialNumber cannot be de-audited. The
                    // message ties such records to WeChat or Alipay top-ups. If no receipt is
                    // found, this check is skipped and the flow continues.
                    if (!string.IsNullOrWhiteSpace(entity.SerialNumber))
                    {
                        throw new Exception($"充值类型为[微信]或[支付宝]的充值记录，不允许反审核");
                    }
                }

                // The token is validated again and us reassigned, then the same seven-post list is
                // checked once more, this time with the de-audit permission text.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    bool isChecker = false;
                    if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司" && us.PostName != "财务—Lena" && us.PostName != "财务—Owen" && us.PostName != "财务—Rita")
                    {
                        isChecker = true;
                    }
                    if (isChecker)
                    {
                        throw new Exception("您没有反审核的权限！！！");
                    }
                }
                //反审核做余额判断
                V_CustomerBalanceModel ver_customerBalanceModel = new V_CustomerBalanceModel();
                // The customer's balance is looked up by the customer id as a string together with
                // the receipt's currency, so balances in other currencies do not count.
                ver_customerBalanceModel.Id = Convert.ToString(receiptModel.CustomerId);
                ver_customerBalanceModel.CurrencyId = receiptModel.CurrencyId;
                var customerBalance = CustomerDALHelper.QueryCustomerBalance(ver_customerBalanceModel).FirstOrDefault();

                //收款金额
                decimal ReceiptMoney = 0;
                // The receipt id is turned into a string for the water-list lookup; a null id
                // becomes an empty string, because Nullable.ToString returns "" when no value is
                // present.
                long? receiptId= receiptModel.Id;
                //核销金额
                var waterLists = ReceiptDALHelper.QueryWaterList(receiptId.ToString(),receiptModel.FormNO);
                if (customerBalance!=null)
                {
                    // With no balance row the starting amount stays 0; a row with a null
                    // BalanceAmount also counts as 0 through GetValueOrDefault.
                    ReceiptMoney = customerBalance.BalanceAmount.GetValueOrDefault();
                }
                if (waterLists != null && waterLists.Count > 0)
                {
                    // The Sum over nullable amounts skips null entries, and GetValueOrDefault
                    // turns the total into a plain decimal before it is added.
                    decimal WriteOffAmount = waterLists.Sum(i => i.Amount).GetValueOrDefault();
                    ReceiptMoney += WriteOffAmount;
                }

                // De-audit is refused when the receipt amount exceeds balance plus the amounts
                // already written off from it. Example: balance 300, write-offs 200, limit 500. A
                // receipt of 600 is rejected and the caller must first reverse write-offs; a
                // receipt of 450 passes.
                if (receiptModel.Amount > ReceiptMoney)
                {
                    throw new Exception("反审核的金额不可大于客户的余额，请先反核销！");
                }

                // LoginCompany is recomputed from the same URL just before the de-audit call; the
                // session was reassigned by the second validation above.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                receiptModel.ModifierId = us.UserId;
                receiptModel.ModifyDate = DateTime.Now.ToString();
                // Only after every check passes does the de-audit go to WriteOffDALHelper; its
                // boolean result alone decides Success.
                bool success = WriteOffDALHelper.DeAuditReceipt(us,receiptModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "反审核收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("反审核收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 收款-查询收款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceipt(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Both internal and external tokens may query receipts; the first that validates
                // fills us.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // us2 only serves as the out target for a second external check, so that us keeps
                // the session found above.
                UserSession us2 = new UserSession();
                // For an external token that names a customer, the CustomerId must equal the
                // session's UserId. Example: session user 88 asking for customer 90 is refused
                // with the illegal-parameter message, while 88 proceeds. Without a CustomerId the
                // check is skipped.
                if (receiptModel.CustomerId != null &&  CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us2))
                {
                    if (StringHelper.ToLong(receiptModel.CustomerId) != us.UserId)
                    {
                        hrm.msg = string.Format("非法请求参数CustomerId！");
                        return Json(hrm);
                    }
                }

                // The discard means only whether the token is internal matters here; staff
                // sessions go through the salesperson narrowing below, external ones do not.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    var staff = new StaffModel();
                    staff.Id = us.UserId;
                    // Staff details are loaded by the session's user id; only the first returned
                    // staff record is inspected.
                    List<StaffModel> Staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool isSaler = false;
                    if (Staffs != null && Staffs.Count > 0)
                    {
                        // Each post of that staff record is scanned, and a name containing 销售
                        // anywhere marks the caller as a salesperson; the loop stops at the first
                        // match.
                        for (int i = 0; i < Staffs[0].Post.Count; i++)
                        {
                            if (Staffs[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaler = true;
                                break;
                            }
                        }
                    }
                    if (isSaler)
                    {
                        // For a salesperson, SaleerId is set to the caller's own id and passed on
                        // to the DAL query with the rest of the filter.
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                // The DAL returns the complete matching list, which is then paged in memory here.
                List<ReceiptModel> receiptModels = ReceiptDALHelper.QueryReceipt(us,receiptModel);
                // Paging runs only when page and limit are both positive; otherwise the full list
                // is returned and count is left unset. count always holds the total before
                // slicing.
                if (receiptModel.page > 0 && receiptModel.limit > 0)
                {
                    hrm.count = receiptModels.Count;
                    // Page numbers start at 1. Example: page 3, limit 20 skips 40 rows and takes
                    // up to 20, rows 41 to 60; a page past the end yields an empty list.
                    receiptModels = receiptModels.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = receiptModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询收款记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 收款-查询收款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceiptV2(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Same validation, ownership and salesperson steps as QueryReceipt; only the DAL
                // call differs.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                UserSession us2 = new UserSession();
                // External callers that name a CustomerId must name their own session UserId, as
                // in QueryReceipt.
                if (receiptModel.CustomerId != null && CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us2))
                {
                    if (StringHelper.ToLong(receiptModel.CustomerId) != us.UserId)
                    {
                        hrm.msg = string.Format("非法请求参数CustomerId！");
                        return Json(hrm);
                    }
                }

                // Internal staff with a post containing 销售 get SaleerId set to their own id, as in
                // QueryReceipt.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    var staff = new StaffModel();
                    staff.Id = us.UserId;
                    List<StaffModel> Staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool isSaler = false;
                    if (Staffs != null && Staffs.Count > 0)
                    {
                        for (int i = 0; i < Staffs[0].Post.Count; i++)
                        {
                            if (Staffs[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaler = true;
                                break;
                            }
                        }
                    }
                    if (isSaler)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                // The V2 DAL query receives the same session and filter; paging below is the same
                // one-based in-memory slice.
                List<ReceiptModel> receiptModels = ReceiptDALHelper.QueryReceiptV2(us, receiptModel);
                // Example: page 1, limit 10 returns rows 1 to 10, with count holding the full
                // total.
                if (receiptModel.page > 0 && receiptModel.limit > 0)
                {
                    hrm.count = receiptModels.Count;
                    receiptModels = receiptModels.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = receiptModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询收款记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-查询银行流水信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCapitalFlow(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Bank-flow queries accept internal or external tokens. External callers skip the
                // salesperson step, and there is no CustomerId ownership check in this action.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Internal staff whose first staff record has a post containing 销售 get SaleerId
                // set to their own id before the query.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    var staff = new StaffModel();
                    staff.Id = us.UserId;
                    List<StaffModel> Staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool isSaler = false;
                    if (Staffs != null && Staffs.Count > 0)
                    {
                        for (int i = 0; i < Staffs[0].Post.Count; i++)
                        {
                            if (Staffs[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaler = true;
                                break;
                            }
                        }
                    }
                    if (isSaler)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }
                int totalCount = 0;
                // Here the DAL pages by itself and reports the total through totalCount, so no
                // in-memory slicing follows; the result goes out as returned.
                List<ReceiptModel> receiptModels = ReceiptDALHelper.QueryCapitalFlow(us,receiptModel, out totalCount);
                hrm.count = totalCount;

                hrm.code = HttpResponseCode.Success;
                hrm.data = receiptModels;
            }
            catch (Exception ex)
            {
                // This catch only sets the message and writes no error log.
                hrm.msg = string.Format("查询银行流水信息失败：{0}！", ex.Message);
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-客户余额报表信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCustomerBalanceReport(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Same token handling and salesperson narrowing as QueryCapitalFlow.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Staff posts containing 销售 set SaleerId to the caller's id before the report
                // query.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    var staff = new StaffModel();
                    staff.Id = us.UserId;
                    List<StaffModel> Staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool isSaler = false;
                    if (Staffs != null && Staffs.Count > 0)
                    {
                        for (int i = 0; i < Staffs[0].Post.Count; i++)
                        {
                            if (Staffs[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaler = true;
                                break;
                            }
                        }
                    }
                    if (isSaler)
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }
                int totalCount = 0;
                // The report rows come back as plain objects with a DAL-computed total, so they
                // are serialized as returned and not paged here.
                List<Object> receiptModels = ReceiptDALHelper.QueryCustomerBalanceReport(us, receiptModel, out totalCount);
                hrm.count = totalCount;

                hrm.code = HttpResponseCode.Success;
                hrm.data = receiptModels;
            }
            catch (Exception ex)
            {
                // The catch sets only the message text and writes no error log.
                hrm.msg = string.Format("查询银行流水信息失败：{0}！", ex.Message);
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-查询收款记录水单信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWaterList(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Water-list lookups accept internal sessions only.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The receipt id is interpolated into a string; a null Id becomes an empty string.
                // The lookup is narrowed by FormNO.
                List<WaterListModel> waterLists = ReceiptDALHelper.QueryWaterList($"{receiptModel.Id}",receiptModel.FormNO);

                hrm.code = HttpResponseCode.Success;
                hrm.data = waterLists;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询收款记录水单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }




        /// <summary>
        /// 收款-查询收款记录水单信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWriteOffWaterList(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Same id and FormNO keys as QueryWaterList, but the write-off variant returns
                // untyped rows that are serialized as they come.
                List<object> waterLists = ReceiptDALHelper.QueryWriteOffWaterList($"{receiptModel.Id}",receiptModel.FormNO);

                hrm.code = HttpResponseCode.Success;
                hrm.data = waterLists;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询收款记录水单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 收款-作废账单
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelReceipt(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Voiding accepts internal sessions only.
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // LoginCompany is set from the request URL before the void call, which receives
                // the session.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // One DAL call handles both voiding and reversing a void, as chosen by the
                // ForbiddenModel contents; here a false result gets an explicit failure message,
                // unlike the add and edit actions.
                bool success = ReceiptDALHelper.CancelReceipt(us,forbiddenModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "作废/反作废失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("作废/反作废失败收款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }
        /// <summary>
        /// 文件上传
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult uploadfile()
        {
            // saveFullName is declared outside the try so the catch can still find and delete the
            // local copy after a failure.
            string saveFullName = null;
            // Only the first posted file is used; with no file at all the reply is a two-item
            // tuple with 1 and a choose-a-file message.
            if (HttpContext.Current.Request.Files.Count > 0)
            {
                try
                {
                    // The upload is read straight from HttpContext because this action has no
                    // bound model parameter.
                    HttpPostedFile file = HttpContext.Current.Request.Files[0];

                    var us = new UserSession();
                    // The token comes from the multipart form field named Token, since a file post
                    // carries no JSON body; only internal sessions pass.
                    string Token = HttpContext.Current.Request.Form.Get("Token");
                    if (!CommonFunctionHelper.ValidSession(Token, out us))
                    {
                        // Upload replies are tuples, not HttpResponseModel: Item1 of 1 means
                        // failure with Item2 as the message, and 0 means success.
                        return Json(new Tuple<int, string>(1, string.Format("身份识别错误，请重新登录！")));
                    }

                    // The file is validated against the allowed kinds Image and pdf. SafeFileName
                    // from the result is used for both the local path and the storage key, not the
                    // client's raw file name.
                    var verifyResult = FileUploadSecurityHelper.ValidateFile(file, "Image,pdf");
                    if (!verifyResult.IsValid)
                    {
                        return Json(new Tuple<int, string>(1, verifyResult.ErrorMessage));
                    }

                    // The local staging folder is ~/Image/ under the application root, resolved
                    // through MapPath.
                    string savePath = HttpContext.Current.Server.MapPath("~/Image/");
                    // The public URL prefix comes from configuration; a blank value throws, and
                    // the catch turns it into the generic failure reply.
                    string fileVisitUrlPrefix = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                    if (string.IsNullOrWhiteSpace(fileVisitUrlPrefix))
                    {
                        throw new Exception($"OSSSrvFileVisitUrl 没有配置，请先配置此值");
                    }

                    //文件不存在则新建文件
                    if (!System.IO.Directory.Exists(savePath))
                    {
                        // The staging folder is created on first use, so a fresh deployment needs
                        // no manual setup.
                        System.IO.Directory.CreateDirectory(savePath);
                    }
                    //文件全路径
                    saveFullName = Path.Combine(savePath, verifyResult.SafeFileName);
                    // The file is written to disk first because the storage upload below takes a
                    // local path.
                    file.SaveAs(saveFullName);
                    //文件上传到云盘上
                    string fileName = $"FIN_{verifyResult.SafeFileName}";
                    // The storage helper reports success as a boolean; an exception from it ends
                    // in the catch, which deletes the local copy.
                    bool success = OSSHelper.PutObject(fileName, saveFullName);
                    string savaName = $"{fileVisitUrlPrefix}{fileName}";
                    // The local copy is removed whether or not the upload succeeded, so staging
                    // files do not pile up.
                    if (File.Exists(saveFullName))
                    {
                        fileoperate.DeleteFile(saveFullName);
                    }
                    if (success)
                    {
                        // The success tuple holds 0, a size message, the storage key and the full
                        // URL. Size is bytes divided by 1024, rounded to two places: 153600 bytes
                        // give 150 KB, 1000 bytes give 0.98 KB.
                        return Json(new Tuple<int, string, string, string>(0, "上传成功:" + Math.Round((double)file.ContentLength / 1024, 2) + "KB", fileName, savaName));
                    }
                    else
                    {
                        // A false upload result gives failure code 1 with a short message; the
                        // local copy has already been removed above.
                        return Json(new Tuple<int, string>(1, "上传失败"));
                    }
                }
                catch (Exception)
                {
                    //异常时也要删除本地临时文件
                    if (!string.IsNullOrEmpty(saveFullName) && File.Exists(saveFullName))
                    {
                        // Deletion errors are swallowed here so the failure reply is still sent.
                        try { fileoperate.DeleteFile(saveFullName); } catch { }
                    }
                    // Whatever went wrong, the caller only sees the generic contact-admin message;
                    // no error log is written in this path.
                    return Json(new Tuple<int, string>(1, "上传失败，请联系管理员"));
                }
            }
            else
            {
                return Json(new Tuple<int, string>(1, "请选择要上传的文件"));
            }
        }

        /// <summary>
        /// 文件上传
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult uploadfileForever()
        {
            // Same flow as uploadfile; only the URL prefix key and the storage target differ.
            string saveFullName = null;
            if (HttpContext.Current.Request.Files.Count > 0)
            {
                try
                {
                    HttpPostedFile file = HttpContext.Current.Request.Files[0];

                    var us = new UserSession();
                    string Token = HttpContext.Current.Request.Form.Get("Token");
                    // The token is read from the Token form field, and only internal sessions may
                    // upload.
                    if (!CommonFunctionHelper.ValidSession(Token, out us))
                    {
                        return Json(new Tuple<int, string>(1, string.Format("身份识别错误，请重新登录！")));
                    }

                    // The same Image and pdf validation applies, and SafeFileName again names both
                    // the local and the stored file.
                    var verifyResult = FileUploadSecurityHelper.ValidateFile(file, "Image,pdf");
                    if (!verifyResult.IsValid)
                    {
                        return Json(new Tuple<int, string>(1, verifyResult.ErrorMessage));
                    }

                    string savePath = HttpContext.Current.Server.MapPath("~/Image/");
                    // The public URL prefix is read from the OSSSrvFileVisitUrlForever key; a
                    // blank value throws and yields the generic failure reply.
                    string fileVisitUrlPrefix = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrlForever);
                    if (string.IsNullOrWhiteSpace(fileVisitUrlPrefix))
                    {
                        throw new Exception($"OSSSrvFileVisitUrl 没有配置，请先配置此值");
                    }

                    //文件不存在则新建文件
                    if (!System.IO.Directory.Exists(savePath))
                    {
                        System.IO.Directory.CreateDirectory(savePath);
                    }
                    //文件全路径
                    saveFullName = Path.Combine(savePath, verifyResult.SafeFileName);
                    // The file is written to the ~/Image/ staging folder before upload, as the
                    // upload takes a local path.
                    file.SaveAs(saveFullName);
                    //文件上传到云盘上
                    string fileName = $"FIN_{verifyResult.SafeFileName}";

                    // Endpoint, key id, key secret and bucket name are all read from configuration
                    // on every call, and the bucket key differs from the one used by uploadfile.
                    var endpoint = ConfigHelper.GetConfigValue("endpoint");
                    var accessKeyId = ConfigHelper.GetConfigValue("accessKeyId");
                    var accessKeySecret = ConfigHelper.GetConfigValue("accessKeySecret");
                    var bucketName = ConfigHelper.GetConfigValue("bucketnameforever");

                    // Upload goes through CommonDALHelper with these explicit settings instead of
                    // OSSHelper, so the file lands in the separately configured bucket.
                    bool success = CommonDALHelper.PutObject(fileName, saveFullName, endpoint, accessKeyId, accessKeySecret, bucketName);
                    
                    string savaName = $"{fileVisitUrlPrefix}{fileName}";
                    // The local staging copy is removed whether or not the upload succeeded.
                    if (File.Exists(saveFullName))
                    {
                        fileoperate.DeleteFile(saveFullName);
                    }
                    if (success)
                    {
                        // The reply has the same shape as uploadfile's: 0, a size message in KB
                        // rounded to two places, the FIN_-prefixed key and the full URL.
                        return Json(new Tuple<int, string, string, string>(0, "上传成功:" + Math.Round((double)file.ContentLength / 1024, 2) + "KB", fileName, savaName));
                    }
                    else
                    {
                        return Json(new Tuple<int, string>(1, "上传失败"));
                    }
                }
                catch (Exception)
                {
                    //异常时也要删除本地临时文件
                    if (!string.IsNullOrEmpty(saveFullName) && File.Exists(saveFullName))
                    {
                        // Errors while deleting the staging copy are swallowed so the failure
                        // reply still goes out.
                        try { fileoperate.DeleteFile(saveFullName); } catch { }
                    }
                    return Json(new Tuple<int, string>(1, "上传失败，请联系管理员"));
                }
            }
            else
            {
                return Json(new Tuple<int, string>(1, "请选择要上传的文件"));
            }
        }

        /// <summary>
        /// 查询应收单
        /// </summary>
        /// <param name="v_ReceivableModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceivable(V_ReceivableModel v_ReceivableModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Receivable queries accept internal sessions only and do not pass the session to
                // the DAL.
                if (!CommonFunctionHelper.ValidSession(v_ReceivableModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The whole matching list is loaded and then paged in memory when page and limit
                // are both positive.
                List<V_ReceivableModel> receivableModels = ReceivableDALHelper.QueryReceivable(v_ReceivableModel);
                if (v_ReceivableModel.page > 0 && v_ReceivableModel.limit > 0)
                {
                    hrm.count = receivableModels.Count;
                    // Example: page 2, limit 50 skips 50 rows and takes up to 50; count keeps the
                    // total before slicing.
                    receivableModels = receivableModels.Skip((v_ReceivableModel.page - 1) * v_ReceivableModel.limit).Take(v_ReceivableModel.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = receivableModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询应收单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceivable, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询应收单明细
        /// </summary>
        /// <param name="receivableModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceivableDetail(ReceivableModel receivableModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receivableModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The detail is fetched by the id turned into a string; a null Id becomes an empty
                // string.
                ReceivableModel receivablesModels = ReceivableDALHelper.QueryReceivableDetail($"{receivableModel.Id}");

                hrm.code = HttpResponseCode.Success;
                hrm.data = receivablesModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询应收单明细信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceivable, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 修改应收单
        /// </summary>
        /// <param name="receivableModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyReceivable(ReceivableModel receivableModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receivableModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Modifier and time are stamped from the session and the server clock before the
                // receivable update.
                receivableModel.ModifierId = us.UserId;
                receivableModel.ModifyDate = DateTime.Now.ToString();
                bool success = ReceivableDALHelper.ModifyReceivable(receivableModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改应收单信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改应收单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceivable, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 新增客户授信
        /// </summary>
        /// <param name="customerCredit"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddCustomerCredit(CustomerCredit customerCredit)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerCredit.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The credit model goes to the DAL as received, with no session fields stamped on
                // it and no session passed.
                bool success = WriteOffDALHelper.AddCustomerCredit(customerCredit);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增客户授信额度信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增客户授信额度信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddCustomerCredit, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 修改客户授信
        /// </summary>
        /// <param name="customerCredit"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyCustomerCredit(CustomerCredit customerCredit)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerCredit.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Modifier and time are stamped before the update; the time string uses the
                // server's current culture.
                customerCredit.ModifierId = us.UserId;
                customerCredit.ModifyDate = DateTime.Now.ToString();
                bool success = WriteOffDALHelper.ModifyCustomerCredit(customerCredit);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改客户授信额度信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改客户授信额度信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyCustomerCredit, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 作废客户授信
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelCustomerCredit(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // One DAL call both voids and reverses a void, and it receives the session; a
                // false result gets an explicit failure message.
                bool success = WriteOffDALHelper.CancelCustomerCredit(us,forbiddenModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "作废/反作废失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("作废/反作废失败收款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelCustomerCredit, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询客户授信
        /// </summary>
        /// <param name="customerCredit"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCustomerCredit(V_CustomerCredit customerCredit)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerCredit.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The token is validated again and us reassigned; internal staff whose first staff
                // record has a post containing 销售 get SaleerId set to their own id.
                if (CommonFunctionHelper.ValidSession(customerCredit.Token, out us))
                {
                    var staff = new StaffModel();
                    staff.Id = us.UserId;
                    List<StaffModel> Staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool isSaler = false;
                    if (Staffs != null && Staffs.Count > 0)
                    {
                        for (int i = 0; i < Staffs[0].Post.Count; i++)
                        {
                            if (Staffs[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaler = true;
                                break;
                            }
                        }
                    }
                    if (isSaler)
                    {
                        customerCredit.SaleerId = us.UserId;
                    }
                }

                // The credit query receives both the filter and the session, then the list is
                // paged in memory as in the other list queries.
                List<V_CustomerCredit> customerCredits = WriteOffDALHelper.QueryCustomerCredit(customerCredit,us);
                if (customerCredit.page > 0 && customerCredit.limit > 0)
                {
                    hrm.count = customerCredits.Count;
                    customerCredits = customerCredits.Skip((customerCredit.page - 1) * customerCredit.limit).Take(customerCredit.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = customerCredits;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询应客户授信额度失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryCustomerCredit, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询客户授信详细
        /// </summary>
        /// <param name="customerCredit"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCustomerCreditDetail(V_CustomerCredit customerCredit)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerCredit.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // A null Id becomes 0 through GetValueOrDefault before the detail lookup.
                V_CustomerCredit customerCredits = WriteOffDALHelper.QueryCustomerCreditDetail(customerCredit.Id.GetValueOrDefault());

                hrm.code = HttpResponseCode.Success;
                hrm.data = customerCredits;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询应客户授信额度失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryCustomerCredit, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询手工核销数据
        /// </summary>
        /// <param name="v_WriteOffModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWriteOffData(V_WriteOffModel v_WriteOffModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Write-off data may be read with internal or external tokens.
                if (!CommonFunctionHelper.ValidSession(v_WriteOffModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(v_WriteOffModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                UserSession us2 = new UserSession();
                // External callers naming a CustomerId must name their own session UserId;
                // otherwise the illegal-parameter reply is returned.
                if (v_WriteOffModel.CustomerId != null && CommonFunctionHelper.ExternalValidSession(v_WriteOffModel.Token, out us2))
                {
                    if (StringHelper.ToLong(v_WriteOffModel.CustomerId) != us.UserId)
                    {
                        hrm.msg = string.Format("非法请求参数CustomerId！");
                        return Json(hrm);
                    }
                }
                // Customer id is passed as a string (empty when null), together with FormNO and
                // free-text Keywords.
                List<V_WriteOffModel> v_WriteOffModels = WriteOffDALHelper.QueryWriteOffData($"{v_WriteOffModel.CustomerId}", v_WriteOffModel.FormNO, v_WriteOffModel.Keywords);
                if (v_WriteOffModel.page > 0 && v_WriteOffModel.limit > 0)
                {
                    hrm.count = v_WriteOffModels.Count;
                    // Paging is the same one-based in-memory slice; example: page 1, limit 15
                    // returns the first 15 rows with count holding the full total.
                    v_WriteOffModels = v_WriteOffModels.Skip((v_WriteOffModel.page - 1) * v_WriteOffModel.limit).Take(v_WriteOffModel.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = v_WriteOffModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询手工核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWriteOff, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询手工核销数据
        /// </summary>
        /// <param name="v_WriteOffModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWaterListData(V_WriteOffModel v_WriteOffModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WriteOffModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(v_WriteOffModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                UserSession us2 = new UserSession();
                if (v_WriteOffModel.CustomerId != null && CommonFunctionHelper.ExternalValidSession(v_WriteOffModel.Token, out us2))
                {
                    if (StringHelper.ToLong(v_WriteOffModel.CustomerId) != us.UserId)
                    {
                        hrm.msg = string.Format("非法请求参数CustomerId！");
                        return Json(hrm);
                    }
                }
                // LoginCompany is set from the request URL before the query, which receives the
                // session as its last argument.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Returns water-list rows for the customer and FormNO without paging; the whole
                // list goes out.
                List<WaterListModel> v_WriteOffModels = WriteOffDALHelper.QueryWaterListData($"{v_WriteOffModel.CustomerId}", v_WriteOffModel.FormNO,us);
                hrm.code = HttpResponseCode.Success;
                hrm.data = v_WriteOffModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询手工核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWriteOff, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 手工核销
        /// </summary>
        /// <param name="writeOffByManualModel"></param>
        /// <returns></returns>
        public IHttpActionResult WriteOffByManual(WriteOffByManualModel writeOffByManualModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Manual write-off accepts internal or external tokens. There is no verb attribute
                // here, and Web API's naming convention then accepts POST for an action whose name
                // does not start with a verb.
                if (!CommonFunctionHelper.ValidSession(writeOffByManualModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(writeOffByManualModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // LoginCompany is set from the request URL before the branch below, which depends
                // on it.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool success = false;
                // When the company resolved from the URL equals one specific name, the _LY
                // write-off routine runs; every other company uses the general one. Both receive
                // the same session and model.
                if (us.LoginCompany == "蓝翼")
                {
                    success = WriteOffDALHelper.WriteOffByManual_LY(us, writeOffByManualModel);
                }
                else
                    success = WriteOffDALHelper.WriteOffByManual(us, writeOffByManualModel);
                   
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    // A false result gets an explicit failure message, so the caller can tell a
                    // refused write-off from an unset reply.
                    hrm.msg = "手工核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("手工核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.WriteOffByManual, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 手工核销
        /// </summary>
        /// <param name="writeOffByManualModel"></param>
        /// <returns></returns>
        public IHttpActionResult WriteOffByManual_LY(WriteOffByManualModel writeOffByManualModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(writeOffByManualModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(writeOffByManualModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // This action skips the company branch and always calls the _LY write-off routine,
                // whatever company the URL resolves to.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool success = WriteOffDALHelper.WriteOffByManual_LY(us, writeOffByManualModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "手工核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("手工核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.WriteOffByManual, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询核销记录
        /// </summary>
        /// <param name="v_WriteOffRecordsModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWriteOffRecords(V_WriteOffRecordsModel v_WriteOffRecordsModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WriteOffRecordsModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The token is validated again and us reassigned; staff with a post containing 销售
                // get SaleerId set to their own id before the records query.
                if (CommonFunctionHelper.ValidSession(v_WriteOffRecordsModel.Token, out us))
                {
                    var staff = new StaffModel();
                    staff.Id = us.UserId;
                    List<StaffModel> Staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool isSaler = false;
                    if (Staffs != null && Staffs.Count > 0)
                    {
                        for (int i = 0; i < Staffs[0].Post.Count; i++)
                        {
                            if (Staffs[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaler = true;
                                break;
                            }
                        }
                    }
                    if (isSaler)
                    {
                        v_WriteOffRecordsModel.SaleerId = us.UserId;
                    }
                }

                // The records query gets the session and filter, and paging is the same in-memory
                // slice used elsewhere.
                List<V_WriteOffRecordsModel> v_WriteOffRecordsModels = WriteOffDALHelper.QueryWriteOffRecords(us,v_WriteOffRecordsModel);
                if (v_WriteOffRecordsModel.page > 0 && v_WriteOffRecordsModel.limit > 0)
                {
                    hrm.count = v_WriteOffRecordsModels.Count;
                    v_WriteOffRecordsModels = v_WriteOffRecordsModels.Skip((v_WriteOffRecordsModel.page - 1) * v_WriteOffRecordsModel.limit).Take(v_WriteOffRecordsModel.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = v_WriteOffRecordsModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询核销记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWriteOffRecords, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 反核销
        /// </summary>
        /// <param name="batchOperateById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelWriteOff(BatchOperateById batchOperateById)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // LoginCompany is set before reversing the write-offs listed in batchOperateById;
                // the DAL handles the whole batch in one call and reports one boolean.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool success = WriteOffDALHelper.CancelWriteOff(us,batchOperateById);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "反核销成功！";
                }
                else
                {
                    hrm.msg = "反核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("反核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelWriteOff, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询交易记录
        /// </summary>
        /// <param name="transactionRecords"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryTransactionRecords(TransactionRecordsModel transactionRecords)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Transaction records are for external sessions only; an internal staff token gets
                // the identity error.
                if (!CommonFunctionHelper.ExternalValidSession(transactionRecords.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                UserSession us2 = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(transactionRecords.Token, out us2))
                {
                    // A CustomerId other than the session's UserId is refused; a null CustomerId
                    // is allowed through.
                    if (transactionRecords.CustomerId!=null&& StringHelper.ToLong(transactionRecords.CustomerId) != us.UserId)
                    {
                        hrm.msg = string.Format("非法请求参数CustomerId！");
                        return Json(hrm);
                    }
                }

                // The customer id is then forced to the caller's own UserId, so every query
                // returns the caller's own transactions only.
                transactionRecords.CustomerId = us.UserId;
                List<TransactionRecordsModel> transactionRecordss = ReceiptDALHelper.QueryTransactionRecords(transactionRecords);
                
                hrm.code = HttpResponseCode.Success;
                hrm.data = transactionRecordss;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询交易记录数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryWriteOff, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 删除收款记录-从客户PC上才可以删除
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteReceipt(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Deletion accepts internal or external tokens; external callers naming a
                // CustomerId must name their own UserId.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                UserSession us2 = new UserSession();
                if (receiptModel.CustomerId != null && CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us2))
                {
                    if (StringHelper.ToLong(receiptModel.CustomerId) != us.UserId)
                    {
                        hrm.msg = string.Format("非法请求参数CustomerId！");
                        return Json(hrm);
                    }
                }
                // The deleting user is recorded as ModifierId before the DAL call; a false result
                // gets an explicit failure message.
                receiptModel.ModifierId = us.UserId;
                bool success = ReceiptDALHelper.DeleteReceipt(receiptModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "删除成功！";
                }
                else
                {
                    hrm.msg = "删除失败，请联系管理员";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("删除收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.DeleteReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-查询收款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryAgentReceipt(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Agent receipts are queried with the session and paged in memory; there is no
                // ownership or salesperson narrowing in this action.
                List<ReceiptModel> receiptModels = ReceiptDALHelper.QueryAgentReceipt(us, receiptModel);
                if (receiptModel.page > 0 && receiptModel.limit > 0)
                {
                    hrm.count = receiptModels.Count;
                    receiptModels = receiptModels.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = receiptModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询代理费用记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 新增收款账户信息
        /// </summary>
        /// <param name="bankAccountModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddBankAccount(BankAccountModel bankAccountModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(bankAccountModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The creator is stamped from the session before the bank account is inserted.
                bankAccountModel.CreaterId = us.UserId;
                bool success = ReceiptDALHelper.AddBankAccount(bankAccountModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增银行账户信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增银行账户信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 修改银行账户信息
        /// </summary>
        /// <param name="bankAccountModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyBankAccount(BankAccountModel bankAccountModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(bankAccountModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Modifier and time are stamped before the bank account update.
                bankAccountModel.ModifierId = us.UserId;
                bankAccountModel.ModifyDate = DateTime.Now.ToString();
                bool success = ReceiptDALHelper.ModifyBankAccount(bankAccountModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改地址信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改地址信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 删除银行账户信息
        /// </summary>
        /// <param name="batchOperateById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteBankAccount(BatchOperateById batchOperateById)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The DAL deletes the accounts listed by id. A false result is reported as the
                // case where an account still has linked top-up records.
                bool success = ReceiptDALHelper.DeleteBankAccount(batchOperateById);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "删除银行账户信息成功！";
                }
                else
                {
                    hrm.msg = "删除银行账户信息失败，有关联充值记录的账户不可删除！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("删除银行账户信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.DeleteBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询银行账户信息
        /// </summary>
        /// <param name="bankAccountModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryBankAccount(BankAccountModel bankAccountModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            // isExternal records whether the token only validated as an external session; it
            // decides what session the query gets.
            bool isExternal = false;
            try
            {
                if (!CommonFunctionHelper.ValidSession(bankAccountModel.Token, out userSession))
                {
                    isExternal = true;
                    // An external check runs only after the internal one fails; if both fail, the
                    // identity error is returned.
                    if (!CommonFunctionHelper.ExternalValidSession(bankAccountModel.Token, out userSession))
                    {
                        hrm.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(hrm);
                    }
                }

                // An external caller whose CompanyIds is anything but the exact string "1" has the
                // session dropped to null before the query. Internal callers and external callers
                // with "1" keep it, with LoginCompany set from the URL.
                if (isExternal&& bankAccountModel.CompanyIds!= "1")
                {
                    userSession = null;
                }
                else
                {
                    userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                }
                

                // The query receives the filter and the possibly-null session, then the list is
                // paged in memory.
                List<BankAccountModel> bankAccountModels = ReceiptDALHelper.QueryBankAccount(bankAccountModel, userSession);
                if (bankAccountModel.page > 0 && bankAccountModel.limit > 0)
                {
                    hrm.count = bankAccountModels.Count;
                    bankAccountModels = bankAccountModels.Skip((bankAccountModel.page - 1) * bankAccountModel.limit).Take(bankAccountModel.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = bankAccountModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询银行账户失败：{0}！", ex.Message);
                // The log call gets userSession, which is null when the external branch dropped it
                // above.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 核销订单
        /// </summary>
        /// <param name="writeOffByManualModel"></param>
        /// <returns></returns>
        public IHttpActionResult UsedCouponWriteoffWaybill(WriteOffByManualModel writeOffByManualModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(writeOffByManualModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(writeOffByManualModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Coupon write-off on waybills accepts internal or external tokens and passes the
                // session to the DAL; there is no verb attribute on this action.
                bool success = WriteOffDALHelper.UsedCouponWriteoffWaybill(us, writeOffByManualModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("核销失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.WriteOffByManual, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 订单每一次使用优惠金额
        /// </summary>
        /// <param name="writeOffByManualModel"></param>
        /// <returns></returns>
        public IHttpActionResult WaybillUsedCoupon(WriteOffByManualModel writeOffByManualModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(writeOffByManualModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(writeOffByManualModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Records one use of a discount on a waybill. The session is only checked here and
                // is not passed to the DAL.
                bool success = WriteOffDALHelper.WaybillUsedCoupon(writeOffByManualModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "优惠券使用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("优惠券使用失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.WriteOffByManual, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 订单取消使用优惠券
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        public IHttpActionResult WaybillCancelUsedCoupon(WayBillModel wayBillModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Undoes coupon use for the given waybill model; as with WaybillUsedCoupon, the
                // session only gates the call.
                bool success = WriteOffDALHelper.WaybillCancelUsedCoupon(wayBillModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "优惠券取消使用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("优惠券取消使用失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.WriteOffByManual, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        #region 支出记录

        /// <summary>
        /// 新增支出数据
        /// </summary>
        /// <param name="expenditureModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddExpenditure(ExpenditureModel expenditureModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expenditureModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The creator is stamped from the session before the expenditure is inserted; this
                // catch writes no error log.
                expenditureModel.CreaterId = us.UserId;
                bool success = WriteOffDALHelper.AddExpenditure(expenditureModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增支出信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增支出信息失败：{0}！", ex.Message);
            }

            return Json(hrm);
        }


        /// <summary>
        /// 修改支出数据
        /// </summary>
        /// <param name="expenditureModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyExpenditure(ExpenditureModel expenditureModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expenditureModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Modifier and time are stamped before the expenditure update; this catch writes
                // no error log.
                expenditureModel.ModifierId = us.UserId;
                expenditureModel.ModifyDate = DateTime.Now.ToString();
                bool success = WriteOffDALHelper.ModifyExpenditure(expenditureModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改支出信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改支出信息失败：{0}！", ex.Message);
            }

            return Json(hrm);
        }


        /// <summary>
        /// 作废支出记录
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WriteOffExpenditure(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The shared WriteOff routine is pointed at the expenditure table by name, and it
                // receives the session and the ForbiddenModel that says which records to mark.
                bool success = CommonFunctionDALHelper.WriteOff(us, DBTableName.Expenditure, forbiddenModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "核销/反核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("核销/反核销失败支出记录：{0}！", ex.Message);
                // The log type here is a literal description string instead of an ErrorLogType
                // member.
                CommonController.WriteErroLog(us, "核销/反核销支出记录", "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 运单-锁定账单
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult LockWayBill(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Locking and unlocking waybills share one DAL call chosen by the ForbiddenModel
                // contents; a false result gets an explicit failure message.
                bool success = CommonFunctionDALHelper.LockWayBill(us, forbiddenModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
                else
                {
                    hrm.msg = "锁定/反锁定失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("锁定/反锁定失败记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, "锁定/反锁定记录", "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 删除支出记录
        /// </summary>
        /// <param name="expenditureModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteExpenditure(ExpenditureModel expenditureModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expenditureModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The expenditure model is passed to the delete call as received; a false result
                // gets an explicit failure message.
                bool success = WriteOffDALHelper.DeleteExpenditure(expenditureModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "删除成功！";
                }
                else
                {
                    hrm.msg = "删除失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("失败信息：{0}", ex.Message);
                CommonController.WriteErroLog(us, "删除支出记录", "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询支出记录
        /// </summary>
        /// <param name="expenditureModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpenditure(ExpenditureModel expenditureModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Expenditure queries accept internal or external tokens; the session goes to the
                // DAL, then the list is paged in memory.
                if (!CommonFunctionHelper.ValidSession(expenditureModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(expenditureModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                List<ExpenditureModel> expenditureModels = WriteOffDALHelper.QueryExpenditure(us, expenditureModel);
                if (expenditureModel.page > 0 && expenditureModel.limit > 0)
                {
                    hrm.count = expenditureModels.Count;
                    expenditureModels = expenditureModels.Skip((expenditureModel.page - 1) * expenditureModel.limit).Take(expenditureModel.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = expenditureModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询支出记录信息失败：{0}！", ex.Message);
                // Failures are logged under the QueryReceipt error type.
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        #endregion

        #region 代理收款

        /// <summary>
        /// 代理收款
        /// </summary>
        /// <param name="waybillAgencyCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WaybillAgencyCollection(WaybillAgencyCollectionModel waybillAgencyCollectionModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillAgencyCollectionModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // LoginCompany is set from the request URL before the agency collection runs, and
                // the DAL receives the session as its second argument.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool success = WriteOffDALHelper.WaybillAgencyCollection(waybillAgencyCollectionModel,us);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "代理收款成功！";
                }
            }
            catch (Exception ex)
            {
                // This catch only sets the message and writes no error log.
                hrm.msg = string.Format("代理收款失败：{0}！", ex.Message);
            }

            return Json(hrm);
        }

        /// <summary>
        /// 新增银行账户名信息
        /// </summary>
        /// <param name="bankAccountModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddBankAccountStatement(BankAccountStatementModel bankAccountModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(bankAccountModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // The creator is stamped from the session before the account-name record is
                // inserted.
                bankAccountModel.CreaterId = us.UserId;
                bool success = ReceiptDALHelper.AddBankAccountStatement(bankAccountModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增银行账户信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增银行账户信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 修改银行账户信息
        /// </summary>
        /// <param name="bankAccountModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyBankAccountStatement(BankAccountStatementModel bankAccountModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(bankAccountModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Modifier and time are stamped before the account-name update.
                bankAccountModel.ModifierId = us.UserId;
                bankAccountModel.ModifyDate = DateTime.Now.ToString();
                bool success = ReceiptDALHelper.ModifyBankAccountStatement(bankAccountModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改地址信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改地址信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 删除银行账户信息
        /// </summary>
        /// <param name="batchOperateById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteBankAccountStatement(BatchOperateById batchOperateById)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Deletes the listed account-name records; with a false result there is no else
                // branch, so code stays Fail with msg unset.
                bool success = ReceiptDALHelper.DeleteBankAccountStatement(batchOperateById);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "删除银行账户信息成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("删除银行账户信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.DeleteBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 反核销对账
        /// </summary>
        /// <param name="batchOperateById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelReconciliation(BatchOperateById batchOperateById)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Reverses reconciliation for the listed ids, with the session passed to the DAL;
                // LoginCompany is not set here.
                bool success = ReceiptDALHelper.CancelReconciliation(us, batchOperateById);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelReconciliation, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 查询银行账户--姓名
        /// </summary>
        /// <param name="bankAccountModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryBankAccountStatement(BankAccountStatementModel bankAccountModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            bool isExternal = false;
            try
            {
                if (!CommonFunctionHelper.ValidSession(bankAccountModel.Token, out us))
                {
                    isExternal = true;
                    if (!CommonFunctionHelper.ExternalValidSession(bankAccountModel.Token, out us))
                    {
                        hrm.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(hrm);
                    }
                }
                // Any caller that validated only as external gets a null session for this query;
                // no CompanyIds exception applies, unlike QueryBankAccount.
                if (isExternal)
                {
                    us = null;
                }
                List<BankAccountStatementModel> bankAccountModels = ReceiptDALHelper.QueryBankAccountStatement(bankAccountModel, us);
                if (bankAccountModel.page > 0 && bankAccountModel.limit > 0)
                {
                    hrm.count = bankAccountModels.Count;
                    bankAccountModels = bankAccountModels.Skip((bankAccountModel.page - 1) * bankAccountModel.limit).Take(bankAccountModel.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = bankAccountModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询银行账户失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryBankAccount, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 代理收款--取消代理收款
        /// </summary>
        /// <param name="waybillAgencyCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelProxyBilling(WaybillAgencyCollectionModel waybillAgencyCollectionModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillAgencyCollectionModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // LoginCompany is set before cancelling agency collection, and the DAL receives
                // the session; this catch writes no error log.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool success = WriteOffDALHelper.CancelProxyBilling(waybillAgencyCollectionModel,us);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "取消代理收款成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("取消代理收款失败：{0}！", ex.Message);
            }

            return Json(hrm);
        }
        #endregion

        #region 客户联系

        /// <summary>
        /// 收款-新增付款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddReceiptReceivable(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // As in AddReceipt, a missing or non-positive CompanyId falls back to the
                // session's company.
                if (receiptModel?.CompanyId == null || receiptModel?.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }
                receiptModel.CreaterId = us.UserId;
                // This receivable-side insert passes the session to the DAL along with the model,
                // which AddReceipt does not.
                bool success = ReceiptDALHelper.AddReceiptReceivable(receiptModel,us);
               
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "新增收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("新增收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 余额核销
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BalanceWriteOff(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // CompanyId falls back to the session company when missing or non-positive, and
                // the creator is stamped before the balance write-off.
                if (receiptModel?.CompanyId == null || receiptModel?.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }
                receiptModel.CreaterId = us.UserId;
                // The balance write-off runs in one DAL call that receives both the model and the
                // session.
                bool success = ReceiptDALHelper.BalanceWriteOff(receiptModel, us);

                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 余额核销客户端
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BalanceWriteOffWithClient(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Same defaults as BalanceWriteOff; the work is handed to the client-side variant
                // of the DAL routine.
                if (receiptModel?.CompanyId == null || receiptModel?.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }
                receiptModel.CreaterId = us.UserId;
                bool success = ReceiptDALHelper.BalanceWriteOffWithClient(receiptModel, us);

                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "操作成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 修改收款-修改收款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyReceiptReceivable(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                if (receiptModel?.CompanyId == null || receiptModel?.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }
                // On this modify path the caller is recorded as CreaterId, not ModifierId, and no
                // modify time is stamped here.
                receiptModel.CreaterId = us.UserId;
                bool success = ReceiptDALHelper.ModifyReceiptReceivable(receiptModel, us);

                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改收款单成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改收款单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-查询收款信息
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceiptReceivable(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Only internal staff are narrowed. Here the post name must exactly equal 销售员,
                // unlike the substring test on staff posts used by QueryReceipt.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out _))
                {
                    if (us.PostName == "销售员")
                    {
                        receiptModel.SaleerId = us.UserId;
                    }
                }

                // The query receives the session and filter, then the list is paged in memory.
                List<ReceiptModel> receiptModels = ReceiptDALHelper.QueryReceiptReceivable(us,receiptModel);
                if (receiptModel.page > 0 && receiptModel.limit > 0)
                {
                    hrm.count = receiptModels.Count;
                    receiptModels = receiptModels.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList();
                }
                hrm.code = HttpResponseCode.Success;
                hrm.data = receiptModels;
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询收款记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.QueryReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 批量审核
        /// </summary>
        /// <param name="auditReceiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchDeAuditReceiptReceivable(AuditReceiptModel auditReceiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(auditReceiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Batch de-audit uses the seven-post list, compared exactly, and checks it once
                // before any record is processed.
                if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司" && us.PostName != "财务—Lena" && us.PostName != "财务—Owen" && us.PostName != "财务—Rita")
                {
                    throw new Exception("您没有反审核的权限！！！");
                }
                foreach (string id in auditReceiptModel.IdCollection)
                {
                    // Each id is parsed with long.Parse and the record is re-read by id and
                    // FormNO. A bad id or missing record throws into the outer catch, which ends
                    // the loop and keeps earlier messages.
                    ReceiptModel receiptModel = ReceiptDALHelper.QueryReceipt(us,new ReceiptModel { Id = long.Parse(id), FormNO = auditReceiptModel.FormNO }).FirstOrDefault();

                    // The de-audit model copies the stored id, currency, customer and FormNO; only
                    // AuditStatus comes from the request. The caller's company and id are stamped
                    // as CompanyId and CreaterId.
                    ReceiptModel model = new ReceiptModel
                    {
                        Id = receiptModel.Id,
                        AuditStatus = auditReceiptModel.AuditStatus.ToString(),
                        CurrencyId = receiptModel.CurrencyId,
                        CustomerId = receiptModel.CustomerId,
                        FormNO = receiptModel.FormNO
                    };
                    model.CompanyId = us.Company;
                    model.CreaterId = us.UserId;
                    bool success = false;
                    string errMsg = "";
                    // The per-record try keeps one failure from stopping the batch; its message is
                    // kept in errMsg and appended after the failure suffix.
                    try
                    {
                        success = ReceiptDALHelper.DeAuditReceiptReceivable(us, model);
                    }
                    catch (Exception ex)
                    {
                        errMsg= ex.Message;
                    }
                    // As in the other batches, the code turns Success once any record succeeds,
                    // and msg collects one line per record in id order.
                    if (success)
                    {
                        hrm.code = HttpResponseCode.Success;
                        hrm.msg = hrm.msg + receiptModel.Number + "审核成功！";
                    }
                    else
                    {
                        hrm.msg = hrm.msg + receiptModel.Number + "审核失败！"+ errMsg;
                    }
                }
            }
            catch (Exception ex)
            {
                hrm.msg += string.Format("审核失败收款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-反审核
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeAuditReceiptReceivable(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // A customer id of at least 1 is required, the same rule as DeAuditReceipt.
                if (receiptModel == null || receiptModel.CustomerId == null || receiptModel.CustomerId < 1)
                {
                    throw new Exception("反审核必须传入客户Id!");
                }
                // The token is validated again and us reassigned, and the seven-post list is
                // enforced; no balance or serial-number check runs on this path.
                if (CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    bool isChecker = false;
                    if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司" && us.PostName != "财务—Lena" && us.PostName != "财务—Owen" && us.PostName != "财务—Rita")
                    {
                        isChecker = true;
                    }
                    if (isChecker)
                    {
                        throw new Exception("您没有反审核的权限！！！");
                    }
                }
                receiptModel.ModifierId = us.UserId;
                receiptModel.ModifyDate = DateTime.Now.ToString();
                // LoginCompany is set from the request URL before the de-audit DAL call, which
                // receives the session.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool success = ReceiptDALHelper.DeAuditReceiptReceivable(us, receiptModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "反审核收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("反审核收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }

        /// <summary>
        /// 批量审核
        /// </summary>
        /// <param name="auditReceiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchAuditReceiptReceivable(AuditReceiptModel auditReceiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(auditReceiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // Batch audit on the receivable side allows only the four admin and finance posts,
                // checked once for the whole batch.
                if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司")
                {
                    throw new Exception("您没有审核的权限！！！");
                }
                foreach (string id in auditReceiptModel.IdCollection)
                {
                    // Each id is parsed and its record re-read by id and FormNO; a bad id or
                    // missing record ends the loop in the outer catch.
                    ReceiptModel receiptModel = ReceiptDALHelper.QueryReceipt(us,new ReceiptModel { Id = long.Parse(id), FormNO = auditReceiptModel.FormNO }).FirstOrDefault();

                    // The audit model takes id, currency, customer and FormNO from the stored
                    // record and AuditStatus from the request, then gets the caller's company and
                    // id.
                    ReceiptModel model = new ReceiptModel
                    {
                        Id = receiptModel.Id,
                        AuditStatus = auditReceiptModel.AuditStatus.ToString(),
                        CurrencyId = receiptModel.CurrencyId,
                        CustomerId = receiptModel.CustomerId,
                        FormNO = receiptModel.FormNO,
                    };
                    model.CompanyId = us.Company;
                    model.CreaterId = us.UserId;
                    bool success = false;
                    string errMsg = "";
                    try
                    {
                        success = ReceiptDALHelper.AuditReceiptReceivable(model, us);
                    }
                    catch (Exception ex)
                    {
                        errMsg = ex.Message;
                    }
                    // Any single success sets the code to Success; failures append the record
                    // number, the failure suffix and the captured exception text.
                    if (success)
                    {
                        hrm.code = HttpResponseCode.Success;
                        hrm.msg = hrm.msg + receiptModel.Number + "审核成功！";
                    }
                    else
                    {
                        hrm.msg = hrm.msg + receiptModel.Number + "审核失败！" + errMsg;
                    }
                }


            }
            catch (Exception ex)
            {
                hrm.msg += string.Format("审核失败收款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.CancelReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AuditReceiptReceivable(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // External tokens pass validation here, but the four-post check below still
                // applies to whatever PostName the resolved session carries.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us) && !CommonFunctionHelper.ExternalValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                if (us.PostName != "管理员" && us.PostName != "财务" && us.PostName != "代理管理员" && us.PostName != "分公司")
                {
                    throw new Exception("您没有审核的权限！！！");
                }
                // CompanyId falls back to the session company when missing or non-positive, and
                // the caller is stamped as CreaterId before the audit.
                if (receiptModel?.CompanyId == null || receiptModel?.CompanyId <= 0)
                {
                    receiptModel.CompanyId = us.Company;
                }
                receiptModel.CreaterId = us.UserId;
                // Argument order here is model first, then session, the same as the batch
                // variant's call.
                bool success = ReceiptDALHelper.AuditReceiptReceivable(receiptModel, us);

                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "修改收款单成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("修改收款单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.AddReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }


        /// <summary>
        /// 收款-反审核
        /// </summary>
        /// <param name="receiptModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult Customer_DeAuditReceiptReceivable(ReceiptModel receiptModel)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // This de-audit variant requires an internal session but applies no post check and
                // no customer-id requirement before the DAL call.
                if (!CommonFunctionHelper.ValidSession(receiptModel.Token, out us))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // LoginCompany, modifier and modify time are all set before the call, because the
                // DAL receives both the session and the stamped model.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                receiptModel.ModifierId = us.UserId;
                receiptModel.ModifyDate = DateTime.Now.ToString();
                bool success = ReceiptDALHelper.Customer_DeAuditReceiptReceivable(us, receiptModel);
                if (success)
                {
                    hrm.code = HttpResponseCode.Success;
                    hrm.msg = "反审核收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("反审核收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(us, ErrorLogType.ModifyReceipt, "", false, ex.GetExceptionMessage());
            }

            return Json(hrm);
        }
        #endregion
    }
}
