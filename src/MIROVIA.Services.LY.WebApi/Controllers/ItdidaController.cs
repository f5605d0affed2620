/*
 * Offers POST endpoints that print a label, query waybills and batch-push waybills through
 * ItdidaDALHelper. Each is guarded by a token check with CommonFunctionHelper.ValidSession and
 * answered with an HttpResponseModel serialized as JSON. The print action treats the helper's
 * string as a URL, downloads that file with an HttpClient into the configured export folder under
 * a timestamp-and-GUID name, and returns the saved path and file name. The query action pages in
 * memory after forcing sales users onto their own SalerId. The push action counts each item's
 * outcome and returns the counts whether the batch succeeds or fails.
 */
namespace MIROVIA.Services.LY.WebApi.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Web;
    using System.Web.Http;
    using log4net;
    using Newtonsoft.Json;
    using MIROVIA.Services.LY.DAL;
    using MIROVIA.Services.LY.Library;
    using MIROVIA.Services.LY.Model;

    /// <summary>
    /// ZQSU运单查询接口
    /// </summary>
    public class ItdidaController : ApiController
    {
        /// <summary>
        /// 日志
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        #region 白俄运单查询

        /// <summary>
        /// ZQSU运单打印
        /// </summary>
        /// <param name="ItdidaWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ItdidaPrint(ItdidaWayBillModel ItdidaWayBill)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            // The client is created before the try so the finally block disposes it on every exit,
            // including the early returns.
            HttpClient client = new HttpClient();
            try
            {
                if (CommonFunctionHelper.ValidSession(ItdidaWayBill.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                // The helper's return value is used below as the download address, not as label
                // content.
                string httpresult = ItdidaDALHelper.BatchGetOrderLabel(ItdidaWayBill, session);
                string filename = "";

                #region 文档路径配置
                string FilePath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                // The target folder is the configured ExportFilePath value joined to
                // ExportFilePath.ExportPath with a backslash.
                string DownloadLinkUrl = string.Format("{0}\\{1}", FilePath, ExportFilePath.ExportPath);
                #endregion

                #region 文件下载
                // The name joins a timestamp accurate to the second with a GUID in N format (32
                // hex digits, no hyphens). Two requests in the same second still get different
                // files, shaped like <yyyyMMddHHmmss>_<32 hex>.pdf.
                filename = string.Format("{0}_{1}.pdf", DateTime.Now.ToString("yyyyMMddHHmmss"), Guid.NewGuid().ToString("N"));
                string apiUrl = httpresult;
                string localFilePath = $"{DownloadLinkUrl}\\{filename}";

                // .Result here and .Wait() below block until the whole download is copied. The
                // using statement disposes the response on both branches.
                using (HttpResponseMessage response = client.GetAsync(apiUrl).Result)
                if (response.IsSuccessStatusCode)
                {
                    // The backslash path is mapped through DAL.JYWMS.fileoperate.LocalPath before
                    // the file is opened, and FileMode.Create overwrites any file with the same
                    // name.
                    using (var fs = new FileStream(DAL.JYWMS.fileoperate.LocalPath(localFilePath), FileMode.Create))
                    {
                        response.Content.CopyToAsync(fs).Wait();
                    }
                }
                else
                {
                    // A status other than success skips the JSON envelope and returns a plain 400
                    // BadRequest result, and no error log is written.
                    return BadRequest("Failed to download file.");
                }
                #endregion


                res.code = HttpResponseCode.Success;
                // data carries the path string built above, before the LocalPath mapping. msg
                // carries only the file name, so on success msg holds a name, not an error text.
                res.data = localFilePath;
                res.msg = filename;
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            finally
            {
                // Disposal runs after the return value is decided, whichever branch produced it.
                client.Dispose();
            }

            return Json(res);
        }

        /// <summary>
        /// 从白俄查询订单数据
        /// </summary>
        /// <param name="ItdidaWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromItdida(ItdidaWayBillModel ItdidaWayBill)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(ItdidaWayBill.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                //销售员只能看自己下的单子
                if (CommonFunctionHelper.ValidSession(ItdidaWayBill.Token, out session))
                {
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName))
                    {
                        if (session.PostName.Contains("销售"))
                            ItdidaWayBill.SalerId = session.UserId;
                    }
                }

                List<ItdidaWayBillModel> list = ItdidaDALHelper.QueryWayBillFromItdida(ItdidaWayBill);
                // Paging runs in memory only when both values are positive, and count keeps the
                // unpaged total. Example: 7 rows, page 2 and limit 5 return rows 6–7 with count 7.
                if (ItdidaWayBill.page > 0 && ItdidaWayBill.limit > 0)
                {
                    res.count = list.Count;
                    list = list.Skip((ItdidaWayBill.page - 1) * ItdidaWayBill.limit).Take(ItdidaWayBill.limit).ToList();
                }

                res.code = HttpResponseCode.Success;
                res.data = list;
            }
            catch (Exception ex)
            {
                res.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(res);
        }
        /// <summary>
        /// 白俄推单
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel res = new HttpResponseModel();
            res.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(wayBillModels.Token, out session) == false)
                {
                    res.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(res);
                }
                // LoginCompany is set on the one session that every item's helper call receives.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Count is read before the loop, so a null ItdidaWayBills list throws here and the
                // outer catch reports a batch failure.
                int AllProc = wayBillModels.ItdidaWayBills.Count;//可操作总量
                int ProcD = 0;//成功推单的
                int ErrProc = 0;//推送异常
                string ErrorMsg = "";//异常信息
                List<ItdidaWayBillModel> ItdidaWayBills = new List<ItdidaWayBillModel>();
                foreach (var item in wayBillModels.ItdidaWayBills)
                {
                    try
                    {

                        item.Token = wayBillModels.Token;
                        bool BatchCreateOrderRes = ItdidaDALHelper.BatchCreateOrder(item, session);
                        // A false result adds to neither counter and leaves ErrorMsg unchanged.
                        if (BatchCreateOrderRes)
                            ProcD++;
                    }
                    catch (Exception ex)
                    {
                        ErrProc++;
                        // Exceptions are caught per item so the remaining waybills are still
                        // pushed. Each adds a separator, the item Id and the message.
                        ErrorMsg += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }
                }

                // Any item not counted as a success fails the whole response, and an empty list (0
                // of 0) fails too. Example: 4 items with 2 successes and 2 exceptions return Fail
                // with counts 4, 2 and 2.
                if (ProcD == 0 || ProcD != AllProc)
                {
                    //返回错误信息：全部推送错误，部分推送错误，推送正确都是0
                    var ErrorRes = new
                    {
                        allCount = AllProc,
                        ProcessCount = ProcD,
                        ErrorCount = ErrProc
                    };
                    res.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", ErrorMsg);
                    res.data = ErrorRes;
                    res.code = HttpResponseCode.Fail;
                    return Json(res);
                }
                else
                {
                    // On full success the same count object is returned; ProcessCount equals
                    // allCount and ErrorCount is 0.
                    var ErrorRes = new
                    {
                        allCount = AllProc,
                        ProcessCount = ProcD,
                        ErrorCount = ErrProc
                    };
                    res.code = HttpResponseCode.Success;
                    res.data = ErrorRes;
                    res.msg = "推送完成";
                }
            }
            catch (Exception ex)
            {
                res.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }

            // The returns for a rejected token and for a partial failure skip this log line.
            logger.Info(string.Format("推送完成，{0}", JsonConvert.SerializeObject(res)));
            return Json(res);
        }
        #endregion
    }
}
