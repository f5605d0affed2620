/*
 * Serves a second set of endpoints: pushing a batch of waybills, fetching small-label print files,
 * querying routes for a tracking number, and a GET that returns a token value from
 * BaseDataDALHelper. Each POST action checks the Token with CommonFunctionHelper.ValidSession,
 * which fills the UserSession, then delegates to myGDEXDALHelper and wraps the outcome in a
 * HttpResponseModel that stays Fail unless the helper reports success. Exceptions become a Fail
 * response carrying the exception message.
 */
using System;
using System.Linq;
using System.Web.Http;

using log4net;

using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class myGDEXController : ApiController
    {
        private ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 推送运单信息接口
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CreateOrder(WayBillModels wayBillModels)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                //验证token是否有效
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                var iTotal=wayBillModels.wayBills.Count ;
                int iSuccess = 0;
                int iFail = 0;
                string strError = "";

                foreach (var item in wayBillModels.wayBills)
                {
                    try
                    {
                        // Each waybill is stamped with the user id taken from the validated
                        // session.
                        item.CreaterId = userSession.UserId;
                        // The company is resolved from the request URL on every iteration and
                        // gives the same value each time.
                        userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                        var result = myGDEXDALHelper.CreateOrder(item, userSession);
                        if (result) iSuccess++;
                    }
                    catch (Exception eItem)
                    {
                        // Each item's exception is caught on its own, so one bad waybill does not
                        // stop the rest; its id and message are appended to strError.
                        iFail++;
                        strError += $"；{item.Id}异常,{eItem.Message}";
                    }
                }

                // The batch succeeds only when every item succeeded: with 3 items where 2 succeed
                // and 1 throws, iSuccess is 2 and iFail is 1, so Fail is returned with counts and
                // errors. An item whose CreateOrder returns false without throwing counts in
                // neither total, and an empty list (0 of 0) also lands here.
                if (iSuccess == 0 || iSuccess != iTotal)
                {

                    var data = new
                    {
                        iTotal = iTotal,
                        iSuccess = iSuccess,
                        iFail = iFail
                    };
                    responseModel.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", strError);
                    responseModel.data = data;
                    responseModel.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + StringUtils.JsonToString(responseModel));
                    return Json(responseModel);
                }

                var data2 = new
                {
                    iTotal = iTotal,
                    iSuccess = iSuccess,
                    iFail = iFail
                };


                

                responseModel.code = HttpResponseCode.Success;
                responseModel.data = data2;
                responseModel.msg = "推送完成";
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("推送失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        #region 小标签面单API

        /// <summary>
        /// 订单发现多个小标签面单
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetSmallLabelFile(WayBillModels wayBillModels)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                //验证token是否有效
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }

                var strWaybillNumbers = "";
                if(wayBillModels.wayBills != null && wayBillModels.wayBills.Count > 0)
                {
                    // Tracking numbers, not ids, are joined comma-separated; TrackNO values A1 and
                    // B2 give "A1,B2".
                    var lstWaybillNumbers = wayBillModels.wayBills.Select(i => i.TrackNO).ToList();
                    strWaybillNumbers = String.Join(",", lstWaybillNumbers.ToArray());
                }
                else
                {
                    // The message is set but execution goes on with an empty number string; a
                    // non-blank helper result would replace this message.
                    responseModel.msg = "请选择需要打单的运单";
                }


                var result = "";
                // The value "single" selects the single-file variant; any other value, null
                // included, uses GetSmallLabelFile.
                if (wayBillModels.MethodTypeName == "single")
                {
                    result = myGDEXDALHelper.GetSmallLabelFile_Single(strWaybillNumbers);
                }
                else
                {
                    result = myGDEXDALHelper.GetSmallLabelFile(strWaybillNumbers);
                }
               
                // The label result is returned in msg, not data, and any non-blank result counts
                // as success.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    responseModel.msg = result;
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("推送失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }


        #endregion

        #region 查询签收数据API

        /// <summary>
        /// 查询运单信息接口
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryRoutesBatch(WayBillModel wayBillModel)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            var userSession = new UserSession();
            try
            {
                //验证token是否有效
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // TrackNO is passed through unchanged; success means only that the helper returned
                // non-null data.
                responseModel.data = myGDEXDALHelper.QueryRoutesBatch(wayBillModel.TrackNO);
                if (responseModel.data != null)
                {
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("推送失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }
        #endregion

        #region 测试Token api
        /// <summary>
        /// The response code stays Fail even when data is filled with the token value.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Test()
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            responseModel.data = BaseDataDALHelper.GetAliyunToken();
            return Json(responseModel);
        }

        #endregion
    }
}
