/*
 * Serves the GarteLor partner API: customer registration, package forecasts, package, waybill and
 * track queries, order creation and a pay-status push, all delegated to GarteLorDALHelper. Every
 * endpoint except the two test hooks checks the body's Token with ExternalDALHelper.ProvingToken
 * first, and any non-blank result ends the call with a Fail response. Each response starts as Fail
 * and becomes Success only when the helper's result passes that endpoint's own test: a positive
 * id, true, a non-empty string, a non-null object, a non-empty list or the exact success text.
 * Exceptions inside the try are caught and returned as Fail with the exception message. The test
 * hooks write sample push records and run the push routine on demand.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class GarteLorController : ApiController
    {
        /// <summary>
        /// 注册客户
        /// </summary>
        [HttpPost]
        public IHttpActionResult RegisteredCustomer(CustomerModel customerModel)
        {
            // This Fail default is what the caller receives unless one of the branches below
            // explicitly sets Success.
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            // This session is never filled, because this controller authenticates by token rather
            // than by session. It exists only so the error log call has something to record.
            UserSession userSession = new UserSession();
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = customerModel.Token;
                long? customerId = 0;
                // A blank or whitespace return means the token is accepted, and any other text is
                // treated as a rejection. The customer id output is not consulted by this
                // endpoint.
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The DAL returns the new customer id as a nullable long. A null or non-positive
                // result fails the lifted comparison (null > 0 and 0 > 0 are both false), so the
                // Fail branch runs.
                long? dtCustomerId = GarteLorDALHelper.RegisteredCustomer(customerModel);
                if (dtCustomerId > 0)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "注册成功！客户id为:" + dtCustomerId;
                    // The id goes into both the message text and data, so clients can read it from
                    // data without parsing the message.
                    httpResponseModel.data = dtCustomerId;
                }
                else
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = "请检查是否填写客户id";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("注册失败，失败信息：{0}！", ex.Message);
                // The error is logged under the AddCustomer type with an empty key field.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 下单
        /// </summary>
        /// <param name="batchExpressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ForecastPackageInfo(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = batchExpressModel.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The helper returns only a boolean. Any false result therefore gets the same
                // generic required-fields message, whatever the reason behind it.
                bool flag = GarteLorDALHelper.ForecastPackageInfo(batchExpressModel);
                if (flag)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "预报包裹信息成功！";
                }
                else
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = "请检查必填项是否已填！";
                }

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("预报包裹信息失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询包裹信息
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryPackageInfo(ExpressModel expressModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = expressModel.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // CustomerId must be present. A null id returns Fail without calling the DAL at
                // all.
                if (expressModel.CustomerId == null)
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = "客户id必填！";
                }
                else
                {
                    ExpressModelDTO expressModelDTO = GarteLorDALHelper.QueryPackageInfo(expressModel);
                    // A null DTO is reported as Fail with a no-data message rather than as an
                    // empty success.
                    if (expressModelDTO != null)
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.data = expressModelDTO;
                        httpResponseModel.msg = "查询成功";
                    }
                    else
                    {
                        httpResponseModel.code = HttpResponseCode.Fail;
                        httpResponseModel.msg = "暂无数据！";
                    }
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 生成订单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GeneratingAnOrder(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = wayBillModel.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The DAL returns the new waybill number. An empty string is the failure signal,
                // and a non-empty number is echoed in both msg and data.
                string billno = GarteLorDALHelper.GeneratingAnOrder(wayBillModel);
                if (billno != "")
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "生成订单成功，运单号为：" + billno;
                    httpResponseModel.data = billno;
                }
                else
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = "生成失败，请检查输入参数是否正确！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("生成失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询运单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryOrderInfo(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = v_WayBillModel.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // As with the package query, a null CustomerId is rejected before any DAL call.
                if (v_WayBillModel.CustomerId == null)
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = "客户id必填！";
                }
                else
                {
                    List<V_WayBillModelDTO> wayBillModels = GarteLorDALHelper.QueryOrderInfo(v_WayBillModel);

                    // An empty list is reported as Fail with a no-data message. On success, count
                    // carries the number of rows, so three waybills give count 3 alongside the
                    // list in data.
                    if (wayBillModels.Count > 0)
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.data = wayBillModels;
                        httpResponseModel.count = wayBillModels.Count;
                        httpResponseModel.msg = "查询成功";
                    }
                    else
                    {
                        httpResponseModel.code = HttpResponseCode.Fail;
                        httpResponseModel.msg = "暂无数据！";
                    }
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询轨迹
        /// </summary>
        /// <param name="v_SupportTrackModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryTrajectoryInfo(V_SupportTrackModel v_SupportTrackModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = v_SupportTrackModel.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // Unlike the package and waybill queries, this endpoint requires no CustomerId and
                // passes the whole model to the DAL. It uses the same empty-list-means-Fail and
                // count rules.
                List<V_SupportTrackDTO> v_Support = GarteLorDALHelper.QueryTrajectoryInfo(v_SupportTrackModel);
                if (v_Support.Count > 0)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.data = v_Support;
                    httpResponseModel.count = v_Support.Count;
                    httpResponseModel.msg = "查询成功";
                }
                else
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = "暂无数据！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 订单付款状态推送
        /// </summary>
        /// <param name="garteLorReceive"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult OrderPayStatusReceive(GarteLorReceive garteLorReceive)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = garteLorReceive.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // Success requires the DAL to return its exact success text. Any other string is
                // passed back to the caller as the Fail message.
                string dt = GarteLorDALHelper.OrderPayStatusReceive(garteLorReceive);
                if (dt == "操作成功")
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = dt;
                }
                else
                {
                    httpResponseModel.code = HttpResponseCode.Fail;
                    httpResponseModel.msg = dt;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// [Authorize] makes Web API reject callers with no authenticated principal before this
        /// body runs; the token check the other endpoints use is not applied here.
        /// </summary>
        [HttpPost]
        [Authorize]
        public IHttpActionResult testPush()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };

            try
            {
                string coid = CommonCache.GetCompanyInfo("WK").Id.ToString();
                string json = "";
                // A sample status push is serialized with Json.NET and stored through
                // InsertPushData under its push-type label and express number.
                GarteLorPushData receive = new GarteLorPushData();
                receive.customerid = 25501;
                receive.status = "已出货";
                receive.expressno = "QQ2222";
                json = JsonConvert.SerializeObject(receive);
                GarteLorDALHelper.InsertPushData(json, "入库", receive.expressno, "");

                // A second sample, an express update, goes through the same InsertPushData path
                // with a different type label. The json variable is reused for its serialized
                // form.
                CourierUpdate cu = new CourierUpdate();
                cu.customerid = 25501;
                cu.expressno = "Q123";
               
                json = JsonConvert.SerializeObject(cu);
                GarteLorDALHelper.InsertPushData(json, "快递更新", cu.expressno, "");
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// This runs the push routine directly, with no token check. Because the method returns
        /// void, Web API answers with an empty 204 response.
        /// </summary>
        [HttpPost]
        public void testPush1()
        {            
            GarteLorDALHelper.GarteLorPush();
        }
    }
}
