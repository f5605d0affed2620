/*
 * Reads and writes receipts (T_AR_RECEIPT) with their detail lines in T_SAL_WAYBILL_R, the bank
 * accounts and bank statements they are reconciled against, and customer balance and transaction
 * views. Query methods build SQL in a StringBuilder and pass a shared parameter list through
 * CommonDALHelper.AddFilter; many public methods are thin wrappers that set FormNO, ModifierId or
 * the customer and then call QueryReceipt, AddReceipt or ModifyReceipt. A receipt's balance is its
 * amount minus its non-disabled write-off records. Auditing, de-auditing and the write-offs
 * themselves are delegated to WriteOffDALHelper, and audit status gates edits: audited receipts
 * cannot be cancelled or deleted, nor have their amount, customer or details changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 收款水单
    /// </summary>
    public static class ReceiptDALHelper
    {
        /// <summary>
        /// 查询水单
        /// </summary>
        public static List<ReceiptModel> QueryReceipt(UserSession userSession, ReceiptModel receiptModel)
        {
            // Balance comes from a correlated subquery: receipt amount minus the sum of its
            // write-offs with FDISABLESTATUS 0. Example: a 1000 receipt with active write-offs of
            // 300 and 200 and a disabled one of 100 shows Balance 500. "where 1=1" lets every
            // later filter be appended as " and ...".
            StringBuilder sql = new StringBuilder(@"select r.FID,r.FNUMBER,r.FCUSTOMERID,r.FAMOUNT,r.FPAIDDATE,r.FAUDITSTATUS,r.FCANCELSTATUS,r.FREMARKS,r.FCURRENCYID,r.FACCOUNTID,r.FSERIALNUMBER,r.FFORMNO,r.FCOMPANYID,r.FCREATEDATE,c.FNAME CustomerName,
                r.FAMOUNT-(select isnull(sum(o.FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS o where o.FRECEIPTID=r.FID and o.FDISABLESTATUS=0) Balance
                from T_AR_RECEIPT r left join T_BD_CUSTOMER c on c.FID=r.FCUSTOMERID where 1=1");
            // A null or non-positive Id adds no condition; a positive one is formatted straight
            // into the SQL as a number.
            if (receiptModel.Id > 0) sql.AppendFormat(" and r.FID={0}", receiptModel.Id);
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "r.FCUSTOMERID", receiptModel.CustomerId);
            CommonDALHelper.AddFilter(sql, parameters, "r.FSERIALNUMBER", receiptModel.SerialNumber);
            CommonDALHelper.AddFilter(sql, parameters, "r.FFORMNO", receiptModel.FormNO);
            // AuditStatus arrives as text; a blank value passes null, anything else is converted
            // with ToInt.
            CommonDALHelper.AddFilter(sql, parameters, "r.FAUDITSTATUS", string.IsNullOrWhiteSpace(receiptModel.AuditStatus) ? null : (object)receiptModel.AuditStatus.ToInt());
            CommonDALHelper.AddFilter(sql, parameters, "c.FSALERID", receiptModel.SaleerId);
            // Keywords are matched against the receipt number with the like operator.
            CommonDALHelper.AddFilter(sql, parameters, "r.FNUMBER", receiptModel.Keywords, "like");
            // Dates are read with DateTime.Parse, so text that cannot be parsed throws.
            CommonDALHelper.AddFilter(sql, parameters, "r.FPAIDDATE", string.IsNullOrWhiteSpace(receiptModel.BegDate) ? null : (object)DateTime.Parse(receiptModel.BegDate), ">=");
            // The end date is made exclusive by adding a day: an end date of day D becomes "<
            // D+1", which keeps every time of day on D.
            CommonDALHelper.AddFilter(sql, parameters, "r.FPAIDDATE", string.IsNullOrWhiteSpace(receiptModel.EndDate) ? null : (object)DateTime.Parse(receiptModel.EndDate).AddDays(1), "<");
            sql.Append(" order by r.FID desc");
            return CommonDALHelper.QueryList<ReceiptModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 查询未禁用的收款银行账户（可按 Id 或逗号分隔的 Ids）
        /// </summary>
        public static List<BankAccountModel> QueryBankAccount(BankAccountModel bankAccountModel, UserSession userSession)
        {
            // Forbidden accounts are excluded; columns are aliased to the model's property names.
            StringBuilder sql = new StringBuilder("select FID Id,FBANKNAME BankName,FACCOUNTNAME AccountName,FACCOUNT Account,FSWIFTCODE SwiftCode from T_BD_BANKACCOUNT where FFORBIDSTATUS=0");
            if (bankAccountModel.Id > 0) sql.AppendFormat(" and FID={0}", bankAccountModel.Id);
            // Ids is handed to IdList as a one-element array and the result is placed inside the
            // in (...) clause.
            if (bankAccountModel.Ids != null) sql.AppendFormat(" and FID in ({0})", CommonDALHelper.IdList(new[] { bankAccountModel.Ids }));
            sql.Append(" order by FID");
            return Transformation.DataTableToList<BankAccountModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 新增水单及其明细，返回新水单Id；未给单号时按 SK+日期+Id 编号
        /// </summary>
        public static bool AddReceipt(ReceiptModel receiptModel, out long newReceiptId)
        {
            // With no amount given, it is the sum of the detail amounts, missing ones counting as
            // 0: lines of 300, null and 200 give 500.
            if (receiptModel.Amount == null && receiptModel.WaterList != null)
            {
                receiptModel.Amount = receiptModel.WaterList.Sum(w => w.Amount ?? 0);
            }
            // Zero or negative totals are rejected before anything is written.
            if (receiptModel.Amount == null || receiptModel.Amount <= 0)
            {
                throw new Exception("收款金额必须大于0");
            }
            // Only the listed properties are inserted; Insert returns the FID of the new row.
            newReceiptId = CommonDALHelper.Insert("T_AR_RECEIPT", "FID", receiptModel, "Number", "CustomerId", "Amount", "PaidDate", "Remarks", "CompanyId", "CreaterId",
                "CurrencyId", "AccountId", "SerialNumber", "FormNO", "PayType", "ExchangeRate");
            // Numbering needs the new FID, so it runs after the insert: a receipt inserted without
            // a number and given FID 57 becomes "SK" plus today's date as YYYYMMDD plus "57". A
            // number supplied by the caller is kept.
            SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FNUMBER='SK'||to_char(now(),'YYYYMMDD')||FID where FID=@Id and isnull(FNUMBER,'')=''", new SqlParameter("@Id", newReceiptId));
            SaveWaterList(newReceiptId, receiptModel.WaterList);
            return newReceiptId > 0;
        }

        /// <summary>
        /// 保存水单明细（先删后加）
        /// </summary>
        private static void SaveWaterList(long receiptId, List<WaterListModel> waterList)
        {
            // A null list leaves existing details untouched, while an empty list deletes them all.
            if (waterList == null)
            {
                return;
            }
            // Everything runs as one batch: the delete, then one insert per line, with parameter
            // names suffixed by the line index (@W0, @R0, @A0, @W1, ...) so they stay distinct.
            StringBuilder sql = new StringBuilder("delete from T_SAL_WAYBILL_R where FRECEIPTID=@Id;");
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", receiptId) };
            for (int i = 0; i < waterList.Count; i++)
            {
                sql.AppendFormat("insert into T_SAL_WAYBILL_R(FRECEIPTID,FWAYBILLID,FRECEIVABLEID,FAMOUNT) values(@Id,@W{0},@R{0},@A{0});", i);
                parameters.Add(new SqlParameter("@W" + i, (object)waterList[i].WayBillId ?? DBNull.Value));
                parameters.Add(new SqlParameter("@R" + i, (object)waterList[i].ReceivableId ?? DBNull.Value));
                parameters.Add(new SqlParameter("@A" + i, (object)waterList[i].Amount ?? DBNull.Value));
            }
            SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// 修改水单（只改传入的字段；已审核的水单不能修改金额、客户和明细）
        /// </summary>
        public static bool ModifyReceipt(ReceiptModel receiptModel)
        {
            // The stored row is needed for the audit check, the customer comparison and its Id.
            ReceiptModel old = QueryReceipt(null, new ReceiptModel { Id = receiptModel.Id }).FirstOrDefault();
            if (old == null)
            {
                throw new Exception("水单不存在");
            }
            // On an audited receipt, sending the same CustomerId as stored is allowed, as are
            // changes to date, remarks, currency and account.
            if (old.AuditStatus == "1" && (receiptModel.Amount != null || receiptModel.WaterList != null || (receiptModel.CustomerId != null && receiptModel.CustomerId != old.CustomerId)))
            {
                throw new Exception("水单已审核，不能修改");
            }
            // Reflection keeps only the properties whose value is not null, so an omitted field
            // stays as stored; each name here must exist on ReceiptModel, or GetProperty returns
            // null and the lambda throws.
            string[] columns = new[] { "Amount", "PaidDate", "Remarks", "CustomerId", "CurrencyId", "AccountId", "ModifierId", "ModifyDate" }
                .Where(c => typeof(ReceiptModel).GetProperty(c).GetValue(receiptModel, null) != null).ToArray();
            // With no columns to change the header counts as a success, and the details below are
            // still saved.
            bool success = columns.Length == 0 || CommonDALHelper.Update("T_AR_RECEIPT", "FID", receiptModel.Id, receiptModel, columns);
            SaveWaterList(old.Id.Value, receiptModel.WaterList);
            return success;
        }

        /// <summary>
        /// 水单及余额（水单金额减有效核销）
        /// </summary>
        public static List<ReceiptModel> QueryReceiptV2(UserSession userSession, ReceiptModel receiptModel)
        {
            // Cancelled receipts (CancelStatus "1") are removed in memory after the full query.
            return QueryReceipt(userSession, receiptModel).Where(r => r.CancelStatus != "1").ToList();
        }

        /// <summary>
        /// 资金流水：已审核水单（收入）与有效核销（支出），按时间排，附变动后余额
        /// </summary>
        public static List<ReceiptModel> QueryCapitalFlow(UserSession userSession, ReceiptModel receiptModel, out int totalCount)
        {
            // Unions audited, non-cancelled receipts as positive amounts (Seq 0, dated by audit
            // date, else paid date) with active write-offs as negative amounts (Seq 1). The
            // windowed sum gives a running balance per customer in date order, with a receipt
            // before a write-off at the same time. Example: +1000 then -300 gives balances 1000
            // and 700. Write-offs on a waybill show its number, others their source id as text.
            string sql = @"select t.*,sum(t.FAMOUNT) over (partition by t.FCUSTOMERID order by t.FPAIDDATE,t.Seq,t.FID) Balance,c.FNAME CustomerName from (
                select r.FID,r.FNUMBER,r.FCUSTOMERID,r.FAMOUNT,isnull(r.FAUDITDATE,r.FPAIDDATE) FPAIDDATE,'充值' FREMARKS,0 Seq from T_AR_RECEIPT r where r.FAUDITSTATUS=1 and r.FCANCELSTATUS=0
                union all
                select o.FID,isnull(w.FNUMBER,o.FSRCID::varchar),o.FCUSTOMERID,-o.FWRITEOFFAMOUNT,o.FCREATEDATE,o.FWRITEOFFTYPE,1 from T_AR_WRITEOFFRECORDS o left join T_SAL_WAYBILL w on w.FID=o.FSRCID and o.FSRCTYPE='T_SAL_WAYBILL' where o.FDISABLESTATUS=0
                ) t left join T_BD_CUSTOMER c on c.FID=t.FCUSTOMERID where 1=1";
            StringBuilder where = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(where, parameters, "t.FCUSTOMERID", receiptModel.CustomerId);
            CommonDALHelper.AddFilter(where, parameters, "c.FSALERID", receiptModel.SaleerId);
            // The rows come back newest first, but Balance was summed in ascending order, so each
            // row still shows the balance just after that movement.
            List<ReceiptModel> list = CommonDALHelper.QueryList<ReceiptModel>(sql + where + " order by FPAIDDATE desc,Seq desc,FID desc", parameters);
            // totalCount is taken before paging, and paging happens in memory: page 2 with limit
            // 20 skips 20 and takes 20; without a positive page and limit the whole list is
            // returned.
            totalCount = list.Count;
            return receiptModel.page > 0 && receiptModel.limit > 0 ? list.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit).ToList() : list;
        }

        /// <summary>
        /// 客户余额报表
        /// </summary>
        public static List<object> QueryCustomerBalanceReport(UserSession userSession, ReceiptModel receiptModel, out int totalCount)
        {
            // The customer id is passed as a string, or null when none was given.
            List<V_CustomerBalanceModel> list = CustomerDALHelper.QueryCustomerBalance(new V_CustomerBalanceModel { Id = receiptModel.CustomerId == null ? null : receiptModel.CustomerId.ToString(), CurrencyId = receiptModel.CurrencyId, Keywords = receiptModel.Keywords });
            if (receiptModel.SaleerId != null)
            {
                // The salesman filter is applied in memory by matching that salesman's customer
                // ids, compared as strings.
                HashSet<string> ids = new HashSet<string>(SqlHelper.Query("select FID from T_BD_CUSTOMER where FSALERID=@Id", new SqlParameter("@Id", receiptModel.SaleerId)).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()));
                list = list.Where(b => ids.Contains(b.Id)).ToList();
            }
            totalCount = list.Count;
            // Counted, then paged the same way as QueryCapitalFlow, and returned as plain objects.
            return (receiptModel.page > 0 && receiptModel.limit > 0 ? list.Skip((receiptModel.page - 1) * receiptModel.limit).Take(receiptModel.limit) : list).Cast<object>().ToList();
        }

        /// <summary>
        /// 水单明细（所付运单/应收单）
        /// </summary>
        public static List<WaterListModel> QueryWaterList(string receiptId, string formNO)
        {
            // The inner join keeps only lines whose receipt exists; the waybill join is left, so
            // receivable lines show no waybill number.
            StringBuilder sql = new StringBuilder(@"select d.FID,d.FRECEIPTID,r.FNUMBER,d.FWAYBILLID,w.FNUMBER WayBillNumber,d.FRECEIVABLEID,r.FCUSTOMERID,d.FAMOUNT
                from T_SAL_WAYBILL_R d join T_AR_RECEIPT r on r.FID=d.FRECEIPTID left join T_SAL_WAYBILL w on w.FID=d.FWAYBILLID where d.FRECEIPTID=@Id");
            // receiptId is converted with ToLong before binding.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", receiptId.ToLong()) };
            // formNO further restricts the lines to receipts of that form type.
            CommonDALHelper.AddFilter(sql, parameters, "r.FFORMNO", formNO);
            sql.Append(" order by d.FID");
            return CommonDALHelper.QueryList<WaterListModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 水单的核销记录
        /// </summary>
        public static List<object> QueryWriteOffWaterList(string receiptId, string formNO)
        {
            // Write-off records are looked up by receipt id through WriteOffDALHelper.
            return WriteOffDALHelper.QueryWriteOffRecords(null, new V_WriteOffRecordsModel { ReceiptId = receiptId.ToLong() }).Cast<object>().ToList();
        }

        /// <summary>
        /// 作废/反作废水单（已审核的不能作废）
        /// </summary>
        public static bool CancelReceipt(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // The same id list is used for the audit check and the update.
            string ids = CommonDALHelper.IdList(new[] { forbiddenModel.Ids });
            // If any one receipt in the list is audited, none of them is changed.
            if (SqlHelper.Query(string.Format("select 1 from T_AR_RECEIPT where FID in ({0}) and FAUDITSTATUS=1", ids)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("已审核的水单不能作废，请先反审核");
            }
            // ForbidStatus is written to FCANCELSTATUS, so the same method cancels or restores;
            // true when at least one row changed.
            return SqlHelper.ExecuteSQL(string.Format("update T_AR_RECEIPT set FCANCELSTATUS=@Status,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", ids),
                new SqlParameter("@Status", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 删除未审核的水单（客户端只能删自己的）
        /// </summary>
        public static bool DeleteReceipt(ReceiptModel receiptModel)
        {
            // Details are deleted first, selected by the same conditions as the header, so an
            // audited receipt or another customer's receipt keeps both header and lines. A
            // CustomerId of 0 or null removes the customer restriction.
            return SqlHelper.ExecuteSQL("delete from T_SAL_WAYBILL_R where FRECEIPTID in (select FID from T_AR_RECEIPT where FID=@Id and FAUDITSTATUS=0 and (@CustomerId=0 or FCUSTOMERID=@CustomerId));delete from T_AR_RECEIPT where FID=@Id and FAUDITSTATUS=0 and (@CustomerId=0 or FCUSTOMERID=@CustomerId);",
                new SqlParameter("@Id", receiptModel.Id ?? 0), new SqlParameter("@CustomerId", receiptModel.CustomerId ?? 0)) > 0;
        }

        /// <summary>
        /// 客户交易记录：充值（已审核水单）与核销
        /// </summary>
        public static List<TransactionRecordsModel> QueryTransactionRecords(TransactionRecordsModel transactionRecords)
        {
            // Same two sources as QueryCapitalFlow, for one customer and without a running
            // balance; a null CustomerId is sent as 0.
            return CommonDALHelper.QueryList<TransactionRecordsModel>(@"select * from (
                select FNUMBER Number,'充值' Type,FAMOUNT Amount,isnull(FAUDITDATE,FPAIDDATE) CreateDate,FREMARKS Remarks from T_AR_RECEIPT where FCUSTOMERID=@Id and FAUDITSTATUS=1 and FCANCELSTATUS=0
                union all
                select isnull(w.FNUMBER,o.FSRCID::varchar),o.FWRITEOFFTYPE,-o.FWRITEOFFAMOUNT,o.FCREATEDATE,null from T_AR_WRITEOFFRECORDS o left join T_SAL_WAYBILL w on w.FID=o.FSRCID and o.FSRCTYPE='T_SAL_WAYBILL' where o.FCUSTOMERID=@Id and o.FDISABLESTATUS=0
                ) t order by CreateDate desc", new List<SqlParameter> { new SqlParameter("@Id", transactionRecords.CustomerId ?? 0) });
        }

        /// <summary>
        /// 代理收款的水单
        /// </summary>
        public static List<ReceiptModel> QueryAgentReceipt(UserSession userSession, ReceiptModel receiptModel)
        {
            // Overwrites any FormNO the caller sent.
            receiptModel.FormNO = "代理收款";
            return QueryReceipt(userSession, receiptModel);
        }

        /// <summary>
        /// 新增银行账户
        /// </summary>
        public static bool AddBankAccount(BankAccountModel bankAccountModel)
        {
            // Only the listed properties are inserted; true when a new id comes back.
            return CommonDALHelper.Insert("T_BD_BANKACCOUNT", "FID", bankAccountModel, "BankName", "AccountName", "Account", "SwiftCode", "CreaterId") > 0;
        }

        /// <summary>
        /// 修改银行账户
        /// </summary>
        public static bool ModifyBankAccount(BankAccountModel bankAccountModel)
        {
            // Only the listed columns are written, keyed by the model's Id.
            return CommonDALHelper.Update("T_BD_BANKACCOUNT", "FID", bankAccountModel.Id, bankAccountModel, "BankName", "AccountName", "Account", "SwiftCode", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 删除银行账户（有关联水单的不可删除）
        /// </summary>
        public static bool DeleteBankAccount(BatchOperateById batchOperateById)
        {
            // If any id in the list is used by a receipt, nothing is deleted and false is returned
            // without an error.
            string ids = CommonDALHelper.IdList(batchOperateById.IdCollection);
            if (SqlHelper.Query(string.Format("select 1 from T_AR_RECEIPT where FACCOUNTID in ({0})", ids)).Tables[0].Rows.Count > 0)
            {
                return false;
            }
            return SqlHelper.ExecuteSQL(string.Format("delete from T_BD_BANKACCOUNT where FID in ({0})", ids)) > 0;
        }

        /// <summary>
        /// 新增银行流水
        /// </summary>
        public static bool AddBankAccountStatement(BankAccountStatementModel model)
        {
            // After the insert, a linked receipt marks every statement with that FRECEIPTID as
            // reconciled; with no receipt, the insert alone decides the result.
            return CommonDALHelper.Insert("T_BD_BANKACCOUNTSTATEMENT", "FID", model, "AccountId", "TradeDate", "Amount", "Summary", "ReceiptId", "CreaterId") > 0
                && (model.ReceiptId == null || SqlHelper.ExecuteSQL("update T_BD_BANKACCOUNTSTATEMENT set FRECONCILIATIONSTATUS=1 where FRECEIPTID=@Id", new SqlParameter("@Id", model.ReceiptId)) > 0);
        }

        /// <summary>
        /// 修改银行流水（给水单即对账）
        /// </summary>
        public static bool ModifyBankAccountStatement(BankAccountStatementModel model)
        {
            // Reconciliation status follows ReceiptId: linking a receipt reconciles, clearing it
            // unreconciles.
            model.ReconciliationStatus = model.ReceiptId == null ? 0 : 1;
            return CommonDALHelper.Update("T_BD_BANKACCOUNTSTATEMENT", "FID", model.Id, model, "AccountId", "TradeDate", "Amount", "Summary", "ReceiptId", "ReconciliationStatus", "ModifierId", "ModifyDate");
        }

        /// <summary>
        /// 删除银行流水（已对账的不可删除）
        /// </summary>
        public static bool DeleteBankAccountStatement(BatchOperateById batchOperateById)
        {
            // Reconciled statements in the list are skipped without error; true if at least one
            // row was deleted.
            return SqlHelper.ExecuteSQL(string.Format("delete from T_BD_BANKACCOUNTSTATEMENT where FID in ({0}) and FRECONCILIATIONSTATUS=0", CommonDALHelper.IdList(batchOperateById.IdCollection))) > 0;
        }

        /// <summary>
        /// 取消对账
        /// </summary>
        public static bool CancelReconciliation(UserSession userSession, BatchOperateById batchOperateById)
        {
            // Only reconciled statements change, and their receipt link is cleared.
            return SqlHelper.ExecuteSQL(string.Format("update T_BD_BANKACCOUNTSTATEMENT set FRECEIPTID=null,FRECONCILIATIONSTATUS=0,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0}) and FRECONCILIATIONSTATUS=1",
                CommonDALHelper.IdList(batchOperateById.IdCollection)), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 查询银行流水
        /// </summary>
        public static List<BankAccountStatementModel> QueryBankAccountStatement(BankAccountStatementModel model, UserSession userSession)
        {
            // Keywords match the summary with like; newest trade date first, then highest id.
            StringBuilder sql = new StringBuilder("select s.*,b.FBANKNAME BankName from T_BD_BANKACCOUNTSTATEMENT s left join T_BD_BANKACCOUNT b on b.FID=s.FACCOUNTID where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "s.FID", model.Id);
            CommonDALHelper.AddFilter(sql, parameters, "s.FACCOUNTID", model.AccountId);
            CommonDALHelper.AddFilter(sql, parameters, "s.FRECONCILIATIONSTATUS", model.ReconciliationStatus);
            CommonDALHelper.AddFilter(sql, parameters, "s.FSUMMARY", model.Keywords, "like");
            sql.Append(" order by s.FTRADEDATE desc,s.FID desc");
            return CommonDALHelper.QueryList<BankAccountStatementModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 新增收款单（明细为应收单）
        /// </summary>
        public static bool AddReceiptReceivable(ReceiptModel receiptModel, UserSession userSession)
        {
            long id;
            // Marks the receipt as a collection form; the new id is discarded.
            receiptModel.FormNO = "收款单";
            return AddReceipt(receiptModel, out id);
        }

        /// <summary>
        /// 修改收款单
        /// </summary>
        public static bool ModifyReceiptReceivable(ReceiptModel receiptModel, UserSession userSession)
        {
            // The logged-in user is recorded as modifier, which also puts ModifierId among the
            // columns ModifyReceipt writes.
            receiptModel.ModifierId = userSession.UserId;
            return ModifyReceipt(receiptModel);
        }

        /// <summary>
        /// 查询收款单
        /// </summary>
        public static List<ReceiptModel> QueryReceiptReceivable(UserSession userSession, ReceiptModel receiptModel)
        {
            receiptModel.FormNO = "收款单";
            return QueryReceipt(userSession, receiptModel);
        }

        /// <summary>
        /// 审核收款单：核销其明细的应收单
        /// </summary>
        public static bool AuditReceiptReceivable(ReceiptModel receiptModel, UserSession userSession)
        {
            return WriteOffDALHelper.AuditReceipt(userSession, receiptModel);
        }

        /// <summary>
        /// 反审核收款单：作废其核销
        /// </summary>
        public static bool DeAuditReceiptReceivable(UserSession userSession, ReceiptModel receiptModel)
        {
            return WriteOffDALHelper.DeAuditReceipt(userSession, receiptModel);
        }

        /// <summary>
        /// 客户反审核自己的收款单
        /// </summary>
        public static bool Customer_DeAuditReceiptReceivable(UserSession userSession, ReceiptModel receiptModel)
        {
            // Ownership check before de-auditing: the receipt must exist and the given CustomerId
            // must be present and equal to its customer.
            ReceiptModel old = QueryReceipt(userSession, new ReceiptModel { Id = receiptModel.Id }).FirstOrDefault();
            if (old == null || receiptModel.CustomerId == null || old.CustomerId != receiptModel.CustomerId)
            {
                throw new Exception("收款单不属于该客户");
            }
            return WriteOffDALHelper.DeAuditReceipt(userSession, receiptModel);
        }

        /// <summary>
        /// 余额核销：用客户余额核销明细中的运单/应收单
        /// </summary>
        public static bool BalanceWriteOff(ReceiptModel receiptModel, UserSession userSession)
        {
            // A customer and at least one line are required.
            if (receiptModel.CustomerId == null || receiptModel.WaterList == null || receiptModel.WaterList.Count == 0)
            {
                throw new Exception("请选择客户和要核销的单据");
            }
            // The balance is checked once against the total of all lines.
            decimal balance = WriteOffDALHelper.CustomerBalance(receiptModel.CustomerId, false);
            decimal total = receiptModel.WaterList.Sum(w => w.Amount ?? 0);
            // Example: balance 500 against lines of 300 and 250 (total 550) fails with a message
            // showing both amounts to two decimals.
            if (total <= 0 || balance < total)
            {
                throw new Exception(string.Format("客户余额{0}不足以核销{1}", balance.ToString("0.00"), total.ToString("0.00")));
            }
            foreach (WaterListModel water in receiptModel.WaterList)
            {
                // A line with a WayBillId writes off that waybill, otherwise its receivable (id 0
                // when neither is set); each line is written off by its own call.
                WriteOffDALHelper.WriteOff(water.WayBillId != null ? "T_SAL_WAYBILL" : "T_AR_RECEIVABLE", water.WayBillId ?? water.ReceivableId ?? 0, receiptModel.CustomerId.Value, water.Amount ?? 0, null, "余额核销", userSession.UserId);
            }
            return true;
        }

        /// <summary>
        /// 客户端余额核销：客户为登录的客户
        /// </summary>
        public static bool BalanceWriteOffWithClient(ReceiptModel receiptModel, UserSession userSession)
        {
            // The logged-in user's id is used as the customer, replacing any CustomerId sent by
            // the client.
            receiptModel.CustomerId = userSession.UserId;
            return BalanceWriteOff(receiptModel, userSession);
        }
    }
}
