/*
 * Web API actions for waybills in the Alfred flow, each checking the caller's session token and
 * then handing the work to AlfredDALHelper to query waybills, push orders one at a time or fetch
 * an order label. Every action wraps its outcome in an HttpResponseModel returned as JSON. The
 * code starts as Fail and becomes Success only at the end of the normal path, so an early return
 * or a caught exception always reports failure. The only state shared between actions is the
 * logger.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.WebApi.FilterAttribute;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model.Params;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 爱佛瑞
    /// </summary>
    public class AlfredController : ApiController
    {
        /// <summary>
        /// Shared by the batch-push and label actions, which log the serialized response they
        /// return.
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 爱佛瑞物流链接
        /// </summary>
        [HttpGet]
        public IHttpActionResult Test()
        {
            HttpResponseModel response = new HttpResponseModel();
            AlfredWayBillModel alfredWayBillModel = new AlfredWayBillModel();

            // No tracking data is copied into the response, so the caller gets the freshly
            // constructed model.
            AlfredDALHelper.QueryAlfredTrack("DE03936994");
            return Json(response);
        }

        /// <summary>
        /// 查询已推送到爱佛瑞运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromAlfred(AlfredWayBillModel AlfredWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            // Failure is the default so that the session-error return and the catch block need to
            // set only a message.
            response.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();

            try
            {
                // ValidSession fills user through the out parameter. user is declared before the
                // try so the catch block can log it.
                if (!CommonFunctionHelper.ValidSession(AlfredWayBill.Token, out user))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                if (CommonFunctionHelper.ValidSession(AlfredWayBill.Token, out user))
                {
                    // For a user whose post name contains the sales keyword, the query gets that
                    // user's own UserId as SalerId. For other users, whatever SalerId the request
                    // carried is left in place.
                    if (user != null && !string.IsNullOrWhiteSpace(user.PostName) && user.PostName.Contains("销售"))
                    {
                        AlfredWayBill.SalerId = user.UserId;
                    }
                }

                List<AlfredWayBillModel> list = AlfredDALHelper.QueryWayBillFromAlfred(AlfredWayBill);

                // Paging is done in memory after the full query. count holds the unpaged total.
                // For example, page 2 with limit 10 skips 10 rows and takes the next 10. If page
                // or limit is zero or less, the whole list is returned and count stays unset.
                if (AlfredWayBill.page > 0 && AlfredWayBill.limit > 0)
                {
                    response.count = list.Count;
                    list = list.Skip((AlfredWayBill.page - 1) * AlfredWayBill.limit).Take(AlfredWayBill.limit).ToList();
                }

                response.code = HttpResponseCode.Success;
                response.data = list;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                // If validation itself threw, user may still be the empty session created above.
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }

            return Json(response);
        }

        /// <summary>
        /// 批量创建订单
        /// </summary>
        [HttpPost]
        public IHttpActionResult AlfredBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out user))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // A null AlfredWayBills list throws here and is reported by the outer catch as a
                // batch-push failure.
                var taskCount = wayBillModels.AlfredWayBills.Count;
                var completedCount = 0;
                var errorCount = 0;
                string errorMsg = "";

                List<AlfredWayBillModel> failList = new List<AlfredWayBillModel>();

                foreach (var item in wayBillModels.AlfredWayBills)
                {
                    // Each item has its own try, so one failing push does not stop the rest.
                    try
                    {
                        //批量推送           
                        var result = AlfredDALHelper.AlfredBatchCreateOrder(item);
                        // A false result increments neither counter, so completedCount plus
                        // errorCount can be less than taskCount.
                        if (result) completedCount += 1;
                    }
                    catch (Exception ex)
                    {
                        errorCount += 1;
                        errorMsg += $"；{item.Id}异常,{ex.Message}";
                    }

                }

                // Success requires every item to complete. For example, 5 items with 4 true and 1
                // exception return Fail with counts 5/4/1. An empty list also fails, because
                // completedCount is 0.
                if (completedCount == 0 || completedCount != taskCount)
                {
                    var data = new
                    {
                        taskCount = taskCount,
                        completedCount = completedCount,
                        errorCount = errorCount,
                    };

                    response.msg = $"部分不符合推送条件，请处理后再继续操作，详情：{errorMsg}";
                    response.data = data;
                    response.code = HttpResponseCode.Fail;
                    logger.Info($"CheckWaybill完成，{JsonConvert.SerializeObject(response)}");
                    return Json(response);
                }

                var data2 = new
                {
                    taskCount = taskCount,
                    completedCount = completedCount,
                    errorCount = errorCount,
                };

                response.code = HttpResponseCode.Success;
                response.data = data2;
                response.msg = "推送完成";
            }
            catch (Exception ex)
            {
                response.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error($"批量推送失败", ex);
            }
            // Reached on success and after the outer catch, but not after the partial-failure
            // return above, which logs its own line.
            logger.Info($"推送完成，{JsonConvert.SerializeObject(response)}");
            return Json(response);
        }

        /// <summary>
        /// 打单
        /// </summary>
        [HttpPost]
        public IHttpActionResult AlfredGetOrderLabel(AlfredWayBillModel AlfredWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession user = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(AlfredWayBill.Token, out user))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The DAL result is passed through unchanged as data.
                var res = AlfredDALHelper.AlfredGetOrderLabel(AlfredWayBill);
                response.data = res;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = $"打单失败：{ex.Message}！";
                logger.Error($"打单失败", ex);
            }

            logger.Info($"打单完成，{JsonConvert.SerializeObject(response)}");

            return Json(response);
        }

    }
}
