/*
 * Exposes POST endpoints that check a session token from the request body and then hand the work
 * to FlashExpressDALHelper: creating one or many waybills, running a paged waybill query, fetching
 * a small label file and querying routes by tracking number. Each action starts with a Fail
 * response and sets Success only after the helper reports success or returns data. Early returns
 * and caught exceptions therefore reply with Fail and a message inside a normal JSON
 * HttpResponseModel. Where the company matters, it is resolved from the lower-cased request URI
 * through CommonCache.GetCompanyName and compared with one fixed company name, which picks the
 * FormNO for orders and the IsDanSao flag for labels.
 */
using log4net;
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
    public class FlashExpressController : ApiController
    {
        [HttpPost]
        public IHttpActionResult CreateOrder(WayBillModel wayBillModel)
        {
            // The response defaults to Fail, so any exit that never reaches the helper call
            // reports failure.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // ValidSession fills us through ref. On false, the caller gets the identity error
                // message with code Fail and nothing else runs.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                wayBillModel.CreaterId = us.UserId;
                // The company is resolved from the request URI, not from the session, and then
                // stored on us for the rest of the call.
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The fixed company name selects FormNO FLASH_LK. Any other name, including an
                // unresolved one, falls back to FLASH.
                if (us.LoginCompany == "伦凯")
                {
                    wayBillModel.FormNO = "FLASH_LK";
                }
                else
                {
                    wayBillModel.FormNO = "FLASH";
                }
                // The helper's response replaces the default object entirely, so its code, msg and
                // data reach the caller as they are.
                httpResponseModel = FlashExpressDALHelper.CreateOrder(wayBillModel);
            }
            catch (Exception ex)
            {
                // If the throw happens before the helper returns, the Fail default is still in
                // place and only msg is set, to the exception text.
                httpResponseModel.msg = string.Format("推送失败：{0}！", ex.Message);
            }

            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref us))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The total is taken before the loop. A null wayBills list throws here and ends up
                // in the outer catch.
                int total = wayBillModels.wayBills.Count;
                int success = 0;
                int error = 0;

                string msg = "";

                // Each waybill has its own try, so a failed or throwing item is counted and the
                // loop moves on to the next.
                foreach (var wayBillModel in wayBillModels.wayBills)
                {
                    try
                    {
                        wayBillModel.CreaterId = us.UserId;
                        us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                        if (us.LoginCompany == "伦凯")
                        {
                            wayBillModel.FormNO = "FLASH_LK";
                        }
                        else
                        {
                            wayBillModel.FormNO = "FLASH";
                        }
                        // httpResponseModel is overwritten for each item, and only its code and
                        // msg are read here. The overall code, data and msg are rebuilt after the
                        // loop.
                        httpResponseModel = FlashExpressDALHelper.CreateOrder(wayBillModel);
                        if (httpResponseModel.code == HttpResponseCode.Success)
                        {
                            success++;
                            // Per-item notes are appended with a leading full-width semicolon. For
                            // example, item A succeeding and item B failing gives
                            // "；A成功；B失败,reason".
                            msg += string.Format("；{0}成功", wayBillModel.Id);
                        }
                        else
                        {
                            error++;
                            msg += string.Format("；{0}失败,{1}", wayBillModel.Id, httpResponseModel.msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        error++;
                        msg += string.Format("；{0}异常,{1}", wayBillModel.Id, ex.Message);
                    }

                }
                // The batch counts as Success only when no item failed or threw. For example, 3
                // items with 2 ok and 1 failed give Fail with data {total 3, success 2, error 1}.
                // An empty list gives Success with all zeros.
                if (error == 0)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }
                else {
                    httpResponseModel.code = HttpResponseCode.Fail;
                }
                httpResponseModel.data = new
                {
                    total = total,
                    success = success,
                    error = error,
                };
                httpResponseModel.msg = string.Format("处理结果：成功{0}条，失败{1}条,{2}", success, error, msg);
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-item handling, such as a null wayBills list.
                httpResponseModel.msg = string.Format("批量推送失败：{0}！", ex.Message);
            }
           
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult QueryWayBillToFlashExpress(FlashExpressWayBillModel flashExpressWayBill)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(flashExpressWayBill.Token, ref us))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // When the session's post name contains the sales keyword, SalerId is set to the
                // user's own id, replacing whatever the client sent, before the DAL query runs.
                if (CommonFunctionHelper.ValidSession(flashExpressWayBill.Token, ref us))
                {
                    //判断是否是销售员
                    if (us != null && !string.IsNullOrWhiteSpace(us.PostName) && us.PostName.Contains("销售"))
                    {
                        flashExpressWayBill.SalerId = us.UserId;
                    }
                }
                List<FlashExpressWayBillModel> lstResult = FlashExpressDALHelper.QueryWayBillToFlashExpress(flashExpressWayBill);
                // Paging happens in memory after the full query, and page is 1-based. count holds
                // the unpaged total, so page 3 with limit 20 skips 40 rows and takes up to 20. If
                // page or limit is not positive, the whole list is returned and count is left
                // unset.
                if (flashExpressWayBill.page >0 && flashExpressWayBill.limit > 0)
                {
                    httpResponseModel.count = lstResult.Count;
                    lstResult = lstResult.Skip((flashExpressWayBill.page - 1) * flashExpressWayBill.limit).Take(flashExpressWayBill.limit).ToList();
                }

                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = lstResult;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Besides the message to the caller, the full exception text is written to the
                // error log under QueryWayBill.
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "",false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult GetSmallLabelFile(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // IsDanSao starts true and is turned off only for the fixed company name.
                bool IsDanSao = true;
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                if (us.LoginCompany == "伦凯")
                {
                    IsDanSao = false;
                }
                string labelFile = FlashExpressDALHelper.GetSmallLabelFile(wayBillModel.TrackNO, IsDanSao);
                // The label file string is returned in msg, not data. An empty or whitespace
                // result leaves code Fail with no message.
                if (!string.IsNullOrWhiteSpace(labelFile))
                {
                    httpResponseModel.msg = labelFile;
                    httpResponseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("推送失败：{0}！", ex.Message);
            }

            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult QueryRoutesBatch(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref us))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // A single TrackNO value is passed to the helper, and any non-null result counts
                // as success.
                httpResponseModel.data = FlashExpressDALHelper.QueryRoutesBatch(wayBillModel.TrackNO);
                if (httpResponseModel.data != null)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("推送失败：{0}！", ex.Message);
            }

            return Json(httpResponseModel);
        }
    }
}
