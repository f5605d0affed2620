/*
 * Queries, creates, edits, deletes and un-confirms customer statements in T_AR_STATEMENT. Deleting
 * a statement also deletes its rows in T_AR_STATEMENTRECEIVABLE. WriteOffStatus.Verified acts as a
 * lock: a row with that status cannot be edited or deleted until CancelReconciliation returns it
 * to ToBeVerified. Both batch operations pass their ids through IdList, which keeps only numeric
 * entries and throws when none remain.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 客户对账单
    /// </summary>
    public static class CustomerStatementDALHelper
    {
        /// <summary>
        /// 查询客户对账单（userSession 为空时为外部客户调用）
        /// </summary>
        public static List<CustomerStatementModel> QueryCustomerStatement(CustomerStatementModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder sql = new StringBuilder(@"select s.FID Id,s.FNUMBER Number,s.FCUSTOMERID CustomerId,c.FNAME CustomerName,s.FBANKACCOUNTID BankAccountId,s.FAMOUNT Amount,
 s.FSTATUS Status,s.FREMARKS Remarks,s.FCREATERID CreaterId,to_char(s.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate,s.FMODIFIERID ModifierId,to_char(s.FMODIFYDATE,'YYYY-MM-DD HH24:MI:SS') ModifyDate
 from T_AR_STATEMENT s left join T_BD_CUSTOMER c on c.FID=s.FCUSTOMERID where 1=1");
            // The base query ends in "where 1=1", so each optional filter can append its own " and
            // ..." clause in any order; a model with no filters set returns every statement.
            if (model.Id > 0) { sql.Append(" and s.FID=@Id"); parameters.Add(P("@Id", model.Id)); }
            if (model.CustomerId > 0) { sql.Append(" and s.FCUSTOMERID=@CustomerId"); parameters.Add(P("@CustomerId", model.CustomerId)); }
            // Number is a substring match: a trimmed input "123" becomes the pattern %123%.
            if (!string.IsNullOrWhiteSpace(model.Number)) { sql.Append(" and s.FNUMBER like @Number"); parameters.Add(P("@Number", "%" + model.Number.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.Status)) { sql.Append(" and s.FSTATUS=@Status"); parameters.Add(P("@Status", model.Status)); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { sql.Append(" and s.FCREATEDATE>=@StartDate::timestamp"); parameters.Add(P("@StartDate", model.StartDate)); }
            // Adding one day to EndDate and comparing with "<" includes the whole end day, up to
            // just before the next midnight.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { sql.Append(" and s.FCREATEDATE<@EndDate::timestamp + interval '1 day'"); parameters.Add(P("@EndDate", model.EndDate)); }
            sql.Append(" order by s.FID desc");
            return Transformation.DataTableToList<CustomerStatementModel>(SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 新增客户对账单（待确认），单号 DZ+日期+序号
        /// </summary>
        public static bool AddCustomerStatement(CustomerStatementModel model)
        {
            // A CustomerId of null or ≤ 0 fails this check and throws before anything is written.
            if (!(model.CustomerId > 0)) throw new Exception("请选择客户");
            // New rows start as ToBeVerified and get their number in a second statement: 'DZ' plus
            // today's YYYYMMDD plus FID left-padded to six digits, so FID 42 ends in 000042. The
            // update touches every row whose FNUMBER is still null, not only the new one.
            return SqlHelper.ExecuteSQL(@"insert into T_AR_STATEMENT(FCUSTOMERID,FBANKACCOUNTID,FAMOUNT,FREMARKS,FSTATUS,FCREATERID,FCREATEDATE) values(@CustomerId,@BankAccountId,@Amount,@Remarks,@Status,@CreaterId,now());
 update T_AR_STATEMENT set FNUMBER='DZ'||to_char(now(),'YYYYMMDD')||lpad(FID::text,6,'0') where FNUMBER is null;",
                P("@CustomerId", model.CustomerId), P("@BankAccountId", model.BankAccountId), P("@Amount", model.Amount ?? 0), P("@Remarks", model.Remarks),
                P("@Status", WriteOffStatus.ToBeVerified), P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改客户对账单（已确认的不能改）
        /// </summary>
        public static bool ModifyCustomerStatement(CustomerStatementModel model)
        {
            // coalesce keeps the stored value when a parameter arrives as SQL NULL.
            // coalesce(FSTATUS,'') makes a null status count as "not verified", so such rows can
            // still be edited; verified rows match nothing and the method returns false.
            return SqlHelper.ExecuteSQL(@"update T_AR_STATEMENT set FBANKACCOUNTID=coalesce(@BankAccountId,FBANKACCOUNTID),FAMOUNT=coalesce(@Amount,FAMOUNT),FREMARKS=coalesce(@Remarks,FREMARKS),
 FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id and coalesce(FSTATUS,'')<>@Verified",
                P("@BankAccountId", model.BankAccountId), P("@Amount", model.Amount), P("@Remarks", model.Remarks), P("@ModifierId", model.ModifierId),
                P("@Id", model.Id ?? 0), P("@Verified", WriteOffStatus.Verified)) > 0;
        }

        /// <summary>
        /// 删除客户对账单（已确认的不删），并释放所含应收
        /// </summary>
        public static bool DeleteCustomerStatement(BatchOperateById batchOperateById)
        {
            string ids = IdList(batchOperateById);
            // Receivable links are deleted first because their subquery selects statement ids from
            // T_AR_STATEMENT; deleting the statements first would leave that subquery empty. Both
            // statements skip verified statements.
            return SqlHelper.ExecuteSQL(string.Format(@"delete from T_AR_STATEMENTRECEIVABLE where FSTATEMENTID in (select FID from T_AR_STATEMENT where FID in ({0}) and coalesce(FSTATUS,'')<>@Verified);
 delete from T_AR_STATEMENT where FID in ({0}) and coalesce(FSTATUS,'')<>@Verified;", ids), P("@Verified", WriteOffStatus.Verified)) > 0;
        }

        /// <summary>
        /// 取消对账：已确认的对账单退回待确认
        /// </summary>
        public static bool CancelReconciliation(UserSession userSession, BatchOperateById batchOperateById)
        {
            string ids = IdList(batchOperateById);
            // Only statements that are currently Verified change. Their verifier and verify date
            // are cleared and the caller is recorded as modifier.
            return SqlHelper.ExecuteSQL(string.Format(@"update T_AR_STATEMENT set FSTATUS=@ToBeVerified,FVERIFIERID=null,FVERIFYDATE=null,FMODIFIERID=@UserId,FMODIFYDATE=now()
 where FID in ({0}) and FSTATUS=@Verified", ids), P("@ToBeVerified", WriteOffStatus.ToBeVerified), P("@Verified", WriteOffStatus.Verified), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// Builds the comma list placed inside "in (...)". Only entries that parse as long are
        /// kept, for example ["12","x","34"] gives "12,34". A null or all-invalid collection throws
        /// "请选择对账单".
        /// </summary>
        private static string IdList(BatchOperateById batchOperateById)
        {
            string ids = string.Join(",", (batchOperateById.IdCollection ?? new List<string>()).Where(i => long.TryParse(i, out long n)));
            if (ids == "") throw new Exception("请选择对账单");
            return ids;
        }
    }
}
