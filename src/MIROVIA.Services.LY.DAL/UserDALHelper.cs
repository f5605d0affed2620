using System.Data;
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
        /// 所属公司为全部（-1 或空）时，取全部公司的 Id 写入 AllCompany
        /// </summary>
        public static void GetAllCompanyId(ref UserSession userSession)
        {
            if (string.IsNullOrWhiteSpace(userSession.AllCompany) || userSession.AllCompany.Split(',').Contains("-1"))
            {
                DataTable dt = SqlHelper.Query("select Id from T_BD_COMPANY order by Id").Tables[0];
                userSession.AllCompany = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["Id"].ToString()));
            }
        }
    }
}
