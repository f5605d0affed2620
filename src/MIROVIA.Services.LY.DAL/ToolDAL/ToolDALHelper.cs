/*
 * Computes a customer's balance from receipts and write-offs. It then combines that balance with
 * the customer's current currency rate to convert an RMB amount and the balance in one query.
 * GetConversion is AmountAfterConversion with an amount of 1.
 */
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.DAL.ToolDAL
{
    /// <summary>
    /// 代购：客户余额与人民币折本位币
    /// </summary>
    public static class ToolDALHelper
    {
        /// <summary>
        /// 客户余额：已审核未作废的水单合计减有效核销
        /// </summary>
        public static decimal QueryCustomerBalance(long customerId)
        {
            // isnull turns an empty sum into 0 on each side, so a customer with no receipts or
            // write-offs gets 0 rather than null.
            return SqlHelper.Query(@"select (select isnull(sum(FAMOUNT),0) from T_AR_RECEIPT where FCUSTOMERID=@Id and FAUDITSTATUS=1 and FCANCELSTATUS=0)
                -(select isnull(sum(FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS where FCUSTOMERID=@Id and FDISABLESTATUS=0)", new SqlParameter("@Id", customerId)).Tables[0].Rows[0][0].ToDecimal();
        }

        /// <summary>
        /// 人民币金额折客户本位币（币别当前汇率为本位币折人民币），及客户余额；客户不存在时无行
        /// </summary>
        public static DataTable AmountAfterConversion(string customerId, decimal amount)
        {
            long id = customerId.ToLong();
            // The lateral subquery takes the newest enabled rate that covers today, with open ends
            // allowed, preferring a set start date and then the highest Id. A missing or zero
            // rate, or a customer without a currency, falls back to r=1. With r=7.2, an amount of
            // 720 gives 100.00, 1/r gives 0.138889 and a balance of 50 gives 360.00.
            return SqlHelper.Query(@"select coalesce(c.FCURRENCYID,0) 本位币别id,isnull(y.FNAME,'人民币') 本位币名称,round(1/x.r,6) 人民币转其它汇率,
                round(@Amount/x.r,2) 人民币转其它后总金额,@Balance 本位币余额,round(@Balance*x.r,2) 其它转人民币后的余额
                from T_BD_CUSTOMER c left join T_BD_CURRENCY y on y.FID=c.FCURRENCYID
                left join lateral (select Rate from T_BD_RATE where CurrencyId=c.FCURRENCYID and ForbidStatus=0 and (BegDate is null or BegDate<=now())
                    and (EndDate is null or EndDate>=current_date) order by BegDate desc nulls last,Id desc limit 1) t on true
                cross join lateral (select coalesce(nullif(t.Rate,0),1) r) x where c.FID=@Id",
                new SqlParameter("@Amount", amount), new SqlParameter("@Balance", QueryCustomerBalance(id)), new SqlParameter("@Id", id)).Tables[0];
        }

        /// <summary>
        /// 客户本位币汇率及余额
        /// </summary>
        public static DataTable GetConversion(string customerId)
        {
            // With an amount of 1 the converted total is 1/r rounded to two places, for example
            // 0.14 for r=7.2.
            return AmountAfterConversion(customerId, 1);
        }
    }
}
