/*
 * Exposes YTO Express waybill actions as Web API POST endpoints: a waybill query with optional
 * in-memory paging, a batch push of waybills, and label retrieval. Each of these three actions
 * starts from a response model preset to Fail. It checks the request's Token through
 * CommonFunctionHelper.ValidSession and returns early with an identity error if that check fails.
 * It then hands the work to YTOExpressDALHelper, and a caught exception becomes a Fail message
 * inside the returned JSON instead of an error status.
 */
using log4net;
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
    public class YTOExpressController : ApiController
    {
        /// <summary>
        /// 日志组件
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 测试用
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult Test()
        {
            // Runs the YTO track query for a single tracking number and answers with a fresh
            // HttpResponseModel whose fields keep their defaults.
            var httpResponseModel = new HttpResponseModel();
            YTOExpressWayBillModel YTOExpressWayBill = new YTOExpressWayBillModel();
            YTOExpressWayBill.Id = 11080;
            YTOExpressDALHelper.QueryYTOExpressTrack("G00274622658");
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult QueryWayBillFromYTOExpress(YTOExpressWayBillModel YTOExpressWayBill)
        {
            var httpResponseModel = new HttpResponseModel();
            // Preset to Fail so that the early identity-error return and the catch path both
            // report failure unless the success steps below are reached.
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(YTOExpressWayBill.Token, ref session)) //session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // On a valid session, a caller whose PostName contains the sales post text has
                // SalerId overwritten with their own UserId. For any other caller, the SalerId
                // sent in the request is passed to the query unchanged.
                if (CommonFunctionHelper.ValidSession(YTOExpressWayBill.Token, ref session))
                {
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName) && session.PostName.Contains("销售"))
                    {
                        YTOExpressWayBill.SalerId = session.UserId;
                    }
                }

                var dtWayBill = YTOExpressDALHelper.QueryWayBillFromYTOExpress(YTOExpressWayBill);

                // Paging is done in memory after the full list is loaded, and count keeps the full
                // total. For example, page 3 with limit 20 skips 40 rows and takes up to 20. If
                // page or limit is zero or negative, the whole list is returned and count is not
                // set.
                if (YTOExpressWayBill.page > 0 && YTOExpressWayBill.limit > 0)
                {
                    httpResponseModel.count = dtWayBill.Count;
                    dtWayBill = dtWayBill.Skip((YTOExpressWayBill.page - 1) * YTOExpressWayBill.limit).Take(YTOExpressWayBill.limit).ToList();
                }
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = dtWayBill;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref session)) //session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // sum counts every submitted waybill; a null YTOExpressWayBills list throws here
                // and ends in the outer catch.
                int sum = wayBillModels.YTOExpressWayBills.Count; // 总推送
                int success = 0; // 成功推送
                int fail = 0; // 推送失败
                string errMsg = ""; // 推送失败错误原因
                List<YTOExpressWayBillModel> dtYTOExpressWayBill = new List<YTOExpressWayBillModel>();
                bool b;
                foreach (var item in wayBillModels.YTOExpressWayBills)
                {
                    try
                    {
                        // Each waybill is pushed on its own, and its exception is caught here, so
                        // one bad item does not stop the rest. A push that returns false raises
                        // neither success nor fail.
                        b = YTOExpressDALHelper.BatchCreateOrder(item); // 推送
                        if (b)
                            success += 1;
                    }
                    catch (Exception e)
                    {
                        fail += 1;
                        // Each failure appends a separator, the waybill Id and the exception
                        // message, building one combined detail string.
                        errMsg += string.Format("；{0}异常,{1}", item.Id, e.Message);
                    }
                }
                // Anything short of every waybill succeeding returns Fail, with the
                // sum/success/fail counts as data and the collected error text in msg. This
                // includes an empty batch, where sum and success are both 0. This path logs and
                // returns before the final log line runs.
                if (success <= 0 || success != sum)
                {
                    var ff = new {
                        sum, success, fail
                    };
                    httpResponseModel.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}",  errMsg);
                    httpResponseModel.data = ff;
                    httpResponseModel.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(httpResponseModel));
                    return Json(httpResponseModel);
                }
                var aa = new
                {
                    sum,
                    success,
                    fail
                };
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = aa;
                httpResponseModel.msg = "推送完成";
            }
            catch (Exception ex)
            {
                // Reached for errors outside the per-item handling, such as a missing request body
                // or list; the final log line below still runs after it.
                httpResponseModel.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }
            logger.Info("推送完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(httpResponseModel));
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult GetYTOExpressLabelFile(YTOExpressWayBillModel YTOExpressWayBill)
        {
            var httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            var session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(YTOExpressWayBill.Token, ref session)) //session验证
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The value from BatchGetOrderLabel is returned as data unchanged, and the log
                // line after the try writes the whole response, including that data.
                var pdfBase64 = YTOExpressDALHelper.BatchGetOrderLabel(YTOExpressWayBill);
                httpResponseModel.data = pdfBase64;
                httpResponseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("打单失败：{0}！", ex.Message);
                logger.Error("打单失败", ex);
            }
            logger.Info("打单完成，" + Newtonsoft.Json.JsonConvert.SerializeObject(httpResponseModel));
            return Json(httpResponseModel);
        }
    }
}
