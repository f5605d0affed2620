/*
 * Keeps customer receivables and payments in step. A customer's balance is always the approved,
 * non-cancelled receipts minus the active write-off records, with credit optionally added. Payable
 * finds what is still open on a waybill or receivable and checks its lock and owner. WriteOff
 * inserts a write-off record and raises the document's written-off amount, and CancelRecords
 * disables records and subtracts them back. Receipt audit, manual and coupon write-offs and agency
 * collection all build on these. When a later step fails, earlier steps are undone by calling the
 * reverse operation. The file also handles customer credit lines and expenditure records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 核销
    /// </summary>
    public static class WriteOffDALHelper
    {
        /// <summary>
        /// 出库核价：运单应收（实付，为空时取应收合计）未核销的部分，用客户已审核未作废的水单余额（水单合计减有效核销）核销；余额不足时报错
        /// </summary>
        public static bool CheckAndWriteOffWayBillExpenses(UserSession userSession, WayBillModel wayBillModel)
        {
            // Open amount is the actual payment (or the total when that is null) minus what is
            // already written off. For example, total 500, actual null and 200 written off gives
            // 300. The balance is computed for the fee row's own customer.
            DataTable dt = SqlHelper.Query(@"select f.FCUSTOMERID,isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT)-isnull(f.FWRITEOFFAMOUNT,0) Amount,
                (select isnull(sum(r.FAMOUNT),0) from T_AR_RECEIPT r where r.FCUSTOMERID=f.FCUSTOMERID and r.FAUDITSTATUS=1 and r.FCANCELSTATUS=0)
                -(select isnull(sum(o.FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS o where o.FCUSTOMERID=f.FCUSTOMERID and o.FDISABLESTATUS=0) Balance
                from T_SAL_WAYBILL_FEE f where f.FWAYBILLID=@Id", new SqlParameter("@Id", wayBillModel.Id ?? 0)).Tables[0];
            // No fee row means the waybill has nothing to charge.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单未设置应收");
            }
            decimal amount = dt.Rows[0]["Amount"].ToDecimal();
            decimal balance = dt.Rows[0]["Balance"].ToDecimal();
            // An open amount of zero or less is treated as already written off.
            if (amount <= 0)
            {
                throw new Exception("运单已核销");
            }
            // The whole open amount must be covered, with no partial write-off here; a balance of
            // 250 against 300 throws.
            if (balance < amount)
            {
                throw new Exception(string.Format("客户余额{0}不足以核销{1}", balance.ToString("0.00"), amount.ToString("0.00")));
            }
            // Three statements run in one call. They insert a record with no receipt link, mark
            // the fee row written off and paid (keeping any existing payment date), and mirror the
            // amount onto the waybill.
            return SqlHelper.ExecuteSQL(@"insert into T_AR_WRITEOFFRECORDS(FSRCID,FSRCTYPE,FCUSTOMERID,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FCREATERID) values(@Id,'T_SAL_WAYBILL',@CustomerId,@Amount,'出库核价',@UserId);
                update T_SAL_WAYBILL_FEE set FWRITEOFFSTATUS=1,FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount,FWRITEOFFDATE=getdate(),FPAYMENTSTATUS='已付款',FPAYMENTDATE=isnull(FPAYMENTDATE,getdate()) where FWAYBILLID=@Id;
                update T_SAL_WAYBILL set FWRITEOFFSTATUS=1,FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount where FID=@Id;",
                new SqlParameter("@Id", wayBillModel.Id ?? 0), new SqlParameter("@CustomerId", dt.Rows[0]["FCUSTOMERID"]), new SqlParameter("@Amount", amount),
                new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 客户余额：已审核未作废水单减有效核销（可加有效授信额度）
        /// </summary>
        internal static decimal CustomerBalance(long? customerId, bool withCredit)
        {
            // Credit is added only when withCredit is set. For example, receipts 1000, write-offs
            // 700 and credit 500 give 300 without credit or 800 with it.
            return SqlHelper.Query(@"select (select isnull(sum(FAMOUNT),0) from T_AR_RECEIPT where FCUSTOMERID=@Id and FAUDITSTATUS=1 and FCANCELSTATUS=0)
                -(select isnull(sum(FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS where FCUSTOMERID=@Id and FDISABLESTATUS=0)
                +(case when @Credit=1 then (select isnull(sum(FAMOUNT),0) from T_AR_CUSTOMERCREDIT where FCUSTOMERID=@Id and FCANCELSTATUS=0) else 0 end)",
                new SqlParameter("@Id", customerId ?? 0), new SqlParameter("@Credit", withCredit ? 1 : 0)).Tables[0].Rows[0][0].ToDecimal();
        }

        /// <summary>
        /// 运单（T_SAL_WAYBILL）或应收单（T_AR_RECEIVABLE）未核销金额；锁定的运单、不属于该客户的单据报错
        /// </summary>
        internal static decimal Payable(string srcType, long srcId, ref long? customerId)
        {
            // A receivable is found only when approved. It has no lock, so 0 is selected, and its
            // id as text stands in for the number in messages.
            DataTable dt = SqlHelper.Query(srcType == "T_SAL_WAYBILL"
                ? "select isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT)-isnull(f.FWRITEOFFAMOUNT,0) Amount,w.FLOCKSTATUS,w.FCUSTOMERID,w.FNUMBER from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID where w.FID=@Id"
                : "select FAMOUNT-isnull(FWRITEOFFAMOUNT,0) Amount,0 FLOCKSTATUS,FCUSTOMERID,FID::varchar FNUMBER from T_AR_RECEIVABLE where FID=@Id and FAUDITSTATUS=1", new SqlParameter("@Id", srcId)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception(string.Format("单据{0}不存在或未设置应收", srcId));
            }
            DataRow row = dt.Rows[0];
            if (row["FLOCKSTATUS"].ToInt() == 1)
            {
                throw new Exception(string.Format("运单{0}已锁定", row["FNUMBER"]));
            }
            // customerId works in both directions. A null value is filled from the first document,
            // and later calls check against it, which keeps every document in one operation on a
            // single customer.
            if (customerId == null)
            {
                customerId = row["FCUSTOMERID"].ToLong();
            }
            else if (row["FCUSTOMERID"].ToLong() != customerId)
            {
                throw new Exception(string.Format("单据{0}不属于该客户", row["FNUMBER"]));
            }
            // The positive open amount returned is the upper limit for any write-off on this
            // document.
            if (row["Amount"].ToDecimal() <= 0)
            {
                throw new Exception(string.Format("单据{0}已核销", row["FNUMBER"]));
            }
            return row["Amount"].ToDecimal();
        }

        /// <summary>
        /// 核销一张运单/应收单：写核销记录，累加其已核销金额
        /// </summary>
        internal static void WriteOff(string srcType, long srcId, long customerId, decimal amount, long? receiptId, string writeOffType, int userId)
        {
            // Copied into a local because ref needs a variable; Payable throws if the document
            // belongs to another customer.
            long? customer = customerId;
            decimal payable = Payable(srcType, srcId, ref customer);
            // An amount of zero or less means everything open: payable 300 with amount 0 writes
            // off 300, while amount 350 throws.
            amount = amount <= 0 ? payable : amount;
            if (amount > payable)
            {
                throw new Exception(string.Format("核销金额{0}大于未核销金额{1}", amount.ToString("0.00"), payable.ToString("0.00")));
            }
            // In the waybill branch, the fee row's status and payment status change only once the
            // cumulative amount reaches the amount due. In SET, isnull(FWRITEOFFAMOUNT,0) reads
            // the value before the update. With 500 due and 200 already written off, adding 300
            // sets status 1, while adding 100 keeps status 0 and leaves the payment status alone.
            // The waybill then copies the fee row's status.
            string sql = "insert into T_AR_WRITEOFFRECORDS(FSRCID,FSRCTYPE,FCUSTOMERID,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FCREATERID,FRECEIPTID) values(@Id,@Type,@CustomerId,@Amount,@WriteOffType,@UserId,@ReceiptId);" + (srcType == "T_SAL_WAYBILL"
                ? @"update T_SAL_WAYBILL_FEE set FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount,FWRITEOFFDATE=getdate(),FWRITEOFFSTATUS=case when isnull(FWRITEOFFAMOUNT,0)+@Amount>=isnull(FACTUALPAYMENT,FTOTALAMOUNT) then 1 else 0 end,
                    FPAYMENTSTATUS=case when isnull(FWRITEOFFAMOUNT,0)+@Amount>=isnull(FACTUALPAYMENT,FTOTALAMOUNT) then '已付款' else FPAYMENTSTATUS end where FWAYBILLID=@Id;
                    update T_SAL_WAYBILL set FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount,FWRITEOFFSTATUS=(select FWRITEOFFSTATUS from T_SAL_WAYBILL_FEE where FWAYBILLID=@Id limit 1) where FID=@Id;"
                : "update T_AR_RECEIVABLE set FWRITEOFFAMOUNT=isnull(FWRITEOFFAMOUNT,0)+@Amount where FID=@Id;");
            // A null receiptId is stored as DB null, so write-offs made from the balance carry no
            // receipt link.
            SqlHelper.ExecuteSQL(sql, new SqlParameter("@Id", srcId), new SqlParameter("@Type", srcType), new SqlParameter("@CustomerId", customerId), new SqlParameter("@Amount", amount),
                new SqlParameter("@WriteOffType", writeOffType), new SqlParameter("@UserId", userId), new SqlParameter("@ReceiptId", (object)receiptId ?? DBNull.Value));
        }

        /// <summary>
        /// 作废核销记录（条件为记录的 where），退回运单/应收单的已核销金额
        /// </summary>
        internal static int CancelRecords(string condition)
        {
            // The caller's condition is placed into the subquery. Sums are grouped per document,
            // so several records on one waybill are subtracted together; {0} is filled once per
            // source type.
            string sum = "(select FSRCID,sum(FWRITEOFFAMOUNT) s from T_AR_WRITEOFFRECORDS where " + condition + " and FDISABLESTATUS=0 and FSRCTYPE='{0}' group by FSRCID) o";
            // Amounts are reversed using records that are still active, and only the last
            // statement disables them; doing that first would leave every sum empty. Statuses
            // reset to 0 and the payment status is cleared even if part of the amount stays
            // written off.
            return SqlHelper.ExecuteSQL(
                "update T_SAL_WAYBILL_FEE f set FWRITEOFFAMOUNT=f.FWRITEOFFAMOUNT-o.s,FWRITEOFFSTATUS=0,FPAYMENTSTATUS=null from " + string.Format(sum, "T_SAL_WAYBILL") + " where f.FWAYBILLID=o.FSRCID;" +
                "update T_SAL_WAYBILL w set FWRITEOFFAMOUNT=w.FWRITEOFFAMOUNT-o.s,FWRITEOFFSTATUS=0 from " + string.Format(sum, "T_SAL_WAYBILL") + " where w.FID=o.FSRCID;" +
                "update T_AR_RECEIVABLE r set FWRITEOFFAMOUNT=r.FWRITEOFFAMOUNT-o.s from " + string.Format(sum, "T_AR_RECEIVABLE") + " where r.FID=o.FSRCID;" +
                "update T_AR_WRITEOFFRECORDS set FDISABLESTATUS=1 where " + condition + " and FDISABLESTATUS=0;");
        }

        /// <summary>
        /// 审核水单：水单计入客户余额，并核销其明细中的运单/应收单；审核状态为 0 时反审核
        /// </summary>
        public static bool AuditReceipt(UserSession userSession, ReceiptModel receiptModel)
        {
            // A request AuditStatus of "0" means reverse the audit.
            if (receiptModel.AuditStatus == "0")
            {
                return DeAuditReceipt(userSession, receiptModel);
            }
            ReceiptModel receipt = ReceiptDALHelper.QueryReceipt(userSession, new ReceiptModel { Id = receiptModel.Id }).FirstOrDefault();
            if (receipt == null)
            {
                throw new Exception("水单不存在");
            }
            // Only an unaudited, non-cancelled receipt can be audited.
            if (receipt.CancelStatus == "1" || receipt.AuditStatus == "1")
            {
                throw new Exception(receipt.CancelStatus == "1" ? "水单已作废" : "水单已审核");
            }
            // The customer already stored on the receipt takes precedence over the one in the
            // request.
            long? customerId = receipt.CustomerId ?? receiptModel.CustomerId;
            if (customerId == null)
            {
                throw new Exception("水单未指定客户");
            }
            List<WaterListModel> waterList = ReceiptDALHelper.QueryWaterList(receipt.Id.ToString(), null);
            // This validation pass runs before anything is written. A line with WayBillId is a
            // waybill, otherwise a receivable, and a line with neither resolves to id 0, so
            // Payable throws. Lines without an amount take the full open amount, and every line
            // must belong to the same customer.
            foreach (WaterListModel water in waterList)
            {
                string type = water.WayBillId != null ? "T_SAL_WAYBILL" : "T_AR_RECEIVABLE";
                decimal payable = Payable(type, water.WayBillId ?? water.ReceivableId ?? 0, ref customerId);
                water.Amount = water.Amount > 0 ? water.Amount : payable;
                if (water.Amount > payable)
                {
                    throw new Exception(string.Format("核销金额{0}大于未核销金额{1}", water.Amount.Value.ToString("0.00"), payable.ToString("0.00")));
                }
            }
            // The lines must not exceed the receipt; receipt 1000 with lines of 600 and 500
            // throws.
            if (waterList.Sum(w => w.Amount ?? 0) > receipt.Amount)
            {
                throw new Exception("水单明细金额大于水单金额");
            }
            int userId = userSession == null ? 0 : userSession.UserId;
            // The FAUDITSTATUS=0 condition means that if the receipt was audited in the meantime
            // nothing changes and the method returns false. Remarks are replaced only when given.
            if (SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FAUDITSTATUS=1,FAUDITORID=@UserId,FAUDITDATE=now(),FCUSTOMERID=@CustomerId,FREMARKS=isnull(@Remarks,FREMARKS) where FID=@Id and FAUDITSTATUS=0",
                new SqlParameter("@UserId", userId), new SqlParameter("@CustomerId", customerId), new SqlParameter("@Remarks", (object)receiptModel.Remarks ?? DBNull.Value), new SqlParameter("@Id", receipt.Id)) == 0)
            {
                return false;
            }
            try
            {
                // Each write-off carries the receipt id, which is what lets CancelRecords find it
                // by FRECEIPTID.
                foreach (WaterListModel water in waterList)
                {
                    WriteOff(water.WayBillId != null ? "T_SAL_WAYBILL" : "T_AR_RECEIVABLE", water.WayBillId ?? water.ReceivableId ?? 0, customerId.Value, water.Amount.Value, receipt.Id, "水单核销", userId);
                }
            }
            catch
            {
                // Reverses the write-offs already made for this receipt and restores its audit
                // state, customer and remarks before rethrowing.
                CancelRecords("FRECEIPTID=" + receipt.Id);
                SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FAUDITSTATUS=0,FAUDITORID=null,FAUDITDATE=null,FCUSTOMERID=@CustomerId,FREMARKS=@Remarks where FID=@Id",
                    new SqlParameter("@CustomerId", (object)receipt.CustomerId ?? DBNull.Value), new SqlParameter("@Remarks", (object)receipt.Remarks ?? DBNull.Value), new SqlParameter("@Id", receipt.Id));
                throw;
            }
            return true;
        }

        /// <summary>
        /// 反审核水单：作废以该水单做的核销，水单退出客户余额
        /// </summary>
        public static bool DeAuditReceipt(UserSession userSession, ReceiptModel receiptModel)
        {
            // Only audited receipts can be reversed; their write-offs are cancelled before the
            // audit flags are cleared.
            ReceiptModel receipt = ReceiptDALHelper.QueryReceipt(userSession, new ReceiptModel { Id = receiptModel.Id }).FirstOrDefault();
            if (receipt == null || receipt.AuditStatus != "1")
            {
                throw new Exception("水单不存在或未审核");
            }
            CancelRecords("FRECEIPTID=" + receipt.Id);
            return SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FAUDITSTATUS=0,FAUDITORID=null,FAUDITDATE=null,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id",
                new SqlParameter("@UserId", userSession == null ? 0 : userSession.UserId), new SqlParameter("@Id", receipt.Id)) > 0;
        }

        /// <summary>
        /// 新增客户授信额度（一个客户只有一条有效授信）
        /// </summary>
        public static bool AddCustomerCredit(CustomerCredit customerCredit)
        {
            // At most one non-cancelled credit line is allowed per customer; a null CustomerId is
            // checked as 0.
            if (SqlHelper.Query("select 1 from T_AR_CUSTOMERCREDIT where FCUSTOMERID=@Id and FCANCELSTATUS=0", new SqlParameter("@Id", customerCredit.CustomerId ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("该客户已有授信额度");
            }
            return CommonDALHelper.Insert("T_AR_CUSTOMERCREDIT", "FID", customerCredit, "CustomerId", "CurrencyId", "Amount", "Remarks") > 0;
        }

        /// <summary>
        /// 修改客户授信额度
        /// </summary>
        public static bool ModifyCustomerCredit(CustomerCredit customerCredit)
        {
            // Only properties that are not null are written, so this method cannot clear a field
            // to null. Each name must be a property of CustomerCredit.
            string[] columns = new[] { "CurrencyId", "Amount", "Remarks", "ModifierId", "ModifyDate" }.Where(c => typeof(CustomerCredit).GetProperty(c).GetValue(customerCredit, null) != null).ToArray();
            return CommonDALHelper.Update("T_AR_CUSTOMERCREDIT", "FID", customerCredit.Id, customerCredit, columns);
        }

        /// <summary>
        /// 作废/反作废客户授信额度
        /// </summary>
        public static bool CancelCustomerCredit(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // The not exists clause can match only when @Status is 0. So reinstating a credit is
            // skipped while the same customer has another active one, and cancelling is never
            // blocked.
            return SqlHelper.ExecuteSQL(string.Format("update T_AR_CUSTOMERCREDIT set FCANCELSTATUS=@Status,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0}) and not exists(select 1 from T_AR_CUSTOMERCREDIT x where x.FCUSTOMERID=T_AR_CUSTOMERCREDIT.FCUSTOMERID and x.FID<>T_AR_CUSTOMERCREDIT.FID and x.FCANCELSTATUS=0 and x.FCANCELSTATUS=@Status)", CommonDALHelper.IdList(new[] { forbiddenModel.Ids })),
                new SqlParameter("@Status", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 查询客户授信额度（含客户余额与可用额度）
        /// </summary>
        public static List<V_CustomerCredit> QueryCustomerCredit(V_CustomerCredit customerCredit, UserSession userSession)
        {
            // Available is the balance plus this credit's amount when the credit is active;
            // balance -200 with credit 1000 gives 800.
            StringBuilder sql = new StringBuilder(@"select t.*,t.BalanceAmount+(case when t.FCANCELSTATUS=0 then t.FAMOUNT else 0 end) AvailableAmount from (
                select cc.*,c.FNAME CustomerName,c.FSALERID SaleerId,
                (select isnull(sum(FAMOUNT),0) from T_AR_RECEIPT where FCUSTOMERID=cc.FCUSTOMERID and FAUDITSTATUS=1 and FCANCELSTATUS=0)
                -(select isnull(sum(FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS where FCUSTOMERID=cc.FCUSTOMERID and FDISABLESTATUS=0) BalanceAmount
                from T_AR_CUSTOMERCREDIT cc left join T_BD_CUSTOMER c on c.FID=cc.FCUSTOMERID) t where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "t.FID", customerCredit.Id);
            CommonDALHelper.AddFilter(sql, parameters, "t.FCUSTOMERID", customerCredit.CustomerId);
            CommonDALHelper.AddFilter(sql, parameters, "t.SaleerId", customerCredit.SaleerId);
            CommonDALHelper.AddFilter(sql, parameters, "t.FCANCELSTATUS", customerCredit.CancelStatus);
            CommonDALHelper.AddFilter(sql, parameters, "t.CustomerName", customerCredit.Keywords, "like");
            sql.Append(" order by t.FID desc");
            return CommonDALHelper.QueryList<V_CustomerCredit>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 客户授信额度明细
        /// </summary>
        public static V_CustomerCredit QueryCustomerCreditDetail(long id)
        {
            return QueryCustomerCredit(new V_CustomerCredit { Id = id }, null).FirstOrDefault();
        }

        /// <summary>
        /// 客户待核销的运单（未锁定、未核销完）
        /// </summary>
        public static List<V_WriteOffModel> QueryWriteOffData(string customerId, string formNO, string keywords)
        {
            // Lists only unlocked waybills with a positive open amount, oldest first.
            StringBuilder sql = new StringBuilder(@"select w.FID WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,f.FTOTALAMOUNT TotalAmount,isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT) ActualPayment,
                isnull(f.FWRITEOFFAMOUNT,0) WriteOffAmount,isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT)-isnull(f.FWRITEOFFAMOUNT,0) UnWriteOffAmount,w.FCREATEDATE CreateDate
                from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID
                where isnull(f.FACTUALPAYMENT,f.FTOTALAMOUNT)-isnull(f.FWRITEOFFAMOUNT,0)>0 and w.FLOCKSTATUS=0");
            List<SqlParameter> parameters = new List<SqlParameter>();
            // A customer id that converts to zero or less leaves the filter off.
            CommonDALHelper.AddFilter(sql, parameters, "w.FCUSTOMERID", customerId.ToLong() > 0 ? (object)customerId.ToLong() : null);
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", keywords, "like");
            sql.Append(" order by w.FID");
            return CommonDALHelper.QueryList<V_WriteOffModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 客户尚有余额的已审核水单
        /// </summary>
        public static List<WaterListModel> QueryWaterListData(string customerId, string formNO, UserSession userSession)
        {
            // Keeps audited receipts that are not cancelled and still have a positive balance.
            return ReceiptDALHelper.QueryReceipt(userSession, new ReceiptModel { CustomerId = customerId.ToLong() > 0 ? (long?)customerId.ToLong() : null, FormNO = formNO, AuditStatus = "1" })
                .Where(r => r.CancelStatus != "1" && r.Balance > 0)
                .Select(r => new WaterListModel { ReceiptId = r.Id, Number = r.Number, CustomerId = r.CustomerId, Amount = r.Amount, Balance = r.Balance, PaidDate = r.PaidDate }).ToList();
        }

        /// <summary>
        /// 手工核销：用指定水单的余额或客户余额（可含授信）核销运单
        /// </summary>
        private static bool WriteOffWayBills(UserSession userSession, WriteOffByManualModel model, bool withCredit, string writeOffType)
        {
            // Merges the id list with the single WayBillId and removes duplicates, so a waybill
            // listed twice is charged once.
            List<long> ids = (model.WayBillIds ?? new List<string>()).Select(i => i.ToLong()).Concat(model.WayBillId > 0 ? new[] { model.WayBillId.Value } : new long[0]).Distinct().ToList();
            if (model.CustomerId == null || ids.Count == 0)
            {
                throw new Exception("请选择客户和要核销的运单");
            }
            long? customerId = model.CustomerId;
            // Each Payable call checks the lock and the customer and adds the open amount; for
            // example, 300 plus 200 gives a total of 500.
            decimal total = ids.Sum(id => Payable("T_SAL_WAYBILL", id, ref customerId));
            decimal available;
            // With a receipt, the funds are limited to that receipt's balance, and it must be
            // audited, active and belong to the same customer.
            if (model.ReceiptId != null)
            {
                ReceiptModel receipt = ReceiptDALHelper.QueryReceipt(userSession, new ReceiptModel { Id = model.ReceiptId }).FirstOrDefault();
                if (receipt == null || receipt.AuditStatus != "1" || receipt.CancelStatus == "1" || receipt.CustomerId != customerId)
                {
                    throw new Exception("水单不存在、未审核或不属于该客户");
                }
                available = receipt.Balance ?? 0;
            }
            else
            {
                available = CustomerBalance(customerId, withCredit);
            }
            // All or nothing: with 450 available against a total of 500, it throws before any
            // write.
            if (available < total)
            {
                throw new Exception(string.Format("余额{0}不足以核销{1}", available.ToString("0.00"), total.ToString("0.00")));
            }
            foreach (long id in ids)
            {
                // Amount 0 writes off each waybill in full. There is no rollback here if a later
                // waybill fails.
                WriteOff("T_SAL_WAYBILL", id, customerId.Value, 0, model.ReceiptId, writeOffType, userSession.UserId);
            }
            return true;
        }

        /// <summary>
        /// 手工核销（余额核销）
        /// </summary>
        public static bool WriteOffByManual(UserSession userSession, WriteOffByManualModel writeOffByManualModel)
        {
            return WriteOffWayBills(userSession, writeOffByManualModel, false, "手工核销");
        }

        /// <summary>
        /// 手工核销（蓝翼：余额不足时可用授信额度）
        /// </summary>
        public static bool WriteOffByManual_LY(UserSession userSession, WriteOffByManualModel writeOffByManualModel)
        {
            // Identical to WriteOffByManual except that credit counts toward the available amount.
            return WriteOffWayBills(userSession, writeOffByManualModel, true, "手工核销");
        }

        /// <summary>
        /// 查询核销记录
        /// </summary>
        public static List<V_WriteOffRecordsModel> QueryWriteOffRecords(UserSession userSession, V_WriteOffRecordsModel model)
        {
            // Number shows the waybill number, or the source id as text for receivables.
            StringBuilder sql = new StringBuilder(@"select o.FID,o.FSRCID,o.FSRCTYPE,isnull(w.FNUMBER,o.FSRCID::varchar) Number,o.FCUSTOMERID,c.FNAME CustomerName,o.FRECEIPTID,r.FNUMBER ReceiptNumber,
                o.FWRITEOFFAMOUNT,o.FWRITEOFFTYPE,o.FDISABLESTATUS,o.FCREATEDATE from T_AR_WRITEOFFRECORDS o left join T_SAL_WAYBILL w on w.FID=o.FSRCID and o.FSRCTYPE='T_SAL_WAYBILL'
                left join T_BD_CUSTOMER c on c.FID=o.FCUSTOMERID left join T_AR_RECEIPT r on r.FID=o.FRECEIPTID where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "o.FID", model.Id);
            CommonDALHelper.AddFilter(sql, parameters, "o.FSRCID", model.SrcId);
            CommonDALHelper.AddFilter(sql, parameters, "o.FSRCTYPE", model.SrcType);
            CommonDALHelper.AddFilter(sql, parameters, "o.FRECEIPTID", model.ReceiptId);
            CommonDALHelper.AddFilter(sql, parameters, "o.FCUSTOMERID", model.CustomerId);
            CommonDALHelper.AddFilter(sql, parameters, "o.FWRITEOFFTYPE", model.WriteOffType);
            CommonDALHelper.AddFilter(sql, parameters, "o.FDISABLESTATUS", model.DisableStatus);
            CommonDALHelper.AddFilter(sql, parameters, "c.FSALERID", model.SaleerId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", model.Keywords, "like");
            CommonDALHelper.AddFilter(sql, parameters, "o.FCREATEDATE", string.IsNullOrWhiteSpace(model.BegDate) ? null : (object)DateTime.Parse(model.BegDate), ">=");
            // The end date is moved to the next day and compared with <, so the whole end day is
            // included.
            CommonDALHelper.AddFilter(sql, parameters, "o.FCREATEDATE", string.IsNullOrWhiteSpace(model.EndDate) ? null : (object)DateTime.Parse(model.EndDate).AddDays(1), "<");
            sql.Append(" order by o.FID desc");
            return CommonDALHelper.QueryList<V_WriteOffRecordsModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 反核销：作废核销记录，退回运单/应收单的已核销金额
        /// </summary>
        public static bool CancelWriteOff(UserSession userSession, BatchOperateById batchOperateById)
        {
            // Records are selected by id, and the method returns true when any row changed.
            return CancelRecords(string.Format("FID in ({0})", CommonDALHelper.IdList(batchOperateById.IdCollection))) > 0;
        }

        /// <summary>
        /// 使用优惠券并用客户余额核销运单剩余费用
        /// </summary>
        public static bool UsedCouponWriteoffWaybill(UserSession userSession, WriteOffByManualModel writeOffByManualModel)
        {
            // The coupon is applied first.
            WaybillUsedCoupon(writeOffByManualModel);
            try
            {
                // If the coupon covers everything (for example, 100 due and a 100 coupon), no
                // write-off is needed. Otherwise the rest is written off from the balance, and any
                // failure removes the coupon again.
                return SqlHelper.Query("select isnull(FACTUALPAYMENT,FTOTALAMOUNT)-isnull(FWRITEOFFAMOUNT,0) from T_SAL_WAYBILL_FEE where FWAYBILLID=@Id", new SqlParameter("@Id", writeOffByManualModel.WayBillId ?? 0)).Tables[0].Rows[0][0].ToDecimal() <= 0
                    || WriteOffWayBills(userSession, writeOffByManualModel, false, "优惠券核销");
            }
            catch
            {
                WaybillCancelUsedCoupon(new WayBillModel { Id = writeOffByManualModel.WayBillId });
                throw;
            }
        }

        /// <summary>
        /// 运单使用客户优惠券：优惠券金额从实付中扣除
        /// </summary>
        public static bool WaybillUsedCoupon(WriteOffByManualModel writeOffByManualModel)
        {
            // Joins the coupon row with the waybill; there is no row if either is missing.
            DataTable dt = SqlHelper.Query(@"select cc.FAMOUNT,cc.FWAYBILLID,cc.FCUSTOMERID,w.FCUSTOMERID WAYBILLCUSTOMERID,isnull(f.FWRITEOFFAMOUNT,0) FWRITEOFFAMOUNT
                from T_BD_CUSTOMER_COUPON cc,T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID where cc.FID=@CouponId and w.FID=@Id",
                new SqlParameter("@CouponId", writeOffByManualModel.CouponId ?? 0), new SqlParameter("@Id", writeOffByManualModel.WayBillId ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("优惠券或运单不存在");
            }
            DataRow row = dt.Rows[0];
            // A non-null FWAYBILLID means the coupon is already attached to a waybill.
            if (!(row["FWAYBILLID"] is DBNull))
            {
                throw new Exception("优惠券已使用");
            }
            if (row["FCUSTOMERID"].ToLong() != row["WAYBILLCUSTOMERID"].ToLong())
            {
                throw new Exception("优惠券不属于运单的客户");
            }
            // Any existing write-off blocks coupon use, because the coupon changes the amount due.
            if (row["FWRITEOFFAMOUNT"].ToDecimal() > 0)
            {
                throw new Exception("运单已核销，不能使用优惠券");
            }
            // FCOUPON accumulates and the actual payment drops: total 500, actual null and a 50
            // coupon give an actual payment of 450.
            return SqlHelper.ExecuteSQL(@"update T_BD_CUSTOMER_COUPON set FWAYBILLID=@Id where FID=@CouponId;
                update T_SAL_WAYBILL_FEE set FCOUPON=isnull(FCOUPON,0)+@Amount,FACTUALPAYMENT=isnull(FACTUALPAYMENT,FTOTALAMOUNT)-@Amount where FWAYBILLID=@Id;",
                new SqlParameter("@Id", writeOffByManualModel.WayBillId), new SqlParameter("@CouponId", writeOffByManualModel.CouponId), new SqlParameter("@Amount", row["FAMOUNT"].ToDecimal())) > 0;
        }

        /// <summary>
        /// 运单取消使用优惠券：退回优惠券，实付加回（已核销的运单须先反核销）
        /// </summary>
        public static bool WaybillCancelUsedCoupon(WayBillModel wayBillModel)
        {
            DataTable dt = SqlHelper.Query(@"select (select sum(FAMOUNT) from T_BD_CUSTOMER_COUPON where FWAYBILLID=@Id) Amount,
                (select isnull(FWRITEOFFAMOUNT,0) from T_SAL_WAYBILL_FEE where FWAYBILLID=@Id limit 1) WriteOffAmount", new SqlParameter("@Id", wayBillModel.Id ?? 0)).Tables[0];
            decimal amount = dt.Rows[0]["Amount"].ToDecimal();
            // The write-off check runs before the amount check, so a written-off waybill throws
            // even when it has no coupon.
            if (dt.Rows[0]["WriteOffAmount"].ToDecimal() > 0)
            {
                throw new Exception("运单已核销，请先反核销");
            }
            // No coupon on the waybill means nothing changes and the method returns false.
            if (amount <= 0)
            {
                return false;
            }
            // Releases every coupon on the waybill at once and adds their total back.
            return SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL_FEE set FCOUPON=isnull(FCOUPON,0)-@Amount,FACTUALPAYMENT=FACTUALPAYMENT+@Amount where FWAYBILLID=@Id;
                update T_BD_CUSTOMER_COUPON set FWAYBILLID=null where FWAYBILLID=@Id;", new SqlParameter("@Id", wayBillModel.Id), new SqlParameter("@Amount", amount)) > 0;
        }

        /// <summary>
        /// 新增支出记录（未给单号时按 ZC+日期+Id 编号）
        /// </summary>
        public static bool AddExpenditure(ExpenditureModel expenditureModel)
        {
            // A null or non-positive amount is rejected before the insert.
            if (expenditureModel.Amount == null || expenditureModel.Amount <= 0)
            {
                throw new Exception("支出金额必须大于0");
            }
            long id = CommonDALHelper.Insert("T_AR_EXPENDITURE", "FID", expenditureModel, "Number", "Amount", "CurrencyId", "AccountId", "ExpendDate", "Remarks", "CreaterId");
            // Only a blank number is generated, as ZC, then today's date as YYYYMMDD, then the id.
            SqlHelper.ExecuteSQL("update T_AR_EXPENDITURE set FNUMBER='ZC'||to_char(now(),'YYYYMMDD')||FID where FID=@Id and isnull(FNUMBER,'')=''", new SqlParameter("@Id", id));
            return id > 0;
        }

        /// <summary>
        /// 修改支出记录（已核销的不能修改）
        /// </summary>
        public static bool ModifyExpenditure(ExpenditureModel expenditureModel)
        {
            // Written-off expenditures are locked against changes.
            if (SqlHelper.Query("select 1 from T_AR_EXPENDITURE where FID=@Id and FWRITEOFFSTATUS=1", new SqlParameter("@Id", expenditureModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("支出已核销，不能修改");
            }
            // Only properties that are not null are written.
            string[] columns = new[] { "Number", "Amount", "CurrencyId", "AccountId", "ExpendDate", "Remarks", "ModifierId", "ModifyDate" }.Where(c => typeof(ExpenditureModel).GetProperty(c).GetValue(expenditureModel, null) != null).ToArray();
            return CommonDALHelper.Update("T_AR_EXPENDITURE", "FID", expenditureModel.Id, expenditureModel, columns);
        }

        /// <summary>
        /// 删除未核销的支出记录
        /// </summary>
        public static bool DeleteExpenditure(ExpenditureModel expenditureModel)
        {
            // Written-off rows are not deleted, and the method then returns false.
            return SqlHelper.ExecuteSQL("delete from T_AR_EXPENDITURE where FID=@Id and FWRITEOFFSTATUS=0", new SqlParameter("@Id", expenditureModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询支出记录
        /// </summary>
        public static List<ExpenditureModel> QueryExpenditure(UserSession userSession, ExpenditureModel expenditureModel)
        {
            StringBuilder sql = new StringBuilder("select * from T_AR_EXPENDITURE where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "FID", expenditureModel.Id);
            CommonDALHelper.AddFilter(sql, parameters, "FACCOUNTID", expenditureModel.AccountId);
            CommonDALHelper.AddFilter(sql, parameters, "FWRITEOFFSTATUS", expenditureModel.WriteOffStatus);
            // The keyword is matched against the number concatenated with the remarks.
            CommonDALHelper.AddFilter(sql, parameters, "FNUMBER||isnull(FREMARKS,'')", expenditureModel.Keywords, "like");
            CommonDALHelper.AddFilter(sql, parameters, "FEXPENDDATE", string.IsNullOrWhiteSpace(expenditureModel.BegDate) ? null : (object)DateTime.Parse(expenditureModel.BegDate), ">=");
            CommonDALHelper.AddFilter(sql, parameters, "FEXPENDDATE", string.IsNullOrWhiteSpace(expenditureModel.EndDate) ? null : (object)DateTime.Parse(expenditureModel.EndDate).AddDays(1), "<");
            sql.Append(" order by FID desc");
            return CommonDALHelper.QueryList<ExpenditureModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 代理收款：每张运单按未核销金额为其客户生成已审核的代理收款水单并核销运单
        /// </summary>
        public static bool WaybillAgencyCollection(WaybillAgencyCollectionModel model, UserSession userSession)
        {
            if (model.AgentId == null || model.WayBillIds == null || model.WayBillIds.Count == 0)
            {
                throw new Exception("请选择代理和运单");
            }
            foreach (long id in model.WayBillIds.Select(i => i.ToLong()))
            {
                // customerId is reset for each waybill so that each one's own customer is taken;
                // one run may therefore span several customers.
                long? customerId = null;
                decimal amount = Payable("T_SAL_WAYBILL", id, ref customerId);
                long receiptId;
                // Each waybill gets its own receipt, for its open amount, with a single line.
                ReceiptDALHelper.AddReceipt(new ReceiptModel
                {
                    CustomerId = customerId, Amount = amount, FormNO = "代理收款", PaidDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Remarks = model.Remarks, CreaterId = userSession.UserId,
                    CompanyId = userSession.Company, WaterList = new List<WaterListModel> { new WaterListModel { WayBillId = id, Amount = amount } }
                }, out receiptId);
                // The agent is set after the receipt is created.
                SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FAGENTID=@AgentId where FID=@Id", new SqlParameter("@AgentId", model.AgentId), new SqlParameter("@Id", receiptId));
                // The audit performs the write-off; its return value is not checked.
                AuditReceipt(userSession, new ReceiptModel { Id = receiptId });
            }
            return true;
        }

        /// <summary>
        /// 取消代理收款：反审核并作废运单的代理收款水单
        /// </summary>
        public static bool CancelProxyBilling(WaybillAgencyCollectionModel model, UserSession userSession)
        {
            // Finds the active agency-collection receipts linked to the given waybills through
            // T_SAL_WAYBILL_R.
            DataTable dt = SqlHelper.Query(string.Format(@"select distinct r.FID from T_AR_RECEIPT r join T_SAL_WAYBILL_R d on d.FRECEIPTID=r.FID
                where r.FFORMNO='代理收款' and r.FCANCELSTATUS=0 and d.FWAYBILLID in ({0})", CommonDALHelper.IdList(model.WayBillIds))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单没有代理收款");
            }
            foreach (DataRow row in dt.Rows)
            {
                // Reversing the audit comes before cancelling. DeAuditReceipt throws on a receipt
                // that is not audited, which stops the loop part way.
                DeAuditReceipt(userSession, new ReceiptModel { Id = row[0].ToLong() });
                SqlHelper.ExecuteSQL("update T_AR_RECEIPT set FCANCELSTATUS=1 where FID=@Id", new SqlParameter("@Id", row[0].ToLong()));
            }
            return true;
        }
    }
}
