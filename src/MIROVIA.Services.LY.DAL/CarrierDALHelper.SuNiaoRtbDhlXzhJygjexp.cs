/*
 * Gives each of several carriers its own entry points as thin wrappers over WayBillDALHelper.
 * Listings call QueryCarrierWayBillRows with a channel name, pushes call PushCarrierOrder with a
 * carrier code and an extra payload, tracking calls PostCarrierData, and labels call
 * CarrierLabelPdf. The bool-returning push methods report success when PushCarrierOrder returns a
 * non-empty track number. Where a model carries a track number it is used; otherwise
 * CarrierTrackNo looks one up by waybill Id. Label methods return a file address, except SuNiao,
 * which returns the PDF as base64, and Jygjexp, which uploads it to object storage and returns a
 * visit URL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 速鸟：下单、运单列表、轨迹、配货单（面单）
    /// </summary>
    public static class SuNiaoDALHelper
    {
        /// <summary>
        /// 校验运单能否推送：速鸟渠道、有收件地址、未推送
        /// </summary>
        public static SuNiaoWayBillModel CheckWaybill(WayBillModel wayBill)
        {
            // The channel name filters the rows, so a waybill of another channel yields no model.
            SuNiaoWayBillModel model = Transformation.DataTableToList<SuNiaoWayBillModel>(WayBillDALHelper.QueryCarrierWayBillRows("速鸟", wayBill.Id, null, null)).FirstOrDefault();
            // A null or non-positive Id is rejected with the same message as a waybill that
            // matched no row.
            if (model == null || !(wayBill.Id > 0))
            {
                throw new Exception("不是速鸟渠道的运单");
            }
            if (string.IsNullOrWhiteSpace(model.Address))
            {
                throw new Exception("收件地址为空");
            }
            // A non-empty track number means the waybill was already pushed, and the message
            // includes that number.
            if (!string.IsNullOrWhiteSpace(model.TrackNo))
            {
                throw new Exception("已推送，跟踪号" + model.TrackNo);
            }
            // Loads the per-piece size and weight rows that BatchCreateOrder sends as volumes, so
            // BatchCreateOrder expects models built here.
            model.VolumeCollection = Transformation.DataTableToList<WayBillVolumeModel>(SqlHelper.Query("select FLENGTH Length,FWIDTH Width,FHEIGHT Height,FWEIGHT Weight from T_SAL_WAYBILL_V where FWAYBILLID=@Id", P("@Id", model.Id)).Tables[0]);
            return model;
        }

        /// <summary>
        /// 批量推送到速鸟，回写跟踪号
        /// </summary>
        public static HttpResponseModel BatchCreateOrder(List<SuNiaoWayBillModel> wayBills, long userId)
        {
            // Starts as Fail and becomes Success only when no waybill failed.
            HttpResponseModel result = new HttpResponseModel { code = HttpResponseCode.Fail };
            List<string> trackNos = new List<string>();
            string fail = "";
            foreach (SuNiaoWayBillModel wayBill in wayBills)
            {
                try
                {
                    // Each waybill is pushed on its own and its returned track number is
                    // collected. An exception is recorded, and the loop continues with the next
                    // waybill.
                    trackNos.Add(WayBillDALHelper.PushCarrierOrder("SuNiao", wayBill.Id, new { volumes = wayBill.VolumeCollection.Select(v => new { v.Length, v.Width, v.Height, v.Weight }), operatorId = userId }));
                }
                catch (Exception ex)
                {
                    // Each reason begins with a separator, so the summary message can append the
                    // text as it stands.
                    fail += string.Format("；{0}推送失败,{1}", wayBill.Number, ex.Message);
                }
            }
            result.count = trackNos.Count;
            result.data = trackNos;
            // Example: 5 waybills with 2 failures give count 3, data holding 3 track numbers, code
            // Fail, and msg "推送成功3条，失败2条" followed by the two reasons.
            result.code = fail == "" ? HttpResponseCode.Success : HttpResponseCode.Fail;
            result.msg = fail == "" ? "推送完成" : string.Format("推送成功{0}条，失败{1}条{2}", trackNos.Count, wayBills.Count - trackNos.Count, fail);
            return result;
        }

        /// <summary>
        /// 速鸟渠道的运单
        /// </summary>
        public static List<SuNiaoWayBillModel> QueryWayBillFromSuNiao(SuNiaoWayBillModel model)
        {
            // Filters by Id, Number and SalerId. QueryCarrierWayBillRows decides how a null filter
            // is treated.
            return Transformation.DataTableToList<SuNiaoWayBillModel>(WayBillDALHelper.QueryCarrierWayBillRows("速鸟", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 按跟踪号查速鸟轨迹
        /// </summary>
        public static List<SuniaoOrder> QueryOrderTracking(WayBillModel model)
        {
            JToken data = WayBillDALHelper.PostCarrierData("SuNiao", "track", new { trackingNumber = model.TrackNO });
            // Each entry under "events" becomes a SuniaoOrder with the queried track number, time
            // and status, in the order the carrier returned them.
            return data["events"].Select(e => new SuniaoOrder { trackingNumber = model.TrackNO, time = (string)e["time"], status = (string)e["status"] }).ToList();
        }

        /// <summary>
        /// 配货单：取速鸟面单，PDF 以 base64 返回（type=2）
        /// </summary>
        public static List<SuniaoOrder> PackingPrint(WayBillModel model)
        {
            // Uses the track number stored for the waybill Id when the model carries none.
            string trackNo = string.IsNullOrWhiteSpace(model.TrackNO) ? WayBillDALHelper.CarrierTrackNo(model.Id) : model.TrackNO;
            string url = WayBillDALHelper.CarrierLabelPdf("SuNiao", "SuNiaoLabel", new[] { trackNo });
            // Reads the rendered PDF from its local path and returns it base64-encoded, as a
            // single item with type "2".
            return new List<SuniaoOrder> { new SuniaoOrder { trackingNumber = trackNo, type = "2", data = Convert.ToBase64String(File.ReadAllBytes(fileoperate.LocalPath(url))) } };
        }
    }

    /// <summary>
    /// RTB：下单、运单列表、面单
    /// </summary>
    public static class RTBDALHelper
    {
        /// <summary>
        /// RTB 面单 PDF，返回文件地址
        /// </summary>
        public static string RTBPrint(JunChuanWayBillModel model, UserSession userSession)
        {
            // The label is built from the track number stored for the waybill Id. userSession is
            // not read.
            return WayBillDALHelper.CarrierLabelPdf("RTB", "RTBLabel", new[] { WayBillDALHelper.CarrierTrackNo(model.Id) });
        }

        /// <summary>
        /// RTB 渠道的运单
        /// </summary>
        public static List<JunChuanWayBillModel> QueryWayBill(JunChuanWayBillModel model)
        {
            return Transformation.DataTableToList<JunChuanWayBillModel>(WayBillDALHelper.QueryCarrierWayBillRows("RTB", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 推送一票运单到 RTB
        /// </summary>
        public static bool BatchCreateOrder(JunChuanWayBillModel model, UserSession userSession)
        {
            // Sends the login company as shipper.
            return !string.IsNullOrEmpty(WayBillDALHelper.PushCarrierOrder("RTB", model.Id, new { shipper = userSession.LoginCompany }));
        }
    }

    /// <summary>
    /// DHL：下单、运单列表、面单、形式发票
    /// </summary>
    public static class DHLDALHelper
    {
        /// <summary>
        /// DHL 面单 PDF，返回文件地址
        /// </summary>
        public static string DHLPrint(JunChuanWayBillModel model, UserSession userSession)
        {
            // Same flow as the RTB label, but under the carrier code DHLExpress.
            return WayBillDALHelper.CarrierLabelPdf("DHLExpress", "DHLLabel", new[] { WayBillDALHelper.CarrierTrackNo(model.Id) });
        }

        /// <summary>
        /// DHL 渠道的运单
        /// </summary>
        public static List<JunChuanWayBillModel> QueryWayBill(JunChuanWayBillModel model)
        {
            return Transformation.DataTableToList<JunChuanWayBillModel>(WayBillDALHelper.QueryCarrierWayBillRows("DHL", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 报关形式发票 PDF：每票运单一页（单号、跟踪号、收件人、品名、件数、重量、申报价值）
        /// </summary>
        public static string GetCustomsPrintInfo(BatchWaybillModel model, UserSession userSession)
        {
            List<string[]> pages = new List<string[]>();
            foreach (string id in model.WaybillIds ?? new List<string>())
            {
                // Every Id must be a DHL-channel waybill. The first one that is not aborts the
                // whole invoice with an exception naming that Id.
                DataRow r = WayBillDALHelper.QueryCarrierWayBillRows("DHL", id.ToLong(), null, null).Rows.Cast<DataRow>().FirstOrDefault();
                if (r == null)
                {
                    throw new Exception(string.Format("运单{0}不是DHL渠道的运单", id));
                }
                // Builds one page of text lines per waybill, in the order the Ids were given. A
                // DBNull column adds empty text.
                pages.Add(new[] { "COMMERCIAL INVOICE", "Waybill: " + r["Number"] + "  AWB: " + r["TrackNo"], "Consignee: " + r["Consignees"] + " " + r["Tel"], "" + r["Address"],
                    "Goods: " + r["GoodsName"], "Pieces: " + r["QTY"] + "  Weight: " + r["Weight"] + " kg", "Declared value: " + r["ActualDeclaredValue"] });
            }
            // A null or empty WaybillIds leaves no pages, which is reported as "no waybills
            // selected".
            if (pages.Count == 0)
            {
                throw new Exception("请选择运单");
            }
            // Renders all collected pages into a single PDF and returns its address.
            return WayBillDALHelper.CarrierLabelPdfFromLines("CustomsInvoice", pages);
        }

        /// <summary>
        /// 推送一票运单到 DHL（下单）
        /// </summary>
        public static bool BatchCreateOrder(JunChuanWayBillModel model, UserSession userSession)
        {
            // Sends the same carrier code and product code as BatchCreateShipment. The payloads
            // differ only in the shipment flag.
            return !string.IsNullOrEmpty(WayBillDALHelper.PushCarrierOrder("DHLExpress", model.Id, new { productCode = "P", shipper = userSession.LoginCompany }));
        }

        /// <summary>
        /// 推送一票运单到 DHL（诚邦：以运单创建 Shipment）
        /// </summary>
        public static bool BatchCreateShipment(JunChuanWayBillModel model, UserSession userSession)
        {
            // Adds shipment=true to the payload that BatchCreateOrder sends.
            return !string.IsNullOrEmpty(WayBillDALHelper.PushCarrierOrder("DHLExpress", model.Id, new { productCode = "P", shipment = true, shipper = userSession.LoginCompany }));
        }
    }

    /// <summary>
    /// 新智慧（XZH）：运单列表、面单
    /// </summary>
    public static class XZHDALHelper
    {
        /// <summary>
        /// 新智慧渠道的运单
        /// </summary>
        public static List<XZHWayBillModel> QueryWayBillFromXZH(XZHWayBillModel model)
        {
            return Transformation.DataTableToList<XZHWayBillModel>(WayBillDALHelper.QueryCarrierWayBillRows("新智慧", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 按运单 Id 取新智慧面单，返回 PDF 文件地址
        /// </summary>
        public static string PrintLabel(string id)
        {
            // The id text is converted with ToLong before the stored track number is looked up.
            return WayBillDALHelper.CarrierLabelPdf("XZH", "XZHLabel", new[] { WayBillDALHelper.CarrierTrackNo(id.ToLong()) });
        }
    }

    /// <summary>
    /// 佳邮：下单、运单列表、面单、签收（POD）
    /// </summary>
    public static class JygjexpDALHelper
    {
        /// <summary>
        /// 佳邮面单：生成 PDF 并存到对象存储，返回下载地址
        /// </summary>
        public static string BatchGetOrderLabel(JygjexpWayBillModel model, UserSession userSession, JygjexpWayBill account)
        {
            // Uses the model's TrackNo when set; otherwise it uses the number stored for the
            // waybill Id.
            string url = WayBillDALHelper.CarrierLabelPdf("Jygjexp", "JygjexpLabel", new[] { string.IsNullOrWhiteSpace(model.TrackNo) ? WayBillDALHelper.CarrierTrackNo(model.Id) : model.TrackNo });
            // The object key is "label/" plus the PDF's file name, so two labels with the same
            // file name map to the same key.
            string key = "label/" + Path.GetFileName(url);
            // A failed upload throws an exception instead of returning a link.
            if (!OSSHelper.PutObject(key, url))
            {
                throw new Exception("面单上传失败");
            }
            // Creates the local export directory under the configured export path if it does not
            // exist yet.
            Directory.CreateDirectory(fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + ExportFilePath.ExportPath));
            // The returned URL is the configured object storage visit prefix followed by the key.
            return ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + key;
        }

        /// <summary>
        /// 佳邮渠道的运单
        /// </summary>
        public static List<JygjexpWayBillModel> QueryWayBillFromJygjexp(JygjexpWayBillModel model)
        {
            return Transformation.DataTableToList<JygjexpWayBillModel>(WayBillDALHelper.QueryCarrierWayBillRows("佳邮", model.Id, model.Number, model.SalerId));
        }

        /// <summary>
        /// 以接口账号推送一票运单到佳邮
        /// </summary>
        public static bool BatchCreateOrder(JygjexpWayBillModel model, UserSession userSession, JygjexpWayBill account)
        {
            // The account's code and key go into the payload. userSession is not read.
            return !string.IsNullOrEmpty(WayBillDALHelper.PushCarrierOrder("Jygjexp", model.Id, new { account.code, account.key }));
        }

        /// <summary>
        /// 签收查询：跟踪号的轨迹，最后一条为当前状态
        /// </summary>
        public static JygjexpFindPod GetOrderfindPod(JygjexpWayBillModel model, JygjexpWayBill account)
        {
            string trackNo = string.IsNullOrWhiteSpace(model.TrackNo) ? WayBillDALHelper.CarrierTrackNo(model.Id) : model.TrackNo;
            // Requests the events with the account code and maps each one to a SuniaoOrder keyed
            // by the track number.
            List<SuniaoOrder> events = WayBillDALHelper.PostCarrierData("Jygjexp", "track", new { trackingNumber = trackNo, account.code })["events"]
                .Select(e => new SuniaoOrder { trackingNumber = trackNo, time = (string)e["time"], status = (string)e["status"] }).ToList();
            // The last event supplies status and time. With no events both are null and events is
            // an empty list.
            return new JygjexpFindPod { trackingNumber = trackNo, status = events.LastOrDefault()?.status, time = events.LastOrDefault()?.time, events = events };
        }
    }

}
