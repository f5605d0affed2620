/*
 * Serves POST endpoints for JunChuan waybills: label retrieval, a query returning rows plus a
 * total count, and a batch push of orders. Each endpoint starts from a Fail HttpResponseModel and
 * checks the request token with CommonFunctionHelper.ValidSession. It then hands the work to
 * JunChuanDALHelper and returns the model as JSON. Exceptions become a Fail message instead of
 * escaping to the caller. The label and push endpoints also resolve the session's LoginCompany
 * from the request URL before calling the data layer.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 大陆运单
    /// </summary>
    public class JunChuanController : ApiController
    {
        ILog logger = LogManager.GetLogger("logger");
        [HttpPost]
        public void test()
        {
            // Calls JunChuanDALHelper.SearchShnner with no input; the caller gets no response
            // body.
            JunChuanDALHelper.SearchShnner();
        }
        /// <summary>
        /// 批量生成标签
        /// </summary>
        /// <param name="JunChuanWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult JunChuanPrint(JunChuanWayBillModel JunChuanWayBill)
        {
            HttpResponseModel result = new HttpResponseModel();
            // Fail is preset, so an early return or a caught exception reports failure; only a
            // completed DAL call sets Success.
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // ValidSession fills userSession through its out parameter; on false the re-login
                // message is returned and the data layer is never called.
                if (!CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The full request URI, lowercased, is the key for the company lookup, and the
                // session carries that company into BatchGetOrderLabel.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var base64Str = JunChuanDALHelper.BatchGetOrderLabel(JunChuanWayBill, userSession);

                result.code = HttpResponseCode.Success;
                result.data = base64Str;
            }
            catch (Exception ex)
            {
                // Errors are logged under ErrorLogType.QueryWayBill with the session ValidSession
                // produced, or the empty one created above if it threw first.
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }
       
        /// <summary>
        /// 查询大陆运单
        /// </summary>
        /// <param name="JunChuanWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromJunChuan(JunChuanWayBillModel JunChuanWayBill)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                if (CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, out userSession))
                {
                    // A caller whose PostName contains "销售" has SalerId overwritten with their own
                    // UserId, so any SalerId they sent is replaced; other callers keep the value
                    // from the request.
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName))
                    {
                        if (userSession.PostName.Contains("销售"))
                        {
                            JunChuanWayBill.SalerId = userSession.UserId;
                        }
                    }
                }
                int totalCount = 0;
                // The DAL returns the rows and writes the overall count into totalCount by ref;
                // that count is sent back as result.count.
                var wayBillJunChuans = JunChuanDALHelper.QueryWayBillFromJunChuan(JunChuanWayBill, ref totalCount);
                result.code = HttpResponseCode.Success;
                result.data = wayBillJunChuans;
                result.count = totalCount;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }
        /// <summary>
        /// 批量推送当前的运单数据，含有明细
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // A null JunChuanWayBills list throws here and ends in the outer catch with the
                // batch-failure message.
                int totalCount = wayBillModels.JunChuanWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<JunChuanWayBillModel> JunChuanBills = new List<JunChuanWayBillModel>();
                foreach (var item in wayBillModels.JunChuanWayBills)
                {
                    try
                    {
                        // Each item inherits the batch token before it is handed to the data layer
                        // together with the session.
                        item.Token = wayBillModels.Token;
                        bool isSuccess = JunChuanDALHelper.BatchCreateOrder(item, userSession);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        // A throwing item adds one to failCount and appends "；{Id}异常,{message}" to
                        // errorMsg; an item that returns false counts as neither success nor
                        // failure.
                        failCount++;
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Example: 3 items, 2 return true and 1 throws, giving totalCount 3, successCount
                // 2 and failCount 1, so the response is Fail with those counts. An empty list
                // gives 0 successes and also fails.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.data = data;
                    result.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + JsonConvert.SerializeObject(result));
                    return Json(result);
                }
                var data2 = new { totalCount, successCount, failCount };
                result.code = HttpResponseCode.Success;
                result.data = data2;
                result.msg = "推送完成";
            }
            catch (Exception ex)
            {
                result.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }
            // This line runs after full success or after an outer exception; the partial-failure
            // branch logs its own line and returns earlier.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
    }
}
