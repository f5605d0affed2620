/*
 * Wraps an external label and order service: it prints labels by downloading a PDF from a URL
 * returned by the helper, queries waybills with paging, pushes batches of orders and fetches the
 * result of GetOrderfindPod. The print, batch and GetOrderfindPod actions pass credentials built
 * by GetJygjexpWayBill, which takes them from the company resolved from the request URL and,
 * optionally, from a docking configuration record. Every action uses a response that starts as
 * Fail, is switched to Success at the end of the try, and is returned as Json. The one exception
 * is a failed download, which returns BadRequest. Exceptions are caught and turned into a failure
 * message. Most catch blocks also write an error log, while the batch action writes to the class
 * logger instead.
 */
using log4net;
using Newtonsoft.Json;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class JygjexpController : ApiController
    {
        /// <summary>
        /// Shared log4net logger named "logger"; BatchCreateOrder uses it for per-item and summary
        /// entries.
        /// </summary>
        ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// 打印面单
        /// </summary>
        /// <param name="JygjexpWayBill"></param>
        [HttpPost]
        public IHttpActionResult JygjexpPrint(JygjexpWayBillModel JygjexpWayBill)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            // A new HttpClient is created on each call; only the print action uses it, to download
            // the label.
            HttpClient client = new HttpClient();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JygjexpWayBill.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                // The helper returns a download URL rather than a local file; credentials are
                // built with no docking model.
                string filePath = JygjexpDALHelper.BatchGetOrderLabel(JygjexpWayBill, userSession, GetJygjexpWayBill());

                string exportFilePath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                // The save folder is the configured export root plus the ExportPath subfolder,
                // joined with backslashes.
                string path = string.Format("{0}\\{1}", exportFilePath, ExportFilePath.ExportPath);
                // The file name is a yyyyMMddHHmmss timestamp, an underscore, a 32-hex-digit GUID
                // (format "N") and ".pdf", so two prints in the same second do not clash.
                string filename = string.Format("{0}_{1}.pdf", DateTime.Now.ToString("yyyyMMddHHmmss"), Guid.NewGuid().ToString("N"));
                string downloadUrl = filePath;
                string savePath = $"{path}\\{filename}"; // Path to save the file

                // Download the file
                HttpResponseMessage response = client.GetAsync(downloadUrl).Result;

                if (response.IsSuccessStatusCode)
                {
                    // Save the downloaded file
                    using (var fs = new FileStream(DAL.JYWMS.fileoperate.LocalPath(savePath), FileMode.Create))
                    {
                        response.Content.CopyToAsync(fs).Wait();
                    }
                }
                else
                {
                    // A non-success status from the download returns HTTP 400 directly instead of
                    // the Json response model.
                    return BadRequest("Failed to download file.");
                }


                hrm.code = HttpResponseCode.Success;


                // On success, data carries the saved path and msg carries the bare file name, for
                // the client to use.
                hrm.data = savePath;
                hrm.msg = filename;

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        //提供其他APP做查询接口
        [HttpPost]
        public IHttpActionResult QueryWayBillFromJygjexp(JygjexpWayBillModel JygjexpWayBill)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(JygjexpWayBill.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }

                // Within this block, a user whose PostName contains "销售" has SalerId set to their
                // own UserId, replacing any SalerId from the request.
                if (CommonFunctionHelper.ValidSession(JygjexpWayBill.Token, ref userSession))
                {
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName)
                        && userSession.PostName.Contains("销售"))
                    {
                        JygjexpWayBill.SalerId = userSession.UserId;
                    }
                }

                // The full matching list is fetched first, and paging is applied to it in memory
                // below.
                List<JygjexpWayBillModel> junChuanWayBillModels = JygjexpDALHelper.QueryWayBillFromJygjexp(JygjexpWayBill);

                //分页
                if (JygjexpWayBill.page > 0 && JygjexpWayBill.limit > 0)
                {
                    // The total count is taken before slicing. Pages are 1-based, so page 2 with
                    // limit 10 returns items 11 to 20. A zero or negative page or limit returns
                    // everything and leaves count unset.
                    hrm.count = junChuanWayBillModels.Count;
                    junChuanWayBillModels = junChuanWayBillModels.Skip((JygjexpWayBill.page - 1) * JygjexpWayBill.limit).Take(JygjexpWayBill.limit).ToList();
                }

                hrm.code = HttpResponseCode.Success;

                hrm.data = junChuanWayBillModels;

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }

        /// <summary>
        /// 批量推送订单
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // A null request list throws here and ends in the outer catch as a whole-batch
                // failure.
                int total = wayBillModels.JygjexpWayBills.Count;
                int success = 0;
                int fail = 0;
                string sunccessMsg = "";
                List<JygjexpWayBillModel> fwayBillModels = new List<JygjexpWayBillModel>();
                DockingConfigurationModel dockingConfigurationModel_obj;
                foreach (JygjexpWayBillModel model in wayBillModels.JygjexpWayBills)
                {
                    try
                    {
                        model.Token = wayBillModels.Token;
                        // The value is reset for each item so a docking configuration found for
                        // one waybill is not reused for the next.
                        dockingConfigurationModel_obj = null;
                        //加油国际需要区分对接配置提供平台
                        if (userSession.LoginCompany == "艺达" || userSession.LoginCompany == "派达兴")
                        {
                            dockingConfigurationModel_obj = new DockingConfigurationModel();
                            dockingConfigurationModel_obj = DockingConfigurationDALHelper.GetService(new V_WayBillModel { Id = model.Id }, userSession);
                        }

                        // The full item is logged as JSON before it is pushed, so each attempt can
                        // be traced.
                        logger.Info("加油国际：" + JsonConvert.SerializeObject(model));

                        // Credentials are rebuilt for each item because the docking configuration
                        // can differ from one waybill to the next.
                        bool bo = JygjexpDALHelper.BatchCreateOrder(model, userSession, GetJygjexpWayBill(dockingConfigurationModel_obj));

                        // A false result increases neither counter, so success plus fail can be
                        // less than total.
                        if (bo)
                            success++;
                    }
                    catch (Exception ex)
                    {
                        fail++;
                        sunccessMsg += $"；{model.Id}异常,{ex.Message}";
                    }
                }
                // Anything short of all items succeeding, including an empty batch, returns Fail
                // with the counts and the accumulated per-item errors, skipping the final log
                // line.
                if (success == 0 || success != total)
                {
                    sunccessMsg = $"部分不符合推送条件，请处理后再继续操作，详情：{sunccessMsg}";
                    hrm.msg = sunccessMsg;
                    hrm.data = new { total = total, success = success, fail = fail };
                    hrm.code = HttpResponseCode.Fail;
                    return Json(hrm);
                }

                hrm.code = HttpResponseCode.Success;
                hrm.data = new { total = total, success = success, fail = fail };
                hrm.msg = "推送完成";
            }
            catch (Exception ex)
            {
                hrm.msg = string.Format($"批量推送失败：{ex.Message}！");
                logger.Error($"批量推送失败", ex);
            }

            logger.Info($"推送完成，{JsonConvert.SerializeObject(hrm)}");

            return Json(hrm);
        }

        [HttpPost]
        public IHttpActionResult GetOrderfindPod(JygjexpWayBillModel JygjexpWayBill)
        {
            HttpResponseModel hrm = new HttpResponseModel();
            hrm.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            HttpClient client = new HttpClient();
            try
            {
                // A token is accepted if either the internal or the external session check passes;
                // the external check runs only when the internal one fails.
                if (!CommonFunctionHelper.ValidSession(JygjexpWayBill.Token, ref userSession) &&
                    !CommonFunctionHelper.ExternalValidSession(JygjexpWayBill.Token, ref userSession))
                {
                    hrm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(hrm);
                }


                JygjexpFindPod models = JygjexpDALHelper.GetOrderfindPod(JygjexpWayBill, GetJygjexpWayBill());
                // A null result becomes a Fail response with no data and an empty message, which
                // is not an error and is not logged.
                if (models != null)
                {
                    hrm.code = HttpResponseCode.Success;


                    hrm.data = models;
                    hrm.msg = "";
                }
                else
                {
                    hrm.code = HttpResponseCode.Fail;

                    hrm.data = null;
                    hrm.msg = "";
                }

            }
            catch (Exception ex)
            {
                hrm.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(hrm);
        }


        /// <summary>
        /// Builds the code/key pair sent to the external service. When no docking model is given,
        /// it first takes AppKey as code and AppToken as key from the first docking configuration
        /// whose LogisticsProvidersName matches the literal. It then applies the company switch
        /// below, in which every branch assigns both fields.
        /// </summary>
        private JygjexpWayBill GetJygjexpWayBill(DockingConfigurationModel model = null)
        {
            JygjexpWayBill modelStatus = new JygjexpWayBill();

            // The company is resolved from the lowercased request URL, the same lookup the batch
            // action stores on the session.
            string logisticsName = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

            if (model == null)
            {
                List<DockingConfigurationModel> dockingConfigurationModels = DockingConfigurationDALHelper.QueryDockingConfiguration(new DockingConfigurationModel(), null)?.Where(m => m.LogisticsProvidersName == "佳邮").ToList();
                DockingConfigurationModel ProvidersModel = dockingConfigurationModels.FirstOrDefault(x => x.LogisticsProvidersName == "佳邮");
                modelStatus.key = ProvidersModel?.AppToken;
                modelStatus.code = ProvidersModel?.AppKey;
            }


            // For the two companies in the middle cases, a supplied docking model's AppKey becomes
            // code and its AppToken becomes key; without a model they get fixed values. The first
            // case and all other companies get fixed values whether or not a model is given.
            switch (logisticsName)
            {
                case "豪亿":
                    modelStatus.code = "YOUR_JYGJEXP_CODE_1";
                    modelStatus.key = "YOUR_JYGJEXP_KEY_1";
                    break;
                case "艺达":
                    modelStatus.code = model == null ? "YOUR_JYGJEXP_CODE_2" : model.AppKey;
                    modelStatus.key = model == null ? "YOUR_JYGJEXP_KEY_2" : model.AppToken;
                    break;
                case "派达兴":
                    modelStatus.code = model == null ? "YOUR_JYGJEXP_CODE_2" : model.AppKey;
                    modelStatus.key = model == null ? "YOUR_JYGJEXP_KEY_2" : model.AppToken;
                    break;
                default:
                    modelStatus.code = "YOUR_JYGJEXP_CODE_3";
                    modelStatus.key = "YOUR_JYGJEXP_KEY_3";
                    break;
            }
            return modelStatus;
        }
    }
}
