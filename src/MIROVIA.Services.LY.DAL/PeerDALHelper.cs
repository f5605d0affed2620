/*
 * Data access for the customer-side client. It looks up customers at login and records login
 * results on T_BD_CUSTOMER. It also lists a customer's waybills, optionally with profit columns,
 * and produces today and seven-day counts. Queries append optional filters to a fixed statement
 * but always send every parameter. Customer IDs arrive as strings and are compared with
 * FCUSTOMERID cast to varchar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 客户端（同行）
    /// </summary>
    public static class PeerDALHelper
    {
        /// <summary>
        /// 登录时查询客户（按登录名或微信号、锁定状态），查不到返回 null
        /// </summary>
        public static CustomerModel QueryCustomerForLogin(CustomerModel model)
        {
            // With a WeiXinNo given, the customer is matched by WeiXinNo; otherwise by name. Only
            // non-forbidden customers whose FISLOCK equals IsLock match, and IsLock defaults to
            // "0". Password and error count are added to the shared customer field list for the
            // login check.
            string sql = string.Format("select {0},c.FPWD Pwd,c.FERRORCOUNT ErrorCount from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where c.FFORBIDSTATUS=0 and c.FISLOCK=@IsLock and {1}",
                CustomerDALHelper.CustomerFields, string.IsNullOrWhiteSpace(model.WeiXinNo) ? "c.FNAME=@Name" : "c.FWEIXINNO=@WeiXinNo");
            // Returns the first match, or null when no row matches.
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, new SqlParameter("@IsLock", model.IsLock ?? "0"),
                new SqlParameter("@Name", model.Name ?? ""), new SqlParameter("@WeiXinNo", model.WeiXinNo ?? "")).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 登录后记录错误次数、锁定、最后登录时间和登录方式（未给的不改）
        /// </summary>
        public static bool ModifyCustomerForLogin(CustomerModel model)
        {
            // FERRORCOUNT is always written, so a null ErrorCount resets it to 0.
            StringBuilder sql = new StringBuilder("update T_BD_CUSTOMER set FERRORCOUNT=@ErrorCount");
            // Lock, last-login date and login type are only set when supplied; otherwise those
            // columns keep their values.
            if (!string.IsNullOrWhiteSpace(model.IsLock)) sql.Append(",FISLOCK=@IsLock");
            if (!string.IsNullOrWhiteSpace(model.LastLoginDate)) sql.Append(",FLASTLOGINDATE=@LastLoginDate");
            if (model.LoginType != null) sql.Append(",FLOGINTYPE=@LoginType");
            sql.Append(" where FID=@Id");
            // A non-blank LastLoginDate is parsed with Convert.ToDateTime, which throws on text it
            // cannot read. The DateTime.Now fallback only fills the parameter, because the column
            // is not set when the date is blank.
            return SqlHelper.ExecuteSQL(sql.ToString(),
                new SqlParameter("@ErrorCount", model.ErrorCount ?? 0),
                new SqlParameter("@IsLock", model.IsLock ?? ""),
                new SqlParameter("@LastLoginDate", string.IsNullOrWhiteSpace(model.LastLoginDate) ? DateTime.Now : Convert.ToDateTime(model.LastLoginDate)),
                new SqlParameter("@LoginType", model.LoginType ?? ""),
                new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询客户的运单（可按运单号、状态过滤）
        /// </summary>
        public static List<V_WayBillModel> QueryWayBill(V_WayBillModel model)
        {
            // An empty field list gives the plain waybill list without amount columns.
            return QueryWayBill(model, "");
        }

        /// <summary>
        /// 查询客户运单的应收、成本与利润
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillProfit(V_WayBillModel model)
        {
            // The fragment starts with a comma because it is appended after CreateDate. Missing
            // fee or cost rows count as 0; for example, fees 120 and cost 80 give a profit of 40.
            return QueryWayBill(model, @",coalesce(f.Amount,0) TotalAmount,coalesce(c.Amount,0) CostAmount,coalesce(f.Amount,0)-coalesce(c.Amount,0) Profit");
        }

        private static List<V_WayBillModel> QueryWayBill(V_WayBillModel model, string profitFields)
        {
            StringBuilder sql = new StringBuilder();
            // Fees and costs are summed per waybill inside the subqueries, so each waybill appears
            // once however many fee or cost rows it has.
            sql.AppendFormat(@"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID::varchar CustomerId,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,w.FCREATEDATE CreateDate{0}
                from T_SAL_WAYBILL w
                left join (select FWAYBILLID,sum(FTOTALAMOUNT) Amount from T_SAL_WAYBILL_FEE group by FWAYBILLID) f on f.FWAYBILLID=w.FID
                left join (select FWAYBILLID,sum(FTOTALAMOUNT) Amount from T_SAL_WAYBILL_C group by FWAYBILLID) c on c.FWAYBILLID=w.FID
                where 1=1", profitFields);
            // The customer filter is an exact string comparison with the varchar-cast ID.
            if (!string.IsNullOrWhiteSpace(model.CustomerId)) sql.Append(" and w.FCUSTOMERID::varchar=@CustomerId");
            // The number filter is a substring match.
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.Append(" and w.FNUMBER like @Number");
            if (!string.IsNullOrWhiteSpace(model.Status)) sql.Append(" and w.FSTATUS=@Status");
            // Newest waybills come first, ordered by FID descending.
            sql.Append(" order by w.FID desc");
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(sql.ToString(), new SqlParameter("@CustomerId", model.CustomerId ?? ""),
                new SqlParameter("@Number", "%" + model.Number + "%"), new SqlParameter("@Status", model.Status ?? "")).Tables[0]);
        }

        /// <summary>
        /// 今日到货快递入库数量和运单数量
        /// </summary>
        public static DataTable QueryStatisticsToday(string customerid)
        {
            // An empty customer ID counts all customers; a null ID is sent as "". Today is the
            // half-open range from current_date to current_date+1.
            string sql = @"select (select count(1) from T_SAL_DELIVERYEXPRESS where FSTORAGEDATE>=current_date and FSTORAGEDATE<current_date+1 and (@CustomerId='' or FCUSTOMERID::varchar=@CustomerId)) ExpressCount,
                (select count(1) from T_SAL_WAYBILL where FCREATEDATE>=current_date and FCREATEDATE<current_date+1 and (@CustomerId='' or FCUSTOMERID::varchar=@CustomerId)) WayBillCount";
            return SqlHelper.Query(sql, new SqlParameter("@CustomerId", customerid ?? "")).Tables[0];
        }

        /// <summary>
        /// 近7日每日入库快递数量和运单数量
        /// </summary>
        public static DataTable QueryDataStatistics(string customerid)
        {
            // Seven daily rows from six days ago through today, each with the day's express and
            // waybill counts for the customer, or for all customers when the ID is empty.
            string sql = @"select to_char(d,'YYYY-MM-DD') Date,
                (select count(1) from T_SAL_DELIVERYEXPRESS where FSTORAGEDATE>=d and FSTORAGEDATE<d+interval '1 day' and (@CustomerId='' or FCUSTOMERID::varchar=@CustomerId)) ExpressCount,
                (select count(1) from T_SAL_WAYBILL where FCREATEDATE>=d and FCREATEDATE<d+interval '1 day' and (@CustomerId='' or FCUSTOMERID::varchar=@CustomerId)) WayBillCount
                from generate_series(current_date-6,current_date,interval '1 day') d order by d";
            return SqlHelper.Query(sql, new SqlParameter("@CustomerId", customerid ?? "")).Tables[0];
        }
    }
}
