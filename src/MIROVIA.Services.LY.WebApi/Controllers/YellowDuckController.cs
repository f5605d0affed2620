/*
 * Serves POST endpoints for YellowDuck waybills: a query with optional in-memory paging and six
 * batch pushes. The pushes differ mainly in which YellowDuckDALHelper method handles each item.
 * Every endpoint validates the token with CommonFunctionHelper.ValidSession, starts from a Fail
 * HttpResponseModel and returns it as JSON, catching exceptions rather than propagating them.
 * Every push reads WayBillModels.yellowDuckWayBills, counts successes and exceptions item by item,
 * and reports Success only when every item returned true. Only BatchCreateOrder sets the session's
 * LoginCompany, and no push passes the session to the data layer.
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
    public class YellowDuckController : ApiController
    {
        ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// 查询大陆运单
        /// </summary>
        /// <param name="YellowDuckWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromYellowDuck(YellowDuckWayBillModel YellowDuckWayBill)
        {
            HttpResponseModel result = new HttpResponseModel();
            // Fail is preset so an invalid token, an exception or any path that skips the Success
            // assignment reports failure.
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // userSession is replaced by ValidSession's out value; on false the method stops
                // before any data access.
                if (!CommonFunctionHelper.ValidSession(YellowDuckWayBill.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                if (CommonFunctionHelper.ValidSession(YellowDuckWayBill.Token, out userSession))
                {
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName))
                    {
                        // Callers whose PostName contains "销售" have SalerId forced to their own
                        // UserId, overriding any SalerId they sent.
                        if (userSession.PostName.Contains("销售"))
                        {
                            YellowDuckWayBill.SalerId = userSession.UserId;
                        }
                    }
                }
                // The DAL returns a list, and any paging happens afterwards here in memory.
                var wayBillYellowDucks = YellowDuckDALHelper.QueryWayBillFromYellowDuck(YellowDuckWayBill);

                // Paging applies only when both page and limit are positive, and count is taken
                // before slicing. Example: 45 rows with page 3 and limit 20 give count 45, then
                // Skip 40 and Take 20 leave 5 rows. With page or limit at zero or below, count
                // stays unset and every row is returned.
                if (YellowDuckWayBill.page > 0 && YellowDuckWayBill.limit > 0)
                {
                    result.count = wayBillYellowDucks.Count;
                    wayBillYellowDucks = wayBillYellowDucks.Skip((YellowDuckWayBill.page - 1) * YellowDuckWayBill.limit).Take(YellowDuckWayBill.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = wayBillYellowDucks;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // The exception text also goes into result.msg above, so the client sees it as
                // well as the error log.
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
                // The token sits on the batch wrapper rather than on the items, so one check
                // covers the whole batch.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // LoginCompany comes from the lowercased request URI, yet the session is not
                // handed to the per-item call below.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // totalCount is read before the loop; a null yellowDuckWayBills throws here into
                // the outer catch.
                int totalCount = wayBillModels.yellowDuckWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<YellowDuckWayBillModel> yellowDuckBills = new List<YellowDuckWayBillModel>();
                foreach (var item in wayBillModels.yellowDuckWayBills)
                {
                    try
                    {
                        // The item is passed as received; no token or session goes with it.
                        bool isSuccess = YellowDuckDALHelper.BatchCreateOrder(item);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        // The loop carries on after a throwing item, so one bad waybill does not
                        // stop the rest from being pushed.
                        failCount++;
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Example: 4 items with 3 returning true and 1 returning false give failCount 0
                // and an empty errorMsg, but the response is still Fail because 3 differs from 4.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.code = HttpResponseCode.Fail;
                    result.data = data;
                    // The partial-failure branch logs its own line and returns, so the final
                    // "推送完成" log below is skipped on this path.
                    logger.Info("CheckWaybill完成小黄鸭，" + JsonConvert.SerializeObject(result));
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
            // Reached after full success or after an outer exception such as a null request body.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
        /// <summary>
        /// 天汇批量推送当前的运单数据，含有明细
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TianHuiBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Only the token is checked here; the validated session is not used afterwards,
                // and LoginCompany is not resolved in this variant.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The same yellowDuckWayBills list feeds every push variant, so the payload shape
                // does not change with the target method.
                int totalCount = wayBillModels.yellowDuckWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<YellowDuckWayBillModel> yellowDuckBills = new List<YellowDuckWayBillModel>();
                foreach (var item in wayBillModels.yellowDuckWayBills)
                {
                    try
                    {
                        // Each item goes to YellowDuckDALHelper.TianHuiBatchCreateOrder on its
                        // own; earlier successes stay done when a later item fails.
                        bool isSuccess = YellowDuckDALHelper.TianHuiBatchCreateOrder(item);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Example: 2 items that both throw give successCount 0 and failCount 2, and
                // errorMsg holds two "；…异常,…" segments.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.code = HttpResponseCode.Fail;
                    result.data = data;
                    logger.Info("CheckWaybill天汇完成，" + JsonConvert.SerializeObject(result));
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
            // The serialized response, with its counts and message, is logged once at the end of
            // this method.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
        /// <summary>
        /// 泰祺批量推送当前的运单数据，含有明细
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TaiQiBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Token validation decides access; the session is not passed on to
                // TaiQiBatchCreateOrder.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // An empty list is allowed here, but with no successes the check below still
                // returns Fail with all counts at zero.
                int totalCount = wayBillModels.yellowDuckWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<YellowDuckWayBillModel> yellowDuckBills = new List<YellowDuckWayBillModel>();
                foreach (var item in wayBillModels.yellowDuckWayBills)
                {
                    try
                    {
                        // A true return is the only thing counted as success; the DAL's reasons
                        // for returning false are not carried into errorMsg.
                        bool isSuccess = YellowDuckDALHelper.TaiQiBatchCreateOrder(item);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Success needs successCount equal to totalCount and above zero, so 5 of 5
                // succeeds while 4 of 5 fails.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.code = HttpResponseCode.Fail;
                    result.data = data;
                    // The logged JSON holds the counts object together with the concatenated
                    // per-item error text.
                    logger.Info("CheckWaybill泰祺完成，" + JsonConvert.SerializeObject(result));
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
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
        /// <summary>
        /// 福咔乐批量推送当前的运单数据，含有明细
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult FuKaLeBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // An invalid or expired token returns the re-login message before totalCount is
                // read.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // totalCount counts list entries, so a null entry in the list is included and ends
                // up in the catch below.
                int totalCount = wayBillModels.yellowDuckWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<YellowDuckWayBillModel> yellowDuckBills = new List<YellowDuckWayBillModel>();
                foreach (var item in wayBillModels.yellowDuckWayBills)
                {
                    try
                    {
                        // Items go one at a time to YellowDuckDALHelper.FuKaLeBatchCreateOrder, in
                        // list order.
                        bool isSuccess = YellowDuckDALHelper.FuKaLeBatchCreateOrder(item);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        // item.Id identifies the failing waybill in the message; a null item
                        // throws again when this line is formatted, and that exception reaches the
                        // outer catch.
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Example: 1 item returning true gives totalCount 1, successCount 1 and failCount
                // 0, which skips this branch and reports Success.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.code = HttpResponseCode.Fail;
                    result.data = data;
                    logger.Info("CheckWaybill福咔乐完成，" + JsonConvert.SerializeObject(result));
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
            // The final log records the Success response or the outer-exception message.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
        /// <summary>
        /// 三色批量推送当前的运单数据，含有明细
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SanSeBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // The same token gate as the other pushes applies here, with no company lookup.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The counts start at zero for each request because they are locals, so no state
                // carries over between calls.
                int totalCount = wayBillModels.yellowDuckWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<YellowDuckWayBillModel> yellowDuckBills = new List<YellowDuckWayBillModel>();
                foreach (var item in wayBillModels.yellowDuckWayBills)
                {
                    try
                    {
                        // Each item is dispatched to YellowDuckDALHelper.SanSeBatchCreateOrder; a
                        // throw is caught per item and does not abort the batch.
                        bool isSuccess = YellowDuckDALHelper.SanSeBatchCreateOrder(item);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Example: 3 items with 1 true, 1 false and 1 throwing give totalCount 3,
                // successCount 1 and failCount 1, so the response fails.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.code = HttpResponseCode.Fail;
                    result.data = data;
                    logger.Info("CheckWaybill三色完成，" + JsonConvert.SerializeObject(result));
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
            // Written for the success path and for exceptions caught by the outer handler.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
        /// <summary>
        /// 远峰批量推送当前的运单数据，含有明细
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult YuanFengBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // The token check comes first; on failure nothing is pushed.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // A null payload or list throws while reading this count, and the outer catch
                // turns it into "批量推送失败".
                int totalCount = wayBillModels.yellowDuckWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";

                List<YellowDuckWayBillModel> yellowDuckBills = new List<YellowDuckWayBillModel>();
                foreach (var item in wayBillModels.yellowDuckWayBills)
                {
                    try
                    {
                        // The per-item handler here is
                        // YellowDuckDALHelper.YuanFengBatchCreateOrder; its boolean alone decides
                        // success.
                        bool isSuccess = YellowDuckDALHelper.YuanFengBatchCreateOrder(item);
                        if (isSuccess) successCount++;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        errorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // As in the other pushes, an all-success batch of any non-zero size is the only
                // case that reaches the Success assignment below.
                if (successCount == 0 || successCount != totalCount)
                {
                    var data = new { totalCount, successCount, failCount };
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errorMsg);
                    result.code = HttpResponseCode.Fail;
                    result.data = data;
                    logger.Info("CheckWaybill三色完成，" + JsonConvert.SerializeObject(result));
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
            // The last log line records the full response object for this push.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
    }
}
