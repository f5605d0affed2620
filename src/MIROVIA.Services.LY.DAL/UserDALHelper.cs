using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 员工
    /// </summary>
    public static class UserDALHelper
    {
        /// <summary>
        /// 查询员工及其岗位
        /// </summary>
        public static List<StaffModel> QueryStaffInfo(StaffModel staffModel, UserSession userSession = null)
        {
            string sql = "select FID,PostName from T_BD_STAFF where 1=1" + (staffModel.Id.HasValue ? " and FID=@Id" : "") + " order by FID";
            DataTable dt = SqlHelper.Query(sql, new SqlParameter("@Id", staffModel.Id ?? 0)).Tables[0];
            return dt.Rows.Cast<DataRow>().Select(r => new StaffModel
            {
                Id = System.Convert.ToInt64(r["FID"]),
                Post = r["PostName"].ToString().Split(',').Where(p => p.Trim().Length > 0).Select(p => new StaffPostModel { PostName = p.Trim() }).ToList()
            }).ToList();
        }
    }
}
