/*
 * Carrier calls go out as JSON over HTTP, and their results are written back to waybills in
 * T_SAL_WAYBILL. PostCarrier builds each request URL from the config value "<carrier>:BaseAddress"
 * plus an action name ("order", "label" or "track") and parses the reply. The other methods run a
 * fixed order of steps. CreateCarrierOrder must run first, because it stores FTRACKNO and sets
 * FISPUSH=1. CarrierLabel needs that FTRACKNO on every selected row, and PullCarrierTracks only
 * reads waybills with FISPUSH=1 and a non-empty FTRACKNO. The database is the only state these
 * methods share.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 承运商对接（骏川、K5、晋丰者世纪、递派、圆通、小黄鸭等）：下单、标签、轨迹、承运商运单列表
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 向承运商（appSettings &lt;carrier&gt;:BaseAddress）POST JSON，返回应答；check 时 code 非 0 抛出其 msg
        /// </summary>
        public static JObject PostCarrier(string carrier, string action, object body, bool check = true)
        {
            // A missing config value becomes an empty string, so the URL is then just "/" plus the
            // action. Trailing slashes are trimmed first, so a base of "base/" and action "order"
            // give "base/order" and not "base//order".
            string url = (ConfigHelper.GetConfigValue(carrier + ":BaseAddress") ?? "").TrimEnd('/') + "/" + action;
            JObject answer = JObject.Parse(CommonFun.HttpPostData(url, JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // With check false, the reply is returned whatever its code is, so the caller can read
            // code and msg itself.
            if (check && answer.Value<int>("code") != 0)
            {
                throw new Exception(answer.Value<string>("msg"));
            }
            return answer;
        }

        /// <summary>
        /// 承运商的运单：渠道供应商编码为 carrier 的运单，可按 Id、运单号、销售员筛选，新单在前
        /// </summary>
        internal static DataTable QueryCarrierWayBills(string carrier, long? id, string number, long? salerId)
        {
            // Zero and the empty string turn a filter off. A null id or salerId is sent as 0 and a
            // null number as "", so each of those conditions matches every row. The number filter
            // is a substring match, and the newest FID comes first.
            return SqlHelper.Query(@"select w.FID Id,w.FNUMBER Number,w.FSALERID SalerId,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FQTY Qty,w.FWEIGHT Weight,w.FTRACKNO TrackNo,w.FCREATEDATE CreateDate
 from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID
 where s.FNUMBER=@Carrier and (@Id=0 or w.FID=@Id) and (@Number='' or w.FNUMBER like '%'||@Number||'%') and (@SalerId=0 or w.FSALERID=@SalerId) order by w.FID desc",
                new SqlParameter("@Carrier", carrier), new SqlParameter("@Id", id ?? 0), new SqlParameter("@Number", number ?? ""), new SqlParameter("@SalerId", salerId ?? 0)).Tables[0];
        }

        /// <summary>
        /// 推单：运单（收件人、电话、地址、件数、重量）推送给承运商，承运商的跟踪号写回运单并标记已推送
        /// </summary>
        internal static bool CreateCarrierOrder(string carrier, long? id)
        {
            // A null id is looked up as FID=0. If no row matches, the method throws before
            // anything is sent to the carrier.
            DataTable dt = SqlHelper.Query("select FNUMBER,FConsignees,FTEL,FAddress,FQTY,FWEIGHT from T_SAL_WAYBILL where FID=@Id", new SqlParameter("@Id", id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow r = dt.Rows[0];
            // The request uses the waybill number as the carrier's reference and puts the receiver
            // fields in a nested object. The DataRow values are passed as they are, for JSON.NET
            // to serialize.
            JObject answer = PostCarrier(carrier, "order", new { reference = r["FNUMBER"], receiver = new { name = r["FConsignees"], phone = r["FTEL"], address = r["FAddress"] }, qty = r["FQTY"], weight = r["FWEIGHT"] });
            // The tracking number is read from data.trackingNumber in the reply. The method
            // returns true only when the update changed at least one row.
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FISPUSH=1,FMODIFYDATE=getdate() where FID=@Id",
                new SqlParameter("@TrackNo", (string)answer["data"]["trackingNumber"]), new SqlParameter("@Id", id ?? 0)) > 0;
        }

        /// <summary>
        /// 标签：运单（where 条件）向承运商取其跟踪号的标签，写成 PDF，返回文件地址；有未推送的运单时报错
        /// </summary>
        internal static string CarrierLabel(string carrier, string where)
        {
            // Rows are sorted by FID, so the pages of the PDF follow waybill Id order.
            DataTable dt = SqlHelper.Query("select FNUMBER,FTRACKNO from T_SAL_WAYBILL where " + where + " order by FID").Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            List<string[]> labels = new List<string[]>();
            foreach (DataRow r in dt.Rows)
            {
                // A DBNull or non-string FTRACKNO gives null through "as string", so it counts as
                // not pushed. The first such row aborts the whole call, and any labels already
                // fetched are dropped without a PDF being written.
                if (string.IsNullOrWhiteSpace(r["FTRACKNO"] as string))
                {
                    throw new Exception(string.Format("运单{0}未推送", r["FNUMBER"]));
                }
                // Each waybill adds one string array, taken from data.lines. That array is one
                // page of the PDF.
                labels.Add(PostCarrier(carrier, "label", new { trackingNumber = r["FTRACKNO"] })["data"]["lines"].Select(l => (string)l).ToArray());
            }
            return WriteLabelPdf(carrier + "Label", labels);
        }

        /// <summary>
        /// 轨迹：承运商已推送运单的轨迹，未记录的写入运单轨迹（T_SAL_WAYBILL_T），返回写入条数
        /// </summary>
        internal static int PullCarrierTracks(string carrier)
        {
            int count = 0;
            DataTable dt = SqlHelper.Query(@"select w.FID,w.FTRACKNO from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID
 where s.FNUMBER=@Carrier and w.FISPUSH=1 and isnull(w.FTRACKNO,'')<>''", new SqlParameter("@Carrier", carrier)).Tables[0];
            foreach (DataRow r in dt.Rows)
            {
                // If the reply has no data.events, the indexer yields null and the empty JArray is
                // used, so that waybill just adds nothing.
                foreach (JToken e in PostCarrier(carrier, "track", new { trackingNumber = r["FTRACKNO"] })["data"]["events"] ?? new JArray())
                {
                    // The insert runs only when this waybill has no track row with the same status
                    // name, so pulling again does not add duplicates. A later event that repeats
                    // an earlier status name is skipped even if its time differs. ExecuteSQL
                    // returns 0 for a skipped row, so count only grows for new rows. For example,
                    // three events of which one is already stored add 2. The carrier name goes
                    // into FREMARKS.
                    count += SqlHelper.ExecuteSQL(@"insert into T_SAL_WAYBILL_T(FWAYBILLID,FCREATEDATE,FTRACKNAME,FREMARKS)
 select @Id,@Time::timestamp,@Name,@Carrier where not exists(select 1 from T_SAL_WAYBILL_T where FWAYBILLID=@Id and FTRACKNAME=@Name)",
                        new SqlParameter("@Id", r["FID"]), new SqlParameter("@Time", (string)e["time"]), new SqlParameter("@Name", (string)e["status"]), new SqlParameter("@Carrier", carrier));
                }
            }
            return count;
        }
    }
}
