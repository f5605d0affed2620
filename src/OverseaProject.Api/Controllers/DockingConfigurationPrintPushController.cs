/*
 * Sends print and push requests to whichever external service the company's docking configuration
 * names. Both actions validate the token, set userSession.LoginCompany from the lower-cased
 * request URL through CommonCache, then pass that session to
 * DockingConfigurationDALHelper.GetService to find the configuration. Print handles a single
 * waybill and returns label data. Push walks a batch, resolves a configuration for each waybill
 * and tallies successes and per-item exceptions into a totals object. In both switches "顺仓" is the
 * only service with a branch; any other value does no work.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Web.Http;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class DockingConfigurationPrintPushController : ApiController
    {
        private log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult Print(Model.V_WayBillModel wayBillModel)
        {
            Model.HttpResponseModel result = new Model.HttpResponseModel
            {
                code = Model.HttpResponseCode.Fail
            };
            Model.UserSession userSession = new Model.UserSession();
            try
            {
                if (!Library.CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The company comes from the request URL, not from the token, and it is set before
                // GetService, which receives this session.
                userSession.LoginCompany = DAL.CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                //1.取当前公司对接配置的物流商或服务商
                Model.DockingConfigurationModel dockingConfiguration = DAL.DockingConfigurationDALHelper.GetService(wayBillModel, userSession);
                if (dockingConfiguration != null)
                {
                    string data = "";
                    // A service value other than "顺仓" leaves data empty, so the response stays
                    // Fail with no message.
                    switch (dockingConfiguration.Service)
                    {
                        case "顺仓":
                            data = DAL.DockingConfigurationPrintPushDALHelper.ShunCang_BatchGetOrderLabel(dockingConfiguration, wayBillModel, userSession);
                            break;
                    }
                    // A null or empty string from the helper counts as failure, and the code stays
                    // Fail.
                    if (!string.IsNullOrEmpty(data))
                    {
                        result.data = data;
                        result.code = Model.HttpResponseCode.Success;
                    }
                }
                else
                {
                    // The missing-configuration text is put in data, not msg, and the code stays
                    // Fail.
                    result.data = "暂无对接配置的物流商或服务商";
                }
            }
            catch (Exception ex)
            {
                result.msg = ($"查询运单信息失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, "DockingConfigurationPrintController_打单失败Print", "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        [HttpPost]
        public IHttpActionResult Push(Model.WayBillModels wayBillModels)
        {
            Model.HttpResponseModel result = new Model.HttpResponseModel
            {
                code = Model.HttpResponseCode.Fail
            };
            Model.UserSession userSession = new Model.UserSession();
            try
            {
                if (!Library.CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    result.msg = ($"身份识别错误，请重新登录！");
                    return Json(result);
                }
                userSession.LoginCompany = DAL.CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The total is read before the loop; a null list throws here and is reported
                // through the outer catch.
                int totalCount = wayBillModels.JunChuanWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string errorMsg = "";
                foreach (Model.JunChuanWayBillModel wayBill in wayBillModels.JunChuanWayBills)
                {
                    // The configuration is looked up per waybill, so one batch may resolve to
                    // different configurations.
                    Model.DockingConfigurationModel dockingConfiguration = DAL.DockingConfigurationDALHelper.GetService(wayBill, userSession);
                    if (dockingConfiguration != null)
                    {
                        // Each waybill is given the batch token before it is handed to the helper.
                        wayBill.Token = wayBillModels.Token;
                        bool isSucceed = false;
                        switch (dockingConfiguration.Service)
                        {
                            case "顺仓":
                                // Exceptions are caught per waybill so one failure does not stop
                                // the batch. A false return counts as neither success nor failure:
                                // for 3 waybills where one succeeds, one returns false and one
                                // throws, the result is Total 3, SuccessCount 1, FailCount 1.
                                try
                                {
                                    isSucceed = DAL.DockingConfigurationPrintPushDALHelper.ShunCang_BatchCreateOrder(dockingConfiguration, wayBill, userSession);
                                    if (isSucceed)
                                    {
                                        successCount++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    failCount++;
                                    errorMsg += $"；{wayBill.Id}异常,{ex.Message}";
                                }
                                break;
                        }
                    }
                    else
                    {
                        // A waybill without configuration is not counted as success or failure,
                        // and this message is later replaced by the totals object.
                        result.data = "暂无对接配置的物流商或服务商";
                    }
                }

                // Anything short of every waybill succeeding returns Fail. The successCount == 0
                // test also catches an empty list, where 0 == 0 would otherwise pass as a complete
                // success.
                if (successCount == 0 || successCount != totalCount)
                {
                    result.msg = $"部分不符合推送条件，请处理后再继续操作，详情：{errorMsg}";
                    result.data = new { Total = totalCount, SuccessCount = successCount, FailCount = failCount };
                    result.code = Model.HttpResponseCode.Fail;
                    return Json(result);
                }

                result.code = Model.HttpResponseCode.Success;
                result.data = new { Total = totalCount, SuccessCount = successCount, FailCount = failCount };
                result.msg = "推送完成";
            }
            catch (Exception ex)
            {
                result.msg = ($"批量推送失败：{ex.Message}！");

                CommonController.WriteErroLog(userSession, "DockingConfigurationPrintController_批量推送失败Push", "", false, Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            // The result is logged after success and after exceptions, but not on the early
            // returns for a bad token or a partial batch.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }
    }
}
