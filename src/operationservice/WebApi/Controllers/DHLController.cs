/*
 * Exposes POST actions for printing a label, querying waybills with optional paging, fetching
 * customs print info and pushing a batch of orders, each a thin wrapper over a static data-layer
 * helper. Every action starts with a response marked Fail and validates the request token into a
 * UserSession. It then calls the helper and marks Success only if the try block runs to its end.
 * Exceptions never escape: they become a Fail response carrying the exception message, and most
 * actions also write an error log. Every return goes through Json(hrm), so the outcome is carried
 * in hrm.code rather than in the HTTP status.
 */
using log4net;
using Newtonsoft.Json;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class DHLController : ApiController
    {
        /// <summary>
        /// Shared log4net logger named "logger"; in this class only BatchCreateOrder writes to it.
        /// </summary>
        ILog logger = log4net.LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult DHLPrint(JunChuanWayBillModel JunChuanWayBill)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            // Fail is set first so that an early return or a caught exception both leave a failure
            // code; only the last statements of the try switch it to Success.
            hrm.code = HttpResponseCode.Fail;
            // Created before the try so the catch block has a session object to pass to the error
            // log, even if the exception happens before ValidSession fills it through ref.
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The company is looked up from the full request URL, lowercased, and stored on
                // the session before the helper call, because the helper receives the session as a
                // parameter.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string filePath = DHLDALHelper.DHLPrint(JunChuanWayBill, userSession);

                hrm.code = HttpResponseCode.Success;

                // The helper's string result is passed to the client unchanged as data.
                hrm.data = filePath;

            }
            catch (Exception ex)
            {
                // The client sees only ex.Message, while the log gets the fuller text from
                // GetExceptionMessage under the QueryWayBill log type.
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        //提供其他APP做查询接口
        [HttpPost]
        public IHttpActionResult QueryWayBill(JunChuanWayBillModel JunChuanWayBill)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Within this block, a user whose PostName contains "销售" has SalerId overwritten
                // with their own UserId, replacing any SalerId sent by the client.
                if (CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, ref userSession))
                {
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName)
                        && userSession.PostName.Contains("销售"))
                    {
                        JunChuanWayBill.SalerId = userSession.UserId;
                    }
                }

                // The helper returns the whole matching list; paging is done afterwards in memory.
                List<JunChuanWayBillModel> junChuanWayBillModels = DHLDALHelper.QueryWayBill(JunChuanWayBill);

                //分页
                if (JunChuanWayBill.page > 0 && JunChuanWayBill.limit > 0)
                {
                    // count holds the total before slicing, and page is 1-based: page 3 with limit
                    // 20 skips 40 rows and takes up to 20. If page or limit is zero or negative,
                    // the full list is returned and count is not set.
                    hrm.count = junChuanWayBillModels.Count;
                    junChuanWayBillModels = junChuanWayBillModels.Skip((JunChuanWayBill.page - 1) * JunChuanWayBill.limit).Take(JunChuanWayBill.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;

                hrm.data = junChuanWayBillModels;

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }



        [HttpPost]
        public IHttpActionResult GetCustomsPrintInfo(BatchWaybillModel model)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(model.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string filePath = DHLDALHelper.GetCustomsPrintInfo(model, userSession);
                hrm.data = filePath;
                hrm.code = HttpResponseCode.Success;

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 批量推送订单
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The total comes from the request list; a null list throws here and is handled by
                // the outer catch as a whole-batch failure.
                int total = wayBillModels.JunChuanWayBills.Count;
                int success = 0;
                int fail = 0;
                string sunccessMsg = "";
                List<JunChuanWayBillModel> fwayBillModels = new List<JunChuanWayBillModel>();
                foreach (JunChuanWayBillModel model in wayBillModels.JunChuanWayBills)
                {
                    // Each waybill has its own try, so one exception is recorded and the loop
                    // moves on to the remaining items.
                    try
                    {
                        // Each item is given the batch's Token before the helper is called.
                        model.Token = wayBillModels.Token;
                        bool bo = false;

                        // A login company that matches the single case label is routed to
                        // BatchCreateShipment; every other company goes to BatchCreateOrder.
                        switch (userSession.LoginCompany)
                        {
                            case "诚邦":
                                bo = DHLDALHelper.BatchCreateShipment(model, userSession);
                                break;
                            default:
                                bo = DHLDALHelper.BatchCreateOrder(model, userSession);
                                break;
                        }

                        // A false return counts as neither success nor fail. For example, 5 items
                        // with 3 true, 1 false and 1 thrown give success 3 and fail 1.
                        if (bo)
                            success++;
                    }
                    catch (Exception ex)
                    {
                        fail++;
                        sunccessMsg += $"；{model.Id}异常,{ex.Message}";
                    }
                }
                // Any shortfall makes the whole response Fail, with the counts in data. An empty
                // list (total 0) also ends here, because success is 0.
                if (success == 0 || success != total)
                {
                    sunccessMsg = $"部分不符合推送条件，请处理后再继续操作，详情：{sunccessMsg}";
                    hrm.msg = sunccessMsg;
                    hrm.data = new { total = total, success = success, fail = fail };
                    hrm.code = HttpResponseCode.Fail;
                    logger.Info($"CheckWaybill完成，{JsonConvert.SerializeObject(hrm)}");
                    return Json(hrm);
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = new { total = total, success = success, fail = fail };
                hrm.msg = "推送完成";
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format($"批量推送失败：{ex.Message}！");
                logger.Error($"批量推送失败", ex);
            }

            // This line runs after full success and after an outer exception; the partial-failure
            // branch above returns early with its own log line.
            logger.Info($"推送完成，{JsonConvert.SerializeObject(hrm)}");

            return Json(hrm);
        }
    }
}
