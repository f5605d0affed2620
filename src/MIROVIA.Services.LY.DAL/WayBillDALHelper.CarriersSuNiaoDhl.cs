/*
 * These are carrier helpers whose HTTP call, PostCarrierData, returns only the reply's data token
 * and throws on any non-zero code. PushCarrierOrder reads one waybill and its boxes from
 * T_SAL_WAYBILL_V and builds the order from them. It merges in any carrier-specific fields, posts
 * the order, and stores the returned tracking number with FISPUSH=1. The tracking number stored
 * there is what CarrierTrackNo reads back, and it throws while there is none. CarrierLabelPdf
 * fetches label lines for each tracking number and hands them to WriteLabelPdf.
 * QueryCarrierWayBillRows lists waybills whose channel supplier's FSUPPLIERNAME equals the
 * carrier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：承运商（速鸟、RTB、DHL、佳邮、顺丰、新智慧）下单、面单、轨迹与运单列表
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 承运商运单列表：渠道供应商名称为 carrier 的本地运单，按 Id、单号/跟踪号、业务员过滤
        /// </summary>
        internal static DataTable QueryCarrierWayBillRows(string carrier, long? id, string number, long? salerId)
        {
            List<SqlParameter> ps = new List<SqlParameter> { P("@Carrier", carrier) };
            string where = "";
            // Each filter is added only when it has a value. A null id or salerId fails the "> 0"
            // test, so it adds no condition.
            if (id > 0) { where += " and w.FID=@Id"; ps.Add(P("@Id", id)); }
            // The trimmed text is wrapped in % signs and matched against either the waybill number
            // or the tracking number. For example, "123" finds both WB1234 and a tracking number
            // that contains 123.
            if (!string.IsNullOrWhiteSpace(number)) { where += " and (w.FNUMBER like @Number or w.FTRACKNO like @Number)"; ps.Add(P("@Number", "%" + number.Trim() + "%")); }
            if (salerId > 0) { where += " and w.FSALERID=@SalerId"; ps.Add(P("@SalerId", salerId)); }
            return SqlHelper.Query(@"select w.FID Id,w.FNUMBER Number,w.FTRACKNO TrackNo,w.FCONSIGNEES Consignees,w.FTEL Tel,w.FADDRESS Address,w.FPOSTCODE Postcode,w.FCITY City,w.FSTATE State,
 w.FGOODSNAME GoodsName,w.FQTY QTY,w.FWEIGHT Weight,w.FACTUALDECLAREDVALUE ActualDeclaredValue,w.FSTATUS Status,w.FSALERID SalerId,w.FCREATEDATE CreateDate,s.FNAME ChannelSupplierName
 from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID where s.FSUPPLIERNAME=@Carrier" + where + " order by w.FID desc", ps.ToArray()).Tables[0];
        }

        /// <summary>
        /// 调用承运商接口：POST {key}:BaseAddress/{action}，返回 data；code 非 0 时以承运商的消息抛出
        /// </summary>
        internal static JToken PostCarrierData(string key, string action, object body)
        {
            // The URL is the configured base with its trailing slashes removed, then "/" and the
            // action.
            JObject answer = JObject.Parse(CommonFun.HttpPostData(ConfigHelper.GetConfigValue(key + ":BaseAddress").TrimEnd('/') + "/" + action, JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // A missing code casts to a null int?, and null != 0 is true, so a reply without a
            // code also throws.
            if ((int?)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            return answer["data"];
        }

        /// <summary>
        /// 承运商下单：读运单及其箱（体积）发送给承运商，回写跟踪号并标记已推送，返回跟踪号
        /// </summary>
        internal static string PushCarrierOrder(string key, long? wayBillId, object carrierFields)
        {
            DataTable dt = SqlHelper.Query(@"select FNUMBER,FTRACKNO,FCONSIGNEES,FTEL,FADDRESS,FPOSTCODE,FCITY,FSTATE,FGOODSNAME,FQTY,FWEIGHT from T_SAL_WAYBILL where FID=@Id", P("@Id", wayBillId ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow r = dt.Rows[0];
            // DBNull.ToString() gives "", so a waybill with no tracking number passes this check.
            // One that already has a tracking number is refused, so it cannot be pushed twice.
            if (!string.IsNullOrWhiteSpace(r["FTRACKNO"].ToString()))
            {
                throw new Exception(string.Format("运单{0}已推送，跟踪号{1}", r["FNUMBER"], r["FTRACKNO"]));
            }
            // Each row of T_SAL_WAYBILL_V becomes one entry in the boxes array, in FID order.
            DataTable boxes = SqlHelper.Query("select FLENGTH,FWIDTH,FHEIGHT,FWEIGHT from T_SAL_WAYBILL_V where FWAYBILLID=@Id order by FID", P("@Id", wayBillId ?? 0)).Tables[0];
            JObject order = JObject.FromObject(new
            {
                reference = r["FNUMBER"].ToString(),
                receiver = new { name = r["FCONSIGNEES"].ToString(), phone = r["FTEL"].ToString(), address = r["FADDRESS"].ToString(), postcode = r["FPOSTCODE"].ToString(), city = r["FCITY"].ToString(), state = r["FSTATE"].ToString() },
                goodsName = r["FGOODSNAME"].ToString(),
                pieces = r["FQTY"].ToInt(),
                weight = Transformation.ToDecimal(r["FWEIGHT"]),
                boxes = boxes.Rows.Cast<DataRow>().Select(b => new { length = Transformation.ToDecimal(b["FLENGTH"]), width = Transformation.ToDecimal(b["FWIDTH"]), height = Transformation.ToDecimal(b["FHEIGHT"]), weight = Transformation.ToDecimal(b["FWEIGHT"]) })
            });
            // JSON.NET's Merge adds the carrier-specific properties and overwrites matching ones.
            // Nested objects merge property by property: for example, carrierFields with
            // receiver.name replaces only the receiver's name and keeps its phone and address.
            if (carrierFields != null)
            {
                order.Merge(JObject.FromObject(carrierFields));
            }
            // The tracking number is read from data.trackingNumber of the carrier's reply.
            string trackNo = (string)PostCarrierData(key, "order", order)["trackingNumber"];
            // The update's row count is not checked. The tracking number is returned even if no
            // row was changed.
            SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FISPUSH=1,FMODIFYDATE=now() where FID=@Id", P("@TrackNo", trackNo), P("@Id", wayBillId));
            return trackNo;
        }

        /// <summary>
        /// 承运商面单：按跟踪号向承运商取面单内容，写成标签 PDF（每个跟踪号一页），返回文件地址
        /// </summary>
        internal static string CarrierLabelPdf(string key, string prefix, IEnumerable<string> trackNos)
        {
            // One label request is sent per tracking number, in the given order. ToList runs all
            // of the requests before the PDF is written, so any failed request throws and no file
            // is produced.
            List<string[]> labels = trackNos.Select(t => ((JArray)PostCarrierData(key, "label", new { trackingNumber = t })["lines"]).Select(l => (string)l).ToArray()).ToList();
            return WriteLabelPdf(prefix, labels);
        }

        /// <summary>
        /// 按给定的页内容写标签 PDF，返回文件地址
        /// </summary>
        internal static string CarrierLabelPdfFromLines(string prefix, IEnumerable<string[]> pages)
        {
            // Callers that already hold their page lines can write the PDF here without calling a
            // carrier.
            return WriteLabelPdf(prefix, pages);
        }

        /// <summary>
        /// 运单的跟踪号（未推送时抛出）
        /// </summary>
        internal static string CarrierTrackNo(long? wayBillId)
        {
            // The first column of the first row is used. No row gives null and a DBNull value
            // gives "", and both throw below.
            string trackNo = SqlHelper.Query("select FTRACKNO from T_SAL_WAYBILL where FID=@Id", P("@Id", wayBillId ?? 0)).Tables[0].Rows.Cast<DataRow>().Select(x => x[0].ToString()).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(trackNo))
            {
                throw new Exception("运单不存在或未推送，没有跟踪号");
            }
            return trackNo;
        }
    }
}
