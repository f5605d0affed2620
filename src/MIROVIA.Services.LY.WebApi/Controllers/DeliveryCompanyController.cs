/*
 * Exposes a Web API controller for delivery-company money and delivery work: receipt records (add,
 * edit, query, void, audit, reverse audit), write-off records, balances, manual write-off and its
 * reversal, driver delivery notices (query, edit, check in and out, import, batch state, delete
 * and driver transfer, summary, shelving), and batch assignment of delivery companies. Each action
 * follows the same path: it builds a response that starts as Fail, validates the request token
 * into a UserSession, calls one DeliveryCompanyDALHelper method, and switches to Success only on a
 * true, non-null or non-throwing result. Exceptions are caught, their message is returned in msg,
 * and the full detail goes to CommonController.WriteErroLog. List queries come back whole from the
 * DAL and are paged in memory here.
 */
#region 引用命名空间

using Newtonsoft.Json;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;

using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using System.Net.Mail;
using System.Security.Cryptography;

using System.Web.Hosting;
using static System.Net.WebRequestMethods;
using file = System.IO.File;
using MIROVIA.Services.LY.DAL;

#endregion 引用命名空间

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Holds no fields, so every action is independent and stateless between requests. Each action
    /// returns its HttpResponseModel through Json(result), so the outcome is signalled by
    /// result.code and result.msg rather than by the HTTP status code.
    /// </summary>
    public class DeliveryCompanyController : ApiController
    {

        #region 收款

        /// <summary>
        /// 新增收款记录
        /// </summary>
        /// <param name="receiptDeliveryModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddReceiptDelivery(ReceiptDeliveryModel receiptDeliveryModel)
        {
            // The response starts as Fail, so every path that never reaches the success branch
            // reports failure. That covers a rejected token, a false result from the DAL and a
            // caught exception.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            // The session object exists before the try block so the catch block can always pass it
            // to WriteErroLog, even when the failure happens before validation fills it in.
            UserSession userSession = new UserSession();

            try
            {
                // ExternalValidSession runs only when ValidSession fails, and its out value then
                // replaces userSession. The request is refused only when both checks fail. A null
                // body makes the Token access throw, and that exception ends in the catch block as
                // a failure.
                if (!CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession)
                   && !CommonFunctionHelper.ExternalValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The creator id comes from the validated session, not from the request body, so
                // the stored creator is the authenticated user whatever the client sends.
                receiptDeliveryModel.CreaterId = userSession.UserId;

                // When the DAL returns false, no message is assigned here, so the client gets code
                // Fail with whatever msg the response model holds by default.
                bool succeed = DeliveryCompanyDALHelper.AddReceiptDelivery(receiptDeliveryModel);
                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "新增派送公司收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message reaches the client. The fuller text from GetExceptionMessage is
                // written to the error log under the AddReceipt type.
                result.msg = string.Format("新增派送公司收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 编辑收款记录
        /// </summary>
        /// <param name="receiptDeliveryModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyReceiptDelivery(ReceiptDeliveryModel receiptDeliveryModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Editing accepts only an internal session. Unlike add and query, there is no
                // ExternalValidSession fallback here.
                if (!CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                receiptDeliveryModel.ModifierId = userSession.UserId;
                // The modify date is stored as a string from DateTime.Now.ToString(), so its
                // format follows the server's local time and current culture.
                receiptDeliveryModel.ModifyDate = DateTime.Now.ToString();
                bool succeed = DeliveryCompanyDALHelper.ModifyReceiptDelivery(receiptDeliveryModel);
                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改派送公司收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("修改派送公司收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 查询收款记录
        /// </summary>
        /// <param name="receiptDeliveryModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceiptDelivery(ReceiptDeliveryModel receiptDeliveryModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession)
                   && !CommonFunctionHelper.ExternalValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The session is passed along with the filter model, and the DAL returns the full
                // matching list, which is sliced below.
                List<ReceiptDeliveryModel> list = DeliveryCompanyDALHelper.QueryReceiptDelivery(userSession, receiptDeliveryModel);

                #region 分页

                // Paging applies only when page and limit are both positive. For example, page 3
                // with limit 20 skips 40 rows and takes up to 20, giving rows 41–60. With page 0
                // or limit 0, the whole list is returned and count is not set here.
                if (receiptDeliveryModel.page > 0 && receiptDeliveryModel.limit > 0)
                {
                    // The count is taken before slicing, so it is the total number of matches and
                    // the client can work out the page count from it.
                    result.count = list.Count;
                    list = list.Skip((receiptDeliveryModel.page - 1) * receiptDeliveryModel.limit).Take(receiptDeliveryModel.limit).ToList();
                }

                #endregion 分页

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询收款记录信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 作废/反作废收款记录
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelReceiptDelivery(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Voiding and un-voiding share this one DAL call, which gets the whole
                // ForbiddenModel plus the session. Only internal sessions are accepted.
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                bool succeed = DeliveryCompanyDALHelper.CancelReceiptDelivery(userSession, forbiddenModel);
                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "操作成功！";
                }
                else
                {
                    // Unlike add and edit, a false result here gets an explicit failure message
                    // asking the user to contact an administrator.
                    result.msg = "作废/反作废失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("作废/反作废失败收款记录：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.CancelReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }


        /// <summary>
        /// 审核
        /// </summary>
        /// <param name="receiptDeliveryModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AuditReceiptDelivery(ReceiptDeliveryModel receiptDeliveryModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Auditing first requires a valid internal session; external sessions are not
                // tried.
                if (!CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // A null or zero amount is refused before anything is written. Negative amounts
                // are not refused by this check.
                if (receiptDeliveryModel.Amount == null || receiptDeliveryModel.Amount == 0)
                {
                    throw new Exception("审核的金额必须不可等于0!");
                }
                // A delivery-company id of at least 1 is required. A null or non-positive id
                // throws, and the catch block turns that into a failure response.
                if (receiptDeliveryModel == null || receiptDeliveryModel.DeliveryId == null || receiptDeliveryModel.DeliveryId < 1)
                {
                    throw new Exception("反审核必须传入客户Id!");
                }

                #region 当前登录用户

                // The role check runs inside a second ValidSession call, which also reloads
                // userSession through its out parameter before PostName is read.
                if (CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    bool postInsufficient = false;

                    // Only a PostName of exactly "管理员", "财务" or "代理管理员" may audit. Every other
                    // post, including an empty one, sets the denial flag.
                    if (userSession.PostName != "管理员" && userSession.PostName != "财务" && userSession.PostName != "代理管理员")
                    {
                        postInsufficient = true;
                    }

                    // This is an extra host-based restriction. If the lowercased full request URI
                    // contains "partner-host", only "管理员" may audit. For example, a "财务" user who
                    // passes the role check above is still refused when calling through a URI
                    // containing Partner-Host, because the comparison is made after ToLower.
                    if (base.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("partner-host") && userSession.PostName != "管理员")
                    {
                        postInsufficient = true;
                    }

                    // Both rules feed one flag, so either denial ends in the same exception
                    // message, which the catch block returns as msg.
                    if (postInsufficient)
                    {
                        throw new Exception("您没有审核的权限！！！");
                    }
                }

                #endregion 当前登录用户

                // The modifier and the modify time are stamped from the session and the server
                // clock just before the audit is written, overriding any values the client sent.
                receiptDeliveryModel.ModifierId = userSession.UserId;
                receiptDeliveryModel.ModifyDate = DateTime.Now.ToString();
                // The session is passed to the DAL along with the model. A false result leaves
                // code Fail with no message set here.
                bool succeed = DeliveryCompanyDALHelper.AuditReceiptDelivery(userSession, receiptDeliveryModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "审核收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("审核收款记录失败：{0}！", ex.Message);
                // Audit failures are logged under the ModifyReceipt error type.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }


        /// <summary>
        /// 反审核
        /// </summary>
        /// <param name="receiptDeliveryModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeAuditReceiptDelivery(ReceiptDeliveryModel receiptDeliveryModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // In reverse audit, the id check comes before the amount check, so a request
                // missing both reports the missing delivery-company id.
                if (receiptDeliveryModel == null || receiptDeliveryModel.DeliveryId == null || receiptDeliveryModel.DeliveryId < 1)
                {
                    throw new Exception("反审核必须传入派送公司Id!");
                }
                if (receiptDeliveryModel.Amount == null || receiptDeliveryModel.Amount == 0)
                {
                    throw new Exception("反审核的金额必须不可等于0!");
                }

                ReceiptModel receiptModel = new ReceiptModel();
                receiptModel.Id = receiptDeliveryModel.Id;


                #region 当前登录用户

                // The same three posts may reverse an audit, but there is no partner-host
                // restriction on this action.
                if (CommonFunctionHelper.ValidSession(receiptDeliveryModel.Token, out userSession))
                {
                    bool postInsufficient = false;

                    // 判断是否有反审核资格
                    if (userSession.PostName != "管理员" && userSession.PostName != "财务" && userSession.PostName != "代理管理员")
                    {
                        postInsufficient = true;
                    }

                    if (postInsufficient)
                    {
                        throw new Exception("您没有反审核的权限！！！");
                    }
                }

                #endregion 当前登录用户

                #region 判断余额

                // The balance is looked up through the same DAL query used by
                // QueryDeliveryBalance, filtered by Id set to the delivery-company id as a string,
                // and only the first returned row is used.
                DeliveryBalanceModel balanceModel = new DeliveryBalanceModel();
                balanceModel.Id = receiptDeliveryModel.DeliveryId.ToString();
                DeliveryBalanceModel balance = DeliveryCompanyDALHelper.QueryDeliveryBalance(balanceModel).FirstOrDefault();
                // If no balance row exists, or its BalanceAmount is null, the balance counts as 0.
                // Any positive reversal amount is then refused.
                decimal balanceAmount = 0;
                if (balance != null)
                {
                    balanceAmount = balance.BalanceAmount.GetValueOrDefault();
                }

                // A reversal may not exceed the current balance. For example, Amount 500 against a
                // balance of 300 throws and asks the user to reverse write-offs first. Amount 300
                // against 300 passes, because only a strictly greater amount is refused.
                if (receiptDeliveryModel.Amount > balanceAmount)
                {
                    throw new Exception("反审核的金额不可大于客户的余额，请先反核销！");
                }

                #endregion

                receiptDeliveryModel.ModifierId = userSession.UserId;
                receiptDeliveryModel.ModifyDate = DateTime.Now.ToString();
                // The balance check and this write are separate calls with nothing around them in
                // this method that holds the balance between them.
                bool succeed = DeliveryCompanyDALHelper.DeAuditReceiptDelivery(userSession, receiptDeliveryModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "反审核派送公司收款记录成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("反审核派送公司收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 查询派送公司核销记录
        /// </summary>
        /// <param name="v_WriteOffRecordsModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDeliveryWriteOffRecords(V_WriteOffRecordsModel v_WriteOffRecordsModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WriteOffRecordsModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The session and the filter model go to the DAL, and the full list is paged in
                // memory below in the same way as the receipt query.
                List<V_WriteOffRecordsModel> list = DeliveryCompanyDALHelper.QueryDeliveryWriteOffRecords(userSession, v_WriteOffRecordsModel);

                #region 分页

                if (v_WriteOffRecordsModel.page > 0 && v_WriteOffRecordsModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((v_WriteOffRecordsModel.page - 1) * v_WriteOffRecordsModel.limit).Take(v_WriteOffRecordsModel.limit).ToList();
                }

                #endregion 分页

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询派送公司核销记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWriteOffRecords, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 查询派送公司余额
        /// </summary>
        /// <param name="deliveryBalanceModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDeliveryBalance(DeliveryBalanceModel deliveryBalanceModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Only internal sessions are accepted. The session is used only for the token
                // check, because the DAL call below receives just the filter model.
                if (!CommonFunctionHelper.ValidSession(deliveryBalanceModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                List<DeliveryBalanceModel> list = DeliveryCompanyDALHelper.QueryDeliveryBalance(deliveryBalanceModel);

                #region 分页

                if (deliveryBalanceModel.page > 0 && deliveryBalanceModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((deliveryBalanceModel.page - 1) * deliveryBalanceModel.limit).Take(deliveryBalanceModel.limit).ToList();
                }

                #endregion 分页

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询派送公司余额失败：{0}！", ex.Message);
                // Balance query failures are logged under the QueryWriteOffRecords error type.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWriteOffRecords, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }


        /// <summary>
        /// 查询手工核销数据
        /// </summary>
        /// <param name="deliveryWriteOffModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDeliveryWriteOffData(DeliveryWriteOffModel deliveryWriteOffModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // External sessions are accepted here as a fallback, as in add and query for
                // receipts.
                if (!CommonFunctionHelper.ValidSession(deliveryWriteOffModel.Token, out userSession)
                  && !CommonFunctionHelper.ExternalValidSession(deliveryWriteOffModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // Only DeliveryId, converted to a string, is passed to the DAL. Other filter
                // fields on the model affect only the in-memory paging below.
                List<DeliveryWriteOffModel> list = DeliveryCompanyDALHelper.QueryDeliveryWriteOffData(deliveryWriteOffModel.DeliveryId.ToString());

                #region 分页

                if (deliveryWriteOffModel.page > 0 && deliveryWriteOffModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((deliveryWriteOffModel.page - 1) * deliveryWriteOffModel.limit).Take(deliveryWriteOffModel.limit).ToList();
                }

                #endregion 分页

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询派送公司手工核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWriteOff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 手工核销
        /// </summary>
        /// <param name="writeOffByManualModel"></param>
        /// <returns></returns>
        public IHttpActionResult DeliveryWriteOffByManual(WriteOffByManualModel writeOffByManualModel)
        {
            // This action has no verb attribute. Web API's convention for an action name that
            // starts with no HTTP verb makes it reachable by POST, like its neighbours.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Manual write-off accepts either an internal or an external session. The session
                // that succeeds is passed to the DAL.
                if (!CommonFunctionHelper.ValidSession(writeOffByManualModel.Token, out userSession)
                     && !CommonFunctionHelper.ExternalValidSession(writeOffByManualModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The whole manual write-off request goes to one DAL call. A false result gets an
                // explicit failure message rather than an empty one.
                bool succeed = DeliveryCompanyDALHelper.DeliveryWriteOffByManual(userSession, writeOffByManualModel);
                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "操作成功！";
                }
                else
                {
                    result.msg = "派送公司手工核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("派送公司手工核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.WriteOffByManual, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 反核销
        /// </summary>
        /// <param name="batchOperateById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelDeliveryWriteOff(BatchOperateById batchOperateById)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Reversing write-offs accepts only internal sessions and works on the set of ids
                // carried by BatchOperateById.
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                bool succeed = DeliveryCompanyDALHelper.CancelDeliveryWriteOff(userSession, batchOperateById);
                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "反核销成功！";
                }
                else
                {
                    result.msg = "反核销失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("反核销数据失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.CancelWriteOff, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }
        #endregion

        #region 司机

        /// <summary>
        /// 查询送货数据
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDeliveryNotice(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Actions from here on return English messages on token failure.
                if (!CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // The session is passed so the DAL receives the caller's identity with the filter.
                // The returned list is paged in memory below.
                List<DeliveryNoticeModel> list = DeliveryCompanyDALHelper.QueryDeliveryNotice(userSession, deliveryNoticeModel);

                #region 分页

                if (deliveryNoticeModel.page > 0 && deliveryNoticeModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((deliveryNoticeModel.page - 1) * deliveryNoticeModel.limit).Take(deliveryNoticeModel.limit).ToList();
                }

                #endregion 分页

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询出货信息异常，错误信息为：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 修改送货数据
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
                if (!CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // The modifier and the modify time are set from the session and the server clock
                // before the update, overriding client values.
                deliveryNoticeModel.ModifierId = userSession.UserId;
                deliveryNoticeModel.ModifyDate = DateTime.Now.ToString();

                // The delivery notice update is written through
                // DeliveryCompanyDALHelper.ModifyExpress. A false result leaves code Fail with no
                // message set here.
                bool succeed = DeliveryCompanyDALHelper.ModifyExpress(deliveryNoticeModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Modification succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Modification failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// CheckIn
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckIn(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // CheckIn returns the updated notice, which is sent back as data. A null return
                // leaves code Fail with no message.
                DeliveryNoticeModel deliveryNotice = DeliveryCompanyDALHelper.CheckIn(userSession, deliveryNoticeModel);

                if (deliveryNotice != null)
                {
                    result.code = HttpResponseCode.Success;
                    result.data = deliveryNotice;
                    result.msg = "CheckIn succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("CheckIn failed with error message：{0}！", ex.Message);
                // The token is cleared before the request model is serialized into the log entry
                // below, so the session token is not written to the error log.
                if (deliveryNoticeModel != null)
                {
                    deliveryNoticeModel.Token = null;
                }
                // Unlike the other actions, this log entry appends the serialized request body to
                // the exception text.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex) + StringUtils.JsonToString(deliveryNoticeModel));
            }

            return Json(result);
        }

        /// <summary>
        /// CheckOut
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckOut(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // CheckOut mirrors CheckIn: the returned notice becomes data, and null means
                // failure. Its error log does not include the request body.
                DeliveryNoticeModel deliveryNotice = DeliveryCompanyDALHelper.CheckOut(userSession, deliveryNoticeModel);

                if (deliveryNotice != null)
                {
                    result.code = HttpResponseCode.Success;
                    result.data = deliveryNotice;
                    result.msg = "CheckOut succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("CheckOut failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 返回站点根目录的物理路径
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportDriverData(DeliveryNoticeModel deliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // No export happens here. The data returned is the physical file-system path of
                // the site root, resolved by HostingEnvironment.MapPath("~/").
                result.data = HostingEnvironment.MapPath("~/");
            }
            catch (Exception ex)
            {
                result.msg = string.Format("CheckOut failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 导入快递出货数据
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
                if (!CommonFunctionHelper.ValidSession(importDataModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // Success is reported whenever ImportData does not throw. The list it returns is
                // sent back whole, without paging.
                List<ImportDeliveryNoticeModel> list = DeliveryCompanyDALHelper.ImportData(userSession, importDataModel);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Import failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ImportDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 导入到（断讫）快递出货数据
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
                if (!CommonFunctionHelper.ValidSession(importDataModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // This goes through the ImportData_DEX variant of the import, with the same
                // success and failure handling as ImportDeliveryNotice.
                List<ImportDeliveryNoticeModel> list = DeliveryCompanyDALHelper.ImportData_DEX(userSession, importDataModel);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Import failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ImportDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 批量CheckIn/CheckOut
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCheckState(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // Batch state changes go through one DAL call with the session. A false result
                // leaves code Fail with no message set here.
                bool succeed = DeliveryCompanyDALHelper.BatchCheckState(userSession, batchDeliveryNoticeModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Batch CheckIn succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Batch CheckIn failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchDeleteDeliveryNotice(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // Only the batch model is passed to the DAL. The session is used just for the
                // token check and for error logging.
                bool succeed = DeliveryCompanyDALHelper.BatchDeleteDeliveryNotice(batchDeliveryNoticeModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Batch Delete succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Batch Delete failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 批量分配司机
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchTransferDriver(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // The session goes with the batch model to the DAL for the driver transfer. A
                // false result leaves the response as Fail.
                bool succeed = DeliveryCompanyDALHelper.BatchTransferDriver(userSession, batchDeliveryNoticeModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Batch Transfer Driver succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Batch Transfer Driver failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 查询汇总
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
                if (!CommonFunctionHelper.ValidSession(deliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // The summary is built from the session alone. None of the filter fields in
                // deliveryNoticeModel are passed to the DAL.
                SummaryDeliveryNotieModel summary = DeliveryCompanyDALHelper.QuerySummaryDeliveryNotice(userSession);

                result.code = HttpResponseCode.Success;
                result.data = summary;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Query Summary failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 上架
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
                if (!CommonFunctionHelper.ValidSession(onShelfModel.Token, out userSession))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }

                // Shelving goes through one DAL call with the session. Failures are logged under
                // the ModifyExpress error type.
                bool succeed = DeliveryCompanyDALHelper.PutOnShelf(userSession, onShelfModel);
                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "Successfully put on the shelf";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Failed to put it on the shelf,error：{0}", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        #endregion

        #region 派送公司

        /// <summary>
        /// 查询派送信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryDistributionDeliveryNotice(DistributionDeliveryModel distributionDeliveryModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // This section returns bilingual Chinese and English messages.
                if (!CommonFunctionHelper.ValidSession(distributionDeliveryModel.Token, out userSession))
                {
                    result.msg = string.Format("识别错误，请重新登录！ Identification error, please login again!");
                    return Json(result);
                }

                // The session and the filter go to the DAL. The list is paged in memory below,
                // with count holding the total before slicing.
                List<DistributionDeliveryModel> list = DeliveryCompanyDALHelper.QueryDistributionDeliveryNotice(userSession, distributionDeliveryModel);

                #region 分页

                if (distributionDeliveryModel.page > 0 && distributionDeliveryModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((distributionDeliveryModel.page - 1) * distributionDeliveryModel.limit).Take(distributionDeliveryModel.limit).ToList();
                }

                #endregion 分页

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询出货信息异常，错误信息为：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 批量分配派送公司
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchTransfDeliveryCompany(BatchDeliveryNoticeModel batchDeliveryNoticeModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryNoticeModel.Token, out userSession))
                {
                    result.msg = string.Format("账号识别错误，请重新登录！Identification error, please login again!");
                    return Json(result);
                }

                // Batch assignment of delivery companies is one DAL call with the session. A false
                // result leaves code Fail with no message set here.
                bool succeed = DeliveryCompanyDALHelper.BatchTransfDeliveryCompany(userSession, batchDeliveryNoticeModel);

                if (succeed)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "批量分配派送公司成功。 Batch Transfer Delivery Company succeeded！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("批量分配派送公司失败。Batch Transfer Delivery Company failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }


        #endregion

        #region 测试

        /// <summary>
        /// This GET action has no token check. It returns a freshly constructed HttpResponseModel
        /// with its default values, so a caller can use it only to confirm the controller responds.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Test()
        {
            HttpResponseModel result = new HttpResponseModel();
            return Json(result);
        }

        #endregion 测试
    }
}
