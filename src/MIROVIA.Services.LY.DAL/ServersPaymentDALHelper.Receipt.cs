/*
 * Manages supplier payment receipts from entry to settlement, and reports on them, through SQL
 * against the receipt, write-off, payable and container-fee tables. A receipt is inserted
 * unaudited. Modify, cancel and audit only touch rows that are still unaudited and uncancelled,
 * and de-audit only touches a receipt with nothing written off, so the normal order is add,
 * optionally modify, audit, then write off. BalanceWriteOff is the only path that moves money: it
 * spends a receipt's remaining balance across selected audited payables and records each step. The
 * queries share one SELECT text, to which ReceiptConditions appends filters while filling the
 * parameter list that must be sent with that SQL.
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
    /// 付款记录、核销、服务商余额与资金流水
    /// </summary>
    public static partial class ServersPaymentDALHelper
    {
        #region 付款记录
        /// <summary>
        /// 付款记录（服务商、币别，余额为未核销金额）
        /// </summary>
        private const string ReceiptSql = @"select r.Id,r.Number,r.ServersId,s.Name ServersName,r.CurrencyId,r.ExchangeRate,r.Amount,r.WriteOffAmount,r.Amount-r.WriteOffAmount Balance,
 to_char(r.PaidDate,'YYYY-MM-DD') PaidDate,r.FormNO,r.AuditStatus::varchar AuditStatus,r.CancelStatus,r.ImageUrl,r.Remarks,r.CompanyId,r.CreaterId,r.CreateDate,count(*) over() TotalCount
 from T_AP_RECEIPT r left join T_AP_SERVERS s on s.Id=r.ServersId where 1=1";

        /// <summary>
        /// Builds the optional AND filters for the receipt query and adds each matching parameter
        /// to the caller's list, so the returned text is only valid together with that list. Unset
        /// or blank fields add nothing. Number is a trimmed substring match. The end date is moved
        /// one day forward and compared with "&lt;", so the whole end day is included.
        /// </summary>
        private static string ReceiptConditions(PaymentReceiptModel m, List<SqlParameter> parameters)
        {
            StringBuilder sql = new StringBuilder();
            if (m.Id > 0) { sql.Append(" and r.Id=@Id"); parameters.Add(P("@Id", m.Id)); }
            if (m.ServersId > 0) { sql.Append(" and r.ServersId=@ServersId"); parameters.Add(P("@ServersId", m.ServersId)); }
            if (!string.IsNullOrWhiteSpace(m.FormNO)) { sql.Append(" and r.FormNO=@FormNO"); parameters.Add(P("@FormNO", m.FormNO)); }
            if (!string.IsNullOrWhiteSpace(m.AuditStatus)) { sql.Append(" and r.AuditStatus=@AuditStatus"); parameters.Add(P("@AuditStatus", m.AuditStatus.ToInt())); }
            if (!string.IsNullOrWhiteSpace(m.Number)) { sql.Append(" and r.Number like @Number"); parameters.Add(P("@Number", "%" + m.Number.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(m.StartDate)) { sql.Append(" and r.PaidDate>=@StartDate"); parameters.Add(P("@StartDate", m.StartDate.ToDate())); }
            if (!string.IsNullOrWhiteSpace(m.EndDate)) { sql.Append(" and r.PaidDate<@EndDate"); parameters.Add(P("@EndDate", m.EndDate.ToDate().AddDays(1))); }
            return sql.ToString();
        }

        /// <summary>
        /// 新增付款记录（待审核）
        /// </summary>
        public static bool AddReceiptPayment(PaymentReceiptModel m, UserSession userSession)
        {
            // A missing server, or an amount that is null, zero or negative, stops the insert.
            if (m.ServersId == null || (m.Amount ?? 0) <= 0)
            {
                throw new Exception("请选择服务商并输入付款金额");
            }
            // The receipt number is the "FK" prefix followed by the current time down to
            // milliseconds. A missing exchange rate is stored as 1, a missing paid date as the
            // current time, and a missing form type as the waybill type.
            return SqlHelper.ExecuteSQL(@"insert into T_AP_RECEIPT(Number,ServersId,CurrencyId,ExchangeRate,Amount,PaidDate,FormNO,ImageUrl,Remarks,CompanyId,CreaterId)
                values('FK'||to_char(now(),'YYYYMMDDHH24MISSMS'),@ServersId,@CurrencyId,@ExchangeRate,@Amount,isnull(@PaidDate,now()),isnull(@FormNO,'运单'),@ImageUrl,@Remarks,@CompanyId,@CreaterId)",
                P("@ServersId", m.ServersId), P("@CurrencyId", m.CurrencyId), P("@ExchangeRate", m.ExchangeRate ?? 1), P("@Amount", m.Amount), P("@PaidDate", string.IsNullOrWhiteSpace(m.PaidDate) ? (object)null : m.PaidDate.ToDate()),
                P("@FormNO", m.FormNO), P("@ImageUrl", m.ImageUrl), P("@Remarks", m.Remarks), P("@CompanyId", m.CompanyId), P("@CreaterId", m.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改付款记录：已审核或已作废的不能改
        /// </summary>
        public static bool ModifyReceiptPayment(PaymentReceiptModel m, UserSession userSession)
        {
            // Nullable fields use isnull so that null keeps the stored value, but Remarks is
            // always overwritten. The AuditStatus=0 and CancelStatus=0 guard means zero affected
            // rows covers a missing, audited or cancelled receipt alike.
            if (SqlHelper.ExecuteSQL(@"update T_AP_RECEIPT set ServersId=isnull(@ServersId,ServersId),CurrencyId=isnull(@CurrencyId,CurrencyId),ExchangeRate=isnull(@ExchangeRate,ExchangeRate),Amount=isnull(@Amount,Amount),
                PaidDate=isnull(@PaidDate,PaidDate),ImageUrl=isnull(@ImageUrl,ImageUrl),Remarks=@Remarks,ModifierId=@UserId,ModifyDate=now() where Id=@Id and AuditStatus=0 and CancelStatus=0",
                P("@ServersId", m.ServersId), P("@CurrencyId", m.CurrencyId), P("@ExchangeRate", m.ExchangeRate), P("@Amount", m.Amount), P("@PaidDate", string.IsNullOrWhiteSpace(m.PaidDate) ? (object)null : m.PaidDate.ToDate()),
                P("@ImageUrl", m.ImageUrl), P("@Remarks", m.Remarks), P("@UserId", userSession.UserId), P("@Id", m.Id ?? 0)) == 0)
            {
                throw new Exception("付款记录不存在，或已审核、已作废");
            }
            return true;
        }

        /// <summary>
        /// 查询付款记录（未作废）
        /// </summary>
        public static List<PaymentReceiptModel> QueryReceipt(UserSession userSession, PaymentReceiptModel m)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return CommonDALHelper.QueryList<PaymentReceiptModel>(ReceiptSql + " and r.CancelStatus=0" + ReceiptConditions(m, parameters) + " order by r.Id desc", parameters);
        }

        /// <summary>
        /// 查询可核销的付款记录：已审核、未作废、有余额
        /// </summary>
        public static List<PaymentReceiptModel> QueryReceiptPayment(UserSession userSession, PaymentReceiptModel m)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Clears the audit filter because this query fixes AuditStatus=1 itself; the caller's
            // model is changed by this.
            m.AuditStatus = null;
            // Returns only audited, uncancelled receipts whose Amount is above WriteOffAmount,
            // oldest first.
            return CommonDALHelper.QueryList<PaymentReceiptModel>(ReceiptSql + " and r.CancelStatus=0 and r.AuditStatus=1 and r.Amount>r.WriteOffAmount" + ReceiptConditions(m, parameters) + " order by r.Id", parameters);
        }

        /// <summary>
        /// 作废付款记录（逗号分隔的Id）：已审核的不能作废
        /// </summary>
        public static bool CancelReceipt(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // An empty id list counts as failure and the update is not run; the id text is placed
            // directly into the IN clause.
            string ids = IdList(forbiddenModel.Ids);
            // One matching id is enough for success; ids that are audited or already cancelled are
            // left unchanged without notice.
            if (ids == "" || SqlHelper.ExecuteSQL(string.Format("update T_AP_RECEIPT set CancelStatus=1,ModifierId=@UserId,ModifyDate=now() where Id in ({0}) and AuditStatus=0 and CancelStatus=0", ids), P("@UserId", userSession.UserId)) == 0)
            {
                throw new Exception("付款记录不存在，或已审核、已作废");
            }
            return true;
        }

        /// <summary>
        /// 审核付款记录
        /// </summary>
        public static bool AuditReceiptPayment(PaymentReceiptModel m, UserSession userSession)
        {
            if (SqlHelper.ExecuteSQL("update T_AP_RECEIPT set AuditStatus=1,ModifierId=@UserId,ModifyDate=now() where Id=@Id and AuditStatus=0 and CancelStatus=0",
                P("@UserId", userSession.UserId), P("@Id", m.Id ?? 0)) == 0)
            {
                throw new Exception("付款记录不存在，或已审核、已作废");
            }
            return true;
        }

        /// <summary>
        /// 反审核付款记录：已核销的不能反审核
        /// </summary>
        public static bool DeAuditReceiptPayment(UserSession userSession, PaymentReceiptModel m)
        {
            // The caller's ServersId must match the stored one and WriteOffAmount must be exactly
            // zero, so even a partly written-off receipt stays audited.
            if (SqlHelper.ExecuteSQL("update T_AP_RECEIPT set AuditStatus=0,ModifierId=@UserId,ModifyDate=now() where Id=@Id and ServersId=@ServersId and AuditStatus=1 and WriteOffAmount=0",
                P("@UserId", userSession.UserId), P("@Id", m.Id ?? 0), P("@ServersId", m.ServersId)) == 0)
            {
                throw new Exception("付款记录不存在、未审核或已核销");
            }
            return true;
        }
        #endregion

        #region 核销
        /// <summary>
        /// 查询应付的付款核销记录（FormNO：运单应付/柜子费用，默认运单）
        /// </summary>
        public static List<object> QueryWriteOffWaterList(string id, string formNO)
        {
            // A non-numeric id becomes 0 through IdOf. A blank formNO defaults to the waybill
            // type, so container write-offs need "柜子" passed explicitly.
            DataTable dt = SqlHelper.Query(@"select o.Id,o.ReceiptId,r.Number,r.ServersId,s.Name ServersName,to_char(r.PaidDate,'YYYY-MM-DD') PaidDate,r.ImageUrl,o.Amount,o.CreateDate
 from T_AP_WRITEOFF o join T_AP_RECEIPT r on r.Id=o.ReceiptId left join T_AP_SERVERS s on s.Id=r.ServersId where o.PaymentId=@Id and o.FormNO=@FormNO order by o.Id",
                P("@Id", IdOf(id)), P("@FormNO", string.IsNullOrWhiteSpace(formNO) ? "运单" : formNO)).Tables[0];
            // Each row becomes a dictionary keyed by column name, with DBNull turned into null.
            return dt.Rows.Cast<DataRow>().Select(r => (object)dt.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c])).ToList();
        }

        /// <summary>
        /// 结算核销：用付款记录的余额依次核销所选已审核应付（同一服务商）的未核销金额（FormNO=柜子 时为柜子付款费用）
        /// </summary>
        public static bool BalanceWriteOff(PaymentReceiptModel m, UserSession userSession)
        {
            // Loads the receipt only if it is audited and uncancelled; Balance is the amount not
            // yet written off.
            DataTable r = SqlHelper.Query("select ServersId,Amount-WriteOffAmount Balance from T_AP_RECEIPT where Id=@Id and AuditStatus=1 and CancelStatus=0", P("@Id", m.Id ?? 0)).Tables[0];
            if (r.Rows.Count == 0 || r.Rows[0]["Balance"].ToDecimal() <= 0)
            {
                throw new Exception("付款记录未审核或没有余额");
            }
            // "柜子" selects container fees both as the payable table and as the stored write-off
            // type; any other value, including null, means waybill payables.
            bool container = m.FormNO == "柜子";
            string ids = CommonDALHelper.IdList(m.PaymentIds);
            // Candidates must be audited and belong to the receipt's server. Their open amount is
            // the base-currency amount, rounded to 2 places, minus what is already written off.
            // Container fees in 'SK' mode are excluded, and a null mode counts as 'FK'.
            DataTable dt = SqlHelper.Query(string.Format(container
                ? "select FID Id,round(FAMOUNT*isnull(FEXCHANGERATE,1),2)-FWRITEOFFAMOUNT UnWriteOff from T_SAL_CONTAINER_FEE where FID in ({0}) and FSERVIECEID=@ServersId and FAUDITSTATUS=1 and isnull(FMODE,'FK')<>'SK' order by FID"
                : "select Id,round(Amount*ExchangeRate,2)-WriteOffAmount UnWriteOff from T_AP_PAYMENT where Id in ({0}) and ServersId=@ServersId and AuditStatus=1 order by Id", ids), P("@ServersId", r.Rows[0]["ServersId"])).Tables[0];
            decimal balance = r.Rows[0]["Balance"].ToDecimal(), used = 0;
            StringBuilder sql = new StringBuilder();
            foreach (DataRow row in dt.Rows)
            {
                // Payables are filled in id order until the balance runs out. Example: a balance
                // of 100 with open amounts 60 and 70 gives 60, then min(40,70)=40; any further
                // payable gets 0 and is skipped.
                decimal amount = Math.Min(balance - used, row["UnWriteOff"].ToDecimal());
                if (amount <= 0)
                {
                    continue;
                }
                used += amount;
                // Amounts are formatted with the invariant culture so the decimal separator is
                // always '.'. The divisor is 1 only while the payable still has at least that
                // amount open; otherwise it is 0 and the division raises an error, so the
                // statement fails rather than write off more than is open.
                sql.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, container ? "update T_SAL_CONTAINER_FEE set FWRITEOFFAMOUNT=FWRITEOFFAMOUNT+{1}/(case when round(FAMOUNT*isnull(FEXCHANGERATE,1),2)-FWRITEOFFAMOUNT>={1} then 1 else 0 end) where FID={0};" : "update T_AP_PAYMENT set WriteOffAmount=WriteOffAmount+{1}/(case when round(Amount*ExchangeRate,2)-WriteOffAmount>={1} then 1 else 0 end) where Id={0};", row["Id"], amount);
                sql.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "insert into T_AP_WRITEOFF(ReceiptId,FormNO,PaymentId,Amount,CreaterId) values(@Id,@FormNO,{0},{1},@UserId);", row["Id"], amount);
            }
            if (used == 0)
            {
                throw new Exception("没有可核销的已审核应付");
            }
            // Applies the same divide-by-zero guard to the receipt: the total used must still fit
            // within its balance when the batch runs.
            sql.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "update T_AP_RECEIPT set WriteOffAmount=WriteOffAmount+{0}/(case when Amount-WriteOffAmount>={0} then 1 else 0 end) where Id=@Id;", used);
            // All payable updates, write-off rows and the receipt update are sent in one
            // ExecuteSQL call that shares @Id, @FormNO and @UserId.
            return SqlHelper.ExecuteSQL(sql.ToString(), P("@Id", m.Id), P("@FormNO", container ? "柜子" : "运单"), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 余额、流水
        /// <summary>
        /// 服务商余额：已审核付款、已审核应付（运单应付与柜子付款费用）、已核销、付款余额
        /// </summary>
        private static List<V_ServersBalanceModel> ServersBalance(string serversId, string startDate, string endDate)
        {
            // Blank dates become wide fixed bounds. The end date is advanced a day and compared
            // with "<", so that day is included.
            List<SqlParameter> parameters = new List<SqlParameter> { P("@Start", string.IsNullOrWhiteSpace(startDate) ? new DateTime(1900, 1, 1) : startDate.ToDate()),
                P("@End", string.IsNullOrWhiteSpace(endDate) ? new DateTime(9999, 1, 1) : endDate.ToDate().AddDays(1)) };
            // For each active server this totals audited, uncancelled receipts and their
            // write-offs by paid date. It also totals payables from audited waybill lines by
            // creation date, and from audited non-'SK' container fees by the container's creation
            // date, where a null date counts as now.
            StringBuilder sql = new StringBuilder(@"select * from (select s.Id::varchar Id,s.Name ServersName,
 (select isnull(sum(r.Amount),0) from T_AP_RECEIPT r where r.ServersId=s.Id and r.AuditStatus=1 and r.CancelStatus=0 and r.PaidDate>=@Start and r.PaidDate<@End) PaidAmount,
 (select isnull(sum(r.WriteOffAmount),0) from T_AP_RECEIPT r where r.ServersId=s.Id and r.AuditStatus=1 and r.CancelStatus=0 and r.PaidDate>=@Start and r.PaidDate<@End) WriteOffAmount,
 (select isnull(sum(round(p.Amount*p.ExchangeRate,2)),0) from T_AP_PAYMENT p where p.ServersId=s.Id and p.AuditStatus=1 and p.CreateDate>=@Start and p.CreateDate<@End)
 +(select isnull(sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)),0) from T_SAL_CONTAINER_FEE f join T_SAL_CONTAINER c on c.FID=f.FCONTAINERID where f.FSERVIECEID=s.Id and f.FAUDITSTATUS=1 and isnull(f.FMODE,'FK')<>'SK'
   and isnull(c.FCREATEDATE,now())>=@Start and isnull(c.FCREATEDATE,now())<@End) PayableAmount
 from T_AP_SERVERS s where s.ForbidStatus=0");
            if (!string.IsNullOrWhiteSpace(serversId)) { sql.Append(" and s.Id=@ServersId"); parameters.Add(P("@ServersId", IdOf(serversId))); }
            // Id was cast to varchar in the inner select, so the sort casts it back to int to
            // order numerically rather than as text.
            List<V_ServersBalanceModel> list = CommonDALHelper.QueryList<V_ServersBalanceModel>(sql.Append(") x order by x.Id::int").ToString(), parameters);
            // Balance is computed in memory as paid minus written off; PayableAmount does not
            // enter into it.
            list.ForEach(x => x.Balance = x.PaidAmount - x.WriteOffAmount);
            return list;
        }

        /// <summary>
        /// 根据服务Id查询服务商余额
        /// </summary>
        public static List<V_ServersBalanceModel> QueryServersBalanceV2(V_ServersBalanceModel model)
        {
            return ServersBalance(model.Id, null, null);
        }

        /// <summary>
        /// 服务商余额报表（日期区间），分页
        /// </summary>
        public static List<object> QueryServersBalanceReport(UserSession userSession, PaymentReceiptModel m, ref int count)
        {
            List<V_ServersBalanceModel> list = ServersBalance(m.ServersId > 0 ? m.ServersId.ToString() : null, m.StartDate, m.EndDate);
            count = list.Count;
            // Paging happens in memory after every server is loaded, so count is the full list
            // size. Example: page 2 with limit 10 skips 10 rows and takes the next 10.
            return (m.page > 0 && m.limit > 0 ? list.Skip((m.page - 1) * m.limit).Take(m.limit) : list).Cast<object>().ToList();
        }

        /// <summary>
        /// 资金流水：已审核付款记录为支出、其核销记录，按付款日期，分页
        /// </summary>
        public static List<PaymentReceiptModel> QueryCapitalFlow(UserSession userSession, PaymentReceiptModel m, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            m.AuditStatus = null;
            // Replace adds OutAmount (the receipt amount) and a zero InAmount by matching the
            // exact Balance column text in ReceiptSql; if that text changes, the extra columns
            // disappear without any error.
            string sql = ReceiptSql.Replace("r.Amount-r.WriteOffAmount Balance", "r.Amount-r.WriteOffAmount Balance,r.Amount OutAmount,0 InAmount")
                + " and r.CancelStatus=0 and r.AuditStatus=1" + ReceiptConditions(m, parameters) + " order by r.PaidDate,r.Id";
            // Paged appends limit/offset and reads the total from ReceiptSql's TotalCount window
            // column.
            return Paged<PaymentReceiptModel>(sql, parameters, m, ref count);
        }
        #endregion
    }
}
