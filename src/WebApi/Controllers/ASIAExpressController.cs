/*
 * Connects waybill operations to the carrier behind ASIAExpressDALHelper: batch order submission,
 * waybill and tracking queries, and label printing. Each action first validates the body's token
 * with ValidSession and answers with an HttpResponseModel that starts as Fail. Batch submission is
 * all-or-nothing: every waybill is checked and converted first, and the batch is sent only if
 * every one of them passes. Label printing downloads the returned PDF into a configured local
 * folder and returns the carrier's printing data along with the saved file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Http;
using log4net;
using Newtonsoft.Json;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    
    /// <summary>
    /// 亚翔快递
    /// </summary>
    public class ASIAExpressController : ApiController
    {
        /// <summary>
        /// Used for info traces of batch results and for error logs; QueryWayBillFromAsiaExpress
        /// logs its errors through CommonController.WriteErroLog instead.
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 批量推送运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // A null wayBills list throws here, and the outer catch reports it as a batch
                // failure.
                int count = wayBillModels.wayBills.Count;
                int trueCount = 0;
                int errorCount = 0;
                string sMsg = "";

                List<ASIAExpressWayBillModel> aSIAExpressWayBillModels = new List<ASIAExpressWayBillModel>();
                // Each waybill is converted on its own, and a failure is recorded before the loop
                // moves on, so the message can list every bad waybill rather than only the first.
                foreach (var item in wayBillModels.wayBills)
                {
                    try
                    {
                        item.CreaterId = session.UserId;
                        // CheckWaybill marks a waybill as unusable by throwing; the model it
                        // returns is what gets submitted later.
                        ASIAExpressWayBillModel aSIAExpressWayBillModel = ASIAExpressDALHelper.CheckWaybill(item);
                        aSIAExpressWayBillModels.Add(aSIAExpressWayBillModel);
                        trueCount++;
                    }
                    catch (Exception e)
                    {
                        errorCount++;
                        // Each failed item appends "；<Id>异常,<reason>", so the collected text
                        // starts with a separator.
                        sMsg += string.Format("；{0}异常,{1}", item.Id, e.Message);
                        continue;
                    }
                }

                // The whole batch is rejected if any item failed or the list was empty. With 3
                // waybills of which one throws, trueCount is 2, which is not 3, so nothing is
                // sent. With 0 waybills, trueCount 0 also rejects.
                if (trueCount == 0 || trueCount != count)
                {
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", sMsg);
                    result.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + JsonConvert.SerializeObject(result));
                    return Json(result);
                }

                // The DAL builds the final response, replacing the local result entirely, code and
                // message included.
                result = ASIAExpressDALHelper.BatchCreateOrder(aSIAExpressWayBillModels, session.UserId);
            }
            catch (Exception e)
            {
                result.msg = string.Format("批量推送失败：{0}！", e.Message);
                this.logger.Error("批量推送失败", e);
            }

            // The serialized result is logged after a DAL submission and after an outer exception;
            // the rejection after the check loop has already logged and returned.
            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }

        /// <summary>
        /// 从亚翔快递查询运单信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromAsiaExpress(ASIAExpressWayBillModel aSIAExpressWayBill)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aSIAExpressWayBill.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Once the first check has passed, the session is resolved again. For a user whose
                // post name contains 销售, the query is narrowed through SalerId to waybills with
                // that user as saler.
                if (CommonFunctionHelper.ValidSession(aSIAExpressWayBill.Token, out session))
                {
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName) && session.PostName.Contains("销售"))
                    {
                        aSIAExpressWayBill.SalerId = session.UserId;
                    }
                }

                List<ASIAExpressWayBillModel> list = ASIAExpressDALHelper.QueryWayBillFromAsiaExpress(aSIAExpressWayBill);
                // Paging runs in memory after the full result is fetched, with 1-based pages, and
                // count keeps the total before slicing. Example: 45 rows, page 2, limit 20 give
                // count 45 and rows 21–40. If page or limit is not positive, the whole list is
                // returned and count is left unset.
                if (aSIAExpressWayBill.page > 0 && aSIAExpressWayBill.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((aSIAExpressWayBill.page - 1) * aSIAExpressWayBill.limit).Take(aSIAExpressWayBill.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception e)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", e.Message);
                // The error is stored with ErrorLogType.QueryWayBill and the full exception text
                // from GetExceptionMessage, while the client sees only e.Message.
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, e.GetExceptionMessage());
            }

            return Json(result);
        }

        /// <summary>
        /// 从亚翔快递查询下单轨迹信息
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryOrderTracking(WayBillModel wayBillModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                Tracking Tracking = ASIAExpressDALHelper.QueryOrderTracking(wayBillModel);
                // data is set even when it is null; only a non-null tracking result turns the code
                // to Success, and a null one returns Fail with no message.
                result.data = Tracking;
                if (Tracking != null)
                {
                    result.code = HttpResponseCode.Success;
                }

            }
            catch (Exception e)
            {
                result.msg = string.Format("查询失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 打单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PackingPrint(WayBillModel wayBillModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                Printing Printing = ASIAExpressDALHelper.PackingPrint(wayBillModel);
                // Only a PdfUrl starting with "http" proceeds; a missing Printing object or any
                // other URL falls to the else branch with a fixed failure message.
                if (Printing != null && Printing.PdfUrl != null && Printing.PdfUrl.StartsWith("http"))
                {
                    #region 保存pdf至本地
                    var sExportPath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                    var sExportFileName = $@"{ExportFilePath.ShippingLabelPath}";
                    // The target folder is the configured export path joined with the
                    // shipping-label subfolder and mapped to a local path; it is created if it
                    // does not exist.
                    var sSaveFilePath = MIROVIA.Services.LY.DAL.JYWMS.fileoperate.LocalPath($@"{sExportPath}\{sExportFileName}");
                    if (!System.IO.Directory.Exists(sSaveFilePath))
                    {
                        System.IO.Directory.CreateDirectory(sSaveFilePath);
                    }

                    // The file name is the first URL segment ending in .pdf, compared
                    // case-insensitively; segments "labels" and "ABC123.PDF" save the file as
                    // ABC123.PDF.
                    var sArray = Printing.PdfUrl.Split("/".ToCharArray());
                    var sSaveFileName = "";
                    var sSavePdfPathName = "";

                    foreach (var sItem in sArray)
                    {
                        if (sItem.ToLower().EndsWith(".pdf"))
                        {
                            sSaveFileName = sItem;
                            break;
                        }
                    }

                    // If no segment matches, the name falls back to the last path component of the
                    // tracking number, and the raw printing response is logged for diagnosis.
                    if (!StringUtils.HasText(sSaveFileName))
                    {
                        logger.Error($"sSaveFileName is empty, please check return data ! Use default fileName [ {wayBillModel.TrackNO}], return JSON:{StringUtils.JsonToString(Printing)}");
                        sSaveFileName = System.IO.Path.GetFileName(wayBillModel.TrackNO);
                    }

                    // localPdfFileName tells the client which name the label was saved under.
                    Printing.localPdfFileName = sSaveFileName;
                    // A trailing slash is removed so the join below produces a single separator.
                    if (sSaveFilePath.EndsWith("/"))
                    {
                        sSaveFilePath = sSaveFilePath.Substring(0, sSaveFilePath.Length - 1);
                    }

                    sSavePdfPathName = $"{sSaveFilePath}/{sSaveFileName}";

                    try
                    {
                        var wc = new WebClient();
                        wc.Encoding = Encoding.UTF8;
                        // The download runs synchronously inside the request. A failure is logged
                        // with the target path and rethrown, so the outer catch answers "打单失败"
                        // with the exception message.
                        wc.DownloadFile(Printing.PdfUrl, sSavePdfPathName);
                    }
                    catch
                    {
                        logger.Error($"Save file error, sSaveFilePath:{sSavePdfPathName}");
                        throw;
                    }

                    logger.Info($"Download file success to [{sSavePdfPathName}]");
                    #endregion

                    // Success is reported only after the file has been written locally.
                    result.code = HttpResponseCode.Success;
                    result.data = Printing;
                }
                else
                {
                    result.msg = string.Format("打单失败：{0}！", "未获取到pdf文件地址");
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("打单失败：{0}！", e.Message);
                logger.Error(result.msg, e);
            }

            return Json(result);
        }
    }
}
