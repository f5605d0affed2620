/*
 * Looks up the track history of ground-dispatch orders from a text field of order numbers, joining
 * each order to its track rows and mapping them to models.
 */
using System.Collections.Generic;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 地派单（T_SAL_DIPAIORDER）及其轨迹（T_SAL_DIPAIORDER_T）
    /// </summary>
    public static partial class DiPaiOrderDALHelper
    {
        /// <summary>
        /// 查询地派单轨迹：TrackKeywords 为地派单号，逗号或换行分隔；按单号、时间倒序
        /// </summary>
        public static List<V_DiPaiOrderTrackModel> QueryDiPaiOrderTrack(V_DiPaiOrderTrackModel model)
        {
            // Splits on ASCII comma, full-width comma, newline and carriage return, trims, drops
            // blanks, doubles single quotes and quotes each one; e.g. "A1，B'2\n" becomes
            // 'A1','B''2'.
            string numbers = string.Join(",", (model.TrackKeywords ?? "").Split(',', '，', '\n', '\r').Select(s => s.Trim()).Where(s => s != "").Select(s => "'" + s.Replace("'", "''") + "'"));
            // With no usable numbers the list becomes ('') so the SQL stays valid.
            string sql = string.Format(@"select o.Id DiPaiOrderId,o.Number,t.TrackName,t.Remarks,to_char(t.CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate
 from T_SAL_DIPAIORDER o join T_SAL_DIPAIORDER_T t on t.DiPaiOrderId=o.Id where o.Number in ({0}) order by o.Number,t.CreateDate desc,t.Id desc", numbers == "" ? "''" : numbers);
            return Transformation.DataTableToList<V_DiPaiOrderTrackModel>(SqlHelper.Query(sql).Tables[0]);
        }
    }
}
