/*
 * Exposes POST actions for waybills: lookup by number, splitting, pushing platform data after bulk
 * ordering, setting cost and freight, fee queries for peer customers, receivable import and batch
 * edits, statement bank-account changes and chargeable-value calculation. Each action builds an
 * HttpResponseModel preset to Fail, validates the caller's token, then passes the request model
 * with the resolved session, company or customer to a WayBillDALHelper method. The fee query is
 * the one action that checks its number list before the token. Several actions first set the
 * session's LoginCompany from the lowercased request URI. Every action catches its own exceptions,
 * returns the message in msg and always answers with JSON.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.WayBill;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 运单接口
    /// </summary>
    public partial class WayBillController : ApiController
    {
        #region 查询物流订单（by一运单号）
        /// <summary>
        /// 根据运单号查询运单信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryOrderInfo(V_WayBillModel v_WayBillModel)
        {
            // Starting at Fail means any early return or caught exception reports failure unless a
            // success branch overwrites the code.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            try
            {

                BaseModel obj = new BaseModel() { Token = v_WayBillModel.Token };
                long? CompanyId = 0;// 用户选择的公司
                // ProvingToken signals rejection by returning a non-empty string, and on
                // acceptance yields the user's selected company id through CompanyId.
                if (!string.IsNullOrWhiteSpace(ExternalDALHelper.ProvingToken(obj, out CompanyId)))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the presence of CustomerId is checked here, and the lookup below is keyed
                // by Keywords and the token's company rather than by this id.
                if ((v_WayBillModel.CustomerId == null))
                {
                    response.code = HttpResponseCode.Fail;
                    response.msg = "客户id必填！";

                }
                else
                {
                    // The company id travels as the session's UserId; Convert.ToInt32 turns a null
                    // id into 0 and throws OverflowException for values outside int range, which
                    // the catch below reports.
                    V_WayBillModelDTO resultModel = WayBillDALHelper.QueryWayBillDetailByNumber_ByApi(v_WayBillModel.Keywords, new UserSession() { UserId = Convert.ToInt32(CompanyId) });
                    // A null result means no waybill matched the keywords, which is reported as no
                    // data while the code stays Fail.
                    if (resultModel != null)
                    {
                        response.code = HttpResponseCode.Success;
                        response.data = resultModel;
                        response.msg = "查询成功";
                    }
                    else
                    {
                        response.code = HttpResponseCode.Fail;
                        response.msg = string.Format("暂无数据！");
                    }
                }
                

            }
            catch (Exception ex)
            {
                // The code remains Fail here because it is set to Success only after a non-null
                // result.
                response.msg = string.Format("查询失败，失败信息：{0}！", ex.Message);
            }
            return Json(response);
        }
        #endregion



        #region 拆分
        /// <summary>
        /// 拆分
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SplitWayBillDetail(V_WayBillModel v_WayBillModel)
        {
            // The response stays Fail, with no message, when the DAL returns false without
            // throwing.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            WayBillModel waybill = new WayBillModel();
            try
            {                
                // ValidSession fills the session through ref; a false return stops the request
                // before any waybill is split.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // LoginCompany is resolved by CommonCache from the lowercased request URI, so the
                // address the client called decides the company passed on to the DAL.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool bol = WayBillDALHelper.SplitWayBillDetail(v_WayBillModel, session);

                if (bol)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = string.Format("订单{0}拆分成功！", v_WayBillModel.Number);
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}", ex.Message);
                // The error log receives the session as it stands when the exception occurred,
                // which may still be the blank one created above.
                CommonController.WriteErroLog(session, "新版拆分订单_SplitWayBillDetail", "", false, ex.GetExceptionMessage());
            }
            return Json(response);
        }
        #endregion


        #region 批量下单之后同步推送平台数据
        /// <summary>
        /// 批量下单之后同步推送平台数据
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchSynchronousPushData(BatchWaybillModelDatabase batchWaybillModelDatabase)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // Either the internal or the external session check is enough; the request is
                // refused only when both return false, and because && short-circuits, the external
                // check runs only after the internal one fails.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModelDatabase.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(batchWaybillModelDatabase.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool bol = WayBillDALHelper.BatchSynchronousPushData(batchWaybillModelDatabase);
                if (bol)
                {
                    
                    response.code = HttpResponseCode.Success;
                    response.msg = "批量同步推送数据成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("批量同步推送数据失败：{0}！", ex.Message);
                // Batch push failures are logged under the ModifyWayBill error type, the same type
                // used by the freight and receivable batch actions.
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(response);
        }
        #endregion

        #region 修改或设置运单成本（FCL）
        /// <summary>
        /// 修改或设置运单成本（FCL）
        /// </summary>
        [HttpPost]
        public IHttpActionResult SetWaybillMoney(SetWayBillMoneyModel model)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            WayBillModel waybill = new WayBillModel();
            try
            {
                // The token must pass the internal session check; this action has no external
                // fallback.
                if (!CommonFunctionHelper.ValidSession(model.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool bol = WayBillDALHelper.SetWaybillMoney(model, session);

                if (bol)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = string.Format(string.Format("运单Id:{0}设置成本成功！", model.WayBillId));
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}", ex.Message);
                // The log action name embeds the waybill id, so a failed cost update can be traced
                // to its waybill.
                CommonController.WriteErroLog(session, string.Format("设置运单{0}成本", model.WayBillId), "", false, ex.GetExceptionMessage());
            }
            return Json(response);
        }
        #endregion

        #region 批量返回设置运费
        /// <summary>
        /// 批量返回设置运费
        /// </summary>
        /// <param name="batchWaybillVolumeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchBackSetFreight(BatchWaybillVolumeModel batchWaybillVolumeModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // The session is not given a LoginCompany before the freight routines receive it.
                if (!CommonFunctionHelper.ValidSession(batchWaybillVolumeModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                bool bol = false;
                // The comparison is exact and case-sensitive: FormNO "FCL" selects the
                // FCL-specific freight routine, while "fcl", null, blank or any other value goes
                // to the general routine.
                if (!string.IsNullOrWhiteSpace(batchWaybillVolumeModel.FormNO) && batchWaybillVolumeModel.FormNO == "FCL")
                {
                    bol = WayBillDALHelper.BatchBackSetFreightByFCL(batchWaybillVolumeModel, session);
                }
                else
                {
                    bol = WayBillDALHelper.BatchBackSetFreight(batchWaybillVolumeModel, session);
                }           
                // Either routine's false result leaves code Fail with no message.
                if (bol)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "批量返回设置运费成功";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("批量返回设置运费失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(response);
        }
        #endregion

        /// <summary>
        /// 查询系统运费接口_同行
        /// </summary>
        /// <param name="queryWaybillFeeInfo">入参</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFeeInfo(QueryWaybillFeeInfo queryWaybillFeeInfo)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            try
            {
                // A null or empty number list is rejected before the token is checked, so empty
                // requests never reach the token lookup.
                if (queryWaybillFeeInfo.WayBillNumbers == null || queryWaybillFeeInfo.WayBillNumbers.Count <= 0)
                {
                    response.msg = "运单号列表为空";
                    return Json(response);
                }
                // The list must hold fewer than 50 numbers; for example, a list of 49 passes and a
                // list of 50 is rejected.
                if (!(queryWaybillFeeInfo.WayBillNumbers.Count < 50))
                {
                    response.msg = "一次只能查询50个单号的运费";
                    return Json(response);
                }
                BaseModel obj = new BaseModel() { Token = queryWaybillFeeInfo.Token };
                CustomerModel customerModel = new CustomerModel();
                // This ProvingToken overload returns the matched customer through the out
                // parameter; a non-empty return string means the token was refused.
                if (!string.IsNullOrEmpty(ExternalDALHelper.ProvingToken(obj, out customerModel)))
                {
                    response.msg = "身份识别错误，请检查Token";
                    return Json(response);
                }
                // Even with an empty error string, the customer must exist with a positive Id; for
                // example, an Id of null or 0 is treated as a bad token.
                if (customerModel == null || customerModel.Id == null || customerModel.Id <= 0)
                {
                    response.msg = "身份识别错误，请检查Token";
                    return Json(response);
                }
                // Fees are looked up in the name of the token's customer, which is passed along
                // with the requested numbers.
                List<WayBillFeeInfoModel> list = WayBillDALHelper.QueryWayBillFeeInfo(queryWaybillFeeInfo, customerModel);
                // A null or empty list from the DAL leaves code Fail with no message, while a
                // non-empty list becomes data with code Success.
                if (list != null && list.Count > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.data = list;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level with the exception message only, and no
                // error-log entry is written.
                logger.Info("同行查询运费接口异常：" + ex.Message);
                response.msg = string.Format("查询运费失败：{0}！", ex.Message);
                response.code = HttpResponseCode.Fail;
            }
            return Json(response);
        }

        #region 批量账单导入
        /// <summary>
        /// 批量账单导入
        /// </summary>
        /// <param name="importWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ImportReceivableInfo(ImportWayBillModel importWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId is taken from the validated session before the model reaches the DAL,
                // replacing whatever value the client sent.
                importWayBill.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                BatchWaybillDeclare batchWaybillDeclare = null;
                bool bol = WayBillDALHelper.ImportReceivableInfo(importWayBill, session);
                if (bol)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "导入成功！";
                    response.data = batchWaybillDeclare;
                }
                else
                {
                    // A false result from the import gets an explicit failure message, so the
                    // caller sees text with the Fail code.
                    response.msg = "导入失败！";
                }
            }
            catch (Exception ex)
            {
                // Import exceptions are returned to the caller but not written to the error log.
                response.msg = string.Format("导入失败：{0}！", ex.Message);

            }
            return Json(response);
        }
        #endregion

        #region 批量修改运费
        /// <summary>
        /// 批量修改运费
        /// </summary>
        /// <param name="batchReceivables"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchModifyReceivableInfo(BatchReceivables batchReceivables)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchReceivables.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The DAL builds the whole response and replaces the preset one, so code, msg and
                // data all come from WayBillDALHelper; the preset Fail survives only if the call
                // throws.
                response= WayBillDALHelper.BatchModifyReceivableInfo(batchReceivables, session);
            }
            catch (Exception ex)
            {
                // If the DAL throws, the assignment above never happened, so this message lands on
                // the original Fail response.
                response.msg = string.Format("保存失败：{0}！", ex.Message); 
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(response);
        }
        #endregion

        #region 修改对账单银行账户
        /// <summary>
        /// 修改对账单银行账户
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyStatementAccount(StatementAccount statementAccount)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // The session is validated but not given a LoginCompany before the DAL receives
                // it.
                if (!CommonFunctionHelper.ValidSession(statementAccount.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // A true result sets Success, and a false result leaves Fail with no message.
                bool bol = WayBillDALHelper.ModifyStatementAccount(statementAccount, session);
                if (bol)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改对账单银行账户成功";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改对账单银行账户失败：{0}！", ex.Message);
                // The statement number is logged as the key, so a failed bank-account change can
                // be matched to its statement.
                CommonController.WriteErroLog(session, "修改对账单银行账户", statementAccount.StatementNumber, false, ex.GetExceptionMessage());
            }
            return Json(response);
        } 
        #endregion

        #region 获取计费值
        /// <summary>
        /// 获取计费值
        /// </summary>
        /// <param name="objWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetChargeVolume(WayBillModel objWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(objWayBill.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // As in the batch receivable edit, the model returned by the DAL replaces the
                // preset response entirely.
                response= WayBillDALHelper.GetChargeVolume(objWayBill, session);

            }
            catch (Exception ex)
            {
                // On an exception the preset Fail response is kept and only its message is set.
                response.msg = string.Format("获取计费值失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "获取计费值", "", false, ex.GetExceptionMessage());
            }
            return Json(response);
        }
        #endregion




    }
}
