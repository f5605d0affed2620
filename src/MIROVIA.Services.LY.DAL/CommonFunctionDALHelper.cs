/*
 * Two status switches on lists of ids. One sets the write-off status on a table the caller names;
 * the other sets the lock status on waybills. Both also record the acting user and the modify
 * time. Each returns true when ExecuteSQL reports more than zero affected rows.
 */
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 通用单据操作
    /// </summary>
    public static class CommonFunctionDALHelper
    {
        /// <summary>
        /// 核销/反核销：按 Ids 设置表的 FWRITEOFFSTATUS
        /// </summary>
        public static bool WriteOff(UserSession userSession, string tableName, ForbiddenModel forbiddenModel)
        {
            // The table name goes straight into the SQL text, so it must name a table with
            // FWRITEOFFSTATUS, FMODIFIERID and FMODIFYDATE columns. Rows already in the target
            // status are skipped, so repeating the same call returns false.
            return SqlHelper.ExecuteSQL(string.Format("update {0} set FWRITEOFFSTATUS=@Status,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({1}) and FWRITEOFFSTATUS<>@Status", tableName, CommonDALHelper.IdList(new[] { forbiddenModel.Ids })),
                new SqlParameter("@Status", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 锁定/反锁定运单（锁定的运单不能核销）
        /// </summary>
        public static bool LockWayBill(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // There is no status filter here, so setting the same lock status again still counts
            // rows and returns true.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FLOCKSTATUS=@Status,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", CommonDALHelper.IdList(new[] { forbiddenModel.Ids })),
                new SqlParameter("@Status", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
    }
}
