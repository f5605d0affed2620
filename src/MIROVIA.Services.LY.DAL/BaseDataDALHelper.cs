using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 基础资料
    /// </summary>
    public static class BaseDataDALHelper
    {
        /// <summary>
        /// 查询公司（按ID、公司类型）
        /// </summary>
        public static List<V_CompanyInfoModel> QueryCompany(V_CompanyInfoModel model)
        {
            StringBuilder sql = new StringBuilder("select FID Id,FSHORTNAME ShortName,FCOMPANYENNAME CompanyEnName,FCOMPANYTYPE CompanyType from T_BD_COMPANY where FFORBIDSTATUS=0");
            if (model.Id > 0)
            {
                sql.Append(" and FID=@Id");
            }
            if (!string.IsNullOrWhiteSpace(model.CompanyType))
            {
                sql.Append(" and FCOMPANYTYPE=@CompanyType");
            }
            sql.Append(" order by FID");
            return Transformation.DataTableToList<V_CompanyInfoModel>(SqlHelper.Query(sql.ToString(),
                new SqlParameter("@Id", (object)model.Id ?? 0L), new SqlParameter("@CompanyType", model.CompanyType ?? "")).Tables[0]);
        }
    }
}
