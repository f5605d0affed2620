/*
 * Runs a paged select as two string-built queries: a count over the same table and where clause,
 * then the data query with ordering and an optional limit/offset.
 */
using System.Data;
using MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.DAL.ToolDAL
{
    /// <summary>
    /// 通用分页查询
    /// </summary>
    public static class CurrencyDALHelper
    {
        /// <summary>
        /// 分页查询表 tableName：count 为满足条件的总行数；page、limit 不大于 0 时不分页
        /// </summary>
        public static DataTable GetPageList(string fields, string tableName, string where, ref int count, int page, int limit, string orderBy)
        {
            // where is inserted after a literal where, so callers must pass a condition such as
            // 1=1 even when there is no filter.
            count = SqlHelper.Query(string.Format("select count(1) from {0} where {1}", tableName, where)).Tables[0].Rows[0][0].ToInt();
            // Page 3 with limit 20 gives limit 20 offset 40; a page or limit of 0 or less returns
            // every matching row.
            string paging = page > 0 && limit > 0 ? string.Format(" limit {0} offset {1}", limit, (page - 1) * limit) : "";
            return SqlHelper.Query(string.Format("select {0} from {1} where {2} order by {3}{4}", fields, tableName, where, orderBy, paging)).Tables[0];
        }
    }
}
