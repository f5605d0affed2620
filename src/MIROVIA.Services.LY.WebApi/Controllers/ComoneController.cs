/*
 * Three POST actions first validate the session token sent in the request body, then reply with an
 * HttpResponseModel as JSON whose code starts as Fail and becomes Success only at the end of the
 * normal path. ComonePrint asks the DAL helper for a label address, downloads it into the
 * configured export directory as a PDF, and returns the saved path and file name.
 * QueryWayBillFromComone fetches waybills, limits them to the caller for sales posts, and pages
 * them in memory. BatchCreateOrder pushes each waybill on its own and reports counts of successes
 * and failures.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class ComoneController : ApiController
    {
        ILog logger = LogManager.GetLogger("logger");
        [HttpPost]
        public IHttpActionResult ComonePrint(ComoneWayBillModel ComoneWayBill)
        {
            HttpResponseModel resModel = new HttpResponseModel();
            resModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            // The client is disposed in the finally block, so it is released on the early session
            // return, the download failure return and the exception path alike.
            var client = new HttpClient();
            try
            {
                if (!CommonFunctionHelper.ValidSession(ComoneWayBill.Token, ref userSession))
                {
                    resModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(resModel);
                }
                string resp = ComoneDALHelper.BatchGetOrderLabel(ComoneWayBill, userSession);
                string fileName = "";

                //2、文件存放路径
                //2.1、物理文件目录
                string webPath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                string phyPath = string.Format("{0}\\{1}", webPath, ExportFilePath.ExportPath);
                //2.2、文件名
                fileName = string.Format("{0}_{1}.pdf", DateTime.Now.ToString("yyyyMMddHHmmss"), Guid.NewGuid().ToString("N"));
                // The string returned by BatchGetOrderLabel is used as the download address as it
                // stands.
                string url = resp;
                string filePath = string.Format("{0}\\{1}", phyPath, fileName);
                // Result blocks the request thread, and a failure surfaces wrapped in an
                // AggregateException, so the catch block reports that wrapper's message.
                using (HttpResponseMessage response = client.GetAsync(url).Result)
                if (response.IsSuccessStatusCode)
                {
                    // The path goes through LocalPath before the file is opened, and
                    // FileMode.Create overwrites any existing file of the same name.
                    using (var fileStream = new FileStream(DAL.JYWMS.fileoperate.LocalPath(filePath), FileMode.Create))
                    {
                        response.Content.CopyToAsync(fileStream).Wait();
                    }
                }
                else
                {
                    // This path returns a plain 400 text response instead of the JSON model, so
                    // callers see two response shapes.
                    return BadRequest("Failed to download file.");
                }

                resModel.code = HttpResponseCode.Success;
                // data holds the full path as built above, not the LocalPath form, and msg holds
                // only the file name.
                resModel.data = filePath;
                resModel.msg = fileName;
            }
            catch (Exception ex)
            {
                resModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            finally
            {
                client.Dispose();
            }
            return Json(resModel);
        }
        [HttpPost]
        public IHttpActionResult QueryWayBillFromComone(ComoneWayBillModel ComoneWayBill)
        {
            HttpResponseModel resModel = new HttpResponseModel();
            resModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(ComoneWayBill.Token, ref userSession))
                {
                    resModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(resModel);
                }

                if (CommonFunctionHelper.ValidSession(ComoneWayBill.Token, ref userSession))
                {
                    // The session filled in by validation decides scope: when the post name
                    // contains the sales term, SalerId is set to the user's id so the DAL query
                    // returns only that salesperson's waybills.
                    if (userSession != null
                        && !string.IsNullOrWhiteSpace(userSession.PostName)
                        && userSession.PostName.Contains("销售"))
                    {
                        ComoneWayBill.SalerId = userSession.UserId;
                    }
                }

                List<ComoneWayBillModel> data = ComoneDALHelper.QueryWayBillFromComone(ComoneWayBill);
                // Paging applies only when both values are positive, and count is the total before
                // slicing; page 3 with limit 20 skips 40 and takes 20. Otherwise count stays unset
                // and the full list is returned.
                if (ComoneWayBill.page > 0 && ComoneWayBill.limit > 0)
                {
                    resModel.count = data.Count;
                    data = data.Skip((ComoneWayBill.page - 1) * ComoneWayBill.limit).Take(ComoneWayBill.limit).ToList();
                }

                resModel.code = HttpResponseCode.Success;
                resModel.data = data;
            }
            catch (Exception ex)
            {
                resModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(resModel);
        }

        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel resModel = new HttpResponseModel();
            resModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                //1、验证当前登录人的Token是否有效
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref userSession))
                {
                    resModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(resModel);
                }
                // The company is resolved from the lower-cased request URI once, before the loop,
                // and every item is created under it.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                int total = wayBillModels.ComoneWayBills.Count;
                int success = 0;
                int fail = 0;
                string msg = "";
                List<ComoneWayBillModel> fileTokens = new List<ComoneWayBillModel>();
                foreach (var item in wayBillModels.ComoneWayBills)
                {
                    try
                    {
                        // The batch token is copied onto each item before it goes to the DAL
                        // helper.
                        item.Token = wayBillModels.Token;

                        // A false return increments neither counter, so success plus fail can be
                        // less than total.
                        bool flag = ComoneDALHelper.BatchCreateOrder(item, userSession);
                        if (flag) success++;
                    }
                    catch (Exception ex)
                    {
                        fail++;
                        // Errors are appended with a leading full-width semicolon and keyed by
                        // item Id.
                        msg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }
                // Anything short of every item succeeding is a Fail; an empty list gives 0 of 0
                // and also fails. With 5 items where 3 succeed, 1 returns false and 1 throws, data
                // is total 5, success 3, fail 1.
                if (success == 0 || success != total)
                {
                    dynamic data = new
                    {
                        total = total,
                        success = success,
                        fail = fail
                    };
                    resModel.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", msg);
                    resModel.data = data;
                    resModel.code = HttpResponseCode.Fail;
                    return Json(resModel);
                }
                dynamic result = new
                {
                    total = total,
                    success = success,
                    fail = fail
                };
                resModel.code = HttpResponseCode.Success;
                resModel.data = result;
                resModel.msg = "推送完成";
              
            }
            catch (Exception ex)
            {
                resModel.msg = string.Format("批量推送失败：{0}！", ex.Message);
                // Only errors outside the per-item try reach here, such as a missing
                // ComoneWayBills list.
                logger.Error("批量推送失败", ex);
            }
            // The early session-failure return and the partial-failure return skip this log line.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(resModel));
            return Json(resModel);
        }

    }
}
