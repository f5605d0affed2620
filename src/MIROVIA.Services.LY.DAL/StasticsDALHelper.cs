/*
 * Finds express numbers that appear more than once in the delivery express rows and returns each
 * one with its count. The search can be narrowed by a partial number and a creation date range.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 统计
    /// </summary>
    public static class StasticsDALHelper
    {
        /// <summary>
        /// 查询重复的快递单号及其次数
        /// </summary>
        public static List<DoubleExpress> QueryDoubleExpress(DoubleExpress doubleExpress)
        {
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "FEXPRESSNO", doubleExpress.ExpressNO, "like");
            // A blank date passes null instead of a date; non-blank text that DateTime.Parse
            // cannot read throws a FormatException.
            CommonDALHelper.AddFilter(where, parameters, "FCREATEDATE", string.IsNullOrWhiteSpace(doubleExpress.BegDate) ? null : (object)System.DateTime.Parse(doubleExpress.BegDate), ">=");
            // One day is added so that records from the end date itself are included.
            CommonDALHelper.AddFilter(where, parameters, "FCREATEDATE", string.IsNullOrWhiteSpace(doubleExpress.EndDate) ? null : (object)System.DateTime.Parse(doubleExpress.EndDate).AddDays(1), "<");
            // Null and empty numbers are excluded, and numbers with equal counts are ordered by
            // number.
            string sql = string.Format("select FEXPRESSNO ExpressNO,count(1) Num from T_SAL_DELIVERYEXPRESS where coalesce(FEXPRESSNO,'')<>''{0} group by FEXPRESSNO having count(1)>1 order by Num desc,ExpressNO", where);
            return CommonDALHelper.QueryList<DoubleExpress>(sql, parameters);
        }
    }
}
