/*
 * Serves session-authenticated requests that list transport waybills and push waybills or
 * customers outward through WstDALHelper. Each action validates the token with
 * CommonFunctionHelper.ValidSession, which also fills the UserSession used for role-based
 * adjustment of the query and for error logging. The query and the two push actions set Success
 * after the helper call; any exception is written through CommonController.WriteErroLog under
 * ErrorLogType.QueryWayBill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL.WstDAL;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model.SupplierModel;
using MIROVIA.Services.LY.Model.Wst;
using log4net;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class WstController:ApiController
    {
        private readonly ILog logger = LogManager.GetLogger("logger");
        #region 运输单

        /// <summary>
        /// 查询Wst运输单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWstWayBill(WstWayBillModel wstWayBillModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            // user is created up front so that the catch block can pass it to WriteErroLog even
            // when session validation itself throws.
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wstWayBillModel.Token, ref user))
                {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }

                if (CommonFunctionHelper.ValidSession(wstWayBillModel.Token, ref user))
                {
                    // Users whose post name contains "销售" have SalerId overwritten with their own
                    // UserId, so the query runs for that user whatever SalerId the client sent.
                    if (user!=null&&!string.IsNullOrWhiteSpace(user.PostName)&&user.PostName.Contains("销售"))
                    {
                        wstWayBillModel.SalerId = user.UserId;
                    }
                }

                // The helper returns every matching row, and any paging below is then done in
                // memory.
                List<WstWayBillModel> wsttWayBillModels = WstDALHelper.QueryWstWayBill(wstWayBillModel);
                // Paging applies only when both page and limit are positive: page 3 with limit 20
                // skips 40 rows and takes up to 20, and count holds the total before slicing.
                // Otherwise all rows are returned and count is left unset.
                if (wstWayBillModel.page > 0 && wstWayBillModel.limit > 0)
                {
                    responseModel.count = wsttWayBillModels.Count;
                    wsttWayBillModels = wsttWayBillModels.Skip((wstWayBillModel.page - 1) * wstWayBillModel.limit).Take(wstWayBillModel.limit).ToList();
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = wsttWayBillModels;
            }
            catch (Exception ex)
            {
                responseModel.msg = $"查询运单信息失败：{ex.Message}！";
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 推送运单到Wst
        /// </summary>
        [HttpPost]
        public IHttpActionResult WstWayBillPush(WstWayBillPushModel wstWayBillPushModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wstWayBillPushModel.Token, ref user))
                {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                WstRequstResult wstRequstResult = WstDALHelper.PushWayBillToWst(wstWayBillPushModel, null);
                responseModel.code = HttpResponseCode.Success;
                string failMsg = null;
                // failMsg joins the Value of each FailNumberInfo entry with commas, so two
                // failures give "a,b"; it stays null when nothing failed.
                if(wstRequstResult.FailNumberInfo!=null&&wstRequstResult.FailNumberInfo.Count>0)
                {
                    failMsg = string.Join(",", wstRequstResult.FailNumberInfo.Select(e => e.Value));
                }

                // Success here means the push call returned; per-waybill outcomes are carried in
                // the counts, so failCount can be non-zero in a Success response.
                responseModel.data = new
                {
                    requestCount = wstWayBillPushModel.WayBillIds.Count(),
                    successCount = wstRequstResult.SuccessNumber.Count(),
                    failCount = wstRequstResult.FailNumberInfo.Count(),
                    failMsg = failMsg
                };
            }
            catch (Exception ex)
            {
                responseModel.msg = $"推送运单到Wst信息失败：{ex.Message}！";
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        #endregion

        /// <summary>
        /// 推送客户到Wst
        /// </summary>
        [HttpPost]
        public IHttpActionResult WstCustomerPush(WstCustomerPushModel wstCustomerPushModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wstCustomerPushModel.Token, ref user))
                {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // Result handling matches WstWayBillPush, with requestCount taken from
                // CustomerIds.
                WstRequstResult wstRequstResult = WstDALHelper.PushCustomerToWst(wstCustomerPushModel, null);
                responseModel.code = HttpResponseCode.Success;
                string failMsg = null;
                if (wstRequstResult.FailNumberInfo != null && wstRequstResult.FailNumberInfo.Count > 0)
                {
                    failMsg = string.Join(",", wstRequstResult.FailNumberInfo.Select(e => e.Value));
                }

                responseModel.data = new
                {
                    requestCount = wstCustomerPushModel.CustomerIds.Count(),
                    successCount = wstRequstResult.SuccessNumber.Count(),
                    failCount = wstRequstResult.FailNumberInfo.Count(),
                    failMsg = failMsg
                };
            }
            catch (Exception ex)
            {
                responseModel.msg = $"推送客户到Wst失败：{ex.Message}！";
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        [HttpPost]
        public IHttpActionResult Test(WstCustomerPushModel wstCustomerPushModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wstCustomerPushModel.Token, ref user))
                {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The request model is used only for its Token; the push receives a newly created,
                // empty WstCustomerPushModel and a fixed second argument.
                WstCustomerPushModel wstCustomerPushModel1 = new WstCustomerPushModel();
                WstRequstResult wstRequstResult = WstDALHelper.PushCustomerToWst(wstCustomerPushModel1,"Asax");

                // The raw WstRequstResult is returned as data without being summarised into
                // counts, and code keeps its initial Fail value even when the call returns.
                responseModel.data = wstRequstResult;

            }
            catch (Exception ex)
            {
                responseModel.msg = $"推送客户到Wst失败：{ex.Message}！";
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

    }
 }
