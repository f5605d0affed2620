/*
 * Exposes three POST actions for Bsdexp-channel waybills: batch label retrieval, a filtered
 * waybill query, and batch order creation. Each action starts from a Fail response and checks the
 * request token through CommonFunctionHelper.ValidSession, which fills the UserSession by ref.
 * Only after that check does it call BsdexpDALHelper. Every outcome, including caught exceptions,
 * is returned as a JSON HttpResponseModel, so callers read code and msg rather than the HTTP
 * status. Query paging is applied in memory to the full list the DAL returns.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class BsdexpController : ApiController
    {
        /// <summary>
        /// Named log4net logger; in this controller only BatchCreateOrder writes to it, while the
        /// other actions log errors through CommonController.WriteErroLog.
        /// </summary>
        log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult BsdexpPrint(BsdexpWayBillModel BsdexpWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            // Fail is the default, so the invalid-token return and the catch path report failure
            // unless the success assignment is reached.
            httpResponse.code = HttpResponseCode.Fail;
            // Created up front so the catch block has a session object to log with, even when the
            // failure happens before validation fills it.
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(BsdexpWayBill.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The validated session is handed to the DAL along with the request model, and the
                // result goes back unchanged in data.
                var result = BsdexpDALHelper.BatchGetOrderLabel(BsdexpWayBill,userSession);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = result;
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }
        [HttpPost]
        public IHttpActionResult QueryWayBillFromBsdexp(BsdexpWayBillModel BsdexpWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(BsdexpWayBill.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }


                // For users whose post name contains 销售, SalerId in the filter is overwritten with
                // their own user id, replacing any SalerId the client sent.
                if (CommonFunctionHelper.ValidSession(BsdexpWayBill.Token, ref userSession))
                {
                    if (userSession != null && !String.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                    {
                        BsdexpWayBill.SalerId = userSession.UserId;
                    }
                }


                var result = BsdexpDALHelper.QueryWayBillFromBsdexp(BsdexpWayBill);
                // Paging applies only when both page and limit are positive, and count keeps the
                // unpaged total. Example: 45 rows with page 3 and limit 20 skip 40 and return 5
                // rows with count 45. Otherwise the whole list is returned and count is not set.
                if (BsdexpWayBill.page > 0 && BsdexpWayBill.limit > 0)
                {
                    httpResponse.count = result.Count;
                    result = result.Skip((BsdexpWayBill.page - 1) * BsdexpWayBill.limit).Take(BsdexpWayBill.limit).ToList();
                }

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = result;
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(httpResponse);
        }
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // LoginCompany is looked up once from the lower-cased full request URL before the
                // loop, so every item in the batch shares it.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                int totalCount = wayBillModels.BsdexpWayBills.Count;
                int successCount = 0;
                int errorCount = 0;
                string errorInfo = "";
                List<BsdexpWayBillModel> errorWayBills = new List<BsdexpWayBillModel>();
                foreach (var item in wayBillModels.BsdexpWayBills)
                {
                    try
                    {
                        // Each item gets the wrapper's token because the DAL receives only the
                        // item.
                        item.Token = wayBillModels.Token;
                        var result = BsdexpDALHelper.BatchCreateOrder(item, userSession);
                        // A false result counts as neither a success nor an error, so successCount
                        // plus errorCount can be less than totalCount.
                        if (result)
                            successCount++;
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        // One item's exception does not stop the loop. Its Id and message are
                        // appended to errorInfo, each entry led by a full-width semicolon.
                        errorInfo += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }

                // Any shortfall, including an empty batch where both counts are zero, returns Fail
                // with the three counts. Example: 10 items where 8 succeed, 1 throws and 1 returns
                // false give totalCount 10, successCount 8 and errorCount 1.
                if (successCount == 0 || successCount != totalCount)
                {

                    var data = new
                    {
                        totalCount,
                        successCount,
                        errorCount,
                    };
                    httpResponse.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorInfo);
                    httpResponse.data = data;
                    httpResponse.code = HttpResponseCode.Fail;
                    return Json(httpResponse);
                }
                httpResponse.code = HttpResponseCode.Success;
            }
            catch (Exception e)
            {
                httpResponse.msg = string.Format("批量推送失败：{0}！", e.Message);
                logger.Error("批量推送失败", e);
                
            }
            // Reached only after full success or an outer exception. The invalid-token and
            // partial-failure paths return earlier and are not logged here.
            logger.Info("推送完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse));
            return Json(httpResponse);
        }
    }
}
