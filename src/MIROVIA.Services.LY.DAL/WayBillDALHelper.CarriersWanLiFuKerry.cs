/*
 * This helper set keeps a history of carrier pushes in T_SAL_CARRIERORDER. CarrierPost sends an
 * action to the URL configured for the carrier, throws on a non-zero code, and returns the reply's
 * data token. CarrierCreateOrder builds the order from a waybill and merges in optional carrier
 * fields. It then inserts a history row and copies the tracking number into the waybill's
 * FTRACKNO. CarrierWayBills lists waybills from that history, and CarrierTrackNo resolves a
 * waybill's latest tracking number from it. That number can then be used by CarrierLabelPdf for a
 * label PDF or by CarrierTrackEvents for a tracking summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：推送承运商（下单、面单、轨迹、已推送运单列表）
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 承运商
        /// <summary>
        /// 向承运商（appSettings {carrier}:BaseAddress）发送请求，返回 data；承运商拒绝时抛出其原因
        /// </summary>
        internal static JToken CarrierPost(string carrier, string action, object body)
        {
            // A missing config value becomes "", so the URL is "/" followed by the action.
            string url = (ConfigHelper.GetConfigValue(carrier + ":BaseAddress") ?? "").TrimEnd('/') + "/" + action;
            JObject answer = JObject.Parse(CommonFun.HttpPostData(url, JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // The explicit int cast throws when the reply has no code, so such a reply does not
            // count as success.
            if ((int)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            return answer["data"];
        }

        /// <summary>
        /// 运单推送到承运商下单：以运单号为参考号，收件人取自运单；记下承运商单号（T_SAL_CARRIERORDER、运单 FTRACKNO），返回该单号
        /// </summary>
        internal static string CarrierCreateOrder(string carrier, long? wayBillId, int createrId, object carrierFields = null)
        {
            // In PostgreSQL, concat_ws skips NULL parts but keeps empty strings. For example,
            // state "CA", a NULL city, area "" and address "1 Main" give "CA  1 Main" with a
            // double space, and the Trim below only strips the ends.
            DataTable dt = SqlHelper.Query(@"select w.FID Id,w.FNUMBER Number,w.FConsignees Consignees,w.FTEL Tel,concat_ws(' ',w.FSTATE,w.FCITY,w.FAREA,w.FAddress) Address,
                w.FPostcode Postcode,w.FGOODSNAME GoodsName,w.FQTY QTY,w.FWEIGHT Weight,w.FACTUALDECLAREDVALUE ActualDeclaredValue from T_SAL_WAYBILL w where w.FID=@Id",
                new SqlParameter("@Id", (object)(int?)wayBillId ?? DBNull.Value)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow r = dt.Rows[0];
            JObject order = JObject.FromObject(new
            {
                reference = "" + r["Number"],
                receiver = new { name = "" + r["Consignees"], phone = "" + r["Tel"], address = ("" + r["Address"]).Trim(), postcode = "" + r["Postcode"] },
                goodsName = "" + r["GoodsName"],
                qty = r["QTY"],
                weight = r["Weight"],
                declaredValue = r["ActualDeclaredValue"]
            });
            // Merge adds the carrier-specific properties and overwrites matching ones. Nested
            // objects such as receiver merge field by field.
            if (carrierFields != null)
            {
                order.Merge(JObject.FromObject(carrierFields));
            }
            string trackNo = (string)CarrierPost(carrier, "order", order)["trackingNumber"];
            // Both statements run in one call. Every push inserts a new history row, so a waybill
            // pushed twice has two rows. This update sets FTRACKNO but does not set FISPUSH.
            SqlHelper.ExecuteSQL(@"insert into T_SAL_CARRIERORDER(WayBillId,Carrier,TrackNo,CreaterId) values(@Id,@Carrier,@TrackNo,@CreaterId);
                update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FMODIFYDATE=now() where FID=@Id",
                new SqlParameter("@Id", r["Id"]), new SqlParameter("@Carrier", carrier), new SqlParameter("@TrackNo", trackNo), new SqlParameter("@CreaterId", createrId));
            return trackNo;
        }

        /// <summary>
        /// 已推送到承运商的运单（业务员、运单号、承运商单号、运单Id 条件），按推送时间倒序
        /// </summary>
        internal static DataTable CarrierWayBills(string carrier, long? salerId, string number, string trackNo, string ids = null)
        {
            StringBuilder sql = new StringBuilder(@"select w.FID Id,w.FNUMBER Number,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FGOODSNAME GoodsName,w.FQTY QTY,
                w.FWEIGHT Weight,w.FSALERID SalerId,c.TrackNo TrackNO,to_char(c.CreateDate,'YYYY-MM-DD HH24:MI:SS') PushDate
                from T_SAL_CARRIERORDER c join T_SAL_WAYBILL w on w.FID=c.WayBillId where c.Carrier=@Carrier");
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Carrier", carrier) };
            if (salerId != null)
            {
                sql.Append(" and w.FSALERID=@SalerId");
                // The long salerId is cast to int for the parameter.
                parameters.Add(new SqlParameter("@SalerId", (int)salerId));
            }
            if (!string.IsNullOrWhiteSpace(number))
            {
                sql.Append(" and w.FNUMBER like @Number");
                parameters.Add(new SqlParameter("@Number", "%" + number.Trim() + "%"));
            }
            if (!string.IsNullOrWhiteSpace(trackNo))
            {
                sql.Append(" and c.TrackNo=@TrackNo");
                parameters.Add(new SqlParameter("@TrackNo", trackNo.Trim()));
            }
            // A given but empty ids list renders as "in (null)", which matches no rows. A null ids
            // list adds no filter at all.
            if (ids != null)
            {
                string list = string.Join(",", IdValues(ids));
                sql.AppendFormat(" and w.FID in ({0})", list == "" ? "null" : list);
            }
            // Push time sorts first, and c.Id breaks ties between pushes made in the same second.
            sql.Append(" order by c.CreateDate desc,c.Id desc");
            return SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0];
        }

        /// <summary>
        /// 承运商单号：已给出的沿用，否则取该运单（Id 或运单号）最近一次推送的单号
        /// </summary>
        internal static string CarrierTrackNo(string carrier, string trackNo, long? wayBillId, string number)
        {
            // A tracking number passed by the caller wins, after trimming, and no database lookup
            // is made.
            if (!string.IsNullOrWhiteSpace(trackNo))
            {
                return trackNo.Trim();
            }
            // The waybill can be found by Id or by number: a null Id becomes 0 and a null number
            // becomes "". The "order by c.Id desc limit 1" returns the latest push, so for a
            // waybill pushed twice the second tracking number comes back.
            DataTable dt = SqlHelper.Query(@"select c.TrackNo from T_SAL_CARRIERORDER c join T_SAL_WAYBILL w on w.FID=c.WayBillId
                where c.Carrier=@Carrier and (w.FID=@Id or w.FNUMBER=@Number) order by c.Id desc limit 1",
                new SqlParameter("@Carrier", carrier), new SqlParameter("@Id", (int)(wayBillId ?? 0)), new SqlParameter("@Number", number ?? "")).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单未推送到" + carrier);
            }
            return "" + dt.Rows[0]["TrackNo"];
        }

        /// <summary>
        /// 向承运商取面单（每个单号一页），写 PDF 到导出目录，返回文件地址
        /// </summary>
        internal static string CarrierLabelPdf(string carrier, IEnumerable<string> trackNos)
        {
            // Blank tracking numbers are skipped. Each remaining one is trimmed and fetched from
            // the carrier, and its data.lines becomes one page.
            return WriteLabelPdf(carrier, trackNos.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => CarrierPost(carrier, "label", new { trackingNumber = x.Trim() })["lines"].ToObject<string[]>()).ToList());
        }

        /// <summary>
        /// 承运商轨迹：最新状态与明细
        /// </summary>
        internal static Tracking CarrierTrackEvents(string carrier, string trackNo)
        {
            // The status is taken from the last element of events, or "" when there are none. The
            // full events array is returned as Details.
            JToken events = CarrierPost(carrier, "track", new { trackingNumber = trackNo })["events"];
            return new Tracking { TrackNO = trackNo, Status = events.Any() ? (string)events.Last["status"] : "", Details = events };
        }
        #endregion
    }
}
