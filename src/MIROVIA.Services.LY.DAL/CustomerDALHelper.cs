/*
 * Reads customers for staff login, general lookup, lookup by exact number and balance reporting.
 * Each method builds parameterized SQL over T_BD_CUSTOMER, sometimes joined to the staff table for
 * the salesperson's name. The results map into model lists, except the login lookup, which returns
 * the first match or null. The balance query nests per-customer sums of receipts, write-offs and
 * credit, then filters and orders on the outer level.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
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
            // If CustomerId is not numeric, TryParse leaves id at 0, and the query then looks up
            // FID 0.
            long.TryParse(model.CustomerId, out id);
            // FFORBIDSTATUS=0 keeps disabled customers out of staff login.
            string sql = string.Format("select {0} from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where c.FFORBIDSTATUS=0 and c.FID=@Id", CustomerFields);
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, new SqlParameter("@Id", id)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 查询客户（可按Id、编码；编码可为逗号分隔的多个）
        /// </summary>
        public static List<V_CustomerModel> QueryCustomer(CustomerModel model, UserSession userSession = null)
        {
            // "where 1=1" lets each optional filter below begin with " and".
            StringBuilder sql = new StringBuilder(@"select c.FID Id,c.FNUMBER Number,c.FNAME Name,c.FTEL Tel,c.FADDRESS Address,c.FCONSIGNEES Consignees,c.FSHORTCOMPANYNAME ShortCompanyName,
                c.FCORPORATENAME CorporateName,s.FNAME SaleerName,c.FISDIRECTSHIP IsDirectShip,c.FCURRENCYID CurrencyId,c.FCOMPANY Company,c.FEMAIL Email from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where 1=1");
            // A null Id compares as false here, so only a positive Id adds the filter.
            if (model.Id > 0) sql.Append(" and c.FID=@Id");
            // Splits the number list on commas and trims each entry. For example, "C001, C002"
            // matches C001 and C002.
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.Append(" and c.FNUMBER in (select trim(n) from unnest(string_to_array(@Number,',')) n)");
            sql.Append(" order by c.FID");
            // Both parameters are always supplied, with 0 and "" as fallbacks, even when their
            // filter was not appended.
            return Transformation.DataTableToList<V_CustomerModel>(SqlHelper.Query(sql.ToString(), new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@Number", (object)model.Number ?? "")).Tables[0]);
        }

        /// <summary>
        /// 按客户编号查询客户（含校验码）
        /// </summary>
        public static List<CustomerModel> QueryCustomerNumber(CustomerModel model, UserSession userSession)
        {
            // Exact number match, and only customers that are not disabled.
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query("select FID Id,FNUMBER Number,FNAME Name,FCODE Code from T_BD_CUSTOMER where FNUMBER=@Number and FFORBIDSTATUS=0 order by FID",
                new SqlParameter("@Number", model.Number ?? "")).Tables[0]);
        }

        /// <summary>
        /// 客户余额：已审核未作废水单减有效核销，附有效授信额度
        /// </summary>
        public static List<V_CustomerBalanceModel> QueryCustomerBalance(V_CustomerBalanceModel model)
        {
            // Balance is receipts minus active write-offs; credit is shown beside it and not
            // subtracted. For example, receipts 1000, write-offs 300 and credit 500 give
            // BalanceAmount 700. Customers with all three sums at zero are kept only when their id
            // equals @Id.
            StringBuilder sql = new StringBuilder(@"select t.*,t.ReceiptAmount-t.WriteOffAmount BalanceAmount from (select c.FID::varchar Id,c.FNAME CustomerName,
                (select isnull(sum(FAMOUNT),0) from T_AR_RECEIPT where FCUSTOMERID=c.FID and FAUDITSTATUS=1 and FCANCELSTATUS=0) ReceiptAmount,
                (select isnull(sum(FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS where FCUSTOMERID=c.FID and FDISABLESTATUS=0) WriteOffAmount,
                (select isnull(sum(FAMOUNT),0) from T_AR_CUSTOMERCREDIT where FCUSTOMERID=c.FID and FCANCELSTATUS=0) CreditAmount
                from T_BD_CUSTOMER c) t where (t.ReceiptAmount<>0 or t.WriteOffAmount<>0 or t.CreditAmount<>0 or t.Id=@Id)");
            // A null Id is sent as "", which matches no id, so all-zero customers are then
            // dropped.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", model.Id ?? "") };
            CommonDALHelper.AddFilter(sql, parameters, "t.Id", model.Id);
            CommonDALHelper.AddFilter(sql, parameters, "t.CustomerName", model.Keywords, "like");
            // Casting the text id to bigint sorts it numerically, so "9" comes before "10".
            sql.Append(" order by t.Id::bigint");
            return CommonDALHelper.QueryList<V_CustomerBalanceModel>(sql.ToString(), parameters);
        }
    }
}
