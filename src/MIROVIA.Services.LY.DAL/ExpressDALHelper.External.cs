/*
 * Resolves typed-in express numbers to their express rows and, through the waybill link table, to
 * the waybills holding them.
 */
using System.Collections.Generic;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 到货快递：外部接口所用部分
    /// </summary>
    public static partial class ExpressDALHelper
    {
        /// <summary>
        /// 按快递单号（逗号或换行分隔）查询快递及其所在运单
        /// </summary>
        public static List<V_ExpressTrackModel> QueryExpressInfo(string expressNos)
        {
            // Same splitting as the track query: either comma width or a line break separates
            // numbers. The left joins keep an express with no waybill and leave its waybill fields
            // null, and with no numbers the list is ('').
            string numbers = string.Join(",", (expressNos ?? "").Split(',', '，', '\n', '\r').Select(s => s.Trim()).Where(s => s != "").Select(s => "'" + s.Replace("'", "''") + "'"));
            string sql = string.Format(@"select d.FEXPRESSNO ExpressNo,d.FSTATUS Status,w.FID WaybillId,w.FNUMBER WabyillNumber from T_SAL_DELIVERYEXPRESS d
 left join T_SAL_WAYBILL_E e on e.FEXPRESSID=d.FID left join T_SAL_WAYBILL w on w.FID=e.FWAYBILLID where d.FEXPRESSNO in ({0}) order by d.FID", numbers == "" ? "''" : numbers);
            return Transformation.DataTableToList<V_ExpressTrackModel>(SqlHelper.Query(sql).Tables[0]);
        }
    }
}
