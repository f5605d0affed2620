/*
 * Serves HTTP POST endpoints that return waybill label data, sea-freight package label data,
 * waybill detail exports and account statement exports. Every action follows the same steps: it
 * creates a response preset to Fail, validates the request token into a UserSession, and usually
 * stamps session.LoginCompany from the lowercased request URI. It then calls a WayBillDALHelper
 * method (ReceiptDALHelper also supplies bank accounts for some statements) and marks Success only
 * after that call returns. Exceptions are caught and turned into a message, and most catch blocks
 * also write an error log through CommonController.WriteErroLog. The statement exports choose a
 * helper by request host or by LoginCompany value.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {

        #region 下载运单标签
        /// <summary> 
        /// 创建日期：2024-10-28
        /// 代码功能说明：下载运单标签KC特殊引用
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public System.Web.Http.IHttpActionResult GetPrintDataKEC(WayBillModel wayBillModel)
        {
            // The code starts as Fail so early returns and caught exceptions report failure
            // without extra assignments; only the success path overwrites it.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            // The session is created before the try block so the catch block can still pass it to
            // the error log when validation or the DAL call throws.
            UserSession session = new UserSession();
            try
            {
                // Reading Token is inside the try block, so a null request body raises a
                // NullReferenceException that the catch turns into a failure message instead of an
                // unhandled error.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // This runs after validation, so the DAL call sees a company resolved from this
                // request's own URI. The URI is lowercased before the lookup.
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var printLabel = WayBillDALHelper.GetPrintDataKEC(session, wayBillModel.Id.ToString());
                // Success is set whatever GetPrintDataKEC returns, so a null result goes out as
                // Success with null data.
                response.code = HttpResponseCode.Success;
                response.data = printLabel;
            }
            catch (Exception ex)
            {
                // The client sees the raw exception message inside the formatted text, while the
                // log gets the fuller text from GetExceptionMessage.
                response.msg = string.Format("下载运单标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            // This is the single exit for both success and caught failure; the body is always a
            // JSON HttpResponseModel.
            return Json(response);
        }

        /// <summary> 
        /// 创建日期：2020-10-28
        /// 代码功能说明：COMONE的批量运单标签下载
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult BatchGetPrintDataCOMONE(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {

                // Because && short-circuits, ExternalValidSession runs only when ValidSession
                // fails. The request is rejected only when both checks return false, so tokens of
                // either kind are accepted.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(batchWaybillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The whole batch model goes to the helper, which reads the waybill selection from
                // it rather than getting a prepared id list.
                var printLabel = WayBillDALHelper.BatchGetPrintDataCOMONE(session, batchWaybillModel);

                response.code = HttpResponseCode.Success;
                response.data = printLabel;

            }
            catch (Exception ex)
            {
                // Failures share the same label-download message as the single-waybill action,
                // with the exception text appended.
                response.msg = string.Format("下载运单标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(response);
        }
        #endregion


        #region 海运入口

        /// <summary> 
        /// 创建日期：2019-01-11
        /// 代码功能说明：海运单 下载大包标签
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult DownloadHYPackageLabel(WayBillModel wayBillModel)
        {
            // Same failure-first response pattern as the label actions above.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The whole model is passed here, while the _wd variant below passes only the Id
                // as a string.
                var printLabel = WayBillDALHelper.DownloadHYPackageLabel(session, wayBillModel);

                // A null result is treated as "no waybill found": the code stays Fail and a
                // not-found message is set, instead of returning Success with empty data.
                if (printLabel == null)
                {
                    response.code = HttpResponseCode.Fail;
                    response.msg = "没有找到这个运单耶~";
                }
                else
                {
                    response.code = HttpResponseCode.Success;
                    response.data = printLabel;
                }

            }

            catch (Exception ex)
            {
                // Exceptions use a message specific to sea-freight package labels, separate from
                // the not-found case above.
                response.msg = string.Format("下载海运大包标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary> 
        /// 创建日期：2019-01-11
        /// 代码功能说明：海运单 下载大包标签
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult DownloadHYPackageLabel_wd(WayBillModel wayBillModel)
        {
            // Same failure-first response pattern as the other label actions.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // This variant never assigns session.LoginCompany, so the helper gets whatever
                // value ValidSession left in the session.
                var printLabel = WayBillDALHelper.DownloadHYPackageLabel_wd(session, wayBillModel.Id.ToString());

                // No null check is made here, unlike DownloadHYPackageLabel, so a null label is
                // returned as Success.
                response.code = HttpResponseCode.Success;
                response.data = printLabel;

            }

            catch (Exception ex)
            {
                response.msg = string.Format("下载海运大包标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        /// <summary> 
        /// 创建日期：2019-01-11
        /// 代码功能说明：海运单 批量下载大包标签
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult BatchDownloadHYPackageLabel_WD(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {

                // Only internal sessions are accepted here; there is no ExternalValidSession
                // fallback as in BatchGetPrintDataCOMONE.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // This differs from BatchDownloadHYPackageLabel below only in which helper it
                // calls; validation, company lookup and error handling are identical.
                var printLabel = WayBillDALHelper.BatchDownloadHYPackageLabel_WD(session, batchWaybillModel);

                response.code = HttpResponseCode.Success;
                response.data = printLabel;

            }
            catch (Exception ex)
            {
                response.msg = string.Format("批量下载海运大包标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary> 
        /// 创建日期：2020-09-01
        /// 代码功能说明：海运单 批量下载大包标签
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult BatchDownloadHYPackageLabel(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {

                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The batch model is passed whole, and whatever the helper returns becomes data
                // without a null check.
                var printLabel = WayBillDALHelper.BatchDownloadHYPackageLabel(session, batchWaybillModel);

                response.code = HttpResponseCode.Success;
                response.data = printLabel;

            }
            catch (Exception ex)
            {
                response.msg = string.Format("批量下载海运大包标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        /// <summary> 
        /// 创建日期：2020-09-01
        /// 代码功能说明：导出运单明细
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportWaybillDetails(V_WayBillModel v_WayBillModel)
        {
            // Same failure-first response pattern as the label actions.
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                // LoginCompany is not assigned in this action before the export call.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The helper returns a file path string instead of the file content.
                var filePath = WayBillDALHelper.ExportWaybillDetails(session, v_WayBillModel);
                // The path travels back in msg, not data. A null or whitespace path leaves the
                // code at Fail and msg null, so the client gets a failure without text.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = filePath;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message plus a trailing mark is returned, with no
                // action-specific prefix.
                response.msg = string.Format("{0}！", ex.Message);
                // Export failures are logged under ErrorLogType.ModifyExpress, while the label
                // actions use ModifyWayBill.
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary> 
        /// 创建日期：2020-04-03
        /// 代码功能说明：（路由通用）导出对账单
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportStatement(ExportWaybill v_WayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {

                // Like BatchGetPrintDataCOMONE, this accepts either an internal or an external
                // token, and tries the external check only after the internal one fails.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The helper receives the ExportWaybill model as sent; no fields are normalized
                // first.
                var file_Path = WayBillDALHelper.ExportStatement(session, v_WayBillModel);

                // Unlike the other exports, the path goes in data and msg holds a fixed success
                // text. There is no empty-path check, so any return value, even null, counts as
                // success.
                response.data = file_Path;
                response.msg = "导出对账单成功";
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                // This catch only sets the message; no error log entry or logger call is written.
                response.msg = string.Format("导出对账单失败：{0}！", ex.Message);
            }

            return Json(response);
        }


        /// <summary> 
        /// 创建日期：2020-11-11
        /// 代码功能说明：（通用）导出对账单
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportAccountStatement(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();


            try
            {

                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // initCurrentLoginCompany gets the Uri object before GetCompanyName reads the
                // lowercased string; the other statement exports keep the same order.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string file_path = "";

                // An empty CustomerId becomes null so the helper gets one form for "no customer
                // given". Whitespace-only or null values pass through unchanged.
                if (v_WayBillModel.CustomerId == "")
                {
                    v_WayBillModel.CustomerId = null;
                }
                #region 专用对账单

                // The branches are checked top to bottom and the first match wins. Host substring
                // checks sit ahead of the LoginCompany comparisons, so a request whose URI
                // contains this host uses the _YH export even if its LoginCompany matches a later
                // branch.
                if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("tenant-one.example"))
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_YH(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "银合")
                {
                    // This reaches the same _YH helper by company name when the URI test above
                    // fails, so two routes lead to one export.
                    file_path = WayBillDALHelper.ExportAccountStatement_YH(session, v_WayBillModel);
                }
                #endregion
                #region 通用对账

                else if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("tenant-two.example"))
                {
                    // The second host check sits between company checks, so it only applies when
                    // neither _YH condition matched.
                    file_path = WayBillDALHelper.ExportAccountStatement_JB(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "旭晨" || session.LoginCompany == "铭盛" || session.LoginCompany == "利昇")
                {
                    // Three LoginCompany values share the _XC export. Comparisons are exact and
                    // case-sensitive string equality.
                    file_path = WayBillDALHelper.ExportAccountStatement_XC(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "大猫")
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_HM(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "闽菲" || session.LoginCompany == "正奇")
                {
                    // Two company values map to the _MF statement layout.
                    file_path = WayBillDALHelper.ExportAccountStatement_MF(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "扬城" || session.LoginCompany == "菲立扬" || session.LoginCompany == "顺意达")
                {
                    // Three company values share the _YC export.
                    file_path = WayBillDALHelper.ExportAccountStatement_YC(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "八通")
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_BT(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "大管家")
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_DGJ(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "好线鹿")
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_hxl(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "陆特")
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_LuTe(session, v_WayBillModel);
                }
                else if (session.LoginCompany == "亚泽")
                {
                    file_path = WayBillDALHelper.ExportAccountStatement_Yaze(session, v_WayBillModel);
                }
                else
                {
                    // Any LoginCompany not listed above, including null, falls through to the
                    // general ExportAccountStatement helper.
                    file_path = WayBillDALHelper.ExportAccountStatement(session, v_WayBillModel);
                }
                #endregion
                // Whichever helper ran, an empty or whitespace path leaves the response at Fail
                // with no message.
                if (!string.IsNullOrWhiteSpace(file_path))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = file_path;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);
                // Errors go both to logger (with the full exception) and to the error log table,
                // unlike the earlier exports.
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }
        /// <summary> 
        /// 创建日期：2020-08-28
        /// 代码功能说明：（路由通用）批量对账单
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportSelectedAccountStatement_KY(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();


            try
            {

                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Same company-resolution order as ExportAccountStatement.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string file_path = "";
                // A fresh V_WayBillModel carries only the joined id list to the helper; no other
                // field from the request is copied into it.
                V_WayBillModel v_WayBillModel = new V_WayBillModel();

                // The null check protects the WaybillIds access. A null or empty id list makes the
                // action fail with a message asking for waybill ids.
                if (batchWaybillModel == null || batchWaybillModel.WaybillIds == null || batchWaybillModel.WaybillIds.Count <= 0)
                {
                    // This exception is caught by the block below, so the client receives its text
                    // with the trailing mark added and the error is logged.
                    throw new Exception(string.Format("请传入运单Id"));
                }
                // The ids are joined with commas into BillId; for example, a list holding 12, 15
                // and 20 becomes "12,15,20" with no spaces.
                v_WayBillModel.BillId = String.Join(",", batchWaybillModel.WaybillIds.ToArray());

                // The joined list goes to the _FS_KY export whatever the LoginCompany is; there is
                // no per-company branching here.
                file_path = WayBillDALHelper.ExportAccountStatement_FS_KY(session, v_WayBillModel);

                if (!string.IsNullOrWhiteSpace(file_path))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = file_path;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);
                // The log text names ExportAccountStatement even though the error comes from this
                // batch action.
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }





        /// <summary> 
        /// 创建日期：2020-05-11
        /// 代码功能说明：（通用）批量对账单
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportSelectedAccountStatement(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();


            try
            {

                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string file_path = "";

                // The list stays null unless the company check below matches, so the helper must
                // handle a null bank account list.
                List<BankAccountModel> bankAccountModels = null;
                // A fixed set of five exact LoginCompany values triggers a bank account lookup;
                // every other company skips it.
                if (session.LoginCompany == "志通" || session.LoginCompany == "六象" || session.LoginCompany == "WQ" || session.LoginCompany == "泛亚" || session.LoginCompany == "闽菲")
                {
                    BankAccountModel cur_bankAccount = new BankAccountModel();
                    // The lookup is keyed by the BankAccountIds sent in the request, copied into a
                    // query model's Ids.
                    cur_bankAccount.Ids = batchWaybillModel.BankAccountIds;
                    bankAccountModels = ReceiptDALHelper.QueryBankAccount(cur_bankAccount, session);
                }
                // The same helper is called for every company; only the bank account argument
                // differs (a queried list or null).
                file_path = WayBillDALHelper.ExportSelectedAccountStatement(session, batchWaybillModel, bankAccountModels);
                // The path comes back in msg; an empty result leaves the code at Fail.
                if (!string.IsNullOrWhiteSpace(file_path))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = file_path;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);
                // Logged under the same ExportAccountStatement label as the other statement
                // exports.
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary> 
        /// 创建日期：2020-11-28
        /// 代码功能说明：批量清关
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportSelectedAccountStatement_LuTe_QingGuan(BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();


            try
            {

                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string file_path = "";

                #region 对账单


                // This stays null for companies outside the two checked below.
                List<BankAccountModel> bankAccountModels = null;
                // Only two LoginCompany values load bank accounts here, fewer than in
                // ExportSelectedAccountStatement.
                if (session.LoginCompany == "志通" || session.LoginCompany == "六象")
                {
                    BankAccountModel cur_bankAccount = new BankAccountModel();
                    cur_bankAccount.Ids = batchWaybillModel.BankAccountIds;
                    bankAccountModels = ReceiptDALHelper.QueryBankAccount(cur_bankAccount, session);
                    // Both branches call ExportSelectedAccountStatement_QingGuan; the only
                    // difference is whether the bank account list is filled.
                    file_path = WayBillDALHelper.ExportSelectedAccountStatement_QingGuan(session, batchWaybillModel, bankAccountModels);
                }
                #endregion
                else
                {
                    // Here bankAccountModels is still null, so the helper gets no bank account
                    // data.
                    file_path = WayBillDALHelper.ExportSelectedAccountStatement_QingGuan(session, batchWaybillModel, bankAccountModels);
                }
                // As in the other exports, a blank path keeps the code at Fail.
                if (!string.IsNullOrWhiteSpace(file_path))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = file_path;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }

        /// <summary> 
        /// 创建日期：2020-12-09
        /// 代码功能说明：导出对账单(报柜单)
        /// </summary>
        /// <returns></returns>  
        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportAccountStatementByContainer_MF(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel response = new HttpResponseModel();

            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();


            try
            {

                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Company resolution runs in the same order as the other statement exports, though
                // this action passes the session and model straight through.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string file_path = "";
                // No branching by host or company: every caller uses the _MF container statement
                // helper.
                file_path = WayBillDALHelper.ExportAccountStatementByContainer_MF(session, v_WayBillModel);

                // A blank path keeps the code at Fail; a non-empty path is returned in msg.
                if (!string.IsNullOrWhiteSpace(file_path))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = file_path;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);
                // Errors are logged under the shared ExportAccountStatement label and also written
                // to the error log.
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(response);
        }
        #endregion
    }
}
