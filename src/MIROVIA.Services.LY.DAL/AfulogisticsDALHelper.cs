/*
 * Pushes waybills of one channel supplier to the Afulogistics order endpoint, one order per
 * waybill, and saves the tracking number each accepted order returns. The two public entry points
 * differ only in the supplier code they select by and the service value they send; both call Push.
 * Push picks up only waybills whose track number is still empty, so a rerun skips orders that
 * already succeeded and retries the rest.
 */
using System.Data;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 阿孚物流推送
    /// </summary>
    public static class AfulogisticsDALHelper
    {
        /// <summary>
        /// Shared by both entry points; failures for single waybills are logged here and do not
        /// stop the batch.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// 推送（YC 新接口）：渠道供应商编码 Afulogistics_YC、尚无转单号的运单
        /// </summary>
        public static int AfulogisticsPush_YC_New()
        {
            // Sends "YC" as the service field of every order body.
            return Push("Afulogistics_YC", "YC");
        }

        /// <summary>
        /// 推送：渠道供应商编码 Afulogistics、尚无转单号的运单
        /// </summary>
        public static int AfulogisticsPush()
        {
            // Sends an empty service field in every order body.
            return Push("Afulogistics", "");
        }

        /// <summary>
        /// 逐单下单，成功的记下转单号；返回成功单数
        /// </summary>
        private static int Push(string supplierNumber, string service)
        {
            // Joins waybills to their channel supplier by code. The isnull test treats a null
            // track number the same as an empty one, and ordering by FID keeps the push order
            // stable between runs.
            DataTable dt = SqlHelper.Query(@"select w.FID,w.FNUMBER,w.FConsignees,w.FTEL,w.FAddress,w.FPostcode,w.FWEIGHT,w.FQTY from T_SAL_WAYBILL w
join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID where s.FNUMBER=@p and isnull(w.FTRACKNO,'')='' order by w.FID", new System.Data.SqlClient.SqlParameter("@p", supplierNumber)).Tables[0];
            string url = (ConfigHelper.GetConfigValue("Afulogistics:BaseAddress") ?? "").TrimEnd('/') + "/order";
            int count = 0;
            foreach (DataRow dr in dt.Rows)
            {
                JObject answer;
                try
                {
                // The body carries the waybill number as reference, plus receiver, weight and
                // quantity. The anonymous property service serializes under that same name.
                answer = JObject.Parse(CommonFun.HttpPostData(url, JsonConvert.SerializeObject(new
                {
                    reference = dr["FNUMBER"].ToString(),
                    receiver = new { name = dr["FConsignees"].ToString(), phone = dr["FTEL"].ToString(), address = dr["FAddress"].ToString(), postcode = dr["FPostcode"].ToString() },
                    weight = dr["FWEIGHT"].ToDecimal(),
                    qty = dr["FQTY"].ToInt(),
                    service
                }), Encoding.UTF8, "application/json"));
                }
                catch (System.Exception ex)
                {
                    // A transport or JSON parse error skips only this waybill, and the loop moves
                    // on to the next one.
                    logger.Error(string.Format("阿孚物流推送失败：{0}", dr["FNUMBER"]), ex);
                    continue;
                }
                // A non-zero code means the order was refused. Its msg is logged and the track
                // number stays empty, so the next run selects this waybill again.
                if (answer.Value<int>("code") != 0)
                {
                    logger.Info(string.Format("阿孚物流推送失败：{0}，{1}", dr["FNUMBER"], answer.Value<string>("msg")));
                    continue;
                }
                // Single quotes in the returned tracking number are doubled before it is formatted
                // into the statement.
                SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FTRACKNO='{0}',FMODIFYDATE=now() where FID={1}",
                    answer.SelectToken("data.trackingNumber").ToString().Replace("'", "''"), dr["FID"].ToInt()));
                // Counts only the waybills whose track number was written back.
                count++;
            }
            return count;
        }
    }
}
