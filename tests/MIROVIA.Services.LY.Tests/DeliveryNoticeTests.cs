/*
 * Exercises the delivery-notice and delivery-company endpoints against a shared database. Helpers
 * seed notices and waybills through Sql. Each fact calls the API with Post and checks both the
 * JSON answer and the rows it wrote. Notices move from status 0 to 1 on driver check-in and to 2
 * on check-out. Notices are also shelved, transferred, imported from generated xlsx files and
 * distributed between companies. Receipts and waybill write-offs raise and lower a company's
 * balance. Random ids and GUID-based numbers keep each run's rows apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class DeliveryNoticeTests
    {
        /// <summary>
        /// One shared generator for driver and company ids. Next(1000000, 2000000) gives values
        /// from 1000000 to 1999999.
        /// </summary>
        private static readonly Random random = new Random();

        /// <summary>
        /// Returns the prefix plus ten uppercase hex characters, so Keywords and Number filters
        /// reach only this test's rows.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Every seeded notice has Qty 2 and Weight 3.5, and the new Id is returned. The company
        /// may be null; the cast gives that parameter the bigint type.
        /// </summary>
        private static long Notice(string number, int status = 0, long? company = null) =>
            Convert.ToInt64(Sql("insert into T_SAL_DELIVERYNOTICE(Number,Qty,Weight,Status,DeliveryCompanyId) values(@p0,2,3.5,@p1,@p2::bigint) returning Id", number, status, company).Rows[0][0]);

        /// <summary>
        /// Reads Status straight from the table so a test can check what an endpoint wrote.
        /// </summary>
        private static int Status(long id) => Convert.ToInt32(Sql("select Status from T_SAL_DELIVERYNOTICE where Id=@p0", (int)id).Rows[0][0]);

        /// <summary>
        /// Seeds a waybill that owes fee to the given delivery company under a fresh number, and
        /// returns its key.
        /// </summary>
        private static long Waybill(long delivery, decimal fee) =>
            Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FDELIVERYCOMPANYID,FDELIVERYCOMPANYFEE) values(@p0,@p1,@p2) returning 1*FID", Unique("DW"), delivery, fee).Rows[0][0]);

        [Fact]
        public void NoticesAreQueriedModifiedCountedAndDeleted()
        {
            string number = Unique("DN");
            long id = Notice(number);
            Notice(number + "X", 2);
            // The keyword matches both notices, so count is 2, while limit 1 leaves a single row
            // in data.
            JObject page = Post("/api/DeliveryNotice/QueryDeliveryNotice", new { Token = Token(), Keywords = number, page = 1, limit = 1 });
            Assert.Equal(2, (int)page["count"]);
            Assert.Single((JArray)page["data"]);

            // Modify identifies the notice by Id. The follow-up query filters on Status 0, which
            // leaves out the X notice because it has status 2.
            Assert.Equal(0, (int)Post("/api/DeliveryNotice/ModifyDeliveryNotice", new { Token = Token(), Id = id, Number = number, Consignee = "Ali", Address = "Jalan 2", Qty = 5 })["code"]);
            JToken one = Post("/api/DeliveryNotice/QueryDeliveryNotice", new { Token = Token(), Number = number, Status = 0 })["data"].Single();
            Assert.Equal("Ali", (string)one["Consignee"]);
            Assert.Equal(5, (int)one["Qty"]);

            // Ids travel as strings. After the first notice is deleted, the keyword search finds
            // only the X notice.
            Assert.Equal(0, (int)Post("/api/DeliveryNotice/BatchDeleteDeliveryNotice", new { Token = Token(), IdCollection = new[] { id.ToString() } })["code"]);
            Assert.Single((JArray)Post("/api/DeliveryNotice/QueryDeliveryNotice", new { Token = Token(), Keywords = number })["data"]);
            // This controller answers an unknown token in English.
            Assert.Equal("Identification error, please login again!", (string)Post("/api/DeliveryNotice/QueryDeliveryNotice", new { Token = "bad" })["msg"]);
        }

        [Fact]
        public void DriversScanNoticesInAndOutAndShelveThem()
        {
            // A random driver id means MyCount only sees notices this run assigned to that driver.
            int driver = random.Next(1000000, 2000000);
            string token = Token(driver);
            string a = Unique("DA"), b = Unique("DB"), c = Unique("DC");
            long ia = Notice(a), ib = Notice(b), ic = Notice(c);

            // Check-in sets Status 1 and records the token's driver as DriverId. A repeat check-in
            // answers code 1, and so does checking out b before it was ever checked in.
            JObject checkIn = Post("/api/DeliveryNotice/CheckIn", new { Token = token, Number = a });
            Assert.Equal(1, (int)checkIn["data"]["Status"]);
            Assert.Equal(driver, (int)checkIn["data"]["DriverId"]);
            Assert.Equal(1, (int)Post("/api/DeliveryNotice/CheckIn", new { Token = token, Number = a })["code"]);
            Assert.Equal(1, (int)Post("/api/DeliveryNotice/CheckOut", new { Token = token, Number = b })["code"]);
            // The batch count covers only notices it changed: a is already in and NONE does not
            // exist, so b and c give 2.
            Assert.Equal(2, (int)Post("/api/DeliveryNotice/CheckIn_XL", new { Token = token, Numbers = new[] { a, b, c, "NONE" } })["data"]["count"]);
            // b is now checked in, so check-out moves it to Status 2.
            Assert.Equal(2, (int)Post("/api/DeliveryNotice/CheckOut", new { Token = token, Number = b })["data"]["Status"]);

            JToken summary = Post("/api/DeliveryNotice/QuerySummaryDeliveryNotice", new { Token = token })["data"];
            // a, b and c all carry this driver, and b still counts even though it is checked out.
            Assert.Equal(3, (int)summary["MyCount"]);

            // c is set back to 0. Transferring a and c to driver + 1 then leaves only b under this
            // driver, so MyCount becomes 1.
            Assert.Equal(0, (int)Post("/api/DeliveryNotice/BatchCheckState", new { Token = token, IdCollection = new[] { ic.ToString() }, Status = 0 })["code"]);
            Assert.Equal(0, Status(ic));
            Assert.Equal(0, (int)Post("/api/DeliveryNotice/BatchTransferDriver", new { Token = token, IdCollection = new[] { ia.ToString(), ic.ToString() }, DriverId = driver + 1 })["code"]);
            Assert.Equal(1, (int)Post("/api/DeliveryNotice/QuerySummaryDeliveryNotice", new { Token = token })["data"]["MyCount"]);

            // A shelf number is stored on the notice. Omitting ShelfNo yields the empty-shelf
            // message.
            Assert.Equal(0, (int)Post("/api/DeliveryNotice/PutOnShelf", new { Token = token, Number = a, ShelfNo = "S-07" })["code"]);
            Assert.Equal("S-07", Sql("select ShelfNo from T_SAL_DELIVERYNOTICE where Id=@p0", (int)ia).Rows[0][0]);
            Assert.Contains("货架号不能为空", (string)Post("/api/DeliveryNotice/PutOnShelf", new { Token = token, Number = a })["msg"]);
        }

        /// <summary>
        /// Builds a one-sheet xlsx with every cell as text, saves it under AppRoot/Files and
        /// returns "/" plus the file name, which is the form the import endpoints take.
        /// </summary>
        private static string ImportFile(params string[][] rows)
        {
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            string name = Unique("DNI") + ".xlsx";
            // CreateDirectory is harmless when Files already exists, so it runs on every call.
            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            using (FileStream fs = File.Create(Path.Combine(AppRoot, "Files", name)))
            {
                book.Write(fs);
            }
            return "/" + name;
        }

        [Fact]
        public void NoticesAreImportedFromBothLayouts()
        {
            string a = Unique("IA"), b = Unique("IB");
            // The header row is followed by three data rows: a new number, the same number again,
            // and a blank number. Results come back one per data row in that order.
            JArray rows = (JArray)Post("/api/DeliveryNotice/ImportDeliveryNotice", new { Token = Token(), FilePath = ImportFile(
                new[] { "单号", "收件人", "电话", "地址", "件数", "重量" }, new[] { a, "Ali", "0123", "Jalan 1", "3", "4.5" }, new[] { a, "Bo", "", "", "1", "1" }, new[] { "", "Cy", "", "", "", "" }) })["data"];
            Assert.Equal(new[] { "导入成功", "单号已存在", "单号不能为空" }, rows.Select(r => (string)r["Result"]));
            // The 4.5 weight from the first data row is stored as a decimal.
            Assert.Equal(4.5m, (decimal)Sql("select Weight from T_SAL_DELIVERYNOTICE where Number=@p0", a).Rows[0][0]);

            // The DeliveryCompany DEX import reads English headers.
            JArray dex = (JArray)Post("/api/DeliveryCompany/ImportDeliveryNotice_DEX", new { Token = Token(), FilePath = ImportFile(
                new[] { "Tracking No", "Receiver", "Phone", "Address", "Pieces", "Weight" }, new[] { b, "Dee", "0456", "Jalan 9", "2", "1.25" }) })["data"];
            Assert.Equal("导入成功", (string)dex.Single()["Result"]);
            Assert.Equal("Dee", Sql("select Consignee from T_SAL_DELIVERYNOTICE where Number=@p0", b).Rows[0][0]);
            // The DeliveryNotice DEX import answers a missing-column message when the file has
            // only one header.
            Assert.Contains("缺少列", (string)Post("/api/DeliveryNotice/ImportDeliveryNotice_DEX", new { Token = Token(), FilePath = ImportFile(new[] { "单号" }, new[] { "X" }) })["msg"]);
        }

        [Fact]
        public void ExportDriverDataAnswersTheApplicationRootToStaff()
        {
            // The returned path is checked by finding Web.config inside it. The DeliveryCompany
            // controller returns the same path, and Test answers HTTP 200 to a plain GET.
            string root = (string)Post("/api/DeliveryNotice/ExportDriverData", new { Token = Token() })["data"];
            Assert.True(File.Exists(Path.Combine(root, "Web.config")));
            Assert.Equal(root, (string)Post("/api/DeliveryCompany/ExportDriverData", new { Token = Token() })["data"]);
            Assert.Equal(200, (int)Send(HttpMethod.Get, "/api/DeliveryNotice/Test", null).StatusCode);
        }

        [Fact]
        public void DeliveryCompanyDriverActionsWorkTheSameNotices()
        {
            string number = Unique("DK");
            long id = Notice(number);
            // The DeliveryCompany controller runs the same check-in and check-out over the same
            // table, setting 1 and then 2.
            Assert.Equal(1, (int)Post("/api/DeliveryCompany/CheckIn", new { Token = Token(), Number = number })["data"]["Status"]);
            Assert.Equal(2, (int)Post("/api/DeliveryCompany/CheckOut", new { Token = Token(), Number = number })["data"]["Status"]);
            Post("/api/DeliveryCompany/ModifyDeliveryNotice", new { Token = Token(), Id = id, Number = number, Tel = "0777" });
            Assert.Equal("0777", (string)Post("/api/DeliveryCompany/QueryDeliveryNotice", new { Token = Token(), Number = number })["data"].Single()["Tel"]);
            Post("/api/DeliveryCompany/BatchCheckState", new { Token = Token(), IdCollection = new[] { id.ToString() }, Status = 1 });
            Post("/api/DeliveryCompany/BatchTransferDriver", new { Token = Token(), IdCollection = new[] { id.ToString() }, DriverId = 77 });
            Post("/api/DeliveryCompany/PutOnShelf", new { Token = Token(), Number = number, ShelfNo = "K1" });
            // The count is not filtered to this notice, so only a lower bound is checked.
            Assert.True((int)Post("/api/DeliveryCompany/QuerySummaryDeliveryNotice", new { Token = Token() })["data"]["CheckInCount"] >= 1);
            // BatchCheckState set Status back to 1 after the check-out, then the transfer and
            // shelving set DriverId 77 and shelf K1, which join to "1|77|K1".
            Assert.Equal("1|77|K1", string.Join("|", Sql("select Status,DriverId,ShelfNo from T_SAL_DELIVERYNOTICE where Id=@p0", (int)id).Rows[0].ItemArray));
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/BatchDeleteDeliveryNotice", new { Token = Token(), IdCollection = new[] { id.ToString() } })["code"]);
            // The batch delete removes the row outright.
            Assert.Equal(0, Sql("select 1 from T_SAL_DELIVERYNOTICE where Id=@p0", (int)id).Rows.Count);
        }

        [Fact]
        public void NoticesAreDistributedToDeliveryCompanies()
        {
            // Two adjacent random company ids: the source and the transfer target.
            long from = random.Next(1000000, 2000000), to = from + 1;
            long a = Notice(Unique("DD"), 0, from), b = Notice(Unique("DD"), 1, from);
            JToken group = Post("/api/DeliveryCompany/QueryDistributionDeliveryNotice", new { Token = Token(), DeliveryCompanyId = from })["data"].Single();
            // a (status 0) and b (status 1) fall into one group for the company, with Count 2 and
            // Weight 3.5 + 3.5 = 7.
            Assert.Equal(2, (int)group["Count"]);
            Assert.Equal(7m, (decimal)group["Weight"]);

            // After b moves to the other company, that company's Status 1 group counts 1. Leaving
            // out DeliveryCompanyId yields the choose-company message.
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/BatchTransfDeliveryCompany", new { Token = Token(), IdCollection = new[] { b.ToString() }, DeliveryCompanyId = to })["code"]);
            Assert.Equal(1, (int)Post("/api/DeliveryCompany/QueryDistributionDeliveryNotice", new { Token = Token(), DeliveryCompanyId = to, Status = 1 })["data"].Single()["Count"]);
            Assert.Contains("请选择派送公司", (string)Post("/api/DeliveryCompany/BatchTransfDeliveryCompany", new { Token = Token(), IdCollection = new[] { a.ToString() } })["msg"]);
        }

        [Fact]
        public void ReceiptsAreAddedModifiedAuditedAndCancelled()
        {
            long delivery = random.Next(1000000, 2000000);
            // Two receipts, R1 for 100 and R2 for 40, under one random company. Their ids are
            // picked out of the query result by Number.
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/AddReceiptDelivery", new { Token = Token(), Number = "R1", DeliveryId = delivery, Amount = 100m })["code"]);
            Post("/api/DeliveryCompany/AddReceiptDelivery", new { Token = Token(), Number = "R2", DeliveryId = delivery, Amount = 40m });
            JArray list = (JArray)Post("/api/DeliveryCompany/QueryReceiptDelivery", new { Token = Token(), DeliveryId = delivery })["data"];
            long r1 = (long)list.Single(r => (string)r["Number"] == "R1")["Id"], r2 = (long)list.Single(r => (string)r["Number"] == "R2")["Id"];

            // Before audit, R1 can be modified to 120. A driver-role token lacks audit rights, and
            // an audit without Amount fails the not-zero check.
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/ModifyReceiptDelivery", new { Token = Token(), Id = r1, Number = "R1", DeliveryId = delivery, Amount = 120m })["code"]);
            Assert.Contains("没有审核的权限", (string)Post("/api/DeliveryCompany/AuditReceiptDelivery", new { Token = Token(900001, "司机"), Id = r1, DeliveryId = delivery, Amount = 120m })["msg"]);
            Assert.Contains("不可等于0", (string)Post("/api/DeliveryCompany/AuditReceiptDelivery", new { Token = Token(), Id = r1, DeliveryId = delivery })["msg"]);
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/AuditReceiptDelivery", new { Token = Token(), Id = r1, DeliveryId = delivery, Amount = 120m })["code"]);
            // Once R1 is audited, modifying it answers code 1.
            Assert.Equal(1, (int)Post("/api/DeliveryCompany/ModifyReceiptDelivery", new { Token = Token(), Id = r1, Number = "R1", DeliveryId = delivery, Amount = 1m })["code"]);
            // Only audited receipts count, so the balance is R1's 120 and unaudited R2 adds
            // nothing.
            Assert.Equal(120m, (decimal)Post("/api/DeliveryCompany/QueryDeliveryBalance", new { Token = Token(), Id = delivery.ToString() })["data"].Single()["BalanceAmount"]);

            // Cancelling R2 makes it the single row that matches CancelStatus 1.
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/CancelReceiptDelivery", new { Token = Token(), Ids = r2.ToString(), ForbidStatus = 1 })["code"]);
            Assert.Single((JArray)Post("/api/DeliveryCompany/QueryReceiptDelivery", new { Token = Token(), DeliveryId = delivery, CancelStatus = 1 })["data"]);
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/DeAuditReceiptDelivery", new { Token = Token(), Id = r1, DeliveryId = delivery, Amount = 120m })["code"]);
            // After R1 is de-audited no balance row is returned, so the null-conditional read
            // yields null.
            Assert.Null((decimal?)Post("/api/DeliveryCompany/QueryDeliveryBalance", new { Token = Token(), Id = delivery.ToString() })["data"].SingleOrDefault()?["BalanceAmount"]);
        }

        [Fact]
        public void WaybillFeesAreWrittenOffAgainstTheBalanceAndCancelled()
        {
            long delivery = random.Next(1000000, 2000000);
            long w1 = Waybill(delivery, 30m), w2 = Waybill(delivery, 50m);
            // The receipt is inserted already audited (AuditStatus 1), giving a starting balance
            // of 60 against waybills of 30 and 50.
            Sql("insert into T_AR_RECEIPTDELIVERY(Number,DeliveryId,Amount,AuditStatus) values('RW',@p0,60,1)", delivery);
            Assert.Equal(2, ((JArray)Post("/api/DeliveryCompany/QueryDeliveryWriteOffData", new { Token = Token(), DeliveryId = delivery })["data"]).Count);

            // Writing off both waybills needs 30 + 50 = 80, which is more than 60, so it is
            // refused. w2 alone fits, leaving w1 open and a balance of 60 - 50 = 10.
            Assert.Contains("大于派送公司余额", (string)Post("/api/DeliveryCompany/DeliveryWriteOffByManual", new { Token = Token(), DeliveryId = delivery, IdCollection = new[] { w1.ToString(), w2.ToString() } })["msg"]);
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/DeliveryWriteOffByManual", new { Token = Token(), DeliveryId = delivery, IdCollection = new[] { w2.ToString() } })["code"]);
            Assert.Equal(w1, (long)Post("/api/DeliveryCompany/QueryDeliveryWriteOffData", new { Token = Token(), DeliveryId = delivery })["data"].Single()["Id"]);
            Assert.Equal(10m, (decimal)Post("/api/DeliveryCompany/QueryDeliveryBalance", new { Token = Token(), Id = delivery.ToString() })["data"].Single()["BalanceAmount"]);
            // De-auditing 60 against the remaining balance of 10 is refused with the
            // exceeds-balance message.
            Assert.Contains("不可大于客户的余额", (string)Post("/api/DeliveryCompany/DeAuditReceiptDelivery", new { Token = Token(), Id = 1, DeliveryId = delivery, Amount = 60m })["msg"]);

            // The write-off record is looked up with CustomerId set to the company id. Cancelling
            // it restores the balance to 60, and a second cancel of the same record answers code
            // 1.
            JToken record = Post("/api/DeliveryCompany/QueryDeliveryWriteOffRecords", new { Token = Token(), CustomerId = delivery })["data"].Single();
            Assert.Equal(50m, (decimal)record["WriteOffAmount"]);
            Assert.Equal(0, (int)Post("/api/DeliveryCompany/CancelDeliveryWriteOff", new { Token = Token(), IdCollection = new[] { (string)record["Id"] } })["code"]);
            Assert.Equal(60m, (decimal)Post("/api/DeliveryCompany/QueryDeliveryBalance", new { Token = Token(), Id = delivery.ToString() })["data"].Single()["BalanceAmount"]);
            Assert.Equal(1, (int)Post("/api/DeliveryCompany/CancelDeliveryWriteOff", new { Token = Token(), IdCollection = new[] { (string)record["Id"] } })["code"]);
        }
    }
}
