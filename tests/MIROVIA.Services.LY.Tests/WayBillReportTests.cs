/*
 * Integration tests for the waybill report endpoints. Each test seeds customers, waybills and
 * related rows straight into the database through Sql, calls the API through Post with a token,
 * and then checks the reply's code, msg, count or data fields, or the database state afterwards.
 * The private helpers build unique numbers and return each inserted row's FID, so a test only ever
 * sees rows it created itself. The tests cover invoice lines and the declared total they keep, the
 * declaration report with paging and per-user visibility, the fee, excess and woven-bag charge
 * reports, channel supplier assignment, and a customer volume export read back with NPOI.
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
    public class WayBillReportTests
    {
        /// <summary>
        /// Appends the first 12 hex digits of a new GUID (format N has no dashes) to the prefix, so
        /// every number and customer code differs between calls and runs.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Inserts a customer whose number and name are the same unique value and returns its FID.
        /// A fresh customer per test makes the CustomerId filters return only that test's waybills.
        /// </summary>
        private static long Customer()
        {
            return Convert.ToInt64(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0) returning FID", Unique("C")).Rows[0][0]);
        }

        /// <summary>
        /// Company 1, quantity 2 and weight 10 are fixed for every waybill. A null createDate falls
        /// back to now() through coalesce, and the timestamp cast lets a text value such as
        /// 2037-03-31 23:00 be passed. Saler and track number stay null unless given.
        /// </summary>
        private static long WayBill(string number, long customer, object salerId = null, object trackNo = null, string createDate = null, decimal volume = 1)
        {
            return Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSALERID,FTRACKNO,FCOMPANYID,FQTY,FWEIGHT,FVOLUME,FCREATEDATE) values(@p0,@p1,@p2,@p3,1,2,10,@p5,coalesce(@p4::timestamp,now())) returning FID",
                number, customer, salerId, trackNo, createDate, volume).Rows[0][0]);
        }

        /// <summary>
        /// Reads the waybill's stored declared total, with null read as 0, so the checks see the
        /// value that the invoice endpoints keep in step with the lines.
        /// </summary>
        private static decimal Declared(long id)
        {
            return Convert.ToDecimal(Sql("select coalesce(FTOTALDECLAREDVALUE,0) from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);
        }

        [Fact]
        public void InvoiceLinesKeepTheDeclaredValue()
        {
            string number = Unique("INV");
            long id = WayBill(number, Customer());
            // The first line names the waybill by number and the second by WayBillId, so both
            // lookups are exercised. 2 × 3.5 = 7 plus 1 × 10 = 10 gives the 17 checked next.
            Assert.Equal(0, (int)Post("/api/WayBill/AddWayBillInvoice", new { Token = Token(), Number = number, GoodsName = "衣服", HsCode = "6109", Qty = 2, UnitPrice = 3.5 })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBill/AddWayBillInvoice", new { Token = Token(), WayBillId = id, GoodsName = "鞋", HsCode = "6403", Qty = 1, UnitPrice = 10 })["code"]);
            Assert.Equal(17m, Declared(id));
            JArray lines = (JArray)Post("/api/WayBill/QueryWayBillInvoice", new { Token = Token(), WayBillId = id })["data"];
            // Lines come back in the order they were added, and each Amount is quantity times unit
            // price.
            Assert.Equal(new[] { number + ":衣服:7.00", number + ":鞋:10.00" }, lines.Select(l => l["Number"] + ":" + l["GoodsName"] + ":" + ((decimal)l["Amount"]).ToString("0.00")));

            // Raising the first line to quantity 4 makes it 4 × 3.5 = 14, so the total becomes 14
            // + 10 = 24. Deleting the second line then leaves 14.
            Assert.Equal(0, (int)Post("/api/WayBill/ModifyWayBillInvoice", new { Token = Token(), Id = (long)lines[0]["Id"], GoodsName = "衣服", HsCode = "6109", Qty = 4, UnitPrice = 3.5 })["code"]);
            Assert.Equal(24m, Declared(id));
            Assert.Equal(0, (int)Post("/api/WayBill/DeleteWayBillInvoice", new { Token = Token(), Id = (long)lines[1]["Id"] })["code"]);
            Assert.Equal(14m, Declared(id));
            Assert.Single((JArray)Post("/api/WayBill/QueryWayBillInvoice", new { Token = Token(), Number = number })["data"]);
            // Exactly one operation log row is expected for this waybill's declaration table, even
            // after two adds, a modify and a delete.
            Assert.Equal(1, Sql("select 1 from T_BD_OPERATIONLOG where TableName='T_SAL_WAYBILLDECLARE' and BillId=@p0", id).Rows.Count);

            // An unknown waybill number fails with a message instead of adding a line.
            Assert.Equal("发票明细添加失败：运单不存在！", (string)Post("/api/WayBill/AddWayBillInvoice", new { Token = Token(), Number = Unique("NONE"), Qty = 1 })["msg"]);
            // Deleting the same line a second time gives code 1, and so does a modify sent with an
            // unreadable token.
            Assert.Equal(1, (int)Post("/api/WayBill/DeleteWayBillInvoice", new { Token = Token(), Id = (long)lines[1]["Id"] })["code"]);
            Assert.Equal(1, (int)Post("/api/WayBill/ModifyWayBillInvoice", new { Token = "bad", Id = (long)lines[0]["Id"] })["code"]);
        }

        [Fact]
        public void DeclarationReportPagesWaybillsWithInvoicesAndSalesSeeTheirOwn()
        {
            long customer = Customer();
            // Only these three waybills get declaration lines. The fourth, inserted next with
            // saler 910001, gets none, so the report, which counts 3 of the 4, lists only waybills
            // that have lines.
            long[] ids = { WayBill(Unique("RF"), customer, 910001), WayBill(Unique("RF"), customer, 910002), WayBill(Unique("RF"), customer, 910002) };
            WayBill(Unique("RF"), customer, 910001);
            foreach (long id in ids)
            {
                // Each waybill gets two lines: 3 pieces worth 30 under 6109 and 1 piece worth 5
                // under 6403.
                Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,HsCode,Qty,Amount) values(@p0,'6109',3,30),(@p0,'6403',1,5)", id);
            }
            // count is the total number of matching waybills, while data holds a single page, so
            // limit 2 yields 2 rows out of 3.
            JObject page = Post("/api/WayBill/QueryWayBillReportForm", new { Token = Token(), CustomerId = customer, page = 1, limit = 2 });
            Assert.Equal(3, (int)page["count"]);
            Assert.Equal(2, ((JArray)page["data"]).Count);
            JObject row = (JObject)page["data"][0];
            // The row aggregates its lines: 2 lines, 3 + 1 = 4 pieces, the HS codes joined by a
            // comma, and 30 + 5 = 35 declared.
            Assert.Equal("2|4|6109,6403|35", row["DeclareCount"] + "|" + row["DeclareQty"] + "|" + row["HsCodes"] + "|" + (decimal)row["TotalDeclaredValue"]);

            // Of the two waybills with saler 910001, only ids[0] has declaration lines, so it is
            // the single row returned.
            JObject sales = Post("/api/WayBill/QueryWayBillReportForm", new { Token = Token(910001, "销售"), CustomerId = customer, page = 1, limit = 10 });
            Assert.Equal(ids[0], (long)sales["data"].Single()["Id"]);
            // A token built with 99 as its third argument gets count 0. So does the customer token
            // below, whose AllCompany is 99. Every waybill here has FCOMPANYID 1.
            Assert.Equal(0, (int)Post("/api/WayBill/QueryWayBillReportForm", new { Token = Token(1, "管理员", 99), CustomerId = customer, page = 1, limit = 10 })["count"]);
            // The customer token is the DES-encrypted JSON of a UserSession, encrypted with the
            // external login key.
            string customerToken = MIROVIA.Services.LY.Library.EncryDecryHelper.DESEncrypt(Newtonsoft.Json.JsonConvert.SerializeObject(new MIROVIA.Services.LY.Model.UserSession { UserId = (int)customer, AllCompany = "99" }), MIROVIA.Services.LY.Library.LoginContextEncryKey.ExternalKey);
            Assert.Equal(0, (int)Post("/api/WayBill/QueryWayBillReportForm", new { Token = customerToken, CustomerId = customer, page = 1, limit = 10 })["count"]);
        }

        [Fact]
        public void FeeReportsGiveProfitExcessAndWovenBagCharges()
        {
            long customer = Customer();
            long charged = WayBill(Unique("FE"), customer), bagged = WayBill(Unique("FE"), customer);
            // charged has a fee total of 150 with an extra-long fee of 20 and a surcharge of 5,
            // plus two cost rows of 60 and 30. bagged has a total of 52, a packing charge of 12,
            // no cost rows and 3 woven bags.
            Sql(@"insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FPACKINGCHARGE,FTOTALAMOUNT,FEXTRALONGFEE,FSURCHARGE) values(@p0,100,0,150,20,5),(@p1,40,12,52,0,0);
                insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT) values(@p0,60),(@p0,30);update T_SAL_WAYBILL set FWOVENBAGS=3 where FID=@p1", charged, bagged);

            JObject expense = Post("/api/WayBill/QueryWayBillExpense", new { Token = Token(), CustomerId = customer, page = 1, limit = 10 });
            Assert.Equal(2, (int)expense["count"]);
            // Profit is the total minus the summed cost: 150 − 90 = 60 for charged, and 52 − 0 =
            // 52 for bagged, whose missing cost rows count as 0. bagged, inserted later, comes
            // first.
            Assert.Equal(new[] { "52:0:52", "150:90:60" }, expense["data"].Select(r => (decimal)r["TotalAmount"] + ":" + (decimal)r["CostAmount"] + ":" + (decimal)r["Profit"]));
            JObject excess = Post("/api/WayBill/QueryWayBillExcessCharges", new { Token = Token(), CustomerId = customer, page = 1, limit = 10 });
            // Only charged has extra charges, and its excess amount is 20 + 5 = 25.
            Assert.Equal(charged + ":25", excess["data"].Single()["Id"] + ":" + (decimal)excess["data"].Single()["ExcessAmount"]);
            JObject bags = Post("/api/WayBill/QueryWayBillWovenBagCharges", new { Token = Token(), CustomerId = customer, page = 1, limit = 10 });
            // Only bagged has woven bags set, so it is the single row, carrying its packing charge
            // of 12.
            Assert.Equal(bagged + ":3:12", bags["data"].Single()["Id"] + ":" + bags["data"].Single()["WovenBags"] + ":" + (decimal)bags["data"].Single()["PackingCharge"]);
            // A bad token gives code 1 even before any filter is applied.
            Assert.Equal(1, (int)Post("/api/WayBill/QueryWayBillExpense", new { Token = "bad", page = 1, limit = 10 })["code"]);
        }

        [Fact]
        public void ChannelSuppliersAreSetInBatchAndByScan()
        {
            long customer = Customer();
            long s1 = Convert.ToInt64(Sql("insert into T_BD_CHANNEL_SUPPLIER(FNAME) values('供应商甲') returning FID").Rows[0][0]);
            long s2 = Convert.ToInt64(Sql("insert into T_BD_CHANNEL_SUPPLIER(FNAME) values('供应商乙') returning FID").Rows[0][0]);
            string number = Unique("CS");
            // tracked carries track number TRK1; it shows that the open-waybill query skips
            // waybills that already have one.
            long a = WayBill(number, customer), b = WayBill(Unique("CS"), customer), tracked = WayBill(Unique("CS"), customer, null, "TRK1");

            // Each entry pairs a waybill id with its own supplier, so one call can set different
            // suppliers.
            Assert.Equal(0, (int)Post("/api/WayBill/BatchModifyChannelSupplier", new { Token = Token(), wayBills = new[] { new { Id = a, ChannelSupplierId = s1 }, new { Id = b, ChannelSupplierId = s2 } } })["code"]);
            JArray list = (JArray)Post("/api/WayBill/QueryBatchWayBillsForSupplier", new { Token = Token(), wayBills = new[] { new { Id = a }, new { Id = b } } })["data"];
            // a's supplier name comes first, then b's.
            Assert.Equal(new[] { "供应商甲", "供应商乙" }, list.Select(w => (string)w["ChannelSupplierName"]));
            // An empty waybill list is refused with code 1.
            Assert.Equal(1, (int)Post("/api/WayBill/BatchModifyChannelSupplier", new { Token = Token(), wayBills = new object[0] })["code"]);

            // The scan finds the waybill by number, returns it, and moves a from s1 to s2.
            JObject scan = Post("/api/WayBill/QueryWayBillToLogistic_SetChannelSupplierId", new { Token = Token(), Number = number, ChannelSupplierId = s2 });
            Assert.Equal(a, (long)scan["data"].Single()["Id"]);
            Assert.Equal(s2, Convert.ToInt64(Sql("select FCHANNELSUPPLIERID from T_SAL_WAYBILL where FID=@p0", a).Rows[0][0]));
            // One log row with this content is expected. The comma after the id in the LIKE
            // pattern stops an id such as 12 from matching 123.
            Assert.Equal(1, Sql("select 1 from T_BD_OPERATIONLOG where Contents='PDA给运单绑成本渠道' and JsonData like @p0", "%运单ID：" + a + ",%").Rows.Count);

            JObject open = Post("/api/WayBill/QueryWayBillToLogistic", new { Token = Token(), CustomerId = customer.ToString(), ChannelSupplierId = s2, page = 1, limit = 10 });
            // With supplier s2 filtered, both a and b match, and the newer id comes first.
            Assert.Equal(new[] { b, a }, open["data"].Select(w => (long)w["Id"]));
            // tracked is absent even without a supplier filter; a track number is the only way it
            // differs from a and b.
            Assert.DoesNotContain(tracked, Post("/api/WayBill/QueryWayBillToLogistic", new { Token = Token(), CustomerId = customer.ToString() })["data"].Select(w => (long)w["Id"]));
        }

        [Fact]
        public void CustomerVolumeStatisticsAreExportedToExcel()
        {
            long small = Customer(), large = Customer();
            // The 2037 dates keep these waybills apart from ones created elsewhere with now(). The
            // 03-31 23:00 waybill must fall inside a range ending 2037-03-31, and the 04-01 one
            // must not.
            WayBill(Unique("VS"), small, null, null, "2037-03-05", 1.5m);
            WayBill(Unique("VS"), large, null, null, "2037-03-06", 2m);
            WayBill(Unique("VS"), large, null, null, "2037-03-31 23:00", 3m);
            WayBill(Unique("VS"), large, null, null, "2037-04-01", 9m);

            // On success, msg holds the generated file name, which is opened under
            // AppRoot/Files/Export.
            JObject export = Post("/api/WayBill/ExportCustomerVolumeStatistics", new { Token = Token(), StartDate = "2037-03-01", EndDate = "2037-03-31" });
            Assert.Equal(0, (int)export["code"]);
            IWorkbook book;
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, "Files", "Export", (string)export["msg"])))
            {
                book = new XSSFWorkbook(stream);
            }
            ISheet sheet = book.GetSheetAt(0);
            // LastRowNum is zero-based, so the sheet ends at row 2. Rows 1 and 2 hold the two
            // customers.
            Assert.Equal(2, sheet.LastRowNum);
            // Joins cells 1 to 5 of a row with a bar; cell 0 is not compared.
            Func<int, string> line = r => string.Join("|", Enumerable.Range(1, 5).Select(c => sheet.GetRow(r).GetCell(c).ToString()));
            // For large: 2 waybills, 2 + 2 = 4 pieces, 10 + 10 = 20 weight, and 2 + 3 = 5 volume.
            // The 9 from April is left out, and large comes before small.
            Assert.Equal(Sql("select FNAME from T_BD_CUSTOMER where FID=@p0", large).Rows[0][0] + "|2|4|20|5", line(1));
            Assert.Equal(Sql("select FNAME from T_BD_CUSTOMER where FID=@p0", small).Rows[0][0] + "|1|2|10|1.5", line(2));
            // A range with no waybills returns a message instead of a file.
            Assert.Equal("没有可导出的运单！", (string)Post("/api/WayBill/ExportCustomerVolumeStatistics", new { Token = Token(), StartDate = "2037-05-01", EndDate = "2037-05-02" })["msg"]);
        }
    }
}
