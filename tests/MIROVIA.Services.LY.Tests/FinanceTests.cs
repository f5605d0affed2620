/*
 * Exercises the finance endpoints: receipts and their audit rules, write-offs against waybill fees
 * and receivables, coupons, customer credit, waybill locks, bank accounts and statements,
 * expenditures, agency collection and file upload. Each test seeds customers, waybills and fee
 * rows with direct SQL under a random tag, drives the endpoints through the shared Post helper,
 * then reads fee columns, write-off amounts and the balance report to check the money moved as
 * expected. Staff calls use the shared Token helper, while ClientToken builds a customer-login
 * token so the tests can check what a customer may and may not ask for. Tests build their own
 * customers, so their balances do not depend on each other.
 */
using System;
using System.Linq;
using System.Net.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class FinanceTests
    {
        /// <summary>
        /// One client reused for every multipart upload and download in this class.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Ten hex characters from a new GUID, used to make numbers and remarks unique per call.
        /// </summary>
        private static string Tag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// Appends "returning FID" to the insert and reads the new key from the first cell, so the
        /// SQL must be one insert without its own returning clause.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        private static long Customer()
        {
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "FC" + Tag());
        }

        /// <summary>
        /// A waybill with one fee row for the same customer; the fee's total is the amount still
        /// open for write-off until something is written off against it.
        /// </summary>
        private static long WayBill(long customerId, decimal total)
        {
            long w = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID) values(@p0,@p1)", "FW" + Tag(), customerId);
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FTOTALAMOUNT) values(@p0,@p1,@p2)", w, customerId, total);
            return w;
        }

        /// <summary>
        /// Reads one column of the waybill's fee row, with NULL read as 0; the column name is
        /// spliced into the SQL text, so callers pass only fixed column names.
        /// </summary>
        private static decimal Fee(long wayBill, string column = "FWRITEOFFAMOUNT")
        {
            return Convert.ToDecimal(Sql("select isnull(" + column + ",0) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", wayBill).Rows[0][0]);
        }

        /// <summary>A receipt added through AddReceipt (audited when asked); its id.</summary>
        private static long Receipt(long customerId, decimal amount, bool audit = false, object waterList = null, string path = "/api/FIN/AddReceipt")
        {
            // The tag goes into Remarks so the new receipt's FID can be found by it, since the add
            // endpoint is only checked for code 0.
            string tag = Tag();
            Assert.Equal(0, (int)Post(path, new { Token = Token(), CustomerId = customerId, Amount = amount, PaidDate = "2026-03-01", Remarks = tag, WaterList = waterList })["code"]);
            long id = Convert.ToInt64(Sql("select FID from T_AR_RECEIPT where FREMARKS=@p0", tag).Rows[0][0]);
            if (audit) Assert.Equal("审核收款记录成功！", (string)Post("/api/FIN/AuditReceipt", new { Token = Token(), Id = id, CustomerId = customerId })["msg"]);
            return id;
        }

        /// <summary>
        /// The BalanceAmount of the first row of the customer balance report.
        /// </summary>
        private static decimal Balance(long customerId)
        {
            return (decimal)Post("/api/FIN/QueryCustomerBalanceReport", new { Token = Token(), CustomerId = customerId })["data"][0]["BalanceAmount"];
        }

        /// <summary>
        /// A customer-login token: a session for this customer id with login type 客户, serialised to
        /// JSON and DES-encrypted with the external login key.
        /// </summary>
        private static string ClientToken(long customerId)
        {
            return EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)customerId, LoginDate = DateTime.Now, LoginType = "客户" }), LoginContextEncryKey.ExternalKey);
        }

        /// <summary>
        /// Trace: receipt 250 with a 100 line on waybill w; audit writes off 100, leaving balance
        /// 150; de-audit returns the balance and the fee to 0.
        /// </summary>
        [Fact]
        public void ReceiptsAreAddedModifiedAuditedAndReadBack()
        {
            Assert.True(Send(HttpMethod.Get, "/api/FIN/Test2", null).IsSuccessStatusCode);
            long c = Customer(), w = WayBill(c, 100m);
            long r = Receipt(c, 300m, false, new[] { new { WayBillId = w, Amount = 100 } });
            // Editing the amount works only before audit; after audit the same call is refused
            // with a message containing 已审核.
            Assert.Equal("修改收款记录成功！", (string)Post("/api/FIN/ModifyReceipt", new { Token = Token(), Id = r, Amount = 250 })["msg"]);
            JToken row = Post("/api/FIN/QueryReceipt", new { Token = Token(), CustomerId = c })["data"][0];
            Assert.StartsWith("SK", (string)row["Number"]);
            Assert.Equal(250m, (decimal)row["Amount"]);
            Assert.Equal(w, (long)Post("/api/FIN/QueryWaterList", new { Token = Token(), Id = r })["data"][0]["WayBillId"]);

            Assert.Equal("审核收款记录成功！", (string)Post("/api/FIN/AuditReceipt", new { Token = Token(), Id = r, CustomerId = c })["msg"]);
            Assert.Equal(100m, Fee(w));
            Assert.Contains("已审核", (string)Post("/api/FIN/ModifyReceipt", new { Token = Token(), Id = r, Amount = 1 })["msg"]);
            Assert.Equal(100m, (decimal)Post("/api/FIN/QueryWriteOffWaterList", new { Token = Token(), Id = r })["data"][0]["WriteOffAmount"]);
            Assert.Equal(150m, (decimal)Post("/api/FIN/QueryReceiptV2", new { Token = Token(), CustomerId = c })["data"][0]["Balance"]);
            JObject flow = Post("/api/FIN/QueryCapitalFlow", new { Token = Token(), CustomerId = c });
            Assert.Equal(2, (int)flow["count"]);
            // The capital flow lists the write-off of −100 before the receipt of 250, and the
            // first row carries the running balance 150.
            Assert.Equal(new[] { -100m, 250m }, flow["data"].Select(f => (decimal)f["Amount"]));
            Assert.Equal(150m, (decimal)flow["data"][0]["Balance"]);
            Assert.Equal(150m, Balance(c));

            Assert.Equal("反审核收款记录成功！", (string)Post("/api/FIN/DeAuditReceipt", new { Token = Token(), Id = r, CustomerId = c, Amount = 250 })["msg"]);
            Assert.Equal(0m, Fee(w));
            Assert.Equal(0m, Balance(c));
            Assert.Equal("操作成功！", (string)Post("/api/FIN/CancelReceipt", new { Token = Token(), Ids = r.ToString(), ForbidStatus = 1 })["msg"]);
            // A voided receipt cannot be audited afterwards.
            Assert.Contains("水单已作废", (string)Post("/api/FIN/AuditReceipt", new { Token = Token(), Id = r, CustomerId = c })["msg"]);

            long r2 = Receipt(c, 20m), r3 = Receipt(c, 30m);
            Assert.Equal("删除成功！", (string)Post("/api/FIN/DeleteReceipt", new { Token = Token(), Id = r2 })["msg"]);
            Assert.Equal(0, Sql("select 1 from T_AR_RECEIPT where FID=@p0", r2).Rows.Count);
            // Batch audit of r3 alone gives balance 30, as the deleted r2 and the de-audited r
            // receipt add nothing.
            Assert.EndsWith("审核成功！", (string)Post("/api/FIN/BatchAuditReceipt", new { Token = Token(), IdCollection = new[] { r3.ToString() }, AuditStatus = 1 })["msg"]);
            Assert.Equal(30m, Balance(c));

            // Two lines of 40 on a waybill of 50 add up to 80 and exceed the open amount.
            long w4 = WayBill(c, 50m), r4 = Receipt(c, 100m, false, new[] { new { WayBillId = w4, Amount = 40 }, new { WayBillId = w4, Amount = 40 } });
            Assert.Contains("大于未核销金额", (string)Post("/api/FIN/AuditReceipt", new { Token = Token(), Id = r4, CustomerId = c })["msg"]);
            // The refused audit leaves no partial write-off and keeps the receipt unaudited
            // (status 0).
            Assert.Equal(0m, Fee(w4));
            Assert.Equal(0, Convert.ToInt32(Sql("select FAUDITSTATUS from T_AR_RECEIPT where FID=@p0", r4).Rows[0][0]));
        }

        [Fact]
        public void ReceiptAuditRulesHold()
        {
            // A 100 receipt audited, then 80 manually written off, leaves 20, so de-auditing 100
            // is refused.
            long c = Customer(), w = WayBill(c, 80m), r = Receipt(c, 100m, true);
            // A token for user 900001 with role 销售员 may not audit.
            Assert.Contains("您没有审核的权限", (string)Post("/api/FIN/AuditReceipt", new { Token = Token(900001, "销售员"), Id = Receipt(c, 5m), CustomerId = c })["msg"]);
            Assert.Contains("已审核的水单不能作废", (string)Post("/api/FIN/CancelReceipt", new { Token = Token(), Ids = r.ToString(), ForbidStatus = 1 })["msg"]);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WriteOffByManual", new { Token = Token(), CustomerId = c, WayBillIds = new[] { w.ToString() } })["msg"]);
            Assert.Contains("反审核的金额不可大于客户的余额", (string)Post("/api/FIN/DeAuditReceipt", new { Token = Token(), Id = r, CustomerId = c, Amount = 100 })["msg"]);

            long wx = Receipt(c, 10m, true);
            // A serial number starting with WX marks the receipt as one that refuses de-audit.
            Sql("update T_AR_RECEIPT set FSERIALNUMBER='WX'||FID where FID=@p0", wx);
            Assert.Contains("不允许反审核", (string)Post("/api/FIN/DeAuditReceipt", new { Token = Token(), Id = wx, CustomerId = c, Amount = 10 })["msg"]);
        }

        [Fact]
        public void ManualWriteOffCouponsAndCancellingMoveTheBalance()
        {
            // Trace: balance 100; 50 + 70 = 120 is refused; w1 alone leaves 50; a 30 coupon cuts
            // w2 to 40 and writing it off leaves 10.
            long c = Customer(), w1 = WayBill(c, 50m), w2 = WayBill(c, 70m), r = Receipt(c, 100m, true);
            Assert.Equal(new[] { 50m, 70m }, Post("/api/FIN/QueryWriteOffData", new { Token = Token(), CustomerId = c })["data"].Select(d => (decimal)d["UnWriteOffAmount"]));
            // A customer token for c + 1 asking about customer c is refused as an illegal
            // CustomerId.
            Assert.Equal("非法请求参数CustomerId！", (string)Post("/api/FIN/QueryWriteOffData", new { Token = ClientToken(c + 1), CustomerId = c })["msg"]);
            Assert.Equal(100m, (decimal)Post("/api/FIN/QueryWaterListData", new { Token = Token(), CustomerId = c })["data"][0]["Balance"]);
            Assert.Contains("余额100.00不足以核销120.00", (string)Post("/api/FIN/WriteOffByManual", new { Token = Token(), CustomerId = c, ReceiptId = r, WayBillIds = new[] { w1.ToString(), w2.ToString() } })["msg"]);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WriteOffByManual", new { Token = Token(), CustomerId = c, ReceiptId = r, WayBillIds = new[] { w1.ToString() } })["msg"]);
            Assert.Equal("手工核销", (string)Post("/api/FIN/QueryWriteOffRecords", new { Token = Token(), CustomerId = c })["data"][0]["WriteOffType"]);

            long coupon = Id("insert into T_BD_CUSTOMER_COUPON(FCUSTOMERID,FAMOUNT) values(@p0,30)", c);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/UsedCouponWriteoffWaybill", new { Token = Token(), CustomerId = c, WayBillId = w2, CouponId = coupon })["msg"]);
            Assert.Equal(40m, Fee(w2, "FACTUALPAYMENT"));
            Assert.Equal(40m, Fee(w2));
            Assert.Equal(10m, Balance(c));
            // A coupon cannot be removed while its waybill still has write-offs; reversing every
            // write-off row for w2 restores the 40, back to 50.
            Assert.Contains("请先反核销", (string)Post("/api/FIN/WaybillCancelUsedCoupon", new { Token = Token(), Id = w2 })["msg"]);
            string[] records = Sql("select FID::varchar from T_AR_WRITEOFFRECORDS where FSRCID=@p0", w2).Rows.Cast<System.Data.DataRow>().Select(x => (string)x[0]).ToArray();
            Assert.Equal("反核销成功！", (string)Post("/api/FIN/CancelWriteOff", new { Token = Token(), IdCollection = records })["msg"]);
            Assert.Equal(50m, Balance(c));
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WaybillCancelUsedCoupon", new { Token = Token(), Id = w2 })["msg"]);
            // Removing the coupon restores the actual payment to the full 70.
            Assert.Equal(70m, Fee(w2, "FACTUALPAYMENT"));
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WaybillUsedCoupon", new { Token = Token(), WayBillId = w2, CouponId = coupon })["msg"]);
            // The same coupon cannot be applied twice.
            Assert.Contains("优惠券已使用", (string)Post("/api/FIN/WaybillUsedCoupon", new { Token = Token(), WayBillId = w2, CouponId = coupon })["msg"]);
        }

        [Fact]
        public void ReceivablesCreditLockAndTransactionRecords()
        {
            // Receivable a is audited at 60 for waybill w and modified to 65.
            long c = Customer(), w = WayBill(c, 60m);
            long a = Id("insert into T_AR_RECEIVABLE(FWAYBILLID,FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,@p1,60,1)", w, c);
            JToken rec = Post("/api/FIN/QueryReceivable", new { Token = Token(), CustomerId = c })["data"][0];
            Assert.Equal(60m, (decimal)rec["UnWriteOffAmount"]);
            Assert.Equal("修改应收单信息成功！", (string)Post("/api/FIN/ModifyReceivable", new { Token = Token(), Id = a, Amount = 65, Remarks = "改" })["msg"]);
            Assert.Equal(65m, (decimal)Post("/api/FIN/QueryReceivableDetail", new { Token = Token(), Id = a })["data"]["Amount"]);

            Assert.Equal("新增客户授信额度信息成功！", (string)Post("/api/FIN/AddCustomerCredit", new { Token = Token(), CustomerId = c, Amount = 100 })["msg"]);
            // A customer can hold only one credit line; a second add is refused.
            Assert.Contains("已有授信额度", (string)Post("/api/FIN/AddCustomerCredit", new { Token = Token(), CustomerId = c, Amount = 1 })["msg"]);
            long credit = (long)Post("/api/FIN/QueryCustomerCredit", new { Token = Token(), CustomerId = c })["data"][0]["Id"];
            Assert.Equal("修改客户授信额度信息成功！", (string)Post("/api/FIN/ModifyCustomerCredit", new { Token = Token(), Id = credit, Amount = 200 })["msg"]);

            long w2 = WayBill(c, 100m), w3 = WayBill(c, 50m);
            object body = new { Token = Token(), CustomerId = c, WayBillIds = new[] { w2.ToString() } };
            Assert.Contains("余额0.00不足以核销100.00", (string)Post("/api/FIN/WriteOffByManual", body)["msg"]);
            // The same write-off sent with the extra "lanyi.tenant.test" argument succeeds on a
            // zero balance, where the plain call above is refused.
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WriteOffByManual", body, "lanyi.tenant.test")["msg"]);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WriteOffByManual_LY", new { Token = Token(), CustomerId = c, WayBillIds = new[] { w3.ToString() } })["msg"]);
            JToken detail = Post("/api/FIN/QueryCustomerCreditDetail", new { Token = Token(), Id = credit })["data"];
            // After writing off 100 and 50 with no receipts the balance is −150, and the 200
            // credit leaves 50 available.
            Assert.Equal(-150m, (decimal)detail["BalanceAmount"]);
            Assert.Equal(50m, (decimal)detail["AvailableAmount"]);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/CancelCustomerCredit", new { Token = Token(), Ids = credit.ToString(), ForbidStatus = 1 })["msg"]);
            // Cancelling the credit line drops available to the bare balance of −150.
            Assert.Equal(-150m, (decimal)Post("/api/FIN/QueryCustomerCredit", new { Token = Token(), CustomerId = c })["data"][0]["AvailableAmount"]);

            Assert.Equal("操作成功！", (string)Post("/api/FIN/LockWayBill", new { Token = Token(), Ids = w.ToString(), ForbidStatus = 1 })["msg"]);
            Assert.Contains("已锁定", (string)Post("/api/FIN/WriteOffByManual_LY", new { Token = Token(), CustomerId = c, WayBillIds = new[] { w.ToString() } })["msg"]);
            // The customer token with no CustomerId lists that customer's records: −50 (w3) before
            // −100 (w2).
            Assert.Equal(new[] { -50m, -100m }, Post("/api/FIN/QueryTransactionRecords", new { Token = ClientToken(c) })["data"].Select(t => (decimal)t["Amount"]));
            Assert.Equal("非法请求参数CustomerId！", (string)Post("/api/FIN/QueryTransactionRecords", new { Token = ClientToken(c), CustomerId = c + 1 })["msg"]);
        }

        [Fact]
        public void ReceiptReceivablesWriteOffReceivablesAndBalance()
        {
            long c = Customer(), w = WayBill(c, 30m);
            // Two audited receivables of 60 and 40 with no waybill; done reads how much of each
            // has been written off.
            long ra = Id("insert into T_AR_RECEIVABLE(FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,60,1)", c), rb = Id("insert into T_AR_RECEIVABLE(FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,40,1)", c);
            Func<long, decimal> done = id => Convert.ToDecimal(Sql("select FWRITEOFFAMOUNT from T_AR_RECEIVABLE where FID=@p0", id).Rows[0][0]);
            long r = Receipt(c, 60m, false, new[] { new { ReceivableId = ra, Amount = 60 } }, "/api/FIN/AddReceiptReceivable");
            Assert.Equal("收款单", (string)Post("/api/FIN/QueryReceiptReceivable", new { Token = Token(), CustomerId = c })["data"][0]["FormNO"]);
            Assert.Equal("修改收款单成功！", (string)Post("/api/FIN/ModifyReceiptReceivable", new { Token = Token(), Id = r, Remarks = "改" })["msg"]);
            Assert.Contains("没有审核的权限", (string)Post("/api/FIN/AuditReceiptReceivable", new { Token = ClientToken(c), Id = r })["msg"]);
            Assert.Equal(0m, done(ra));
            // Auditing the receivable receipt writes off its 60 line against ra; every de-audit
            // path below puts it back to 0.
            Assert.Equal("修改收款单成功！", (string)Post("/api/FIN/AuditReceiptReceivable", new { Token = Token(), Id = r })["msg"]);
            Assert.Equal(60m, done(ra));
            Assert.Equal("反审核收款记录成功！", (string)Post("/api/FIN/DeAuditReceiptReceivable", new { Token = Token(), Id = r, CustomerId = c })["msg"]);
            Assert.Equal(0m, done(ra));
            Assert.Contains("没有审核的权限", (string)Post("/api/FIN/BatchAuditReceiptReceivable", new { Token = Token(900001, "销售员"), IdCollection = new[] { r.ToString() }, AuditStatus = 1 })["msg"]);
            Assert.Equal(0m, done(ra));
            Assert.EndsWith("审核成功！", (string)Post("/api/FIN/BatchAuditReceiptReceivable", new { Token = Token(), IdCollection = new[] { r.ToString() }, AuditStatus = 1 })["msg"]);
            Assert.Equal(60m, done(ra));
            Assert.EndsWith("审核成功！", (string)Post("/api/FIN/BatchDeAuditReceiptReceivable", new { Token = Token(), IdCollection = new[] { r.ToString() }, AuditStatus = 0 })["msg"]);
            Assert.Equal(0m, done(ra));
            // Re-audits r so the customer de-audit below has something to reverse.
            Post("/api/FIN/AuditReceiptReceivable", new { Token = Token(), Id = r });
            // The customer de-audit is refused when CustomerId is wrong or missing.
            Assert.Contains("不属于该客户", (string)Post("/api/FIN/Customer_DeAuditReceiptReceivable", new { Token = Token(), Id = r, CustomerId = c + 1 })["msg"]);
            Assert.Contains("不属于该客户", (string)Post("/api/FIN/Customer_DeAuditReceiptReceivable", new { Token = Token(), Id = r })["msg"]);
            Assert.Equal("反审核收款记录成功！", (string)Post("/api/FIN/Customer_DeAuditReceiptReceivable", new { Token = Token(), Id = r, CustomerId = c })["msg"]);

            object lines = new[] { new { ReceivableId = rb, Amount = 40 } };
            // The balance write-off is refused while the balance is 0, since r was de-audited.
            Assert.Contains("客户余额0.00不足以核销40.00", (string)Post("/api/FIN/BalanceWriteOff", new { Token = Token(), CustomerId = c, WaterList = lines })["msg"]);
            Receipt(c, 100m, true);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/BalanceWriteOff", new { Token = Token(), CustomerId = c, WaterList = lines })["msg"]);
            Assert.Equal(40m, done(rb));
            Assert.Equal("操作成功！", (string)Post("/api/FIN/BalanceWriteOffWithClient", new { Token = ClientToken(c), WaterList = new[] { new { WayBillId = w, Amount = 30 } } })["msg"]);
            Assert.Equal(30m, Fee(w));
            // 100 − 40 (rb) − 30 (w) = 30.
            Assert.Equal(30m, Balance(c));
        }

        [Fact]
        public void BankAccountsAndStatementsAreKeptAndReconciled()
        {
            string tag = Tag();
            // AliPurchasing books its receipts to account 1 (CrmTests makes them): this account must not be that one
            Sql("insert into T_BD_BANKACCOUNT(FBANKNAME) select 'LY' where not exists(select 1 from T_BD_BANKACCOUNT)");
            // The new account is found by its unique bank name; the modify reply reads as an
            // address message but changes the account.
            Assert.Equal("新增银行账户信息成功！", (string)Post("/api/FIN/AddBankAccount", new { Token = Token(), BankName = tag, AccountName = "LY", Account = "6222" })["msg"]);
            long acc = (long)Post("/api/FIN/QueryBankAccount", new { Token = Token() })["data"].First(b => (string)b["BankName"] == tag)["Id"];
            Assert.Equal("修改地址信息成功！", (string)Post("/api/FIN/ModifyBankAccount", new { Token = Token(), Id = acc, BankName = tag + "2", AccountName = "LY", Account = "6223" })["msg"]);
            Assert.Equal("6223", (string)Post("/api/FIN/QueryBankAccount", new { Token = Token(), Id = acc })["data"][0]["Account"]);

            Assert.Equal("新增银行账户信息成功！", (string)Post("/api/FIN/AddBankAccountStatement", new { Token = Token(), AccountId = acc, TradeDate = "2026-03-02", Amount = 88, Summary = tag })["msg"]);
            JToken s = Post("/api/FIN/QueryBankAccountStatement", new { Token = Token(), AccountId = acc })["data"][0];
            Assert.Equal(tag + "2", (string)s["BankName"]);
            long c = Customer(), r = Receipt(c, 88m);
            Sql("update T_AR_RECEIPT set FACCOUNTID=@p0 where FID=@p1", acc, r);
            // Linking the 88 statement to the 88 receipt on the same account reconciles it (status
            // 1).
            Assert.Equal(0, (int)Post("/api/FIN/ModifyBankAccountStatement", new { Token = Token(), Id = (long)s["Id"], AccountId = acc, Amount = 88, ReceiptId = r })["code"]);
            Assert.Equal(1, (int)Post("/api/FIN/QueryBankAccountStatement", new { Token = Token(), AccountId = acc })["data"][0]["ReconciliationStatus"]);
            object ids = new { Token = Token(), IdCollection = new[] { s["Id"].ToString() } };
            // A reconciled statement cannot be deleted (code 1) until reconciliation is cancelled.
            Assert.Equal(1, (int)Post("/api/FIN/DeleteBankAccountStatement", ids)["code"]);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/CancelReconciliation", ids)["msg"]);
            Assert.Equal("删除银行账户信息成功！", (string)Post("/api/FIN/DeleteBankAccountStatement", ids)["msg"]);
            Assert.Empty(Post("/api/FIN/QueryBankAccountStatement", new { Token = Token(), AccountId = acc })["data"]);

            object account = new { Token = Token(), IdCollection = new[] { acc.ToString() } };
            // The account cannot be deleted while a receipt still points at it.
            Assert.Contains("有关联充值记录", (string)Post("/api/FIN/DeleteBankAccount", account)["msg"]);
            Sql("delete from T_AR_RECEIPT where FID=@p0", r);
            Assert.Equal("删除银行账户信息成功！", (string)Post("/api/FIN/DeleteBankAccount", account)["msg"]);
        }

        [Fact]
        public void ExpendituresAndAgencyCollection()
        {
            string tag = Tag();
            // Expenditures get a number starting ZC; once written off they refuse both edit and
            // delete until the write-off is reversed with ForbidStatus 0.
            Assert.Equal("新增支出信息成功！", (string)Post("/api/FIN/AddExpenditure", new { Token = Token(), Amount = 45, ExpendDate = "2026-03-03", Remarks = tag })["msg"]);
            JToken e = Post("/api/FIN/QueryExpenditure", new { Token = Token(), Keywords = tag })["data"][0];
            Assert.StartsWith("ZC", (string)e["Number"]);
            long id = (long)e["Id"];
            Assert.Equal("修改支出信息成功！", (string)Post("/api/FIN/ModifyExpenditure", new { Token = Token(), Id = id, Amount = 50 })["msg"]);
            Assert.Equal("操作成功！", (string)Post("/api/FIN/WriteOffExpenditure", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 })["msg"]);
            Assert.Contains("已核销", (string)Post("/api/FIN/ModifyExpenditure", new { Token = Token(), Id = id, Amount = 1 })["msg"]);
            Assert.Equal("删除失败，请联系管理员！", (string)Post("/api/FIN/DeleteExpenditure", new { Token = Token(), Id = id })["msg"]);
            Post("/api/FIN/WriteOffExpenditure", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 0 });
            Assert.Equal("删除成功！", (string)Post("/api/FIN/DeleteExpenditure", new { Token = Token(), Id = id })["msg"]);

            // Agency collection writes off the whole 90 fee of a waybill and records a receipt of
            // 90 for customer c with audit status "1", leaving c's balance at 0.
            long c = Customer(), agent = Customer(), w = WayBill(c, 90m);
            object body = new { Token = Token(), WayBillIds = new[] { w.ToString() }, AgentId = agent };
            Assert.Equal("代理收款成功！", (string)Post("/api/FIN/WaybillAgencyCollection", body)["msg"]);
            Assert.Equal(90m, Fee(w));
            JToken receipt = Post("/api/FIN/QueryAgentReceipt", new { Token = Token(), CustomerId = c })["data"][0];
            Assert.Equal(90m, (decimal)receipt["Amount"]);
            Assert.Equal("1", (string)receipt["AuditStatus"]);
            Assert.Equal(0m, Balance(c));
            Assert.Equal("取消代理收款成功！", (string)Post("/api/FIN/CancelProxyBilling", body)["msg"]);
            Assert.Equal(0m, Fee(w));
            // Cancelling a second time is refused because the waybill no longer has an agency
            // collection.
            Assert.Contains("运单没有代理收款", (string)Post("/api/FIN/CancelProxyBilling", body)["msg"]);
        }

        private static JObject Upload(string path, string fileName, string token)
        {
            // A multipart form with the token as a text field and a fixed seven-byte body under
            // the field "file" with the given name.
            MultipartFormDataContent form = new MultipartFormDataContent { { new StringContent(token), "Token" }, { new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }), "file", fileName } };
            return JObject.Parse(http.PostAsync(BaseUrl + path, form).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UploadedFilesGoToObjectStorage()
        {
            // Both upload endpoints are held to the same rules: a name starting FIN_, a download
            // URL returning the same bytes, a bad token refused and an .exe refused with Item1 =
            // 1.
            foreach (string path in new[] { "/api/FIN/uploadfile", "/api/FIN/uploadfileForever" })
            {
                JObject done = Upload(path, "f" + Tag() + ".png", Token());
                Assert.Equal(0, (int)done["Item1"]);
                Assert.StartsWith("FIN_", (string)done["Item3"]);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, http.GetByteArrayAsync((string)done["Item4"]).Result);
                Assert.Equal("身份识别错误，请重新登录！", (string)Upload(path, "f.png", "nonsense")["Item2"]);
                Assert.Equal(1, (int)Upload(path, "f.exe", Token())["Item1"]);
            }
        }
    }
}
