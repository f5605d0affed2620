/*
 * Pushes waybills to a courier service and reads back its labels and tracking. Each call sends
 * JSON through PostPlatform to the service whose base address sits under baseAddressKey, and a
 * code of 0 counts as success. CarrierCreateOrder must run first: it records the returned tracking
 * number in T_SAL_WAYBILL_CARRIER and on the waybill, and the label methods look numbers up there
 * by carrier and waybill id. CarrierLabelPdf fetches one label per number and writes a PDF,
 * CarrierLabelUrl uploads that PDF to object storage, and CarrierWayBills lists pushed waybills
 * with optional filters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：推送到快递服务商（下单、面单、轨迹）及服务商运单列表（T_SAL_WAYBILL_CARRIER）
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 快递服务商
        /// <summary>
        /// 运单推送到服务商下单（appSettings {carrier}:BaseAddress），记下服务商单号，返回单号；服务商拒单时抛出其原因
        /// </summary>
        internal static string CarrierCreateOrder(string carrier, string baseAddressKey, long? wayBillId, long? userId, object fields)
        {
            // Address joins state, city, area and street with spaces and skips nulls. A null
            // wayBillId becomes 0 and finds no waybill.
            DataTable dt = SqlHelper.Query(@"select FID Id,FNUMBER Number,FConsignees Consignees,FTEL Tel,concat_ws(' ',FSTATE,FCITY,FAREA,FAddress) Address,FPostcode Postcode,
 FGOODSNAME GoodsName,FQTY Qty,FWEIGHT Weight,FVOLUME Volume from T_SAL_WAYBILL where FID=@Id", P("@Id", wayBillId ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow row = dt.Rows[0];
            // Empty-string address parts can leave spaces at the ends of Address, which Trim
            // removes. Qty, weight and volume are sent as raw cell values.
            JObject order = JObject.FromObject(new
            {
                reference = row["Number"].ToString(),
                receiver = new { name = row["Consignees"].ToString(), phone = row["Tel"].ToString(), address = row["Address"].ToString().Trim(), postcode = row["Postcode"].ToString() },
                goodsName = row["GoodsName"].ToString(), qty = row["Qty"], weight = row["Weight"], volume = row["Volume"]
            });
            // Same-named values in fields replace the built ones, and nested objects such as
            // receiver merge property by property. A null fields adds nothing.
            order.Merge(JObject.FromObject(fields ?? new object()));
            JObject answer = PostPlatform(baseAddressKey, "/order", order);
            // Any code other than 0 throws with the service's msg before anything is written to
            // the database.
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception(answer.Value<string>("msg"));
            }
            string trackNo = (string)answer["data"]["trackingNumber"];
            // Both statements run in one call. Pushing the same waybill again adds a second
            // carrier row, and both numbers are later fetched for labels.
            SqlHelper.ExecuteSQL(@"insert into T_SAL_WAYBILL_CARRIER(WayBillId,Carrier,TrackNo,CreaterId) values(@Id,@Carrier,@TrackNo,@UserId);
 update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FISPUSH=1 where FID=@Id", P("@Id", wayBillId ?? 0), P("@Carrier", carrier), P("@TrackNo", trackNo), P("@UserId", userId));
            return trackNo;
        }

        /// <summary>
        /// 服务商面单：按运单（Id 或 ids）取已推送的服务商单号，向服务商取面单，写成 PDF，返回文件地址
        /// </summary>
        internal static string CarrierLabelPdf(string carrier, string baseAddressKey, WayBillModel model)
        {
            List<string> trackNos = CarrierTrackNos(carrier, model);
            if (trackNos.Count == 0)
            {
                throw new Exception(string.Format("运单未推送到{0}", carrier));
            }
            // ToList fetches every label before writing, so one rejected number throws and no PDF
            // is created.
            return WriteLabelPdf(carrier, trackNos.Select(n => CarrierLabelLines(baseAddressKey, new { trackingNumber = n })).ToList());
        }

        /// <summary>
        /// 面单（每项一页）写成 PDF，返回文件地址
        /// </summary>
        internal static string CarrierWritePdf(string carrier, IEnumerable<string[]> labels)
        {
            return WriteLabelPdf(carrier, labels);
        }

        /// <summary>
        /// 向服务商取一个单号（request 带 trackingNumber）的面单内容；服务商不认识的单号抛出其原因
        /// </summary>
        internal static string[] CarrierLabelLines(string baseAddressKey, object request)
        {
            JObject answer = PostPlatform(baseAddressKey, "/label", request);
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception(answer.Value<string>("msg"));
            }
            // Label lines come from data.lines; null entries become empty strings.
            return answer["data"]["lines"].Select(x => (string)x ?? "").ToArray();
        }

        /// <summary>
        /// 服务商面单 PDF 存入对象存储，返回下载地址；并建好导出目录
        /// </summary>
        internal static string CarrierLabelUrl(string carrier, string baseAddressKey, WayBillModel model)
        {
            string file = CarrierLabelPdf(carrier, baseAddressKey, model);
            // The object key is the PDF's file name under label/.
            string key = "label/" + Path.GetFileName(file);
            if (!OSSHelper.PutObject(key, file))
            {
                throw new Exception("面单上传失败");
            }
            // Runs only after a successful upload.
            Directory.CreateDirectory(fileoperate.LocalPath(string.Format("{0}\\{1}", ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath), ExportFilePath.ExportPath)));
            // The visit URL is joined to the key as is, so it needs its own trailing separator.
            return ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + key;
        }

        /// <summary>
        /// 服务商轨迹；服务商不认识的单号返回空
        /// </summary>
        internal static JToken CarrierEvents(string baseAddressKey, string trackNo)
        {
            JObject answer = PostPlatform(baseAddressKey, "/track", new { trackingNumber = trackNo ?? "" });
            // A non-zero code yields null rather than an exception, so callers see an unknown
            // number as having no events.
            return answer.Value<int>("code") == 0 ? answer["data"]["events"] : null;
        }

        /// <summary>
        /// 推送到该服务商的运单（业务员只看自己的；按运单号、推送日期筛选），新推送的在前
        /// </summary>
        internal static List<T> CarrierWayBills<T>(string carrier, WayBillModel model) where T : new()
        {
            List<SqlParameter> parameters = new List<SqlParameter> { P("@Carrier", carrier) };
            string where = "";
            // Every filter is sent as a parameter; a SalerId limits the list to that salesman's
            // waybills.
            if (model.SalerId != null)
            {
                where += " and w.FSALERID=@SalerId";
                parameters.Add(P("@SalerId", model.SalerId));
            }
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                where += " and (w.FNUMBER like @Number or c.TrackNo like @Number)";
                // Substring match on either the waybill number or the carrier tracking number.
                parameters.Add(P("@Number", "%" + model.Number.Trim() + "%"));
            }
            if (!string.IsNullOrWhiteSpace(model.BegDate))
            {
                where += " and c.CreateDate>=@BegDate::date";
                parameters.Add(P("@BegDate", model.BegDate));
            }
            if (!string.IsNullOrWhiteSpace(model.EndDate))
            {
                where += " and c.CreateDate<@EndDate::date+1";
                parameters.Add(P("@EndDate", model.EndDate));
            }
            // Aliases match model property names, and DataTableToList ignores case, so TrackNO and
            // QTY still match. Ordering by c.Id desc puts the latest pushes first.
            return Transformation.DataTableToList<T>(SqlHelper.Query(string.Format(@"select w.FID Id,w.FNUMBER Number,c.TrackNo TrackNO,w.FConsignees Consignees,w.FTEL Tel,w.FSTATE State,w.FCITY City,
 w.FAddress Address,w.FPostcode Postcode,w.FGOODSNAME GoodsName,w.FQTY QTY,w.FWEIGHT Weight,w.FSALERID SalerId,w.FSTATUS Status,w.FCUSTOMERID CustomerId
 from T_SAL_WAYBILL_CARRIER c join T_SAL_WAYBILL w on w.FID=c.WayBillId where c.Carrier=@Carrier{0} order by c.Id desc", where), parameters.ToArray()).Tables[0]);
        }

        private static List<string> CarrierTrackNos(string carrier, WayBillModel model)
        {
            // A single Id takes precedence over the ids list.
            object[] ids = IdValues(model.Id != null ? model.Id.ToString() : model.ids);
            // Each id becomes @V0, @V1 and so on; @Carrier is appended after them, which is why
            // Take(ids.Length) below leaves it out.
            SqlParameter[] parameters = ids.Select((x, i) => P("@V" + i, x)).Concat(new[] { P("@Carrier", carrier) }).ToArray();
            // Two ids give in (@V0,@V1). No ids give in (null), which matches no row, so
            // CarrierLabelPdf then throws.
            string list = ids.Length == 0 ? "null" : string.Join(",", parameters.Take(ids.Length).Select(p => p.ParameterName));
            // Ordered by Id so the numbers come back in push order.
            return SqlHelper.Query(string.Format("select TrackNo from T_SAL_WAYBILL_CARRIER where Carrier=@Carrier and WayBillId in ({0}) order by Id", list), parameters).Tables[0]
                .Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
        }
        #endregion
    }
}
