/*
 * Serves five more carriers. Each class passes its Carrier code to the shared WayBillDALHelper
 * routines: CarrierWayBills lists waybills already pushed to that carrier, CarrierCreateOrder
 * pushes one waybill, CarrierTrackNo resolves a track number from whatever the caller has,
 * CarrierTrackEvents fetches tracking, and CarrierLabelPdf renders label PDFs. Batch pushes handle
 * one waybill at a time and catch each failure, so one bad waybill does not stop the rest; counts
 * and reasons are reported afterwards. ASIAExpress also has a CheckWaybill step that reads the
 * waybill directly and refuses one already listed under the carrier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Params;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 万里孚（appSettings WanLiFu:BaseAddress）
    /// </summary>
    public static class WanLiFuDALHelper
    {
        /// <summary>
        /// This carrier code is passed to every WayBillDALHelper call in this class.
        /// </summary>
        private const string Carrier = "WanLiFu";

        /// <summary>
        /// 已推送到万里孚的运单，分页（count 为总数）
        /// </summary>
        public static DataTable QueryWayBillInfo(WanLiFuModel model, ref int count)
        {
            // count is set to the full row count before paging, so callers get the total.
            DataTable dt = WayBillDALHelper.CarrierWayBills(Carrier, null, model.Number, model.FTRACKNO);
            count = dt.Rows.Count;
            // Pages only when both page and limit are positive; otherwise every row is returned.
            // Example: page 3 with limit 20 skips 40 rows and returns rows 41 to 60, and a page
            // past the end returns an empty table.
            if (model.page > 0 && model.limit > 0)
            {
                // Clone copies only the schema, giving ImportRow matching columns for the page
                // rows.
                DataTable page = dt.Clone();
                dt.Rows.Cast<DataRow>().Skip((model.page - 1) * model.limit).Take(model.limit).ToList().ForEach(r => page.ImportRow(r));
                return page;
            }
            return dt;
        }

        /// <summary>
        /// 所选运单（Ids）推送到万里孚：全部成功 result_code 为 0，否则为 1 并列出失败原因
        /// </summary>
        public static Root WanLiFuPush(WanLiFuModel model)
        {
            UserSession session;
            // Validates the token before anything is pushed; the session supplies the operator
            // UserId.
            CommonFunctionHelper.ValidSession(model.Token, out session);
            List<string> errors = new List<string>();
            int success = 0;
            // Blank entries from doubled or trailing commas are skipped, and each Id is trimmed
            // before it is converted.
            foreach (string id in (model.Ids ?? "").Split(',').Where(x => x.Trim() != ""))
            {
                try
                {
                    WayBillDALHelper.CarrierCreateOrder(Carrier, id.Trim().ToLong(), session.UserId);
                    success++;
                }
                catch (Exception ex)
                {
                    // Records the failure with its Id; the remaining Ids are still pushed.
                    errors.Add(id.Trim() + "：" + ex.Message);
                }
            }
            // An empty selection is turned into an error, so result_code becomes 1.
            if (success == 0 && errors.Count == 0)
            {
                errors.Add("请选择运单");
            }
            // Example: Ids "7,8" where 8 fails give result_code 1 and the message "推送成功1票；失败：8："
            // followed by the reason.
            return new Root { result_code = errors.Count == 0 ? 0 : 1, message = string.Format("推送成功{0}票{1}", success, errors.Count == 0 ? "" : "；失败：" + string.Join("；", errors)) };
        }

        /// <summary>
        /// 万里孚渠道产品列表（按目的国）
        /// </summary>
        public static object GetProductList(WanLiFuModel model)
        {
            // A null country is sent as an empty string.
            return WayBillDALHelper.CarrierPost(Carrier, "products", new { country = model.Country ?? "" });
        }

        /// <summary>
        /// 所选运单（Ids）的万里孚面单 PDF，返回文件地址
        /// </summary>
        public static string Print(WanLiFuModel model)
        {
            // When FTRACKNO is given it is the only filter. Otherwise the selected Ids, empty when
            // null, are passed in its place.
            DataTable dt = WayBillDALHelper.CarrierWayBills(Carrier, null, null, model.FTRACKNO, string.IsNullOrWhiteSpace(model.FTRACKNO) ? model.Ids ?? "" : null);
            if (dt.Rows.Count == 0)
            {
                throw new Exception("所选运单未推送到万里孚");
            }
            // Takes distinct track numbers, so several rows sharing one number produce a single
            // label.
            return WayBillDALHelper.CarrierLabelPdf(Carrier, dt.Rows.Cast<DataRow>().Select(r => "" + r["TrackNO"]).Distinct());
        }

        /// <summary>
        /// 万里孚轨迹
        /// </summary>
        public static Tracking WanLiFuTrack(string trackNo, UserSession userSession)
        {
            // Resolves the track number from the given text alone, with no Id or number, and then
            // fetches the events.
            return WayBillDALHelper.CarrierTrackEvents(Carrier, WayBillDALHelper.CarrierTrackNo(Carrier, trackNo, null, null));
        }
    }

    /// <summary>
    /// Kerry（appSettings Kerry:BaseAddress、Kerry:Account）
    /// </summary>
    public static class KerryDALHelper
    {
        private const string Carrier = "Kerry";

        /// <summary>
        /// 向 Kerry 申请接口令牌
        /// </summary>
        public static JToken GetKerryToken()
        {
            // The account comes from the config key Kerry:Account.
            return WayBillDALHelper.CarrierPost(Carrier, "token", new { account = ConfigHelper.GetConfigValue("Kerry:Account") });
        }

        /// <summary>
        /// 已推送到 Kerry 的运单
        /// </summary>
        public static List<KerryWayBillModel> QueryWayBillFromKerry(KerryWayBillModel model)
        {
            return Transformation.DataTableToList<KerryWayBillModel>(WayBillDALHelper.CarrierWayBills(Carrier, model.SalerId, model.Number, model.TrackNO));
        }

        /// <summary>
        /// 运单推送到 Kerry（带令牌）
        /// </summary>
        public static bool BatchCreateOrder(WayBillModel wayBill, UserSession userSession)
        {
            // A new token is requested for every push and sent in the payload. Success means
            // CarrierCreateOrder returned a non-null result.
            return WayBillDALHelper.CarrierCreateOrder(Carrier, wayBill.Id, userSession.UserId, new { token = (string)GetKerryToken()["token"] }) != null;
        }

        /// <summary>
        /// Kerry 面单 PDF，返回文件地址
        /// </summary>
        public static string BatchGetOrderLabel(KerryWayBillModel model)
        {
            // Resolves the track number from the model's TrackNO, Id or Number.
            return WayBillDALHelper.CarrierLabelPdf(Carrier, new[] { WayBillDALHelper.CarrierTrackNo(Carrier, model.TrackNO, model.Id, model.Number) });
        }
    }

    /// <summary>
    /// 亚翔快递（appSettings ASIAExpress:BaseAddress）
    /// </summary>
    public static class ASIAExpressDALHelper
    {
        private const string Carrier = "ASIAExpress";

        /// <summary>
        /// 推送前检查：运单存在、有收件人与地址、未推送过
        /// </summary>
        public static ASIAExpressWayBillModel CheckWaybill(WayBillModel wayBill)
        {
            // Reads T_SAL_WAYBILL directly instead of a carrier-filtered list. A null Id is
            // queried as 0.
            DataTable dt = SqlHelper.Query("select FID Id,FNUMBER Number,FConsignees Consignees,FTEL Tel,FAddress Address,FGOODSNAME GoodsName,FQTY QTY,FWEIGHT Weight,FSALERID SalerId from T_SAL_WAYBILL where FID=@Id",
                new System.Data.SqlClient.SqlParameter("@Id", (int)(wayBill.Id ?? 0))).Tables[0];
            ASIAExpressWayBillModel model = Transformation.DataTableToList<ASIAExpressWayBillModel>(dt).FirstOrDefault();
            if (model == null)
            {
                throw new Exception("运单不存在");
            }
            if (string.IsNullOrWhiteSpace(model.Consignees) || string.IsNullOrWhiteSpace(model.Address))
            {
                throw new Exception("收件人或地址为空");
            }
            // Any row already listed under this carrier for the Id means it was pushed before.
            if (WayBillDALHelper.CarrierWayBills(Carrier, null, null, null, "" + model.Id).Rows.Count > 0)
            {
                throw new Exception("已推送到亚翔快递");
            }
            // CreaterId is copied from the incoming model because the query does not select it.
            model.CreaterId = wayBill.CreaterId;
            return model;
        }

        /// <summary>
        /// 已检查的运单推送到亚翔快递：返回总数、成功数与失败原因
        /// </summary>
        public static HttpResponseModel BatchCreateOrder(List<ASIAExpressWayBillModel> wayBills, int userId)
        {
            // Success requires every waybill to succeed. An empty list counts as 0 of 0 and
            // reports Success. Example: 4 waybills with 1 failure give code Fail with total 4,
            // successTotal 3 and failTotal 1.
            int success = 0;
            string msg = "";
            foreach (ASIAExpressWayBillModel wayBill in wayBills)
            {
                try
                {
                    WayBillDALHelper.CarrierCreateOrder(Carrier, wayBill.Id, userId);
                    success++;
                }
                catch (Exception ex)
                {
                    // Appends each failure with its waybill number; the loop goes on.
                    msg += string.Format("；{0}异常,{1}", wayBill.Number, ex.Message);
                }
            }
            return new HttpResponseModel
            {
                code = success == wayBills.Count ? HttpResponseCode.Success : HttpResponseCode.Fail,
                msg = success == wayBills.Count ? "推送完成" : "部分推送失败：" + msg,
                data = new { total = wayBills.Count, successTotal = success, failTotal = wayBills.Count - success }
            };
        }

        /// <summary>
        /// 已推送到亚翔快递的运单（业务员只看自己的）
        /// </summary>
        public static List<ASIAExpressWayBillModel> QueryWayBillFromAsiaExpress(ASIAExpressWayBillModel model)
        {
            return Transformation.DataTableToList<ASIAExpressWayBillModel>(WayBillDALHelper.CarrierWayBills(Carrier, model.SalerId, model.Number, model.TrackNO));
        }

        /// <summary>
        /// 亚翔快递轨迹
        /// </summary>
        public static Tracking QueryOrderTracking(WayBillModel wayBill)
        {
            // Resolves the track number from TrackNO, Id or Number, then fetches the events.
            return WayBillDALHelper.CarrierTrackEvents(Carrier, WayBillDALHelper.CarrierTrackNo(Carrier, wayBill.TrackNO, wayBill.Id, wayBill.Number));
        }

        /// <summary>
        /// 亚翔快递面单：PDF 存入对象存储，返回其访问地址
        /// </summary>
        public static Printing PackingPrint(WayBillModel wayBill)
        {
            string trackNo = WayBillDALHelper.CarrierTrackNo(Carrier, wayBill.TrackNO, wayBill.Id, wayBill.Number);
            string file = WayBillDALHelper.CarrierLabelPdf(Carrier, new[] { trackNo });
            // The key places the PDF under the shipping label path, keeping its file name.
            string key = ExportFilePath.ShippingLabelPath + "/" + System.IO.Path.GetFileName(file);
            OSSHelper.PutObject(key, file);
            // The visit URL is the configured object storage prefix followed by the key.
            return new Printing { TrackNO = trackNo, PdfUrl = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + key };
        }
    }

    /// <summary>
    /// 爱佛瑞（appSettings Alfred:BaseAddress）
    /// </summary>
    public static class AlfredDALHelper
    {
        private const string Carrier = "Alfred";

        /// <summary>
        /// 爱佛瑞轨迹原文（code、msg、data）
        /// </summary>
        public static JToken QueryAlfredTrack(string trackNo)
        {
            // Any failure is returned as code 1 with the exception message instead of being
            // thrown. Success returns code 0 with the events as data.
            try
            {
                // The track number is passed as given and is not resolved through CarrierTrackNo.
                return JToken.FromObject(new { code = 0, data = WayBillDALHelper.CarrierTrackEvents(Carrier, trackNo) });
            }
            catch (Exception ex)
            {
                return JToken.FromObject(new { code = 1, msg = ex.Message });
            }
        }

        /// <summary>
        /// 已推送到爱佛瑞的运单（业务员只看自己的）
        /// </summary>
        public static List<AlfredWayBillModel> QueryWayBillFromAlfred(AlfredWayBillModel model)
        {
            return Transformation.DataTableToList<AlfredWayBillModel>(WayBillDALHelper.CarrierWayBills(Carrier, model.SalerId, model.Number, model.TrackNO));
        }

        /// <summary>
        /// 运单推送到爱佛瑞
        /// </summary>
        public static bool AlfredBatchCreateOrder(AlfredWayBillModel wayBill)
        {
            // The waybill's creator is the operator, and a null CreaterId becomes 0.
            return WayBillDALHelper.CarrierCreateOrder(Carrier, wayBill.Id, (int)(wayBill.CreaterId ?? 0)) != null;
        }

        /// <summary>
        /// 爱佛瑞面单 PDF，返回文件地址
        /// </summary>
        public static string AlfredGetOrderLabel(AlfredWayBillModel model)
        {
            return WayBillDALHelper.CarrierLabelPdf(Carrier, new[] { WayBillDALHelper.CarrierTrackNo(Carrier, model.TrackNO, model.Id, model.Number) });
        }
    }

    /// <summary>
    /// myGDEX（appSettings myGDEX:BaseAddress）
    /// </summary>
    public static class myGDEXDALHelper
    {
        private const string Carrier = "myGDEX";

        /// <summary>
        /// 运单推送到 myGDEX（带下单公司）
        /// </summary>
        public static bool CreateOrder(WayBillModel wayBill, UserSession userSession)
        {
            // The operator is the waybill's creator, or the session user when that is null. The
            // login company is sent as company.
            return WayBillDALHelper.CarrierCreateOrder(Carrier, wayBill.Id, (int)(wayBill.CreaterId ?? userSession.UserId), new { company = userSession.LoginCompany }) != null;
        }

        /// <summary>
        /// 多个单号（逗号分隔）的面单合为一个 PDF，返回文件地址
        /// </summary>
        public static string GetSmallLabelFile(string trackNos)
        {
            // Splits on commas without trimming or dropping blanks, and puts every entry into one
            // PDF. A null input becomes a single empty entry.
            return WayBillDALHelper.CarrierLabelPdf(Carrier, (trackNos ?? "").Split(','));
        }

        /// <summary>
        /// 每个单号一个 PDF，返回文件地址（逗号分隔）
        /// </summary>
        public static string GetSmallLabelFile_Single(string trackNos)
        {
            // Drops blank entries but renders the rest untrimmed, one PDF each, and joins the
            // addresses with commas in input order. Example: "A, B,,C" renders "A", " B" and "C".
            return string.Join(",", (trackNos ?? "").Split(',').Where(x => x.Trim() != "").Select(x => WayBillDALHelper.CarrierLabelPdf(Carrier, new[] { x })));
        }

        /// <summary>
        /// myGDEX 轨迹
        /// </summary>
        public static Tracking QueryRoutesBatch(string trackNo)
        {
            // Resolves the track number from the given text alone, then fetches the events.
            return WayBillDALHelper.CarrierTrackEvents(Carrier, WayBillDALHelper.CarrierTrackNo(Carrier, trackNo, null, null));
        }
    }
}
