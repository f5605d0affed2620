/*
 * Exposes two POST endpoints: one renders waybill face sheets as HTML, and the other accepts a
 * pushed DaGuanJiaWayBillPush waybill. Both start from a Fail response and check the request Token
 * through DAL.ExternalDALHelper.ProvingToken. Each then calls DAL.QiShunDALHelper and switches to
 * Success only when that call returns a non-empty string. Any exception is logged at Info level
 * and becomes a Fail response carrying the exception message, so every path answers with JSON
 * rather than an HTTP error.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;
using MIROVIA.Services.LY.Model.WayBill;

namespace MIROVIA.Services.LY.WebApi
{
    public class QiShunController : ApiController
    {
        private readonly ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// 大管家
        /// 同行模式导出大管家面单
        /// </summary>
        /// <param name="printFaceSheetModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QSPrintWayBillFaceSheet(DGJPrintFaceSheetWaybillModel printFaceSheetModel)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            // The response stays Fail unless the DAL returns content, so an empty or whitespace
            // HTML result yields Fail with no message.
            hrModel.code = HttpResponseCode.Fail;

            try
            {
                // A null model or a null WayBillNumbers list throws here, and the caller gets the
                // catch block's message instead of this one.
                if (printFaceSheetModel.WayBillNumbers.Count == 0)
                {
                    hrModel.msg = "运单Id列表为空";
                    return this.Json(hrModel);
                }

                BaseModel bModel = new BaseModel();
                bModel.Token = printFaceSheetModel.Token;
                long? userId;
                // ProvingToken signals failure by returning a non-empty string; the resolved
                // userId is not used by this action.
                var result = DAL.ExternalDALHelper.ProvingToken(bModel, out userId);
                if (!string.IsNullOrEmpty(result))
                {
                    hrModel.msg = "身份识别错误，请重新登录";
                    return this.Json(hrModel);
                }

                string htmlContent = DAL.QiShunDALHelper.QSPrintWayBillFaceSheet(printFaceSheetModel);

                if (!string.IsNullOrWhiteSpace(htmlContent))
                {
                    hrModel.code = HttpResponseCode.Success;
                    hrModel.data = htmlContent;
                }
            }
            catch (System.Exception ex)
            {
                logger.Info("同行导出大管家面单接口异常：" + ex.Message);
                hrModel.msg = string.Format("导出面单失败：{0}！", ex.Message);
                hrModel.code = HttpResponseCode.Fail;
            }

            return this.Json(hrModel);
        }

        #region 接口推送录单

        [HttpPost]
        public IHttpActionResult QSWaybillPush(DaGuanJiaWayBillPush wayBillModel)
        {
            HttpResponseModel hrModel = new HttpResponseModel();
            hrModel.code = HttpResponseCode.Fail;

            try
            {
                if (wayBillModel == null)
                {
                    // Thrown on purpose so that a null body gets the same logging and Fail
                    // response as any other error.
                    throw new System.Exception("数据似乎有误。请检查您的输入数据，或者联系技术支持以获取帮助");
                }

                BaseModel bModel = new BaseModel();
                bModel.Token = wayBillModel.Token;
                long? userId = 0;
                var result = DAL.ExternalDALHelper.ProvingToken(bModel, out userId);
                // Unlike the face-sheet action, a whitespace-only result from ProvingToken counts
                // as a valid token here.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    hrModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(hrModel);
                }

                UserSession LoginUser = new UserSession();
                // The company is looked up from the full request URL in lower case, so the address
                // the caller used decides the LoginCompany passed to the push.
                LoginUser.LoginCompany = DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                var outCourseNum = DAL.QiShunDALHelper.QiShunWaybillPush(wayBillModel, userId, LoginUser);

                // A null or empty return from the push means failure; any other string is sent
                // back to the caller as data.
                if (!string.IsNullOrEmpty(outCourseNum))
                {
                    hrModel.code = HttpResponseCode.Success;
                    hrModel.msg = "同步运单成功！";
					//给请求端返回成功后，返回其系统简称和运单号
					hrModel.data = outCourseNum;
                }
                else
                {
                    hrModel.msg = "同步运单失败！";
                }
            }
            catch (System.Exception ex)
            {
                logger.Info("接口推送录单异常：" + ex.Message);
                hrModel.msg = string.Format("创建订单失败：{0}！", ex.Message);
                hrModel.code = HttpResponseCode.Fail;
            }

            return this.Json(hrModel);
        }
        #endregion
    }
}
