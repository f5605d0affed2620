/*
 * Lists, restores and permanently removes deleted express and waybill records. The recycle tables
 * store each original row as JSON in Data. List queries filter on keys inside that JSON and page
 * through the results. Restoring rebuilds a row of the source table from Data and then removes it
 * from the recycle table. Permanently removing waybills first clears their detail and file rows,
 * selected through the recycle table's ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 回收站：删除的到货快递、运单整行（Data）移入 T_SAL_DELETERECOVERYEXPRESS / T_SAL_DELETERECOVERYWAYBILL（Id 为原 FID），
    /// 运单的明细（费用、体积、图片、轨迹等）留在原表；恢复时整行移回原表，彻底删除时连同运单明细一并删除
    /// </summary>
    public static class DeleteRecoveryDALHelper
    {
        /// <summary>
        /// 查询已删除的快递（按快递单号、客户过滤，分页）
        /// </summary>
        public static List<DeleteRecoveryExpress> QueryDeleteExpress(UserSession userSession, DeleteRecoveryExpress model, out int count)
        {
            // The express list matches the number against the JSON key fexpressno.
            string where = Where("fexpressno", model.ExpressNo, model.CustomerId);
            return Query<DeleteRecoveryExpress>("r.Data->>'fexpressno' ExpressNo", "T_SAL_DELETERECOVERYEXPRESS", where, model, out count);
        }

        /// <summary>
        /// 查询已删除的运单（按运单号、客户过滤，分页）
        /// </summary>
        public static List<DeleteRecoveryWayBill> QueryDeleteWayBill(UserSession userSession, DeleteRecoveryWayBill model, out int count)
        {
            string where = Where("fnumber", model.Number, model.CustomerId);
            return Query<DeleteRecoveryWayBill>("r.Data->>'fnumber' Number,r.Data->>'fgoodsname' GoodsName", "T_SAL_DELETERECOVERYWAYBILL", where, model, out count);
        }

        /// <summary>
        /// 恢复已删除的快递：移回到货快递表
        /// </summary>
        public static bool RecoveryDeleteExpress(UserSession userSession, DeleteRecoveryExpress model)
        {
            // Id is the original FID, so the restored row comes back under its old key.
            return Recovery("T_SAL_DELIVERYEXPRESS", "T_SAL_DELETERECOVERYEXPRESS", model.Id);
        }

        /// <summary>
        /// 恢复已删除的运单：移回运单表
        /// </summary>
        public static bool RecoveryDeleteWaybill(UserSession userSession, DeleteRecoveryWayBill model)
        {
            return Recovery("T_SAL_WAYBILL", "T_SAL_DELETERECOVERYWAYBILL", model.Id);
        }

        /// <summary>
        /// 彻底删除一条已删除的快递
        /// </summary>
        public static bool RemoveDeleteExpress(UserSession userSession, DeleteRecoveryExpress model)
        {
            return SqlHelper.ExecuteSQL("delete from T_SAL_DELETERECOVERYEXPRESS where Id=@Id", new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 清空已删除的快递
        /// </summary>
        public static bool RemoveAllDeleteExpress(UserSession userSession)
        {
            // Empties the recycle table; it returns false when there was nothing to delete.
            return SqlHelper.ExecuteSQL("delete from T_SAL_DELETERECOVERYEXPRESS") > 0;
        }

        /// <summary>
        /// 彻底删除一条已删除的运单（连同其明细）
        /// </summary>
        public static bool RemoveDeleteWaybill(UserSession userSession, DeleteRecoveryWayBill model)
        {
            return RemoveWaybill("Id=@Id", new SqlParameter("@Id", model.Id ?? 0));
        }

        /// <summary>
        /// 清空已删除的运单（连同其明细）
        /// </summary>
        public static bool RemoveAllDeleteWaybill(UserSession userSession)
        {
            // "1=1" selects every recycled waybill, so all their details are removed along with
            // them.
            return RemoveWaybill("1=1");
        }

        /// <summary>
        /// Builds extra " and ..." fragments for the queries' "where 1=1". The number is trimmed,
        /// single quotes are doubled, and it is matched as a substring. A null or non-positive
        /// customerId adds no filter, because a lifted "&gt; 0" on null is false.
        /// </summary>
        private static string Where(string numberKey, string number, long? customerId)
        {
            StringBuilder where = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(number)) where.AppendFormat(" and r.Data->>'{0}' like '%{1}%'", numberKey, number.Trim().Replace("'", "''"));
            if (customerId > 0) where.AppendFormat(" and (r.Data->>'fcustomerid')::bigint={0}", customerId);
            return where.ToString();
        }

        /// <summary>
        /// Returns the page of rows and, through count, the total that matches the same filter. For
        /// example, limit 20 and page 3 give offset 40. A page below 1 is treated as page 1, and a
        /// limit of 0 turns paging off.
        /// </summary>
        private static List<T> Query<T>(string fields, string table, string where, BaseModel model, out int count) where T : new()
        {
            string page = model.limit > 0 ? string.Format(" limit {0} offset {1}", model.limit, (Math.Max(model.page, 1) - 1) * model.limit) : "";
            // Two statements run in one call. The first result set holds the page, the second
            // holds the count without limit, so count reflects every match.
            string sql = string.Format(@"select r.Id,{0},(r.Data->>'fcustomerid')::bigint CustomerId,c.FNAME CustomerName,r.Data->>'fstatus' Status,r.DeleterId,s.FNAME DeleterName,r.DeleteDate
                from {1} r left join T_BD_CUSTOMER c on c.FID=(r.Data->>'fcustomerid')::bigint left join T_BD_STAFF s on s.FID=r.DeleterId
                where 1=1{2} order by r.DeleteDate desc,r.Id desc{3};
                select count(1) from {1} r where 1=1{2};", fields, table, where, page);
            DataSet ds = SqlHelper.Query(sql);
            count = Transformation.ToInt(ds.Tables[1].Rows[0][0]);
            return Transformation.DataTableToList<T>(ds.Tables[0]);
        }

        private static bool Recovery(string table, string recycleTable, long? id)
        {
            // jsonb_populate_record maps Data's keys onto the columns of the target table's row
            // type; keys with no matching column are ignored. The insert runs before the delete,
            // so the row is read from the recycle table before it is removed.
            string sql = string.Format(@"insert into {0} select (jsonb_populate_record(null::{0}, Data)).* from {1} where Id=@Id;
                delete from {1} where Id=@Id;", table, recycleTable);
            // A missing id becomes 0.
            return SqlHelper.ExecuteSQL(sql, new SqlParameter("@Id", id ?? 0)) > 0;
        }

        private static bool RemoveWaybill(string where, params SqlParameter[] parameters)
        {
            // Each detail delete reads waybill ids from this subquery on the recycle table.
            string ids = string.Format("(select Id from T_SAL_DELETERECOVERYWAYBILL where {0})", where);
            StringBuilder sql = new StringBuilder();
            // The detail tables are cleared before the recycle rows, because removing those rows
            // first would leave the subqueries empty and the details orphaned.
            foreach (string table in new[] { "T_SAL_WAYBILL_FEE", "T_SAL_WAYBILL_V", "T_SAL_WAYBILL_I", "T_SAL_WAYBILL_E", "T_SAL_WAYBILL_T", "T_SAL_WAYBILL_C" })
            {
                sql.AppendFormat("delete from {0} where FWAYBILLID in {1};", table, ids);
            }
            // Files attached to waybills are found by FORTABLE 'T_SAL_WAYBILL' and the waybill id.
            sql.AppendFormat("delete from T_BD_FILE where FORTABLE='T_SAL_WAYBILL' and TABLEDATAID in {0};", ids);
            sql.AppendFormat("delete from T_SAL_DELETERECOVERYWAYBILL where {0};", where);
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters) > 0;
        }
    }
}
