/*
 * Builds the SQL for the profit, cargo-volume and performance reports and their Excel exports.
 * Most reports wrap ProfitSql, which gives one row per waybill with its receivable, payable,
 * container share and profit, inside a grouping or ordering query. ProfitWhere adds the waybill
 * filters and fills the parameter list that travels with the SQL into Paged. The container reports
 * use CabinetSql, which joins the same per-waybill rows to containers and filters by loading date
 * instead. The export methods rerun a report query, turn its rows into a DataTable through
 * ReportTable and hand that to WriteExcel.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Payment;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 利润、货量、业绩报表及其导出：应收为运单应收合计，应付为运单应付（本位币）加柜子费用分摊
    /// </summary>
    public static partial class ServersPaymentDALHelper
    {
        #region 报表
        /// <summary>
        /// 运单的应收、应付、分摊与利润
        /// </summary>
        private const string ProfitSql = @"select x.*,x.PayableAmount+x.ShareAmount PaymentAmount,x.ReceivableAmount-x.PayableAmount-x.ShareAmount Profit from (
 select w.FID WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,cu.FNAME CustomerName,w.FSALERID SalerId,sf.FNAME SalerName,w.FMARKS Marks,
 isnull(w.FQTY,0) Qty,isnull(w.FWEIGHT,0) Weight,isnull(w.FVOLUME,0) Volume,w.FCREATEDATE CreateDate,
 (select isnull(sum(f.FTOTALAMOUNT),0) from T_SAL_WAYBILL_FEE f where f.FWAYBILLID=w.FID) ReceivableAmount,
 (select isnull(sum(round(p.Amount*p.ExchangeRate,2)),0) from T_AP_PAYMENT p where p.WayBillId=w.FID) PayableAmount,
 (select isnull(sum(d.Amount),0) from T_SAL_CONTAINER_DISTRIBUTION d where d.WayBillId=w.FID) ShareAmount
 from T_SAL_WAYBILL w left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID left join T_BD_STAFF sf on sf.FID=w.FSALERID where 1=1{0}) x";

        /// <summary>
        /// 运单条件（客户、业务员、单号、唛头、下单日期）
        /// </summary>
        private static string ProfitWhere(List<SqlParameter> parameters, long? customerId, long? salerId, string number, string marks, string startDate, string endDate)
        {
            // Each filter appends its and-clause and adds its parameter together, so the returned
            // text and the parameter list stay in step. The text is empty when no filter is set,
            // and it must follow a where clause such as where 1=1. Number and marks are
            // contains-matches on trimmed input, and whitespace-only input adds nothing.
            StringBuilder sql = new StringBuilder();
            if (customerId != null) { sql.Append(" and w.FCUSTOMERID=@CustomerId"); parameters.Add(P("@CustomerId", customerId)); }
            if (salerId != null) { sql.Append(" and w.FSALERID=@SalerId"); parameters.Add(P("@SalerId", salerId)); }
            if (!string.IsNullOrWhiteSpace(number)) { sql.Append(" and w.FNUMBER like @Number"); parameters.Add(P("@Number", "%" + number.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(marks)) { sql.Append(" and w.FMARKS like @Marks"); parameters.Add(P("@Marks", "%" + marks.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(startDate)) { sql.Append(" and w.FCREATEDATE>=@StartDate"); parameters.Add(P("@StartDate", startDate.ToDate())); }
            // The end bound is the start of the following day. An end date of day D becomes
            // FCREATEDATE < D+1, so every waybill created during day D is still included.
            if (!string.IsNullOrWhiteSpace(endDate)) { sql.Append(" and w.FCREATEDATE<@EndDate"); parameters.Add(P("@EndDate", endDate.ToDate().AddDays(1))); }
            return sql.ToString();
        }

        /// <summary>
        /// For the profit and performance filters, marks is applied, number is not, and the saler
        /// comes from SaleerId.
        /// </summary>
        private static string ProfitOf(List<SqlParameter> parameters, ProfitAnalysisCondition c)
        {
            // ProfitSql sets PaymentAmount = payable + share and Profit = receivable − payable −
            // share. For example, receivable 1000, payable 600 and share 100 give PaymentAmount
            // 700 and Profit 300. Each sum is wrapped in isnull, so a waybill with no fee, payment
            // or distribution rows contributes 0. Payable rows are converted with their exchange
            // rate and rounded to 2 decimals before summing.
            return string.Format(ProfitSql, ProfitWhere(parameters, c.CustomerId, c.SaleerId, null, c.Marks, c.StartDate, c.EndDate));
        }

        /// <summary>
        /// This overload and the next one filter by number rather than marks.
        /// </summary>
        private static string ProfitOf(List<SqlParameter> parameters, WaybillReceivableModel m)
        {
            return string.Format(ProfitSql, ProfitWhere(parameters, m.CustomerId, m.SalerId, m.Number, null, m.StartDate, m.EndDate));
        }

        private static string ProfitOf(List<SqlParameter> parameters, ProfitAnalysisReportModel m)
        {
            return string.Format(ProfitSql, ProfitWhere(parameters, m.CustomerId, m.SalerId, m.Number, null, m.StartDate, m.EndDate));
        }

        /// <summary>
        /// 按业务员汇总：票数、重量、体积、应收、应付、利润、提点与提成
        /// </summary>
        private static List<ProfitAnalysisModel> SalerProfit(UserSession userSession, ProfitAnalysisCondition c, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Waybill rows are grouped per saler and then joined to the saved commission rate; a
            // saler with no rate row gets rate 0 and commission 0. Commission is profit × rate /
            // 100 rounded to 2, e.g. profit 300 at rate 5 gives 15.00. TotalCount repeats the
            // number of saler groups on every row. SalerId breaks ties in profit so the order is
            // fixed.
            string sql = @"select y.*,isnull(k.CommissionRate,0) CommissionRate,round(y.Profit*isnull(k.CommissionRate,0)/100,2) Commission,count(*) over() TotalCount from (
 select x.SalerId,x.SalerName,count(*) WayBillCount,sum(x.Weight) Weight,sum(x.Volume) Volume,sum(x.ReceivableAmount) ReceivableAmount,sum(x.PaymentAmount) PaymentAmount,sum(x.Profit) Profit
 from (" + ProfitOf(parameters, c) + ") x group by x.SalerId,x.SalerName) y left join T_AP_SALESMANCOMMISSION k on k.SalerId=y.SalerId order by y.Profit desc,y.SalerId";
            return Paged<ProfitAnalysisModel>(sql, parameters, c, ref count);
        }

        /// <summary>
        /// 利润分析（按业务员）
        /// </summary>
        public static List<ProfitAnalysisModel> QueryProfitAnalysis(UserSession userSession, ProfitAnalysisCondition c, ref int count)
        {
            // Same query and arguments as QueryPerformanceTable, so both return identical rows.
            return SalerProfit(userSession, c, ref count);
        }

        /// <summary>
        /// 业绩表（按业务员，含提成）
        /// </summary>
        public static List<ProfitAnalysisModel> QueryPerformanceTable(UserSession userSession, ProfitAnalysisCondition c, ref int count)
        {
            return SalerProfit(userSession, c, ref count);
        }

        /// <summary>
        /// 货量统计（按客户：票数、件数、重量、体积）
        /// </summary>
        public static List<CargoVolumeStatisticsModel> CargoVolumeStatistics(UserSession userSession, ProfitAnalysisCondition c, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Rows are grouped per customer and ordered by total volume descending, with
            // CustomerId breaking ties. Waybills without a customer fall into one group with a
            // null CustomerId.
            string sql = "select x.CustomerId,x.CustomerName,count(*) WayBillCount,sum(x.Qty) Qty,sum(x.Weight) Weight,sum(x.Volume) Volume,count(*) over() TotalCount from ("
                + ProfitOf(parameters, c) + ") x group by x.CustomerId,x.CustomerName order by sum(x.Volume) desc,x.CustomerId";
            return Paged<CargoVolumeStatisticsModel>(sql, parameters, c, ref count);
        }

        /// <summary>
        /// 成本利润（按唛头）
        /// </summary>
        public static List<ReportProfitByMarksModel> ProfitReportByMarks(UserSession userSession, ProfitAnalysisCondition c, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // One row per distinct marks value, plus a single group for all waybills whose marks
            // are null.
            string sql = @"select x.Marks,count(*) WayBillCount,sum(x.Volume) Volume,sum(x.ReceivableAmount) ReceivableAmount,sum(x.PaymentAmount) PaymentAmount,sum(x.Profit) Profit,count(*) over() TotalCount from ("
                + ProfitOf(parameters, c) + ") x group by x.Marks order by x.Marks";
            return Paged<ReportProfitByMarksModel>(sql, parameters, c, ref count);
        }

        /// <summary>
        /// 运单费用报表：运费、应收合计、已核销、未核销
        /// </summary>
        public static List<WaybillReceivableModel> WayBillFeeReport(UserSession userSession, WaybillReceivableModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The inner join to fee rows means a waybill with no fee rows does not appear, unlike
            // in the per-waybill profit query. UnWriteOffAmount is the fee total minus the
            // written-off amounts, with nulls counted as 0; e.g. total 500 and written off 200
            // give 300. The filter text is inserted after where 1=1 and before the group by.
            string sql = @"select w.FID WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,cu.FNAME CustomerName,w.FSALERID SalerId,sum(f.FFREIGHT) Freight,sum(f.FTOTALAMOUNT) TotalAmount,
 sum(isnull(f.FWRITEOFFAMOUNT,0)) WriteOffAmount,sum(f.FTOTALAMOUNT)-sum(isnull(f.FWRITEOFFAMOUNT,0)) UnWriteOffAmount,w.FCREATEDATE CreateDate,count(*) over() TotalCount
 from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID where 1=1"
                + ProfitWhere(parameters, m.CustomerId, m.SalerId, m.Number, null, m.StartDate, m.EndDate) + " group by w.FID,w.FNUMBER,w.FCUSTOMERID,cu.FNAME,w.FSALERID,w.FCREATEDATE order by w.FID desc";
            return Paged<WaybillReceivableModel>(sql, parameters, m, ref count);
        }

        /// <summary>
        /// 运单费用明细：应收单与应付明细逐条
        /// </summary>
        public static List<WayBillReceivableDetailsModel> WayBillFeeDetailsReport(UserSession userSession, WaybillReceivableModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The same filter text goes into both halves of the union; its parameters are added
            // once, and each half refers to them by name.
            string where = ProfitWhere(parameters, m.CustomerId, m.SalerId, m.Number, null, m.StartDate, m.EndDate);
            // Receivable rows are taken as stored, while payable rows are converted with their
            // exchange rate and rounded to 2 decimals. Rows are ordered by waybill, then by the
            // Type label, then by each source row's own id.
            string sql = string.Format(@"select y.*,count(*) over() TotalCount from (
 select w.FID WayBillId,w.FNUMBER Number,cu.FNAME CustomerName,'应收' Type,e.FNAME ExpenseTypeName,cy.FNAME CurrencyName,r.FAMOUNT Amount,r.FWRITEOFFAMOUNT WriteOffAmount,r.FCREATEDATE CreateDate,r.FID SortId
 from T_AR_RECEIVABLE r join T_SAL_WAYBILL w on w.FID=r.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID left join T_BD_SUPPORTINFO e on e.FID=r.FEXPENSETYPEID left join T_BD_CURRENCY cy on cy.FID=r.FCURRENCYID where 1=1{0}
 union all
 select w.FID,w.FNUMBER,cu.FNAME,'应付',e.FNAME,cy.FNAME,round(p.Amount*p.ExchangeRate,2),p.WriteOffAmount,p.CreateDate,p.Id
 from T_AP_PAYMENT p join T_SAL_WAYBILL w on w.FID=p.WayBillId left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID left join T_BD_SUPPORTINFO e on e.FID=p.ExpenseTypeId left join T_BD_CURRENCY cy on cy.FID=p.CurrencyId where 1=1{0}
 ) y order by y.WayBillId desc,y.Type,y.SortId", where);
            return Paged<WayBillReceivableDetailsModel>(sql, parameters, m, ref count);
        }

        /// <summary>
        /// 单票利润明细
        /// </summary>
        public static List<ProfitDetailsModel> WaybillProfitDetailsReport(UserSession userSession, WaybillReceivableModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Plain per-waybill profit rows, newest waybill first.
            return Paged<ProfitDetailsModel>("select y.*,count(*) over() TotalCount from (" + ProfitOf(parameters, m) + ") y order by y.WayBillId desc", parameters, m, ref count);
        }

        /// <summary>
        /// 单票利润分析：含利润率（利润/应收×100）
        /// </summary>
        public static List<ProfitAnalysisReportModel> WaybillProfitAnalysisReport(UserSession userSession, ProfitAnalysisReportModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // ProfitRate is profit × 100 / receivable rounded to 2; e.g. profit 300 on receivable
            // 1000 gives 30.00. nullif turns a zero receivable into a null rate instead of a
            // division by zero.
            return Paged<ProfitAnalysisReportModel>("select y.*,round(y.Profit*100/nullif(y.ReceivableAmount,0),2) ProfitRate,count(*) over() TotalCount from (" + ProfitOf(parameters, m) + ") y order by y.WayBillId desc",
                parameters, m, ref count);
        }

        /// <summary>
        /// 柜子利润：整柜（有整柜扩展信息的柜子）或拼柜；应收为柜内运单应收加柜子应收单，应付为柜内运单应付加柜子付款费用
        /// </summary>
        private static string CabinetSql(List<SqlParameter> parameters, ProfitAnalysisReportModel m, bool zg)
        {
            // Container profit is receivable − payment, where container-level receivables and fees
            // are added to the sums of the waybills loaded in the container. A container fee with
            // no stored exchange rate uses rate 1. Fees whose mode is 'SK' are left out, and a
            // null mode counts as 'FK'. The waybill part adds each waybill's PayableAmount rather
            // than its PaymentAmount, so distribution shares are not part of this sum.
            StringBuilder sql = new StringBuilder(@"select y.*,y.ReceivableAmount-y.PaymentAmount Profit,round((y.ReceivableAmount-y.PaymentAmount)*100/nullif(y.ReceivableAmount,0),2) ProfitRate,count(*) over() TotalCount from (
 select c.FID ContainerId,c.FINSIDENO InsideNO,to_char(c.FLOADINGDATE,'YYYY-MM-DD') LoadingDate,count(x.WayBillId) WayBillCount,isnull(sum(x.Weight),0) Weight,isnull(sum(x.Volume),0) Volume,
 isnull(sum(x.ReceivableAmount),0)+(select isnull(sum(r.FAMOUNT),0) from T_AR_RECEIVABLE r where r.FCONTAINERID=c.FID) ReceivableAmount,
 isnull(sum(x.PayableAmount),0)+(select isnull(sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)),0) from T_SAL_CONTAINER_FEE f where f.FCONTAINERID=c.FID and isnull(f.FMODE,'FK')<>'SK') PaymentAmount
 from T_SAL_CONTAINER c left join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID left join (");
            // The waybill subquery is filtered only by customer and saler; the date range below
            // applies to the container loading date, not to the waybill creation date.
            sql.Append(string.Format(ProfitSql, ProfitWhere(parameters, m.CustomerId, m.SalerId, null, null, null, null)));
            // zg true keeps containers that have an FCL extension row, and false keeps those that
            // have none. Containers with a non-zero forbid status are skipped; a null status
            // counts as 0.
            sql.AppendFormat(") x on x.WayBillId=cw.FWAYBILLID where isnull(c.FFORBIDSTATUS,0)=0 and {0}exists(select 1 from T_SAL_CONTAINER_ZG_EXTEND z where z.FCONTAINERID=c.FID)", zg ? "" : "not ");
            if (m.ContainerId != null) { sql.Append(" and c.FID=@ContainerId"); parameters.Add(P("@ContainerId", m.ContainerId)); }
            if (!string.IsNullOrWhiteSpace(m.InsideNO)) { sql.Append(" and c.FINSIDENO like @InsideNO"); parameters.Add(P("@InsideNO", "%" + m.InsideNO.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(m.StartDate)) { sql.Append(" and c.FLOADINGDATE>=@StartDate"); parameters.Add(P("@StartDate", m.StartDate.ToDate())); }
            // Same next-day exclusive bound as the waybill dates, applied here to FLOADINGDATE.
            if (!string.IsNullOrWhiteSpace(m.EndDate)) { sql.Append(" and c.FLOADINGDATE<@EndDate"); parameters.Add(P("@EndDate", m.EndDate.ToDate().AddDays(1))); }
            // The left join keeps containers that have no matching waybill, with zero waybill
            // sums. Once a customer or saler filter is given, only containers holding at least one
            // matching waybill remain.
            if (m.SalerId != null || m.CustomerId != null) { sql.Append(" and x.WayBillId is not null"); }
            return sql.Append(" group by c.FID,c.FINSIDENO,c.FLOADINGDATE) y order by y.ContainerId desc").ToString();
        }

        /// <summary>
        /// 整柜利润分析
        /// </summary>
        public static List<ProfitAnalysisReportModel> CabinetProfitAnalysisReport_ZG(UserSession userSession, ProfitAnalysisReportModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return Paged<ProfitAnalysisReportModel>(CabinetSql(parameters, m, true), parameters, m, ref count);
        }

        /// <summary>
        /// 拼柜利润分析
        /// </summary>
        public static List<ProfitAnalysisReportModel> CabinetProfitAnalysisReport_SG(UserSession userSession, ProfitAnalysisReportModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Same query as the FCL report, with the extension-row check negated.
            return Paged<ProfitAnalysisReportModel>(CabinetSql(parameters, m, false), parameters, m, ref count);
        }

        /// <summary>
        /// 业绩分析（按业务员：票数、应收、应付、利润、利润率、提成）
        /// </summary>
        public static List<ProfitAnalysisReportModel> PerformanceAnalysisReport(UserSession userSession, ProfitAnalysisReportModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Same grouping as SalerProfit, with ProfitRate added; only the derived Commission is
            // returned, not the rate itself.
            string sql = @"select y.*,round(y.Profit*100/nullif(y.ReceivableAmount,0),2) ProfitRate,round(y.Profit*isnull(k.CommissionRate,0)/100,2) Commission,count(*) over() TotalCount from (
 select x.SalerId,x.SalerName,count(*) WayBillCount,sum(x.Weight) Weight,sum(x.Volume) Volume,sum(x.ReceivableAmount) ReceivableAmount,sum(x.PaymentAmount) PaymentAmount,sum(x.Profit) Profit
 from (" + ProfitOf(parameters, m) + ") x group by x.SalerId,x.SalerName) y left join T_AP_SALESMANCOMMISSION k on k.SalerId=y.SalerId order by y.Profit desc,y.SalerId";
            return Paged<ProfitAnalysisReportModel>(sql, parameters, m, ref count);
        }

        /// <summary>
        /// 拼柜利润明细：拼柜柜内运单的应收、应付、分摊、利润
        /// </summary>
        public static List<LCLProfitDetailsModel> LCLProfitDetailsReport(UserSession userSession, WaybillReceivableModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The inner joins keep only waybills linked to a container, and a waybill linked to
            // several such containers appears once per container. A container counts as LCL here
            // when it has no FCL extension row.
            return Paged<LCLProfitDetailsModel>("select c.FID ContainerId,c.FINSIDENO InsideNO,y.*,count(*) over() TotalCount from (" + ProfitOf(parameters, m) + @") y
 join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=y.WayBillId join T_SAL_CONTAINER c on c.FID=cw.FCONTAINERID
 where not exists(select 1 from T_SAL_CONTAINER_ZG_EXTEND z where z.FCONTAINERID=c.FID) order by c.FID desc,y.WayBillId", parameters, m, ref count);
        }

        /// <summary>
        /// 整柜利润明细
        /// </summary>
        public static List<FCLProfitDetailsModel> FCLProfitDetailsReport(UserSession userSession, WaybillReceivableModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Only customer, saler, date range and paging are copied. The number filter therefore
            // has no effect, and the dates act on the container loading date through CabinetSql.
            ProfitAnalysisReportModel c = new ProfitAnalysisReportModel { CustomerId = m.CustomerId, SalerId = m.SalerId, StartDate = m.StartDate, EndDate = m.EndDate, page = m.page, limit = m.limit };
            return Paged<FCLProfitDetailsModel>(CabinetSql(parameters, c, true), parameters, c, ref count);
        }

        /// <summary>
        /// 批量保存业务员业绩提点（%）
        /// </summary>
        public static bool UpdateSalesManCommission(List<ProfitAnalysisModel> lst)
        {
            // Rows without a positive SalerId or with a null rate are dropped. A null list is
            // treated as empty, which then throws.
            List<ProfitAnalysisModel> list = (lst ?? new List<ProfitAnalysisModel>()).Where(x => x.SalerId > 0 && x.CommissionRate != null).ToList();
            if (list.Count == 0)
            {
                throw new Exception("没有要设置的提点");
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            for (int i = 0; i < list.Count; i++)
            {
                // Each row gets one upsert with position-indexed parameters (@S0/@R0, @S1/@R1, …),
                // so names never collide. An existing rate for the saler is overwritten. If a
                // saler appears twice, the later statement runs last and its rate is the one kept.
                sql.AppendFormat(@"insert into T_AP_SALESMANCOMMISSION(SalerId,CommissionRate,ModifyDate) values(@S{0},@R{0},now()) on conflict (SalerId) do update set CommissionRate=excluded.CommissionRate,ModifyDate=now();", i);
                parameters.Add(P("@S" + i, list[i].SalerId));
                parameters.Add(P("@R" + i, list[i].CommissionRate));
            }
            // All statements go to the database in a single ExecuteSQL call; the method returns
            // true when that call returns a positive count.
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }
        #endregion

        #region 导出
        /// <summary>
        /// 导出单票利润分析
        /// </summary>
        public static string ExportWaybillProfitAnalysisReport(UserSession userSession, ProfitAnalysisReportModel model)
        {
            int count = 0;
            // page is reset to 0 on the caller's own model before the query, so the object passed
            // in is changed. The count filled by the query is not used.
            model.page = 0;
            // Each column spec is a property:header pair that ReportTable reads.
            return WriteExcel("WaybillProfit", "单票利润分析", ReportTable(WaybillProfitAnalysisReport(userSession, model, ref count),
                "Number:运单号", "CustomerName:客户", "SalerName:业务员", "Weight:重量", "Volume:体积", "ReceivableAmount:应收", "PaymentAmount:应付", "Profit:利润", "ProfitRate:利润率%"));
        }

        /// <summary>
        /// 导出整柜利润分析
        /// </summary>
        public static string ExportCabinetProfitAnalysisZG(UserSession userSession, ProfitAnalysisReportModel model)
        {
            int count = 0;
            model.page = 0;
            return WriteExcel("CabinetProfitZG", "整柜利润分析", CabinetTable(CabinetProfitAnalysisReport_ZG(userSession, model, ref count)));
        }

        /// <summary>
        /// 导出拼柜利润分析
        /// </summary>
        public static string ExportCabinetProfitAnalysisSG(UserSession userSession, ProfitAnalysisReportModel model)
        {
            int count = 0;
            model.page = 0;
            return WriteExcel("CabinetProfitSG", "拼柜利润分析", CabinetTable(CabinetProfitAnalysisReport_SG(userSession, model, ref count)));
        }

        /// <summary>
        /// 导出业绩分析
        /// </summary>
        public static string ExportPerformanceAnalysisReport(UserSession userSession, ProfitAnalysisReportModel model)
        {
            int count = 0;
            model.page = 0;
            return WriteExcel("Performance", "业绩分析", ReportTable(PerformanceAnalysisReport(userSession, model, ref count),
                "SalerName:业务员", "WayBillCount:票数", "ReceivableAmount:应收", "PaymentAmount:应付", "Profit:利润", "ProfitRate:利润率%", "Commission:提成"));
        }

        /// <summary>
        /// Shared column layout for both container exports.
        /// </summary>
        private static DataTable CabinetTable(List<ProfitAnalysisReportModel> list)
        {
            return ReportTable(list, "InsideNO:柜号", "WayBillCount:票数", "Weight:重量", "Volume:体积", "ReceivableAmount:应收", "PaymentAmount:应付", "Profit:利润", "ProfitRate:利润率%");
        }

        /// <summary>
        /// 报表行转导出表（属性:列名）
        /// </summary>
        private static DataTable ReportTable(List<ProfitAnalysisReportModel> list, params string[] columns)
        {
            // Each spec is split at ':' into a property of ProfitAnalysisReportModel and a column
            // header. A property name that does not exist makes GetProperty return null, and
            // reading PropertyType then throws.
            DataTable dt = new DataTable();
            foreach (string c in columns)
            {
                Type type = typeof(ProfitAnalysisReportModel).GetProperty(c.Split(':')[0]).PropertyType;
                // DataTable columns cannot hold Nullable<T>, so the underlying type is used; e.g.
                // decimal? becomes decimal.
                dt.Columns.Add(c.Split(':')[1], Nullable.GetUnderlyingType(type) ?? type);
            }
            foreach (ProfitAnalysisReportModel m in list)
            {
                // Values are read in spec order, so they line up with the columns added above;
                // null property values are stored as DBNull.Value.
                dt.Rows.Add(columns.Select(c => typeof(ProfitAnalysisReportModel).GetProperty(c.Split(':')[0]).GetValue(m) ?? DBNull.Value).ToArray());
            }
            return dt;
        }
        #endregion
    }
}
