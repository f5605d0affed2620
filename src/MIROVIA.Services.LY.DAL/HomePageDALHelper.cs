/*
 * Produces the counters and small report tables shown on home pages. Each method runs one SQL
 * statement and returns either its first table or a single count converted to int. Most statements
 * are built from scalar subqueries or from a generate_series of days or months. Day windows are
 * half-open, from a day's midnight up to but not including the next. Customer-scoped methods take
 * the customer from model.Id and send 0 when it is null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 首页统计
    /// </summary>
    public static class HomePageDALHelper
    {
        /// <summary>
        /// 客户未使用的优惠券数量（未传客户时为登录人）
        /// </summary>
        public static int QueryConponCount(CustomerModel model, UserSession userSession)
        {
            // A null or non-positive Id fails the > 0 test, so the logged-in user's ID is used
            // instead.
            long customerId = model.Id > 0 ? model.Id.Value : userSession.UserId;
            // A coupon counts as unused while FWAYBILLID is null.
            return Convert.ToInt32(SqlHelper.Query("select count(1) from T_BD_CUSTOMER_COUPON where FCUSTOMERID=@CustomerId and FWAYBILLID is null",
                new SqlParameter("@CustomerId", customerId)).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 小程序首页角标：待入库、已入库快递数，未付款运单数
        /// </summary>
        public static DataTable QueryHomepageCount(CustomerModel model)
        {
            // Returns one row with three counts: stored-pending express parcels, stored express
            // parcels, and waybills joined to unpaid fee rows.
            string sql = @"select (select count(1) from T_SAL_DELIVERYEXPRESS where FCUSTOMERID=@CustomerId and FSTATUS='待入库') ToBeStoredCount,
                (select count(1) from T_SAL_DELIVERYEXPRESS where FCUSTOMERID=@CustomerId and FSTATUS='已入库') StoredCount,
                (select count(1) from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID where w.FCUSTOMERID=@CustomerId and f.FPAYMENTSTATUS='未付款') UnPaidCount";
            return SqlHelper.Query(sql, new SqlParameter("@CustomerId", model.Id ?? 0)).Tables[0];
        }

        /// <summary>
        /// 客户待打包的运单数
        /// </summary>
        public static int QueryHomepageToBePackCount(CustomerModel model)
        {
            return Convert.ToInt32(SqlHelper.Query("select count(1) from T_SAL_WAYBILL where FCUSTOMERID=@CustomerId and FSTATUS='待打包'",
                new SqlParameter("@CustomerId", model.Id ?? 0)).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 客户参加的未截止拼团数
        /// </summary>
        public static int QueryHomepageGroupCount(CustomerModel model)
        {
            // Counts groups the customer joined whose FCUTOFFTIME is still after now().
            return Convert.ToInt32(SqlHelper.Query(@"select count(1) from T_SAL_GROUPCUSTOMER c join T_SAL_GROUPBUYING g on c.FGROUPID=g.FID
                where c.FCUSTOMERID=@CustomerId and g.FCUTOFFTIME>now()", new SqlParameter("@CustomerId", model.Id ?? 0)).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 今日统计：入库快递、新建运单、发货运单；销售员（salerId&gt;0）只统计自己客户的
        /// </summary>
        public static DataTable QueryStatisticsToday(UserSession userSession, long salerId)
        {
            // @SalerId = 0 turns off the salesperson filter. Express parcels are matched to a
            // salesperson through their customer's FSALERID via a left join, while waybills use
            // their own FSALERID.
            string sql = @"select (select count(1) from T_SAL_DELIVERYEXPRESS e left join T_BD_CUSTOMER c on e.FCUSTOMERID=c.FID where e.FSTORAGEDATE>=current_date and e.FSTORAGEDATE<current_date+1 and (@SalerId=0 or c.FSALERID=@SalerId)) ExpressCount,
                (select count(1) from T_SAL_WAYBILL where FCREATEDATE>=current_date and FCREATEDATE<current_date+1 and (@SalerId=0 or FSALERID=@SalerId)) WayBillCount,
                (select count(1) from T_SAL_WAYBILL where FDELIVERYDATE>=current_date and FDELIVERYDATE<current_date+1 and (@SalerId=0 or FSALERID=@SalerId)) DeliveryCount";
            return SqlHelper.Query(sql, new SqlParameter("@SalerId", salerId)).Tables[0];
        }

        /// <summary>
        /// 近7日每日入库快递和新建运单数；星期按语言显示
        /// </summary>
        public static DataTable QueryDataStatistics(UserSession userSession)
        {
            // If LanguageNumber starts with "en", the database's abbreviated day name is used.
            // Otherwise the label is '周' plus the character at position dow+1 of '日一二三四五六'. For
            // example, dow 0 gives '周日' and dow 3 gives '周三'. A null language is treated as "".
            string week = (userSession.LanguageNumber ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? "to_char(d,'Dy')" : "'周'||substr('日一二三四五六',extract(dow from d)::int+1,1)";
            // generate_series from current_date-6 to current_date yields seven rows, today
            // included. Days with no activity still appear with 0 counts.
            string sql = string.Format(@"select to_char(d,'YYYY-MM-DD') Date,{0} Week,
                (select count(1) from T_SAL_DELIVERYEXPRESS where FSTORAGEDATE>=d and FSTORAGEDATE<d+interval '1 day') ExpressCount,
                (select count(1) from T_SAL_WAYBILL where FCREATEDATE>=d and FCREATEDATE<d+interval '1 day') WayBillCount
                from generate_series(current_date-6,current_date,interval '1 day') d order by d", week);
            return SqlHelper.Query(sql).Tables[0];
        }

        /// <summary>
        /// 统计报表：近12个月每月运单数、重量、体积、应收
        /// </summary>
        public static DataTable QueryStatisticalReport(UserSession userSession, BaseModel model)
        {
            // The series starts at the first day of the month 11 months back and runs to the
            // current month, giving 12 rows. The left join keeps empty months, where count(w.FID)
            // is 0 and coalesce turns null sums into 0.
            string sql = @"select to_char(m,'YYYY-MM') as Month,count(w.FID) WayBillCount,coalesce(sum(w.FWEIGHT),0) Weight,coalesce(sum(w.FVOLUME),0) Volume,
                coalesce(sum((select sum(f.FTOTALAMOUNT) from T_SAL_WAYBILL_FEE f where f.FWAYBILLID=w.FID)),0) Amount
                from generate_series(date_trunc('month',current_date)-interval '11 month',date_trunc('month',current_date),interval '1 month') m
                left join T_SAL_WAYBILL w on w.FCREATEDATE>=m and w.FCREATEDATE<m+interval '1 month'
                group by m order by m";
            return SqlHelper.Query(sql).Tables[0];
        }

        /// <summary>
        /// 销售数据：期间内各销售员的运单数、应收、成本、利润
        /// </summary>
        public static DataTable QueryStatisticsSaleData(UserSession userSession, StatisticsSaleDataModel model)
        {
            // The default start is the first day of the current month: on the 15th, AddDays(1 -
            // 15) moves back 14 days. Non-empty strings are parsed with Convert.ToDateTime, which
            // throws on text it cannot read.
            DateTime start = string.IsNullOrWhiteSpace(model.StartDate) ? DateTime.Today.AddDays(1 - DateTime.Today.Day) : Convert.ToDateTime(model.StartDate);
            DateTime end = string.IsNullOrWhiteSpace(model.EndDate) ? DateTime.Today : Convert.ToDateTime(model.EndDate);
            // Fees and costs are summed per waybill inside subqueries before the join, so a
            // waybill with several fee rows is still counted once. Profit is Amount minus Cost.
            // Only waybills with a salesperson are included.
            string sql = @"select w.FSALERID SalerId,s.FNAME SalerName,count(1) WayBillCount,coalesce(sum(f.Amount),0) Amount,coalesce(sum(c.Amount),0) Cost,
                coalesce(sum(f.Amount),0)-coalesce(sum(c.Amount),0) Profit
                from T_SAL_WAYBILL w left join T_BD_STAFF s on w.FSALERID=s.FID
                left join (select FWAYBILLID,sum(FTOTALAMOUNT) Amount from T_SAL_WAYBILL_FEE group by FWAYBILLID) f on f.FWAYBILLID=w.FID
                left join (select FWAYBILLID,sum(FTOTALAMOUNT) Amount from T_SAL_WAYBILL_C group by FWAYBILLID) c on c.FWAYBILLID=w.FID
                where w.FSALERID is not null and w.FCREATEDATE>=@StartDate and w.FCREATEDATE<@EndDate
                group by w.FSALERID,s.FNAME order by Amount desc";
            // The end bound is the day after EndDate, compared with <, so the whole end day is
            // included. For example, an end date of the 10th gives a bound of midnight on the
            // 11th.
            return SqlHelper.Query(sql, new SqlParameter("@StartDate", start.Date), new SqlParameter("@EndDate", end.Date.AddDays(1))).Tables[0];
        }
    }
}
