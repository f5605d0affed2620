/*
 * Connects waybills to external carriers: it lists a carrier's waybills, pushes them as orders,
 * fetches label lines for a PDF, maps tracking events back to local waybills, and creates partner
 * waybills. Push and label calls load their rows through CarrierWayBillRows, then send one
 * PostCarrier request per waybill. A response code of 0 counts as success. Successful pushes store
 * the carrier's tracking number in FTRACKNO, and label printing and tracking later use that number
 * to reach the carrier again.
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
    /// 运单：对接承运商（Ninjavan、易仓、DPE、FB 等）的运单列表、下单、面单、轨迹
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 承运商的运单：渠道供应商编码为该承运商的运单，按运单号筛选，分页
        /// </summary>
        public static DataTable QueryCarrierWayBills(string carrier, string number, int page, int limit, ref int count)
        {
            // ilike makes the carrier match case-insensitive; an empty @Number turns the number
            // condition off, and otherwise any waybill number containing it matches.
            string where = "where s.FNUMBER ilike @Carrier and (@Number='' or w.FNUMBER like '%' || @Number || '%')";
            SqlParameter[] parameters = { new SqlParameter("@Carrier", carrier), new SqlParameter("@Number", (number ?? "").Trim()) };
            string from = " from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID ";
            // The total is counted with the same filter before the page is read, so the caller can
            // show a page count.
            count = Convert.ToInt32(SqlHelper.Query("select count(1)" + from + where, parameters).Tables[0].Rows[0][0]);
            return SqlHelper.Query(string.Format(@"select w.FID Id,w.FNUMBER Number,w.FSTATUS Status,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FQTY QTY,w.FWEIGHT Weight,
                w.FTRACKNO TrackNo,w.FPRINTCOUNT PrintCount,to_char(w.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate {0}{1} order by w.FID desc limit {2} offset {3}",
                from, where, limit > 0 ? limit : 20, (Math.Max(page, 1) - 1) * (limit > 0 ? limit : 20)), parameters).Tables[0];
        }

        /// <summary>
        /// 运单推送到承运商下单：单号记入运单 FTRACKNO；返回 SuccessCount、FailureCount、ErrorMessages
        /// </summary>
        public static JObject PushCarrierOrders(string carrier, IEnumerable<long> ids, object extra = null)
        {
            int success = 0, failure = 0;
            StringBuilder errors = new StringBuilder();
            foreach (DataRow r in CarrierWayBillRows(ids).Rows)
            {
                JObject order = JObject.FromObject(new { reference = "" + r["Number"], receiver = new { name = "" + r["Consignees"], phone = "" + r["Tel"], address = "" + r["Address"] },
                    weight = r["Weight"], quantity = r["QTY"], goods = "" + r["GoodsName"] });
                if (extra != null)
                {
                    // The extra object's properties are merged into the built order, so same-named
                    // fields from it take its values.
                    order.Merge(JObject.FromObject(extra));
                }
                JObject answer = PostCarrier(carrier, "order", order, false);
                // A failed push does not stop the loop; its message is collected and the next
                // waybill is tried.
                if ((int)answer["code"] == 0)
                {
                    // The carrier's tracking number is saved and FISPUSH is set, which later label
                    // and track calls rely on to find the carrier order.
                    SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FISPUSH=1,FMODIFYDATE=now() where FID=@Id",
                        new SqlParameter("@TrackNo", (string)answer["data"]["trackingNumber"]), new SqlParameter("@Id", Convert.ToInt32(r["Id"])));
                    success++;
                }
                else
                {
                    failure++;
                    errors.Append((string)answer["msg"] + "; ");
                }
            }
            return JObject.FromObject(new { SuccessCount = success, FailureCount = failure, ErrorMessages = errors.ToString() });
        }

        /// <summary>
        /// 承运商面单：按运单的承运商单号取面单，写 PDF，记打印次数，返回文件地址
        /// </summary>
        public static string PrintCarrierLabels(string carrier, IEnumerable<long> ids)
        {
            List<string[]> labels = new List<string[]>();
            foreach (DataRow r in CarrierWayBillRows(ids).Rows)
            {
                JObject answer = PostCarrier(carrier, "label", new { trackingNumber = "" + r["TrackNo"] }, false);
                if ((int)answer["code"] != 0)
                {
                    // The first failed label throws with the waybill number; print counts already
                    // added for earlier waybills stay incremented.
                    throw new Exception(r["Number"] + "：" + answer["msg"]);
                }
                labels.Add(answer["data"]["lines"].ToObject<string[]>());
                // The count is raised per fetched label, before the PDF is written.
                SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FPRINTCOUNT=isnull(FPRINTCOUNT,0)+1 where FID=@Id", new SqlParameter("@Id", Convert.ToInt32(r["Id"])));
            }
            // An empty or unmatched id list leaves no labels, which is reported as nothing
            // selected.
            if (labels.Count == 0)
            {
                throw new Exception("请选择运单");
            }
            return WriteLabelPdf(carrier, labels);
        }

        /// <summary>
        /// 承运商轨迹：按承运商单号查询，返回轨迹（运单号为本地运单号）
        /// </summary>
        public static List<V_SupportTrackModel> CarrierTrack(string carrier, string trackNo)
        {
            JObject answer = PostCarrier(carrier, "track", new { trackingNumber = (trackNo ?? "").Trim() }, false);
            if ((int)answer["code"] != 0)
            {
                throw new Exception((string)answer["msg"]);
            }
            // The carrier is queried first, then the local waybill is found by tracking number;
            // with no match, WayBillId is null and Number falls back to the tracking number given.
            DataTable dt = SqlHelper.Query("select FID,FNUMBER from T_SAL_WAYBILL where FTRACKNO=@TrackNo", new SqlParameter("@TrackNo", trackNo.Trim())).Tables[0];
            return answer["data"]["events"].Select(e => new V_SupportTrackModel
            {
                WayBillId = dt.Rows.Count == 0 ? (long?)null : Convert.ToInt64(dt.Rows[0]["FID"]),
                Number = dt.Rows.Count == 0 ? trackNo : "" + dt.Rows[0]["FNUMBER"], TrackName = (string)e["status"], CreateDate = (string)e["time"], Code = carrier
            }).ToList();
        }

        /// <summary>
        /// 合作方接口建运单（待入库，有快递单号时关联快递）；返回运单号
        /// </summary>
        public static string AddPartnerWayBill(WayBillModel model, string number, UserSession userSession)
        {
            // The number returned is whatever model.Number holds once AddApiWayBill returns.
            AddApiWayBill(model, number, userSession);
            return model.Number;
        }

        private static DataTable CarrierWayBillRows(IEnumerable<long> ids)
        {
            // Ids are cast to int; an empty list becomes "null", and "in (null)" matches no row,
            // so callers get an empty table.
            string list = string.Join(",", (ids ?? new List<long>()).Select(x => (int)x));
            // concat_ws joins state, city, area and address with spaces and skips null parts.
            return SqlHelper.Query(string.Format(@"select FID Id,FNUMBER Number,FConsignees Consignees,FTEL Tel,concat_ws(' ',FSTATE,FCITY,FAREA,FAddress) Address,FQTY QTY,FWEIGHT Weight,
                FGOODSNAME GoodsName,FTRACKNO TrackNo from T_SAL_WAYBILL where FID in ({0}) order by FID", list == "" ? "null" : list)).Tables[0];
        }
    }
}
