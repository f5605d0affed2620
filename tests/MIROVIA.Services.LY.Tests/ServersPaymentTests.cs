/*
 * Tests the ServersPayment endpoints end to end: service providers, waybill payables, container
 * expenses and their sharing over waybills, statements, receipts with write-off, containers, and
 * profit reports and exports. Helpers seed customers, waybills and providers with unique keys and
 * route every call through Call, which adds a staff token, while Ok requires a success code.
 * AuditedPayment chains save and audit so later steps start from audited payables. Each test then
 * walks one flow in order, because later steps rely on earlier state, such as an audit blocking
 * edits or sharing blocking deletes. Expected amounts follow from the seeded numbers, and reports
 * exported as files are read back from under AppRoot with NPOI.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class ServersPaymentTests
    {
        private static string Unique(string prefix)
        {
            // Eight hex characters of a fresh Guid keep names distinct between runs.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static long Id(string sql, params object[] args)
        {
            // The " returning FID" suffix is appended, so sql must be a single insert into a table
            // whose key column is FID.
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        private static JObject Call(string action, object body)
        {
            // Converting the body to a JObject lets the token be set on any anonymous body; a
            // Token the body already holds is overwritten.
            JObject o = JObject.FromObject(body);
            o["Token"] = Token();
            return Post("/api/ServersPayment/" + action, o);
        }

        private static void Ok(string action, object body)
        {
            JObject r = Call(action, body);
            // The reply's msg goes into the failure text so a refused step shows the server's
            // reason.
            Assert.True(0 == (int)r["code"], action + ": " + r["msg"]);
        }

        private static decimal Num(string sql, params object[] args)
        {
            // The first cell of the first row is read, which suits scalar selects such as count(*)
            // or one column by id.
            return Convert.ToDecimal(Sql(sql, args).Rows[0][0]);
        }

        private static long Servers()
        {
            string name = Unique("SV");
            // The provider is created through the API, then its Id is looked up by the unique name
            // because the reply is not used for it.
            Ok("AddServers", new { Name = name, Tel = "123" });
            return Convert.ToInt64(Sql("select Id from T_AP_SERVERS where Name=@p0", name).Rows[0][0]);
        }

        private static long WayBill(long customer, decimal receivable, decimal volume = 1, object saler = null, string marks = null)
        {
            // Weight 100 and quantity 2 are fixed; saler and marks may be null.
            long w = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSALERID,FWEIGHT,FVOLUME,FQTY,FMARKS) values(@p0,@p1,@p2,100,@p3,2,@p4)", Unique("PW"), customer, saler, volume, marks);
            // @p1 fills both freight and total amount, so the receivable equals the given amount.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTOTALAMOUNT) values(@p0,@p1,@p1)", w, receivable);
            return w;
        }

        private static long Customer()
        {
            // The unique value serves as both number and name.
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", Unique("PC"));
        }

        /// <summary>Audited payable of the given amount on a new waybill; its id.</summary>
        private static long AuditedPayment(long servers, decimal amount, long? wayBill = null)
        {
            // Without a waybill a new one with zero receivable is made for a fresh customer.
            long w = wayBill ?? WayBill(Customer(), 0);
            Ok("SavePaymentInfo", new { WayBillId = w, ServersId = servers, Amount = amount });
            Ok("BatchAuditPayment", new { WaybillIds = new[] { w.ToString() } });
            // The payment is found by waybill id, so a passed waybill should hold only this one
            // payment.
            return Convert.ToInt64(Sql("select Id from T_AP_PAYMENT where WayBillId=@p0", w).Rows[0][0]);
        }

        private static ISheet Sheet(string path)
        {
            // The stream is closed once the workbook is loaded; the returned sheet stays usable in
            // memory.
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, path)))
            {
                return new XSSFWorkbook(stream).GetSheetAt(0);
            }
        }

        [Fact]
        public void ServersAreAddedQueriedModifiedCountedAndDeleted()
        {
            long s = Servers();
            string name = (string)Sql("select Name from T_AP_SERVERS where Id=@p0", s).Rows[0][0];
            // Adding a provider under an existing name is refused.
            Assert.Contains("已存在", (string)Call("AddServers", new { Name = name })["msg"]);
            Ok("ModifyServers", new { Id = s, Name = name, Contact = "王五" });
            // Spaces around the keyword still match, so the search trims its input.
            JArray list = (JArray)Call("QueryServers", new { Keywords = " " + name + " " })["data"];
            Assert.Equal("王五", (string)list.Single()["Contact"]);

            AuditedPayment(s, 50);
            Ok("SavePaymentInfo", new { WayBillId = WayBill(Customer(), 0), ServersId = s, Amount = 30 });
            JToken count = Call("QueryServersFreightCount", new { Id = s })["data"][0];
            // One audited payment of 50 and one unaudited of 30 give 2 waybills, 1 audited, 1
            // unaudited, and a total of 80.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)count["WayBillCount"], (int)count["AuditedCount"], (int)count["UnAuditedCount"] });
            Assert.Equal(80m, (decimal)count["TotalAmount"]);
            long c = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", Unique("CT"));
            Ok("AddContainerExpense", new { ContainerId = c, ServersId = s, Amount = 100, ExchangeRate = 7 });
            JToken cc = Call("QueryContainerServersFreightCount", new { Id = s })["data"][0];
            // Container expenses are counted in converted amount: 100 at rate 7 gives 700.
            Assert.Equal(700m, (decimal)cc["TotalAmount"]);
            Assert.Equal(1, (int)cc["UnAuditedCount"]);

            // A provider with payables cannot be deleted, while a fresh provider with none can.
            Assert.Contains("不能删除", (string)Call("DeleteServers", new { Id = s })["msg"]);
            long free = Servers();
            Assert.Equal("操作成功！", (string)Call("DeleteServers", new { Id = free })["msg"]);
            Assert.Empty(Sql("select 1 from T_AP_SERVERS where Id=@p0", free).Rows);
        }

        [Fact]
        public void WaybillPayablesAreSetGeneratedEditedAndAudited()
        {
            long s = Servers(), customer = Customer(), w1 = WayBill(customer, 300, 2), w2 = WayBill(customer, 200, 3);
            string supplier = (string)Sql("select Name from T_AP_SERVERS where Id=@p0", s).Rows[0][0];
            // A channel supplier named after the provider links both waybills to it through
            // FCHANNELSUPPLIERID.
            long cs = Id("insert into T_BD_CHANNEL_SUPPLIER(FNAME,FSUPPLIERNAME) values('CS',@p0)", supplier);
            Sql("update T_SAL_WAYBILL set FCHANNELSUPPLIERID=@p0 where FID in (@p1,@p2)", cs, w1, w2);

            Ok("BatchBackSetFreight", new { WayBillCollection = new[] { new { WayBillId = w1, Freight = 80 } } });
            // With a total of 100 and volumes 2 and 3, the split is expected by volume: 100 × 2/5
            // = 40 and 100 × 3/5 = 60, replacing the 80 set on w1 alone.
            Ok("BatchBackSetFreight", new { FormNO = "FCL", TotalFreight = 100, WayBillCollection = new[] { new { WayBillId = w2 }, new { WayBillId = w1 } } });
            Assert.Equal(new[] { 40m, 60m }, Sql("select FTOTALAMOUNT from T_SAL_WAYBILL_C where FWAYBILLID in (@p0,@p1) order by FWAYBILLID", w1, w2).Rows.Cast<System.Data.DataRow>().Select(r => (decimal)r[0]));
            Assert.Equal("未生成", (string)Call("QueryWayBillFreight", new { CustomerId = customer })["data"][0]["PaymentStatus"]);
            // Generating payables marks both waybills; a repeat for w1 is refused.
            Assert.Equal("生成成功", (string)Call("GeneratePaymentInfo", new { WaybillIds = new[] { w1.ToString(), w2.ToString() } })["msg"]);
            Assert.Contains("已生成应付", (string)Call("GeneratePaymentInfo", new { WaybillIds = new[] { w1.ToString() } })["msg"]);
            // With a limit of 1 the page holds one row, yet count reports both waybills.
            JObject freight = Call("QueryWayBillFreight", new { CustomerId = customer, ServersId = s, page = 1, limit = 1 });
            Assert.Equal(2, (int)freight["count"]);
            Assert.Equal("已生成", (string)freight["data"][0]["PaymentStatus"]);

            // An extra payable of 10 at rate 7 adds 70 to the 40 generated from freight, giving
            // the 110 checked next.
            Ok("SavePaymentInfo", new { WayBillId = w1, ServersId = s, Amount = 10, ExchangeRate = 7, Remarks = "USD" });
            JObject detail = (JObject)Call("QueryWayBillPaymentById", new { Id = w1 })["data"];
            Assert.Equal(110m, (decimal)detail["TotalAmount"]);
            long main = (long)detail["PaymentCollection"][0]["Id"], extra = (long)detail["PaymentCollection"][1]["Id"];
            // The reply counts saved rows, here one.
            Assert.Equal("保存成功1条！", (string)Call("BatchModifyPaymentInfo", new { PaymentCollection = new[] { new { Id = main, Amount = 45, ReturnAmount = 5 } } })["msg"]);
            Ok("BatchUpdateExchangeRate", new { Ids = new[] { extra.ToString() }, ExchangeRate = 6.5 });
            // The total is expected to stay 110, which also equals 45 plus 10 × 6.5, the new
            // amount and the extra payment at its new rate.
            Assert.Equal(110m, (decimal)Call("QueryWayBillPaymentById", new { Id = w1 })["data"]["TotalAmount"]);
            Assert.Equal("删除成功", (string)Call("DeletePaymentInfo", new { Id = extra })["msg"]);

            Assert.Equal("审核成功", (string)Call("BatchAuditPayment", new { WaybillIds = new[] { w1.ToString() } })["msg"]);
            // Once audited, the main payment can no longer be saved, deleted or batch-modified.
            Assert.Contains("已审核", (string)Call("SavePaymentInfo", new { Id = main, WayBillId = w1, ServersId = s, Amount = 1 })["msg"]);
            Assert.Contains("已审核", (string)Call("DeletePaymentInfo", new { Id = main })["msg"]);
            Assert.Contains("应付已审核", (string)Call("BatchModifyPaymentInfo", new { PaymentCollection = new[] { new { Id = main, Amount = 1 } } })["msg"]);
        }

        [Fact]
        public void PayablesAreImportedAndChargeVolumeAndCustomerServiceAreSet()
        {
            // Volume 0.9 is used by the charge volume check below.
            long s = Servers(), w = WayBill(Customer(), 0, 0.9m);
            string number = (string)Sql("select FNUMBER from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0], name = (string)Sql("select Name from T_AP_SERVERS where Id=@p0", s).Rows[0][0];
            string file = Unique("PAY") + ".xlsx";
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("s");
            // The header row and one data row give waybill number, provider name, amount 66.5 and
            // a remark.
            string[][] rows = { new[] { "运单号", "服务商", "金额", "备注" }, new[] { number, name, "66.5", "导入" } };
            for (int i = 0; i < rows.Length; i++) { IRow row = sheet.CreateRow(i); for (int j = 0; j < 4; j++) row.CreateCell(j).SetCellValue(rows[i][j]); }
            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            using (FileStream stream = File.Create(Path.Combine(AppRoot, "Files", file))) book.Write(stream);
            Assert.Equal("导入成功！", (string)Call("ImportPaymentInfo", new { FilePath = "/" + file })["msg"]);
            Assert.Equal(66.5m, Num("select Amount from T_AP_PAYMENT where WayBillId=@p0 and ServersId=@p1", w, s));

            JToken charge = Call("GetChargeVolume", new { Id = w })["data"];
            // For weight 100 and volume 0.9 the charge volume is expected to be 150.
            Assert.Equal(150m, (decimal)charge["ChargeVolume"]);
            // An id with no waybill returns code 1.
            Assert.Equal(1, (int)Call("GetChargeVolume", new { Id = -1 })["code"]);
            Ok("BatchUpdateCustServiceId", new { WaybillIds = new[] { w.ToString() }, CustServiceId = 77 });
            Assert.Equal(77m, Num("select FCUSTSERVICEID from T_SAL_WAYBILL where FID=@p0", w));
            // Removing the data row and saving over the same file leaves only the header, which
            // the import rejects.
            sheet.RemoveRow(sheet.GetRow(1));
            using (FileStream stream = File.Create(Path.Combine(AppRoot, "Files", file))) book.Write(stream);
            Assert.Equal("导入失败！", (string)Call("ImportPaymentInfo", new { FilePath = "/" + file })["msg"]);
        }

        [Fact]
        public void ContainerExpensesAreSharedOverItsWaybillsByVolume()
        {
            long s = Servers(), customer = Customer(), c = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", Unique("CT"));
            // Volumes 1 and 3 set the sharing ratio 1:3.
            long w1 = WayBill(customer, 0, 1), w2 = WayBill(customer, 0, 3);
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1),(@p0,@p2)", c, w1, w2);
            // Sharing before any expense exists is refused.
            Assert.Contains("没有付款费用", (string)Call("ContainerCostSharing", new { ContainerId = c })["msg"]);
            Ok("AddContainerExpense", new { ContainerId = c, ServersId = s, Amount = 50, Remarks = "拖车" });
            Ok("AddContainerExpense", new { ContainerId = c, ServersId = s, Amount = 10, ExchangeRate = 7 });
            JArray fees = (JArray)Call("QueryContainerPaymentById", new { Id = c })["data"];
            Ok("ModifyContainerExpense", new { Id = (long)fees[0]["Id"], Amount = 60, Remarks = "拖车费" });
            Ok("BatchModifyContainerPaymentInfo", new { PaymentCollection = new[] { new { Id = (long)fees[1]["Id"], Amount = 20, ReturnAmount = 1 } } });
            // Expenses are counted converted: the first modified to 60 plus 20 at rate 7 gives 60
            // + 140 = 200.
            Assert.Equal(200m, (decimal)Call("QueryContainerWayBillFreight", new { ContainerId = c, CustomerId = customer })["data"][0]["TotalAmount"]);
            Assert.Equal("未分摊", (string)Call("QueryCostShareStatusContainer", new { ContainerId = c })["data"][0]["ShareStatus"]);

            Assert.Equal("已分摊", (string)Call("ContainerCostSharing", new { ContainerId = c })["data"]["Status"]);
            JObject detail = (JObject)Call("QueryContainerCostSharingDetail", new { ContainerId = c })["data"];
            // The 200 is shared by volume 1:3, giving 50 and 150.
            Assert.Equal(new[] { 50m, 150m }, detail["WayBillCollection"].Select(x => (decimal)x["TotalAmount"]));
            Assert.Equal("已分摊", (string)Call("QueryCostShareStatusContainer", new { ContainerId = c, Status = "已分摊" })["data"][0]["ShareStatus"]);
            // An expense on a shared container cannot be deleted.
            Assert.Contains("已分摊", (string)Call("DeleteContainerExpense", new { Id = (long)fees[0]["Id"] })["msg"]);

            // Cancelling the sharing removes every distribution row, so the container reads as not
            // shared again.
            Assert.Equal("未分摊", (string)Call("CancelContainerCostSharing", new { ContainerId = c })["data"]["Status"]);
            Assert.Empty(Sql("select 1 from T_SAL_CONTAINER_DISTRIBUTION where ContainerId=@p0", c).Rows);
            Ok("ContainerCostSharing", new { ContainerId = c });
            // Rolling the container back also clears the distribution rows made by the second
            // sharing, after which the expense can be deleted.
            Assert.Equal("回退到确认柜子成功", (string)Call("BackConfirmContainer", new { Id = c })["msg"]);
            Assert.Equal(0m, Num("select count(*) from T_SAL_CONTAINER_DISTRIBUTION where ContainerId=@p0", c));
            Assert.Equal("删除柜子业务员成本成功！", (string)Call("DeleteContainerExpense", new { Id = (long)fees[0]["Id"] })["msg"]);
        }

        [Fact]
        public void StatementsAreGeneratedVerifiedAndWithdrawn()
        {
            // Two audited payables of 40 and 60 for one provider, one for another provider, and
            // one left unaudited set up the refusal checks.
            long s = Servers(), p1 = AuditedPayment(s, 40), p2 = AuditedPayment(s, 60);
            long other = AuditedPayment(Servers(), 5);
            Ok("SavePaymentInfo", new { WayBillId = WayBill(Customer(), 0), ServersId = s, Amount = 1 });
            long unaudited = Convert.ToInt64(Sql("select max(Id) from T_AP_PAYMENT where ServersId=@p0", s).Rows[0][0]);
            // A statement with an unaudited payable is refused; so is one mixing providers.
            Assert.Contains("已审核", (string)Call("GenerateStatementInfo", new { PaymentIds = new[] { p1.ToString(), unaudited.ToString() } })["msg"]);
            Assert.Contains("同一服务商", (string)Call("GenerateStatementInfo", new { PaymentIds = new[] { p1.ToString(), other.ToString() } })["msg"]);
            Assert.Equal("生成成功", (string)Call("GenerateStatementInfo", new { PaymentIds = new[] { p1.ToString(), p2.ToString() } })["msg"]);

            JToken st = Call("QueryWayBillStatement", new { ServersId = s })["data"].Single();
            long id = (long)st["StatementId"];
            // The statement total is the sum of its payables: 40 + 60 = 100.
            Assert.Equal(100m, (decimal)st["TotalAmount"]);
            Assert.Equal("待确认", (string)st["Status"]);
            Assert.Equal(2, Call("QueryWayBillStatementById", new { StatementId = id })["data"]["PaymentCollection"].Count());
            // The bank account is set through the statement number rather than its id.
            Ok("ModifyStatementAccount", new { StatementNumber = (string)st["StatementNumber"], BankAccountId = 9 });
            Assert.Equal(9m, Num("select BankAccountId from T_AP_STATEMENT where Id=@p0", id));

            Assert.Equal("对账单确认成功", (string)Call("VerifyStatement", new { StatementId = id, Status = "已确认" })["msg"]);
            // A confirmed statement cannot be withdrawn; it must first go back to pending.
            Assert.Contains("不能撤回", (string)Call("WithdrawStatement", new { StatementId = id })["msg"]);
            // Verifying without a Status returns code 1.
            Assert.Equal(1, (int)Call("VerifyStatement", new { StatementId = id })["code"]);
            Assert.Equal("对账单退回待确认成功", (string)Call("VerifyStatement", new { StatementId = id, Status = "待确认" })["msg"]);
            Assert.Equal("撤回对账单成功", (string)Call("WithdrawStatement", new { StatementId = id })["msg"]);
            // Withdrawing clears the statement link on its payables back to 0.
            Assert.Equal(0m, Num("select StatementId from T_AP_PAYMENT where Id=@p0", p1));
        }

        [Fact]
        public void PaymentsAreAuditedAndWriteOffPayables()
        {
            long s = Servers(), p1 = AuditedPayment(s, 70), p2 = AuditedPayment(s, 50);
            long w1 = Convert.ToInt64(Sql("select WayBillId from T_AP_PAYMENT where Id=@p0", p1).Rows[0][0]);
            // A receipt of 90 is later changed to 100 while still unaudited.
            Ok("AddReceiptPayment", new { ServersId = s, Amount = 90, PaidDate = "2026-01-05" });
            JToken r = Call("QueryReceipt", new { ServersId = s })["data"].Single();
            long id = (long)r["Id"];
            Ok("ModifyReceiptPayment", new { Id = id, Amount = 100, Remarks = "改" });
            // Unaudited receipts are not listed among those available for write-off.
            Assert.Empty(Call("QueryReceiptPayment", new { ServersId = s })["data"]);
            // Writing off against an unaudited receipt is refused.
            Assert.Contains("未审核", (string)Call("BalanceWriteOff", new { Id = id, PaymentIds = new[] { p1.ToString() } })["msg"]);

            Assert.Contains("审核成功", (string)Call("BatchAuditReceiptPayment", new { IdCollection = new[] { id.ToString() }, AuditStatus = 1 })["msg"]);
            // An audited receipt can no longer be modified.
            Assert.Contains("已审核", (string)Call("ModifyReceiptPayment", new { Id = id, Amount = 1 })["msg"]);
            Assert.Equal(100m, (decimal)Call("QueryReceiptPayment", new { ServersId = s })["data"][0]["Balance"]);
            Assert.Equal("操作成功！", (string)Call("BalanceWriteOff", new { Id = id, PaymentIds = new[] { p1.ToString(), p2.ToString() } })["msg"]);
            // The 100 is applied in order: 70 clears p1 fully and the remaining 30 goes to p2.
            Assert.Equal(new[] { 70m, 30m }, new[] { Num("select WriteOffAmount from T_AP_PAYMENT where Id=@p0", p1), Num("select WriteOffAmount from T_AP_PAYMENT where Id=@p0", p2) });
            Assert.Equal(30m, (decimal)Call("QueryWriteOffWaterList", new { Id = p2 })["data"].Single()["Amount"]);
            JToken unverified = Call("QueryUnverifiedWayBillPayment", new { ServersId = s })["data"].Single();
            // What stays open is p2's 50 − 30 = 20, on p2's waybill rather than w1.
            Assert.Equal(20m, (decimal)unverified["UnWriteOffAmount"]);
            Assert.NotEqual(w1, (long)unverified["WayBillId"]);

            // A receipt already written off cannot be de-audited.
            Assert.Contains("已核销", (string)Call("DeAuditReceiptPayment", new { Id = id, ServersId = s })["msg"]);
            JObject flow = Call("QueryCapitalFlow", new { ServersId = s, StartDate = "2026-01-01", EndDate = "2026-01-31" });
            // The capital flow over the month of the paid date is expected to show the 100 paid
            // out.
            Assert.Equal(100m, (decimal)flow["data"].Single()["OutAmount"]);
            JToken balance = Call("QueryServersBalanceV2", new { Id = s.ToString() })["data"].Single();
            // Paid 100 against payables of 70 + 50 = 120, with the balance expected to be 0.
            Assert.Equal(new[] { 100m, 120m, 0m }, new[] { (decimal)balance["PaidAmount"], (decimal)balance["PayableAmount"], (decimal)balance["Balance"] });
            Assert.Equal(1, (int)Call("QueryServersBalanceReport", new { ServersId = s })["count"]);

            Ok("AddReceiptPayment", new { ServersId = s, Amount = 5 });
            long second = Convert.ToInt64(Sql("select max(Id) from T_AP_RECEIPT where ServersId=@p0", s).Rows[0][0]);
            Ok("AuditReceiptPayment", new { Id = second });
            // A second receipt of 5 with no write-off can be de-audited; without ServersId the
            // request is refused.
            Assert.Equal("反审核付款记录成功！", (string)Call("DeAuditReceiptPayment", new { Id = second, ServersId = s })["msg"]);
            Assert.Contains("服务Id", (string)Call("DeAuditReceiptPayment", new { Id = second })["msg"]);
            Ok("CancelReceipt", new { Ids = second.ToString() });
            // After cancelling the second receipt only the first remains.
            Assert.Single(Call("QueryReceipt", new { ServersId = s })["data"]);
        }

        [Fact]
        public void ContainersAreAddedModifiedQueriedAndTheirSendListExported()
        {
            string no = Unique("CN");
            JObject added = Call("AddContainer", new { InsideNO = no, LadingNO = "BL1", LoadingDate = "2026-03-01" });
            // A successful AddContainer is expected to return the new container's id in code.
            long c = (int)added["code"];
            Assert.Equal("新增柜子信息成功！", (string)added["msg"]);
            JObject dup = Call("AddContainer", new { InsideNO = no });
            Assert.Equal(1, (int)dup["code"]);
            Assert.Contains("已存在", (string)dup["msg"]);
            Assert.Equal("修改柜子信息成功！", (string)Call("ModifyContainer", new { Id = c, InsideNO = no, LadingNO = "BL2", Remarks = "改" })["msg"]);
            // Modifying with only an Id returns code 1.
            Assert.Equal(1, (int)Call("ModifyContainer", new { Id = c })["code"]);

            // The two waybills belong to different customers, so filtering the detail by one
            // customer leaves one.
            long customer = Customer(), w1 = WayBill(customer, 0, 1, null, "M-A"), w2 = WayBill(Customer(), 0, 2, null, "M-B");
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1),(@p0,@p2)", c, w1, w2);
            JToken row = Call("QueryContainer", new { InsideNO = no })["data"].Single();
            Assert.Equal("BL2", (string)row["LadingNO"]);
            Assert.Equal(2, (int)row["WayBillCount"]);
            // The container's volume is the sum of its waybills' volumes: 1 + 2 = 3.
            Assert.Equal(3m, (decimal)row["Volume"]);
            JObject detail = (JObject)Call("QueryContainerDetail", new { Id = c.ToString() })["data"];
            Assert.Equal(2, detail["WayBillCollection"].Count());
            Assert.Single(Call("QueryContainerDetail", new { Id = c.ToString(), CustomerIds = customer.ToString() })["data"]["WayBillCollection"]);
            Sql("insert into T_SAL_CONTAINER_ZG_EXTEND(FCONTAINERID,FGOODSQTY,FGOODSNAME) values(@p0,8,'家具')", c);
            Assert.Equal("家具", (string)Call("QueryZGContainerDetail", new { Id = c.ToString() })["data"]["GoodsName"]);

            // The export returns the file path in msg, relative to AppRoot.
            string file = (string)Call("ExportSendList", new { Id = c })["msg"];
            ISheet sheet = Sheet(file);
            Assert.Equal("唛头", sheet.GetRow(1).GetCell(0).StringCellValue);
            // Row 1 holds the header and rows 2 and 3 the marks of each waybill.
            Assert.Equal(new[] { "M-A", "M-B" }, new[] { sheet.GetRow(2).GetCell(0).StringCellValue, sheet.GetRow(3).GetCell(0).StringCellValue });
        }

        [Fact]
        public void ProfitReportsFollowReceivablesPayablesAndSharesAndAreExported()
        {
            // One salesman owns both waybills: receivables 500 and 300.
            long saler = Id("insert into T_BD_STAFF(FNAME) values(@p0)", Unique("SA")), customer = Customer(), s = Servers();
            long w1 = WayBill(customer, 500, 1, saler, Unique("MK")), w2 = WayBill(customer, 300, 1, saler);
            // A payable of 200 on w1 plus a container expense of 100 shared by equal volumes gives
            // 50 per waybill.
            AuditedPayment(s, 200, w1);
            long c = Id("insert into T_SAL_CONTAINER(FINSIDENO,FLOADINGDATE) values(@p0,'2026-02-01')", Unique("CP"));
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1),(@p0,@p2)", c, w1, w2);
            Ok("AddContainerExpense", new { ContainerId = c, ServersId = s, Amount = 100 });
            Ok("ContainerCostSharing", new { ContainerId = c });

            JToken p = Call("QueryProfitAnalysis", new { SaleerId = saler })["data"].Single();
            // Receivable 800, payable 200 + 100 = 300, profit 800 − 300 = 500.
            Assert.Equal(new[] { 800m, 300m, 500m }, new[] { (decimal)p["ReceivableAmount"], (decimal)p["PaymentAmount"], (decimal)p["Profit"] });
            // This endpoint takes an array of entries, so Call cannot add the token; without one
            // the request is refused.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/ServersPayment/UpdateSalesManCommission", new[] { new { SalerId = saler, CommissionRate = 10 } })["msg"]);
            Assert.Equal("设置成功", (string)Post("/api/ServersPayment/UpdateSalesManCommission", new[] { new { Token = Token(), SalerId = saler, CommissionRate = 10 } })["msg"]);
            // A rate of 10 on a profit of 500 gives a commission of 50.
            Assert.Equal(50m, (decimal)Call("QueryPerformanceTable", new { SaleerId = saler })["data"].Single()["Commission"]);
            Assert.Equal(2, (int)Call("CargoVolumeStatistics", new { CustomerId = customer })["data"].Single()["WayBillCount"]);
            Assert.Equal(2, Call("ProfitReportByMarks", new { CustomerId = customer })["count"].Value<int>());
            Assert.Equal(800m, Call("WayBillFeeReport", new { CustomerId = customer })["data"].Sum(x => (decimal)x["TotalAmount"]));
            Assert.Equal("应付", (string)Call("WayBillFeeDetailsReport", new { CustomerId = customer })["data"].Single()["Type"]);
            JToken d1 = Call("WaybillProfitDetailsReport", new { CustomerId = customer })["data"].Single(x => (long)x["WayBillId"] == w1);
            // w1 earns 500 minus its payable 200 and its 50 share: 250.
            Assert.Equal(250m, (decimal)d1["Profit"]);
            // The profit rate is profit over receivable: 250 / 500 = 50.
            Assert.Equal(50m, (decimal)Call("WaybillProfitAnalysisReport", new { CustomerId = customer })["data"].Single(x => (long)x["WayBillId"] == w1)["ProfitRate"]);
            JToken sg = Call("CabinetProfitAnalysisReport", new { ContainerId = c })["data"].Single();
            Assert.Equal(new[] { 800m, 300m }, new[] { (decimal)sg["ReceivableAmount"], (decimal)sg["PaymentAmount"] });
            // Filtering by FormNO "ZG" is expected to drop this container.
            Assert.Empty(Call("CabinetProfitAnalysisReport", new { ContainerId = c, FormNO = "ZG" })["data"]);
            Assert.Equal(2, Call("LCLProfitDetailsReport", new { CustomerId = customer })["data"].Count(x => (long)x["ContainerId"] == c));
            Assert.Equal(500m, (decimal)Call("PerformanceAnalysisReport", new { SalerId = saler })["data"].Single()["Profit"]);

            ISheet perf = Sheet((string)Call("ExportPerformanceAnalysis", new { SalerId = saler })["data"]);
            Assert.Equal(500d, perf.GetRow(2).GetCell(4).NumericCellValue);
            IRow total = Sheet((string)Call("ExportWaybillProfitAnalysisReport", new { CustomerId = customer })["data"]).GetRow(4);
            // Row 4 is the totals row after two data rows; cells 5 and 7 are expected to hold 800
            // and 500 and cell 8 to be empty.
            Assert.Equal("合计|800|500|", string.Join("|", new[] { 0, 5, 7, 8 }.Select(i => total.GetCell(i)?.ToString())));
            Assert.Equal(800d, Sheet((string)Call("ExportCabinetProfitAnalysis", new { ContainerId = c })["data"]).GetRow(2).GetCell(4).NumericCellValue);
            Sql("insert into T_SAL_CONTAINER_ZG_EXTEND(FCONTAINERID) values(@p0)", c);
            // Adding the extension row makes the container show in the FCL report, with the same
            // profit of 500.
            Assert.Equal(500m, (decimal)Call("FCLProfitDetailsReport", new { CustomerId = customer })["data"].Single()["Profit"]);
            // A container id with no data gives a message that nothing can be exported.
            Assert.Contains("没有可导出", (string)Call("ExportCabinetProfitAnalysis", new { ContainerId = -1, FormNO = "ZG" })["msg"]);
        }
    }
}
