/*
 * Web API endpoints that push waybills in bulk, query waybills and tracking, and fetch
 * shipping-label PDFs, each answering with an HttpResponseModel serialized as JSON. Every action
 * first checks the request's Token with CommonFunctionHelper.ValidSession and returns a failure
 * response when the session is not valid. The actions then hand the work to SuNiaoDALHelper.
 * PackingPrint also saves the returned label as a PDF file under the configured export folder.
 * Each response starts as Fail and turns to Success only on the path that completes.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class SuNiaoController : ApiController
    {
        /// <summary>
        /// Shared by the actions that write info and error entries for pushes and label printing.
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");



        #region Comment Block
        //API 文档注释
        /// <summary> 
        /// 批量推送运单
        /// </summary> 
        #endregion  
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {
            // The response starts as Fail, so every early return and every caught exception
            // reports failure unless a later step sets Success.
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The push is all-or-nothing: every waybill is checked first, and nothing is sent
                // unless all of them pass.
                int total = wayBillModels.wayBills.Count;
                int success = 0;
                int failed = 0;
                string strFail = "";

                List<SuNiaoWayBillModel> wayls = new List<SuNiaoWayBillModel>();
                foreach (var item in wayBillModels.wayBills)
                {
                    try
                    {
                        // The caller's user id is stamped on each waybill before the check, so the
                        // checked models carry the creator.
                        item.CreaterId = session.UserId;
                        // A waybill that fails the check throws, and the catch below counts it and
                        // adds its id and message to strFail instead of stopping the loop.
                        SuNiaoWayBillModel wayinfo = SuNiaoDALHelper.CheckWaybill(item);
                        wayls.Add(wayinfo);
                        success++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        strFail += string.Format("；{0}异常,{1}", item.Id, ex.Message);
                    }

                }
                // success == 0 also rejects an empty list. With 3 waybills and one failing,
                // success is 2, which differs from 3, so the whole batch is refused and strFail
                // lists the failure.
                if (success == 0 || success != total)
                {
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", strFail);
                    result.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + JsonConvert.SerializeObject(result));
                    return Json(result);
                }

                // The helper's response replaces the local one, so its code and message decide
                // what the caller sees.
                result = SuNiaoDALHelper.BatchCreateOrder(wayls, session.UserId);
            }
            catch (Exception ex)
            {
                result.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }

            logger.Info("推送完成，" + JsonConvert.SerializeObject(result));
            return Json(result);
        }

        [HttpPost]
        public IHttpActionResult QueryWayBillFromSuNiao(SuNiaoWayBillModel SuNiaoWayBill)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(SuNiaoWayBill.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                if (CommonFunctionHelper.ValidSession(SuNiaoWayBill.Token, out session))
                {
                    // A user whose post name contains "销售" gets SalerId forced to their own user
                    // id, so the query is narrowed to their waybills whatever SalerId the request
                    // sent.
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName))
                    {
                        if (session.PostName.Contains("销售"))//销售只能看到自己的运单
                        {
                            SuNiaoWayBill.SalerId = session.UserId;
                        }
                    }
                }
                List<SuNiaoWayBillModel> wayBillModels = SuNiaoDALHelper.QueryWayBillFromSuNiao(SuNiaoWayBill);
                // Paging happens in memory after the full query. For page 2 and limit 10, rows 11
                // to 20 are returned, and count holds the total before slicing. If page or limit
                // is 0 or less, all rows come back and count is not set.
                if (SuNiaoWayBill.page > 0 && SuNiaoWayBill.limit > 0)
                {
                    result.count = wayBillModels.Count;
                    wayBillModels = wayBillModels.Skip((SuNiaoWayBill.page - 1) * SuNiaoWayBill.limit).Take(SuNiaoWayBill.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = wayBillModels;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Failures are written to the shared error log under the QueryWayBill type, using
                // the session filled in by the validation above.
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);

        }


        #region Comment Block
        //API 文档注释
        /// <summary> 
        /// 轨迹查询，
        /// </summary> 
        /// <param name="wayBillModel">
        /// TrackNO：运单号，必填</param> 
        #endregion
        [HttpPost]
        public IHttpActionResult QueryOrderTracking(WayBillModel wayBillModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // Success is set only when the helper returns a list. A null result gives Fail
                // with null data, and an exception here is returned as a message without being
                // logged.
                List<SuniaoOrder> suniaoOrders = SuNiaoDALHelper.QueryOrderTracking(wayBillModel);
                result.data = suniaoOrders;
                if (suniaoOrders != null)
                {
                    result.code = HttpResponseCode.Success;
                }

            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询失败：{0}！", ex.Message);
            }

            return Json(result);
        }

        #region Comment Block
        //API 文档注释
        /// <summary> 
        /// 配货单，(拉取配货、寄件、丰网取件单)
        /// </summary> 
        /// <param name="wayBillModel">
        /// wayId：运单id， type：访问类型，1：配货，2：寄件，6：丰网取件
        /// </param> 
        #endregion
        [HttpPost]
        public IHttpActionResult PackingPrint(WayBillModel wayBillModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                List<SuniaoOrder> suniaoOrders = SuNiaoDALHelper.PackingPrint(wayBillModel);
                // Only the first returned order is used. An empty list throws here, and the outer
                // catch turns that into a print-failure response.
                SuniaoOrder suniaoOrder = suniaoOrders[0];

                string strExportFilePath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);//根目录
                // The target folder is the configured export root joined with the shipping-label
                // subfolder and mapped to a local path. It is created on demand so that the file
                // writes below do not fail.
                string sExportPath = DAL.JYWMS.fileoperate.LocalPath(string.Format("{0}\\{1}", strExportFilePath, ExportFilePath.ShippingLabelPath));
                logger.Info("速鸟打单地址：" + sExportPath);
                if (!Directory.Exists(sExportPath))
                {
                    Directory.CreateDirectory(sExportPath);
                }

                // 生成的pdf文件名
                var arrStr = suniaoOrder.data.Split("/".ToCharArray());
                string sSaveFileName = "";
                string sSaveFilePath = "";

                // The file name is taken from the first "/"-separated segment that ends in ".pdf",
                // ignoring case. For data "a/b/label.PDF" the name is "label.PDF".
                foreach (string unit in arrStr)
                {
                    var s = unit.ToLower();
                    if (s.EndsWith(".pdf"))
                    {
                        sSaveFileName = unit;
                        break;
                    }
                }

                // When no segment ends in ".pdf", as with base64 content, the file name falls back
                // to the track number.
                if (!StringUtils.HasText(sSaveFileName))
                {
                    logger.Error("sSaveFileName is empty, please check return data ! Use default fileName [ " + wayBillModel.TrackNO + "], return JSON:" + StringUtils.JsonToString(suniaoOrder));
                    sSaveFileName = Path.GetFileName(wayBillModel.TrackNO);
                }


                // One trailing slash is trimmed so that joining with "/" below does not produce a
                // doubled separator.
                if (sExportPath.EndsWith("/"))
                {
                    sExportPath = sExportPath.Substring(0, sExportPath.Length - 1);
                }
                // ".pdf" is appended only when the name does not already end with it, compared
                // without regard to case. "label.PDF" stays as it is, while a track number T1
                // becomes "T1.pdf".
                sSaveFilePath = sExportPath + "/" + sSaveFileName + (sSaveFileName != null && sSaveFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "" : ".pdf");

                //1-返回pdf文件地址,2-返回pdf文件流，需要自己base64解码
                if (suniaoOrder != null && suniaoOrder.type != null && suniaoOrder.type == "1")
                {
                    try
                    {
                        WebClient wc = new WebClient();

                        wc.Encoding = Encoding.UTF8;
                        // The file is fetched from the URL in data straight to the local path. A
                        // failure is logged with the path and then rethrown, so the outer catch
                        // reports it.
                        wc.DownloadFile(suniaoOrder.data, sSaveFilePath);
                    }
                    catch
                    {
                        logger.Error("Save file error, sSaveFilePath:" + sSaveFilePath);
                        throw;
                    }

                    logger.Info("Download file success to [" + sSaveFilePath + "]");
                    // The caller receives the saved local file name in data instead of the remote
                    // address.
                    suniaoOrder.data = sSaveFileName;
                    result.code = HttpResponseCode.Success;
                    result.data = suniaoOrder;

                }
                else if (suniaoOrder.type == "2")
                {
                    string strToDecode = suniaoOrder.data.ToString();
                    // Spaces are turned back into '+' before decoding, because base64 '+'
                    // characters become spaces when the text passes through URL form encoding, and
                    // Convert.FromBase64String would reject them.
                    strToDecode = strToDecode.Replace(' ', '+');
                    MemoryStream base64Stream = new MemoryStream(Convert.FromBase64String(strToDecode));

                    //文件流转文件
                    FileStream fs = new FileStream(sSaveFilePath, FileMode.OpenOrCreate, FileAccess.Write);
                    byte[] buffer = base64Stream.ToArray();
                    fs.Write(buffer, 0, buffer.Length);
                    fs.Close();
                    suniaoOrder.data = sSaveFileName + ".pdf";
                    result.code = HttpResponseCode.Success;
                    result.data = suniaoOrder;
                }
                else
                {
                    // Any other type, including a null one, leaves the response as Fail with a
                    // message that no PDF address was received.
                    result.msg = string.Format("打单失败：{0}！", "未获取到pdf文件地址");
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("打单失败：{0}！", ex.Message);
                logger.Error(result.msg, ex);
            }

            return Json(result);
        }

        #region Comment Block
        //API 文档注释
        /// <summary> 
        /// 打印测试
        /// </summary> 
        #endregion
        [HttpGet]
        public IHttpActionResult Test()
        {
            // Calls PackingPrint directly with Id 1 and a fixed track number, so the result goes
            // through the same session check, helper call and file saving as a real request.
            int length = 11;
            int num = 1;

            HttpResponseModel responseModel = new HttpResponseModel();
            List<SuNiaoWayBillModel> suNiaoWayBills = new List<SuNiaoWayBillModel>();

            SuNiaoWayBillModel suNiaoWayBill = new SuNiaoWayBillModel();
            suNiaoWayBill.Address = "测试地址";
            suNiaoWayBill.Consignees = "张先生";
            suNiaoWayBill.Tel = "897564564";
            suNiaoWayBill.Postcode = "88587";
            suNiaoWayBill.GoodsName = "日用品";
            suNiaoWayBill.Number = "56466";
            suNiaoWayBill.TrackNo = "TEMY17380917390653";
            suNiaoWayBill.VolumeCollection = new List<WayBillVolumeModel>() { new WayBillVolumeModel() { Length = length, Width = length, Height = length, Weight = num } };
            suNiaoWayBills.Add(suNiaoWayBill);

            return PackingPrint(new WayBillModel { Id = 1, TrackNO = "TEMY17380917390653" });
        }
    }

}
