/*
 * Exercises the /api/WayBill pricing, expense, split and statement-export actions against the
 * running service and its database. Each test inserts its own rows with SQL, calls the action
 * through Post, and then checks the JSON reply, the rows the action changed, or the exported
 * workbook it wrote. Numbers come from random GUID text, so tests do not collide on unique
 * columns. Exported files are read back from Files/Export under AppRoot with NPOI and flattened to
 * text by Cells, so an assertion can match a whole row as a 'cell|cell' string.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillStatementTests
    {
        /// <summary>
        /// Every action here lives under /api/WayBill; the body is passed on as given and the
        /// parsed JSON reply comes back.
        /// </summary>
        private static JObject Call(string action, object body) => Post("/api/WayBill/" + action, body);

        /// <summary>
        /// Gives an S followed by 12 hex digits of a new GUID, used for waybill and customer
        /// numbers so that separate runs are unlikely to share one.
        /// </summary>
        private static string No() => "S" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Reads the first column of the first row as a long; callers end their inserts with
        /// 'returning FID', so this yields the new key. An empty result throws on Rows[0].
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql, args).Rows[0][0]);

        /// <summary>
        /// Works like Id but leaves the value uncast, so each caller casts it to the type its
        /// column holds.
        /// </summary>
        private static object One(string sql, params object[] args) => Sql(sql, args).Rows[0][0];

        /// <summary>
        /// Inserts a waybill in the received status with marks MK/01, weight 8 and volume 0.06.
        /// Extra columns and values are appended as raw SQL, so each string must start with a comma
        /// and both must list the same number of items, e.g. ',FSTORAGEDATE' with ",'2026-01-05'".
        /// </summary>
        private static long WayBill(string number, long customer, string columns = "", string values = "") =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FMARKS,FWEIGHT,FVOLUME" + columns + ") values(@p0,@p1,'已入库','MK/01',8,0.06" + values + ") returning FID", number, customer);

        /// <summary>
        /// The fixed address here is what the statement export later shows on its pickup/delivery
        /// row.
        /// </summary>
        private static long Customer(string number) =>
            Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FADDRESS,FCONSIGNEES,FTEL) values(@p0,'账单客户','深圳仓','李四','139') returning FID", number);

        /// <summary>
        /// The first sheet of an exported workbook, one line per row, cells joined by '|'.
        /// </summary>
        private static string Cells(string fileName)
        {
            // Export actions return only the file name; the file itself is written under
            // Files/Export of the running program.
            using (FileStream fs = File.OpenRead(Path.Combine(AppRoot, "Files", "Export", fileName)))
            {
                ISheet sheet = WorkbookFactory.Create(fs).GetSheetAt(0);
                DataFormatter f = new DataFormatter();
                // LastRowNum is zero-based, hence the +1. GetRow returns null for rows never
                // created, and those are dropped. DataFormatter gives each cell's displayed text,
                // so a numeric 100 reads as '100'. Only cells the row actually holds are joined.
                return string.Join("\n", Enumerable.Range(0, sheet.LastRowNum + 1).Select(sheet.GetRow).Where(r => r != null).Select(r => string.Join("|", r.Cells.Select(c => f.FormatCellValue(c)))));
            }
        }

        [Fact]
        public void FreightAndCostAreCalculatedAndCostIsSet()
        {
            // Builds a channel with one air price band at 20 and one cost band at 12, both
            // covering 0 to 100, and attaches it to a fresh waybill.
            long channel = Id("insert into T_BD_SHIPPINGCHANNELENTRY(FNAME,FTRANSPORTTYPE) values('空运专线','空运') returning FID");
            Sql("insert into T_BD_AIRPRICELIST(ChannelId,Price,StartWeight,EndWeight) values(@p0,20,0,100)", channel);
            Sql("insert into T_BD_AIRCOSTPRICELIST(ChannelId,Price,StartWeight,EndWeight) values(@p0,12,0,100)", channel);
            long w = WayBill(No(), Customer(No()));
            Sql("update T_SAL_WAYBILL set FSHIPPINGCHANNELID=@p0 where FID=@p1", channel, w);

            // With the charge volume of 10 that CalCost reports below, freight is 20×10 = 200 and
            // cost freight is 12×10 = 120.
            JToken fee = Call("CalFreight", new { Token = Token(), Id = w })["data"];
            Assert.Equal(200m, (decimal)fee["Freight"]);
            Assert.Equal(120m, (decimal)fee["CostFreight"]);
            JToken cost = Call("CalCost", new { Token = Token(), Id = w })["data"];
            Assert.Equal(new[] { 12m, 10m, 120m }, new[] { (decimal)cost["CostUnitPrice"], (decimal)cost["CostChargeVolume"], (decimal)cost["CostFreight"] });
            // A fresh waybill with no shipping channel set makes CalCost answer code 1.
            Assert.Equal(1, (int)Call("CalCost", new { Token = Token(), Id = WayBill(No(), Customer(No())) })["code"]);

            // SetWayBillCost stores the given total in T_SAL_WAYBILL_C for the waybill.
            Assert.Equal(0, (int)Call("SetWayBillCost", new { Token = Token(), WayBillId = w, UnitPrice = 13, ChargeVolume = 10, TotalAmount = 130 })["code"]);
            Assert.Equal(130m, (decimal)One("select FTOTALAMOUNT from T_SAL_WAYBILL_C where FWAYBILLID=@p0", w));
            // Once the cost row is marked audited, a further change is refused with code 1 and the
            // stored 130 stays; a bad token is refused as well.
            Sql("update T_SAL_WAYBILL_C set FAUDITSTATUS=1 where FWAYBILLID=@p0", w);
            Assert.Equal(1, (int)Call("SetWayBillCost", new { Token = Token(), WayBillId = w, TotalAmount = 150 })["code"]);
            Assert.Equal(130m, (decimal)One("select FTOTALAMOUNT from T_SAL_WAYBILL_C where FWAYBILLID=@p0", w));
            Assert.Equal(1, (int)Call("SetWayBillCost", new { Token = "bad", WayBillId = w, TotalAmount = 150 })["code"]);
        }

        [Fact]
        public void ExpensesAreSetAndReset()
        {
            long customer = Customer(No());
            string paidNo = No();
            long w = WayBill(No(), customer), paid = WayBill(paidNo, customer);
            // Freight 100 plus tax 5 gives a stored total of 105.
            Assert.Equal(0, (int)Call("SetWayBillExpenses", new { Token = Token(), Id = w, Freight = 100, Tax = 5 })["code"]);
            Assert.Equal(105m, (decimal)One("select FTOTALAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w));
            // Reset sets the total to 0 but clears the freight column to null rather than to zero.
            Assert.Equal(0, (int)Call("ResetWayBillExpenses", new { Token = Token(), Id = w })["code"]);
            Assert.Equal(new object[] { 0m, DBNull.Value }, Sql("select FTOTALAMOUNT,FFREIGHT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w).Rows[0].ItemArray);

            // One waybill gets freight 50; the other gets 70 and is then marked paid in its fee
            // row.
            Call("SetWayBillExpenses", new { Token = Token(), Id = w, Freight = 50 });
            Call("SetWayBillExpenses", new { Token = Token(), Id = paid, Freight = 70 });
            Sql("update T_SAL_WAYBILL_FEE set ISPAY=1 where FWAYBILLID=@p0", paid);
            // The batch takes one item per waybill together with its number. The number is what
            // the reply message quotes, which is why the paid item carries paidNo while the other
            // item's 'A' is never checked.
            JObject batch = Call("Batch_ResetWayBillExpenses", new[] { new { Token = Token(), Id = w, Number = "A" }, new { Token = Token(), Id = paid, Number = paidNo } });
            // One refused item makes the whole reply code 1, with that item's number and reason in
            // msg. The unpaid waybill is still reset to 0, while the paid one keeps its 70.
            Assert.Equal(1, (int)batch["code"]);
            Assert.Contains(paidNo + "（运单已付款或已核销，不能重置费用）", (string)batch["msg"]);
            Assert.Equal(0m, (decimal)One("select FTOTALAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w));
            Assert.Equal(70m, (decimal)One("select FTOTALAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", paid));
        }

        [Fact]
        public void AirWaybillIsSplit()
        {
            string number = No();
            long w = WayBill(number, Customer(No()));
            // Splitting into 3 adds two new waybills, numbered with -1 and -2 suffixes, whose
            // FSPLITID points back at the original.
            JObject answer = Call("SplitAirWaybill", new { Token = Token(), Id = w, Number = number, SplitTimes = 3 });
            Assert.Equal("订单" + number + "拆分成功！", (string)answer["msg"]);
            Assert.Equal(number + "-1," + number + "-2", One("select string_agg(FNUMBER,',' order by FID) from T_SAL_WAYBILL where FSPLITID=@p0", w));
            // An unknown id is answered with the not-found message.
            Assert.Equal("运单不存在", (string)Call("SplitAirWaybill", new { Token = Token(), Id = -1, SplitTimes = 2 })["msg"]);
        }

        [Fact]
        public void AccountStatementDetailsAreExported()
        {
            string number = No();
            long customer = Customer(No());
            // Receiving company and customer order number are set so that the export's header row
            // and remark row can be checked.
            long w = WayBill(number, customer, ",FRECEVECOMPANY,FCUSTNUMER", ",'收件公司甲','C-88'");
            // The fee row has freight 100, tax 5, coupon 10 and a stored total of 105.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTAX,FCOUPON,FTOTALAMOUNT) values(@p0,100,5,10,105)", w);
            // CustomerId is sent as a string; leaving it out gives the customer-required message
            // checked at the end of the test.
            JObject answer = Call("ExportAccountStatementDetails", new { Token = Token(), Id = w, Number = number, Marks = "MK/01", CustomerId = customer.ToString() });
            Assert.Equal(0, (int)answer["code"]);
            // The file name starts with the marks, with '/' turned into '-', followed by the
            // waybill number and an underscore.
            Assert.StartsWith("MK-01-" + number + "_", (string)answer["msg"]);
            string cells = Cells((string)answer["msg"]);
            Assert.Contains("收件公司|收件公司甲", cells);
            Assert.Contains("提货地/交货地|深圳仓", cells);
            Assert.Contains("备注|客户单号：C-88", cells);
            // The coupon is listed as a negative line, and the total row reads 95, ten below the
            // stored 105.
            Assert.Contains(number + "|运费|CNY|100", cells);
            Assert.Contains(number + "|优惠券|CNY|-10", cells);
            Assert.Contains("合计|||95", cells);
            // Exporting flags the waybill with FISEXPORTSTATEMENT = 1.
            Assert.Equal(1, (int)One("select FISEXPORTSTATEMENT from T_SAL_WAYBILL where FID=@p0", w));
            Assert.Equal("客户不能为空！", (string)Call("ExportAccountStatementDetails", new { Token = Token(), Id = w, Number = number })["msg"]);
        }

        [Fact]
        public void SingleCabinetStatementTakesTheExpressStorageDateAndBankAccount()
        {
            string number = No();
            long customer = Customer(No());
            // The corporate name, not FNAME, is what the client-company row shows.
            Sql("update T_BD_CUSTOMER set FCORPORATENAME='甲方贸易' where FID=@p0", customer);
            // The waybill's own storage date differs from the express's date, so the test can tell
            // which one the export uses.
            long w = WayBill(number, customer, ",FSTORAGEDATE", ",'2026-01-05'");
            foreach (string date in new[] { "2026-02-17", null })  // an express not yet stored does not hide the stored one
                Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", w, Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FSTORAGEDATE) values(@p0,@p1::timestamp) returning FID", number, date));
            // The account number embeds the waybill number, so the receiving-account row is unique
            // to this run.
            long bank = Id("insert into T_BD_BANKACCOUNT(FACCOUNTNAME,FBANKNAME,FACCOUNT) values('志通','中国银行',@p0) returning FID", "62" + number);
            // This call goes through Post directly so that a third argument, a host name, can be
            // passed. Single-cabinet mode and the chosen bank account ids are sent as strings.
            string file = (string)Post("/api/WayBill/ExportAccountStatementDetails", new { Token = Token(), Id = w, Number = number, Marks = "ZT", CustomerId = customer.ToString(),
                IsSingleCabinet = "是", BankAccountIds = bank.ToString() }, "gartemex.tenant.test")["msg"];
            string cells = Cells(file);
            Assert.Contains("客户公司|甲方贸易", cells);
            Assert.Contains("收款账户|志通|中国银行|62" + number, cells);
            // Exactly one storage-date row must exist. The check looks only for the express date's
            // day and year, so any date format passes.
            string storage = cells.Split('\n').Single(l => l.StartsWith("入库时间|"));
            Assert.Contains("17", storage);
            Assert.Contains("2026", storage);
        }

        [Fact]
        public void ReceivableBillsAreExported()
        {
            string number = No(), insideNo = No();
            long customer = Customer(No());
            long w = WayBill(number, customer);
            // Adds a fee row with freight 88, which the waybill-style exports read.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTOTALAMOUNT) values(@p0,88,88)", w);
            long bank = Id("insert into T_BD_BANKACCOUNT(FACCOUNTNAME,FBANKNAME,FACCOUNT) values('收款公司','招商银行',@p0) returning FID", "6225" + number);
            long currency = Id("insert into T_BD_CURRENCY(FNUMBER,FNAME) values('USD','美元') returning FID");
            // Statement st links the waybill's 300 receivable, in the inserted currency and with a
            // named expense type, through T_AR_STATEMENTRECEIVABLE, and it carries a remark.
            long st = Id("insert into T_AR_STATEMENT(FCUSTOMERID,FBANKACCOUNTID,FREMARKS) values(@p0,@p1,'三月账') returning FID", customer, bank);
            long type = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME) values('HYF','海运费') returning FID");
            long r = Id("insert into T_AR_RECEIVABLE(FWAYBILLID,FCURRENCYID,FEXPENSETYPEID,FAMOUNT,FREMARKS) values(@p0,@p1,@p2,300,'散货运费') returning FID", w, currency, type);
            Sql("insert into T_AR_STATEMENTRECEIVABLE(FSTATEMENTID,FRECEIVABLEID) values(@p0,@p1)", st, r);
            // A container gets an inside number, a lading number and a start time. Statement st2
            // links a 4200 receivable tied to that container rather than to a waybill; ExportBill
            // accepts st2 below and refuses st.
            long ct = Id("insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO,FSTARTDATE) values(@p0,'BL-9','2026-03-01 10:00') returning FID", insideNo);
            long st2 = Id("insert into T_AR_STATEMENT(FCUSTOMERID,FBANKACCOUNTID) values(@p0,@p1) returning FID", customer, bank);
            long r2 = Id("insert into T_AR_RECEIVABLE(FCONTAINERID,FCURRENCYID,FAMOUNT) values(@p0,@p1,4200) returning FID", ct, currency);
            Sql("insert into T_AR_STATEMENTRECEIVABLE(FSTATEMENTID,FRECEIVABLEID) values(@p0,@p1)", st2, r2);
            // The export helper picks the output kind through CalculateValue and sends one
            // statement id in WaybillIds. The reply's msg is the file name on success or the error
            // text otherwise.
            Func<string, long, string> export = (kind, id) => (string)Call("ExportReceivableBill", new { Token = Token(), CalculateValue = kind, WaybillIds = new[] { id.ToString() } })["msg"];

            string cells = Cells(export("ExportWaybill", st));
            Assert.Contains(number + "|运费|CNY|88", cells);
            Assert.Contains("收款账户|收款公司|招商银行|6225" + number, cells);
            // The PDF kind writes a file whose text starts with the PDF header.
            string pdf = export("ExportWaybill_PDF", st);
            Assert.EndsWith(".pdf", pdf);
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(AppRoot, "Files", "Export", pdf)));

            // Under the other host name passed to Post, the same PDF request yields an .xlsx
            // without the receiving-account row.
            string dongma = (string)Post("/api/WayBill/ExportReceivableBill", new { Token = Token(), CalculateValue = "ExportWaybill_PDF", WaybillIds = new[] { st.ToString() } }, "dongma.tenant.test")["msg"];
            Assert.EndsWith(".xlsx", dongma);
            Assert.DoesNotContain("收款账户", Cells(dongma));

            // This kind lists receivables rather than waybill fees: expense type name, currency
            // name, amount and the receivable's remark, plus the statement remark.
            cells = Cells(export("ExportBillSG", st));
            Assert.Contains(number + "|海运费|美元|300|散货运费", cells);
            Assert.Contains("账单备注|三月账", cells);
            Assert.Equal(1, (int)One("select FISEXPORTSTATEMENT from T_SAL_WAYBILL where FID=@p0", w));

            cells = Cells(export("ExportBill", st2));
            Assert.Contains("提单号|BL-9", cells);
            // The 10:00 of the start time is not kept; the sailing-date row shows midnight.
            Assert.Contains("开船日期|2026-03-01 00:00:00", cells);
            // Container lines show the inside number and an empty expense-type cell, because r2
            // has no expense type.
            Assert.Contains(insideNo + "||美元|4200", cells);
            Assert.Contains(insideNo + "||美元|4200", Cells(export("ExportContainerWaybill", st2)));

            // These are the error replies for ExportBill on a waybill statement, for an unknown
            // kind, and for no statement ids at all.
            Assert.Equal("不是整柜账单,请检查！", export("ExportBill", st));
            Assert.Equal("导出类型错误！", export("Other", st));
            Assert.Equal("请选择账单！", (string)Call("ExportReceivableBill", new { Token = Token(), CalculateValue = "ExportBill" })["msg"]);
        }
    }
}
