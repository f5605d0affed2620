/*
 * Serves JunChuanWayBillModel waybills through RTBDALHelper: a print lookup, a paged waybill query
 * and a batch order push. Each action builds an HttpResponseModel that starts as Fail, checks the
 * caller's token with ValidSession and only then calls the DAL. The batch push calls the DAL once
 * per waybill and catches each waybill's exception, so one bad item does not stop the rest. It
 * reports totals and succeeds only if every waybill succeeds. Push results go to the class's
 * log4net logger, while the query actions log errors through CommonController.WriteErroLog.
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
using log4net;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class RTBController : ApiController
    {
        /// <summary>
        /// log4net logger named "logger"; in this class only BatchCreateOrder writes to it.
        /// </summary>
        private ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 根据源头查询V_WayBillModel
        /// </summary>
        /// <param name="JunChuanWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RTBPrint(JunChuanWayBillModel JunChuanWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                var requestContent = RTBDALHelper.RTBPrint(JunChuanWayBill, userSession);
                // Whatever RTBPrint returns, including null, is sent as data with a Success code;
                // only an exception yields Fail.
                response.code = HttpResponseCode.Success;
                response.data = requestContent;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }

        /// <summary>
        /// 根据源头查询V_WayBillModel
        /// </summary>
        /// <param name="JunChuanWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBill(JunChuanWayBillModel JunChuanWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                if (CommonFunctionHelper.ValidSession(JunChuanWayBill.Token, ref userSession))
                {
                    // For a user whose PostName contains 销售, SalerId is overwritten with that
                    // user's UserId before the query runs, replacing any value the client sent.
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                    {
                        JunChuanWayBill.SalerId = userSession.UserId;
                    }
                }
                List<JunChuanWayBillModel> datas = RTBDALHelper.QueryWayBill(JunChuanWayBill);
                // Paging is done in memory after the full result has loaded, and page is 1-based:
                // page 2 with limit 10 skips 10 rows and returns rows 11–20. count carries the
                // unpaged total. If page or limit is zero or negative, every row is returned and
                // count is left unset.
                if (JunChuanWayBill.page > 0 && JunChuanWayBill.limit > 0)
                {
                    response.count = datas.Count;
                    datas = datas.Skip((JunChuanWayBill.page - 1) * JunChuanWayBill.limit).Take(JunChuanWayBill.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = datas;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }

        /// <summary>
        /// 批量推单
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // A null JunChuanWayBills list throws here and is caught by the outer handler as
                // 批量推送失败.
                var total = wayBillModels.JunChuanWayBills.Count;
                var totalSuccess = 0;
                var totalFalse = 0;
                var FalseId = "";
                List<JunChuanWayBillModel> list = new List<JunChuanWayBillModel>();
                foreach (var JunChuanWayBill in wayBillModels.JunChuanWayBills)
                {
                    // The inner try keeps one failing waybill from aborting the loop. Its Id and
                    // exception message are appended to FalseId, each entry prefixed with a
                    // full-width semicolon.
                    try
                    {
                        // Each item is given the batch's token before the DAL call, so any
                        // per-item token the client sent is replaced.
                        JunChuanWayBill.Token = wayBillModels.Token;
                        var isSuccess = RTBDALHelper.BatchCreateOrder(JunChuanWayBill, userSession);
                        // A false return counts as neither success nor failure, so SuccessNum plus
                        // ErrorNum can be less than Total.
                        if (isSuccess)
                            totalSuccess++;
                    }
                    catch (Exception ex)
                    {
                        totalFalse++;
                        FalseId += $"；{JunChuanWayBill.Id}异常,{ex.Message}";
                    }
                }

                // The batch fails unless every waybill succeeded, and the totalSuccess == 0 test
                // makes an empty batch (total 0) fail as well. Example: 5 waybills where 3
                // succeed, 1 returns false and 1 throws give Total 5, SuccessNum 3, ErrorNum 1 and
                // a Fail response.
                if (totalSuccess == 0 || totalSuccess != total)
                {
                    var ro3 = new
                    {
                        Total = total,
                        SuccessNum = totalSuccess,
                        ErrorNum = totalFalse
                    };
                    response.msg = $"部分不符合推送条件，请处理后再继续操作，详情：{FalseId}";
                    response.data = ro3;
                    response.code = HttpResponseCode.Fail;
                    // This path returns early, so it is logged here under its own text and never
                    // reaches the final log line.
                    logger.Info($"CheckWaybill完成，{JsonConvert.SerializeObject(response)}");
                    return Json<HttpResponseModel>(response);
                }
                var ro = new
                {
                    Total = total,
                    SuccessNum = totalSuccess,
                    ErrorNum = totalFalse
                };
                response.code = HttpResponseCode.Success;
                response.data = ro;
                response.msg = "推送完成";
            }
            catch (Exception e)
            {
                response.msg = string.Format("批量推送失败：{0}！", e.Message);
                // Outer failures are recorded only through the log4net logger, not through
                // WriteErroLog.
                logger.Error("批量推送失败", e);
            }
            logger.Info($"推送完成，{JsonConvert.SerializeObject(response)}");
            return Json<HttpResponseModel>(response);
        }
    }
}
