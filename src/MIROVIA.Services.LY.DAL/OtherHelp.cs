/*
 * Saves, reads and removes one column-layout string per staff member and list in
 * T_BD_STAFFCOLUMNINDEX, keyed by StaffId plus TableNumber. Every method binds a null TableNumber
 * as an empty string, so a null key and an empty key refer to the same row. Add only inserts and
 * Update only changes an existing row, so the caller chooses which to call.
 */
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 员工列表的自定义列显示
    /// </summary>
    public static class OtherHelp
    {
        /// <summary>
        /// 查询员工某列表的列设置，没有时为空串
        /// </summary>
        public static string QueryStaffColumnIndex(StaffColumnIndex model)
        {
            System.Data.DataTable dt = SqlHelper.Query("select ColumnIndex from T_BD_STAFFCOLUMNINDEX where StaffId=@StaffId and TableNumber=@TableNumber",
                new SqlParameter("@StaffId", model.StaffId), new SqlParameter("@TableNumber", model.TableNumber ?? "")).Tables[0];
            // Absence of a row is returned as an empty string rather than null, and only the first
            // row's value is read.
            return dt.Rows.Count == 0 ? "" : dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// 新增员工某列表的列设置
        /// </summary>
        public static bool AddStaffColumnIndex(StaffColumnIndex model)
        {
            // No existence check is made here, so whether a second insert for the same key
            // succeeds depends on the table.
            return SqlHelper.ExecuteSQL("insert into T_BD_STAFFCOLUMNINDEX(StaffId,TableNumber,ColumnIndex) values(@StaffId,@TableNumber,@ColumnIndex)",
                new SqlParameter("@StaffId", model.StaffId), new SqlParameter("@TableNumber", model.TableNumber ?? ""), new SqlParameter("@ColumnIndex", model.ColumnIndex ?? "")) > 0;
        }

        /// <summary>
        /// 修改员工某列表的列设置
        /// </summary>
        public static bool UpdateStaffColumnIndex(StaffColumnIndex model)
        {
            // Returns false when no row exists for the key; ModifyDate is stamped by the database.
            return SqlHelper.ExecuteSQL("update T_BD_STAFFCOLUMNINDEX set ColumnIndex=@ColumnIndex,ModifyDate=now() where StaffId=@StaffId and TableNumber=@TableNumber",
                new SqlParameter("@StaffId", model.StaffId), new SqlParameter("@TableNumber", model.TableNumber ?? ""), new SqlParameter("@ColumnIndex", model.ColumnIndex ?? "")) > 0;
        }

        /// <summary>
        /// 删除员工某列表的列设置
        /// </summary>
        public static bool DeleteStaffColumnIndex(StaffColumnIndex model)
        {
            // False means nothing matched the key.
            return SqlHelper.ExecuteSQL("delete from T_BD_STAFFCOLUMNINDEX where StaffId=@StaffId and TableNumber=@TableNumber",
                new SqlParameter("@StaffId", model.StaffId), new SqlParameter("@TableNumber", model.TableNumber ?? "")) > 0;
        }
    }
}
