using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 客户
    /// </summary>
    public static class CustomerDALHelper
    {
        /// <summary>
        /// 客户字段（含销售员名称）
        /// </summary>
        public const string CustomerFields = @"c.FID Id,c.FID::varchar CustomerId,c.FNAME Name,c.FTEL Tel,c.FWEIXINNO WeiXinNo,c.FCOMPANY::varchar Company,
            c.FCOMPANY::varchar NCompany,c.FCOUNTRY Country,c.FLOGINTYPE LoginType,s.FNAME SaleerName";

        /// <summary>
        /// 员工登录客户小程序时按客户ID查询未禁用的客户，查不到返回 null
        /// </summary>
        public static CustomerModel QueryCustomer_StaffLogin(CustomerModel model)
        {
            long id;
            long.TryParse(model.CustomerId, out id);
            string sql = string.Format("select {0} from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where c.FFORBIDSTATUS=0 and c.FID=@Id", CustomerFields);
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, new SqlParameter("@Id", (object)id)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 查询未禁用的客户（按编号、Id）
        /// </summary>
        public static System.Collections.Generic.List<CustomerModel> QueryCustomer(CustomerModel model)
        {
            string sql = string.Format("select {0},c.FNUMBER Number,c.FISDIRECTSHIP IsDirectShip from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where c.FFORBIDSTATUS=0", CustomerFields)
                + (string.IsNullOrWhiteSpace(model.Number) ? "" : " and c.FNUMBER=@Number") + (model.Id > 0 ? " and c.FID=@Id" : "") + " order by c.FID";
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, new SqlParameter("@Number", model.Number ?? ""), new SqlParameter("@Id", model.Id ?? 0)).Tables[0]);
        }
    }
}
