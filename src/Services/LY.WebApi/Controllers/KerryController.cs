/*
 * Exposes HTTP endpoints that check a session token and then pass waybill queries, order creation
 * and label requests to KerryDALHelper. Each outcome is wrapped in an HttpResponseModel and
 * returned as JSON. The query, create and label actions start with code Fail and only switch to
 * Success once the helper call returns, so any exception leaves a Fail response whose msg carries
 * the exception text. ValidSession must run first because it fills the sessionUser that the create
 * call and the error log use.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class KerryController : ApiController
    {
        /// <summary>
        /// Shared by the create and label actions for their Info and Error entries.
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");
        [HttpGet]
        public IHttpActionResult Test()
        {
            HttpResponseModel Model = new HttpResponseModel();
            UserSession sessionUser = new UserSession();
            // This GET action reads the token from the query string rather than a body model; if
            // the key is absent, an empty string is validated instead of null.
            string token = Request.GetQueryNameValuePairs().Where(p => p.Key == "Token").Select(p => p.Value).FirstOrDefault() ?? "";
            if (!CommonFunctionHelper.ValidSession(token, out sessionUser))
            {
                Model.code = HttpResponseCode.Fail;
                Model.msg = string.Format("身份识别错误，请重新登录！");
                return Json(Model);
            }
            var mode = new KerryWayBillModel();
            mode.Id = 11080;
            Model.data = KerryDALHelper.GetKerryToken();
            return Json(Model);
        }
        /// <summary>
        /// 从Kerry的系统查询对应的订单状态信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromKerry(KerryWayBillModel KerryWayBill)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                // A null request body throws here, and the outer catch turns that into a Fail
                // response with the exception text.
                if (!CommonFunctionHelper.ValidSession(KerryWayBill.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }
                var dataList = KerryDALHelper.QueryWayBillFromKerry(KerryWayBill);
                // Paging happens in memory after the full list is fetched; for example, page 3
                // with limit 20 skips 40 rows and takes up to 20. If either value is 0 or less,
                // the whole list is returned and count is left unset.
                if (KerryWayBill.page > 0 && KerryWayBill.limit > 0)
                {
                    // count holds the total number of matching rows before slicing, so the caller
                    // can compute the number of pages.
                    Model.count = dataList.Count;
                    dataList = dataList.Skip((KerryWayBill.page - 1) * KerryWayBill.limit).Take(KerryWayBill.limit).ToList();
                }
                Model.code = HttpResponseCode.Success;
                Model.data = dataList;
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(sessionUser, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }
            return Json(Model);
        }


        /// <summary>
        /// 推送Kerry
        /// </summary>
        [HttpPost]
        public IHttpActionResult KerryBatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }

                // A null wayBills list throws here and is reported through the outer catch as a
                // batch failure.
                int total = wayBillModels.wayBills.Count;
                int successTotal = 0;
                int failTotal = 0;
                string failReason = "";
                var dataList = new List<KerryWayBillModel>();

                bool result = false;
              
                foreach (WayBillModel wayBill in wayBillModels.wayBills)
                {
                    try
                    {

                        // A false return without an exception increments neither counter, so
                        // successTotal plus failTotal can be less than total.
                        result = KerryDALHelper.BatchCreateOrder(wayBill, sessionUser);
                        if (result)
                            successTotal++;


                    }
                    catch (Exception ex)
                    {
                     

                        failTotal++;
                        // Each failure appends a separator, the waybill Id and the exception
                        // message, so the reasons for several waybills end up in one string.
                        failReason += string.Format("；{0}异常,{1}", wayBill.Id, ex.Message);
                    }
                }
                // The batch counts as successful only when every waybill returned true. An empty
                // list also lands here because 0 succeeded; for example, 3 waybills with 2
                // successes return Fail with counts 3/2/x.
                if (successTotal == 0 || successTotal != total)
                {
                    var failData = new
                    {
                        total = total,
                        successTotal = successTotal,
                        failTotal = failTotal
                    };
                    Model.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", failReason);
                    Model.data = failData;
                    Model.code = HttpResponseCode.Fail;
                    // This early return skips the final Info log below, so partial failures are
                    // logged only under this message.
                    logger.Info("CheckWaybill完成，" + JsonConvert.SerializeObject(Model));
                    return Json(Model);
                }
                var successData = new
                {
                    total = total,
                    successTotal = successTotal,
                    failTotal = failTotal
                };
                Model.code = HttpResponseCode.Success;
                Model.data = successData;
                Model.msg = "推送完成";
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }
            logger.Info("推送完成，" + JsonConvert.SerializeObject(Model));
            return Json(Model);
        }

        [HttpPost]
        public IHttpActionResult KerryGetLabelFile(KerryWayBillModel KerryWayBill)
        {
            HttpResponseModel Model = new HttpResponseModel();
            Model.code = HttpResponseCode.Fail;
            UserSession sessionUser = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(KerryWayBill.Token, out sessionUser))
                {
                    Model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(Model);
                }
                // The helper returns a file path string, which is passed to the caller as data.
                string filepath = KerryDALHelper.BatchGetOrderLabel(KerryWayBill);
                Model.data = filepath;
                Model.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                Model.msg = string.Format("打单失败：{0}！", ex.Message);
                logger.Error("打单失败", ex);
            }
            // Logged whether or not the label call threw, because the catch does not return.
            logger.Info("打单完成，" + JsonConvert.SerializeObject(Model));

            return Json(Model);
        }
    }
}
