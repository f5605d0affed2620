/*
 * Receives BelriDex pushes over Web API, passes them to BelriDexDALHelper and returns each outcome
 * as an HttpResponseModel serialized to JSON. The two POST endpoints follow the same steps. They
 * check the caller's token with ExternalDALHelper.ProvingToken and stop with a Fail response if it
 * returns any non-blank text. Otherwise they forward the request payload to the DAL and report
 * Success only when the DAL answers with its exact success text. The GET endpoint returns whatever
 * BelriDexDALHelper.QueryLogisticOrder builds. Exceptions inside each try are caught and turned
 * into a Fail response carrying the exception message, so callers get a JSON body instead of an
 * error status.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class BelriDexController : ApiController
    {
        private ILog logger = LogManager.GetLogger("logger");

        [HttpGet]
        public IHttpActionResult GetYUbao()
        {
            int QTY = 10;
            // The response starts as Fail. Only the exception path edits this default, because a
            // successful helper call replaces the whole object.
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                int ProductID = 0;
                V_WayBillModel waybill = new V_WayBillModel();
                waybill.CreaterId = "1";
                waybill.Id = 45445;
                waybill.Address = "详细地址";
                waybill.ExpressCollection = new List<WayBillExpressModel>();
                ExpressPModel express = new ExpressPModel() { QTY = 23, UnitPrice = QTY, ProductName = "测试品名",Id=1 };
                WayBillExpressModel waybillexpress = new WayBillExpressModel() { ExpressNO = "SF20220728113903" };
                {
                    // The helper's model is returned unchanged, including its code and message;
                    // nothing here inspects or adjusts them.
                    httpResponseModel = BelriDexDALHelper.QueryLogisticOrder();
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // The error log entry uses the QueryWayBill type with an empty key field, and a
                // session object that was never filled from a token.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 包裹入库推送接口
        /// </summary>
        [HttpPost]
        public IHttpActionResult BelriDexReceivePackage(BelriDexPackageReceiveData belriDexPackageReceive)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                // A null argument throws here when Token is read, and the catch turns that into a
                // Fail response with the exception message.
                baseModel.Token = belriDexPackageReceive.Token;
                long? customerId = 0;
                // ProvingToken reports through its return value: blank or whitespace means the
                // token was accepted, and any other text means it was rejected.
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                string dt = BelriDexDALHelper.BelriDexReceivePackage(belriDexPackageReceive.request);
                // Success depends on exact string equality with the DAL's success text. Any other
                // returned string becomes the Fail message the caller sees.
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
                httpResponseModel.msg = string.Format("BelriDex包裹入库推送失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }


        /// <summary>
        /// 订单推送接口
        /// </summary>
        [HttpPost]
        public IHttpActionResult BelriDexReceiveOrder(BelriDexOrderModel belriDexOrderModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = belriDexOrderModel.Token;
                long? customerId = 0;
                string result = ExternalDALHelper.ProvingToken(baseModel, out customerId);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // This uses the same token check and success-text comparison as the package push,
                // but the order payload goes to BelriDexReceiveOrder.
                string dt = BelriDexDALHelper.BelriDexReceiveOrder(belriDexOrderModel.request);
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
                httpResponseModel.msg = string.Format("BelriDex包裹入库推送失败，失败信息：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }



    }
}
