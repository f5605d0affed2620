/*
 * Keeps one statistics row per waybill and refreshes its derived values. UpdateWayBillStatistics
 * first calls InsertWayBillStatistics so the row exists, then recomputes the express count, the
 * highest container id holding the waybill and that container's inside number in one update.
 */
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.DAL
{
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 运单没有统计行时新建
        /// </summary>
        public static void InsertWayBillStatistics(long wayBillId)
        {
            SqlHelper.ExecuteSQL("insert into T_SAL_WAYBILL_STATISTICS(FWAYBILLID) select @Id where not exists(select 1 from T_SAL_WAYBILL_STATISTICS where FWAYBILLID=@Id)", new SqlParameter("@Id", wayBillId));
        }

        /// <summary>
        /// 刷新运单统计：快递件数、最后装入的柜子及其内部柜号
        /// </summary>
        public static void UpdateWayBillStatistics(long wayBillId)
        {
            InsertWayBillStatistics(wayBillId);
            // The highest container id stands for the last container loaded. With no container
            // rows, both the container id and the inside number become null.
            SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL_STATISTICS s set FEXPRESSBILL=(select count(1) from T_SAL_WAYBILL_E where FWAYBILLID=@Id),
                FCONTAINERID_MAX=(select max(FCONTAINERID) from T_SAL_CONTAINER_W where FWAYBILLID=@Id),
                FINSIDENO=(select c.FINSIDENO from T_SAL_CONTAINER c where c.FID=(select max(FCONTAINERID) from T_SAL_CONTAINER_W where FWAYBILLID=@Id)) where s.FWAYBILLID=@Id", new SqlParameter("@Id", wayBillId));
        }
    }
}
