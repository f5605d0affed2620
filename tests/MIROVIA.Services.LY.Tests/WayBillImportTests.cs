/*
 * Integration tests that seed rows with SQL, call the waybill web API and check both the JSON
 * answers and the rows it leaves behind. They cover invoices by container, track refresh and
 * pushed tracks, customer API tokens, workbook imports, express number refresh, freight, costs and
 * receivables, splitting and pushing waybills. The private helpers build unique numbers, insert
 * records and return their ids, and write Excel workbooks either into the app's Files folder or
 * into multipart uploads. Each test creates its own numbered records, so a test depends on no
 * other test's rows, only on the shared helpers in Program.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillImportTests
    {
        /// <summary>
        /// Takes the first 10 hex digits of a new GUID in upper case, so each call gives a number
        /// that no earlier row is likely to hold.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Appends a returning clause to the insert and reads the first cell of the result as a
        /// long, which is the new row's id.
        /// </summary>
        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert + " returning 1*FID", args).Rows[0][0]);

        /// <summary>
        /// The null defaults go in as typed nulls through the casts, and every waybill gets a fixed
        /// non-empty address, which the push test later clears to get a failing case.
        /// </summary>
        private static long Waybill(string number, object customer = null, string status = null, decimal? volume = null) =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FVOLUME,FAddress) values(@p0,@p1::int,@p2,@p3::numeric,'Jalan 1')", number, customer, status, volume);

        /// <summary>
        /// Reads the first cell of the first row, so the query must return at least one row.
        /// </summary>
        private static object Value(string sql, params object[] args) => Sql(sql, args).Rows[0][0];

        /// <summary>
        /// An Excel workbook (.xls or .xlsx) of one sheet: a header row, then the rows.
        /// </summary>
        private static byte[] Excel(bool xls, params string[][] rows)
        {
            // A true flag picks the binary .xls format (HSSF); otherwise the workbook is .xlsx
            // (XSSF).
            IWorkbook book = xls ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            // The first array is written as row 0, so it serves as the header row, and every cell
            // is stored as a string.
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                // Writes the workbook into memory and returns the bytes, so no file is left on
                // disk.
                book.Write(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Puts an Excel file where the program's ImportFilePath ("Files") finds it; the FilePath a request names.
        /// </summary>
        private static string ImportFile(params string[][] rows)
        {
            // The random name keeps files from different tests apart in the one shared folder.
            string name = Unique("IMP") + ".xlsx";
            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            File.WriteAllBytes(Path.Combine(AppRoot, "Files", name), Excel(false, rows));
            // The leading slash gives the file's path relative to the Files folder, the form a
            // request's FilePath takes.
            return "/" + name;
        }

        private static HttpResponseMessage Upload(string path, string fileName, byte[] content)
        {
            using (HttpClient client = new HttpClient())
            {
                // The service reads the upload from the form field named file, and its extension
                // comes from fileName.
                MultipartFormDataContent form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
                // Blocks on the task so the tests stay synchronous; the response is returned to
                // the caller undisposed.
                return client.PostAsync(BaseUrl + path, form).Result;
            }
        }

        /// <summary>
        /// Two containers: the first holds two waybills that both have declaration lines, the
        /// second one waybill with none.
        /// </summary>
        [Fact]
        public void InvoicesAreExportedOnlyForContainersWhoseWaybillsAllHaveThem()
        {
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'INVOICE CUSTOMER')", Unique("C"));
            string declared = Unique("CT"), undeclared = Unique("CT"), n1 = Unique("INV"), n2 = Unique("INV");
            long c1 = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", declared), c2 = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", undeclared);
            long w1 = Waybill(n1, customer), w2 = Waybill(n2, customer), w3 = Waybill(Unique("INV"), customer);
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1),(@p0,@p2),(@p3,@p4)", c1, w1, w2, c2, w3);
            Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,Qty,Amount) values(@p0,'chair',2,120.5),(@p1,'desk',1,80)", w1, w2);

            JObject query = Post("/api/WayBill/QueryInvoiceContainerByCustomer", new { Token = Token(), CustomerId = customer });
            // Only the container whose waybills all have declarations is offered for invoicing.
            Assert.Equal(new[] { declared }, query["data"].Select(c => (string)c["InsideNO"]));
            Assert.Equal("该柜子存在未生成发票的运单，不能导出！", (string)Post("/api/WayBill/ExportSendInvoiceByContainer", new { Token = Token(), CustomerId = customer, InsideNO = undeclared })["msg"]);
            Assert.Equal("客户ID不能为空！", (string)Post("/api/WayBill/ExportSendInvoiceByContainer", new { Token = Token(), InsideNO = declared })["msg"]);

            // On success msg holds the PDF's path under the Files folder.
            JObject export = Post("/api/WayBill/ExportSendInvoiceByContainer", new { Token = Token(), CustomerId = customer, InsideNO = declared });
            Assert.Equal(0, (int)export["code"]);
            string pdf;
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(AppRoot, "Files", (string)export["msg"])))
            {
                pdf = document.GetPage(1).Text;
            }
            Assert.Contains(n1, pdf);
            Assert.Contains(declared, pdf);
            // The declared amount is the sum over the container's waybills: 120.5 + 80 = 200.50,
            // shown with two decimals.
            Assert.Contains("申报金额 200.50", pdf);
        }

        [Fact]
        public void RefreshTrackGivesWaybillsWithoutTracksTheirFirstThree()
        {
            // One shipped and one cancelled waybill; only the shipped one gets an arrival time,
            // which sets the time of its first track.
            long shipped = Waybill(Unique("TRK"), null, "已发货"), cancelled = Waybill(Unique("TRK"), null, "已取消");
            Sql("update T_SAL_WAYBILL set FARRIVALTIME='2026-01-02 08:00' where FID=@p0", shipped);
            Assert.Equal(204, (int)Send(HttpMethod.Post, "/api/WayBill/RefreshTrack", "{}").StatusCode);

            DataTable tracks = Sql("select s.FNUMBER,t.FCREATEDATE,t.FTRACKID from T_SAL_WAYBILL_T t left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where FWAYBILLID=@p0 order by t.FCREATEDATE", shipped);
            // The first track has no matching support-info row, so its track id is compared
            // instead of a number; the other two are matched by support-info number.
            Assert.Equal(new object[] { 42L, "YFH", "LKFBZX" }, tracks.Rows.Cast<DataRow>().Select(r => r[0] is DBNull ? r[2] : r[0]));
            // The three tracks are spaced from the arrival time: the first at it, then later the
            // same day at 10 and at 12 o'clock.
            Assert.Equal(new DateTime(2026, 1, 2, 8, 0, 0), tracks.Rows[0][1]);
            Assert.Equal(10, ((DateTime)tracks.Rows[1][1]).Hour);
            Assert.Equal(12, ((DateTime)tracks.Rows[2][1]).Hour);
            // A cancelled waybill receives no tracks.
            Assert.Equal(0L, Value("select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=@p0", cancelled));
        }

        [Fact]
        public void ACustomersApiTokenFindsItsWaybillsExpressNumbers()
        {
            string token = Unique("TK"), number = Unique("EXT"), express = Unique("SF");
            // The token doubles as the customer number, so one unique value ties the customer to
            // its token.
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'API CUSTOMER',@p0)", token);
            long waybill = Waybill(number, customer), expressId = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0)", express);
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", waybill, expressId);

            Assert.True((bool)Post("/api/WayBill/CheckToken", new { Token = token, CustomerId = customer })["data"]);
            // A token is accepted only together with the id of the customer it belongs to; the
            // next line shows a different token failing for this customer.
            Assert.False((bool)Post("/api/WayBill/CheckToken", new { Token = token, CustomerId = customer + 1 })["data"]);
            Assert.False((bool)Post("/api/WayBill/CheckToken", new { Token = Token(), CustomerId = customer })["data"]);
            string other = Unique("EXT");
            Waybill(other, customer + 1);
            // Numbers are comma-separated; an unknown number and another customer's waybill both
            // drop out, leaving the one express of this customer's waybill.
            JObject found = Post("/api/WayBill/SearchForWaybillNumber", new { Token = token, CustomerId = customer, Number = number + ",NONE," + other });
            Assert.Equal(express, (string)found["data"].Single()["FEXPRESSNO"]);
            Assert.Equal("Token错误", (string)Post("/api/WayBill/SearchForWaybillNumber", new { Token = "x", CustomerId = customer, Number = number })["msg"]);
        }

        [Fact]
        public void QueryOrderInfoAnswersTheWaybillAndItsTracksToAnApiToken()
        {
            string token = Unique("TK"), number = Unique("ORD");
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'API CUSTOMER',@p0)", token);
            long waybill = Waybill(number, customer, "已取消");
            // Adds one track by copying the id of the support-info record numbered YFH.
            Sql("insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATEDATE) select @p0,FID,'2026-02-01' from T_BD_SUPPORTINFO where FNUMBER='YFH'", waybill);

            JObject order = Post("/api/WayBill/QueryOrderInfo", new { Token = token, CustomerId = customer.ToString(), Keywords = number });
            Assert.Equal(number, (string)order["data"]["Number"]);
            // The track comes back under the name stored for that support-info record.
            Assert.Equal("已发货", (string)order["data"]["Tracks"].Single()["TrackName"]);
            Assert.Equal("暂无数据！", (string)Post("/api/WayBill/QueryOrderInfo", new { Token = token, CustomerId = "1", Keywords = "NONE" })["msg"]);
            Assert.Equal("客户id必填！", (string)Post("/api/WayBill/QueryOrderInfo", new { Token = token, Keywords = number })["msg"]);
            string other = Unique("TK");
            Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'OTHER API CUSTOMER',@p0)", other);
            // A valid token of another customer finds nothing, the same answer as an unknown
            // keyword.
            Assert.Equal("暂无数据！", (string)Post("/api/WayBill/QueryOrderInfo", new { Token = other, CustomerId = customer.ToString(), Keywords = number })["msg"]);
            // An internal login token is not a customer API token and is refused as an identity
            // error.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/QueryOrderInfo", new { Token = Token(), CustomerId = "1", Keywords = number })["msg"]);
        }

        [Fact]
        public void DaoruAddsAWaybillForEachRowOfAnUploadedWorkbook()
        {
            string[] header = { "唛头", "联系人", "电话", "城市", "邮编", "详细地址", "备注" };
            string a = Unique("MK"), b = Unique("MK"), c = Unique("MK");
            // The first data row's phone is wrapped in quotes, which the import strips, as the
            // check below shows.
            HttpResponseMessage xlsx = Upload("/api/WayBill/daoru", "w.xlsx", Excel(false, header, new[] { a, "Ali", "\"0123\"", "KL", "50000", "Jalan 1", "r1" }, new[] { b, "Abu", "0456", "Ipoh", "30000", "Jalan 2", "" }));
            Assert.Equal(0, (int)JObject.Parse(xlsx.Content.ReadAsStringAsync().Result)["code"]);
            Upload("/api/WayBill/daoru", "w.xls", Excel(true, header, new[] { c, "Chen", "0789", "JB", "80000", "Jalan 3", "" }));

            DataTable rows = Sql("select FNUMBER,FMARKS,FCUSTOMERID,FTEL,FCITY,FSTATUS,FSTOCKID,FPORTID from T_SAL_WAYBILL where FNUMBER in (@p0,@p1,@p2) order by FNUMBER", a, b, c);
            Assert.Equal(new[] { a, b, c }.OrderBy(x => x), rows.Rows.Cast<DataRow>().Select(r => (string)r["FMARKS"]));
            Assert.Equal("0123", rows.Select("FNUMBER='" + a + "'")[0]["FTEL"]);
            Assert.Equal("JB", rows.Select("FNUMBER='" + c + "'")[0]["FCITY"]);
            // Every imported row gets the same customer, status, stock and port, whatever the
            // workbook holds.
            Assert.All(rows.Rows.Cast<DataRow>(), r => Assert.Equal(new object[] { 2, "待出货", 1L, 21656L }, new[] { r["FCUSTOMERID"], r["FSTATUS"], r["FSTOCKID"], r["FPORTID"] }));

            // An upload is refused by its extension before its content is read, with status 500.
            HttpResponseMessage text = Upload("/api/WayBill/daoru", "w.txt", Encoding.UTF8.GetBytes("唛头\nX"));
            Assert.Equal(500, (int)text.StatusCode);
            Assert.Contains("只允许上传Excel文件", text.Content.ReadAsStringAsync().Result);
            // A file with an Excel extension but other bytes fails when the workbook is opened.
            Assert.Contains("不是有效的Excel文件", Upload("/api/WayBill/daoru", "w.xlsx", Encoding.UTF8.GetBytes("not a workbook")).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ExpressNumbersAreRefreshedFromAWorkbookOrAListAndPushedToDaiGouJia()
        {
            string n1 = Unique("DGJ"), n2 = Unique("DGJ");
            Waybill(n1);
            Waybill(n2);
            // The workbook maps waybill numbers to express numbers; both waybills are updated from
            // it.
            JObject excel = Post("/api/WayBill/RefreshExpress_DGJ", new { Token = Token(), FilePath = ImportFile(new[] { "运单号", "快递单号" }, new[] { n1, "SF1001" }, new[] { n2, "SF1002" }) });
            Assert.Equal("刷新成功", (string)excel["msg"]);
            // The list endpoint takes its own fixed token and sets the second waybill's express
            // number again, so the later write wins.
            JObject list = Post("/api/WayBill/RefreshExpressInterface_DGJ", new { Token = "dgj", RefreshExpressList = new[] { new { OrderNo = n2, ExpressNo = "YT2002" } } });
            Assert.Equal(0, (int)list["code"]);
            Func<string, object> express = n => Value("select FDELIVERYEXPRESSNO from T_SAL_WAYBILL where FNUMBER=@p0", n);
            Assert.Equal("SF1001", express(n1));
            Assert.Equal("YT2002", express(n2));

            // An express number containing a space is refused by the outside platform, and the
            // stored number stays as it was.
            JObject refused = Post("/api/WayBill/RefreshExpressInterface_DGJ", new { Token = "dgj", RefreshExpressList = new[] { new { OrderNo = n1, ExpressNo = "SF 9" } } });
            Assert.Equal("刷新失败：代购家平台：快递单号格式错误：SF 9！", (string)refused["msg"]);
            Assert.Equal("SF1001", express(n1));
            // A FilePath naming no file under the Files folder fails with a not-found message.
            Assert.Equal("刷新失败：上传文件没找到!！", (string)Post("/api/WayBill/RefreshExpress_DGJ", new { Token = Token(), FilePath = "/none.xlsx" })["msg"]);
        }

        [Fact]
        public void ExportWaybill_DGJChecksEachForecastRow()
        {
            string customer = Unique("C"), known = Unique("SF"), fresh = Unique("SF");
            Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'DGJ CUSTOMER')", customer);
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0)", known);
            // Four forecast rows: a new express, one already stored, an unknown customer number,
            // and the first express again.
            string file = ImportFile(new[] { "快递单号", "客户编号", "件数", "重量" }, new[] { fresh, customer, "2", "3.5" }, new[] { known, customer, "1", "1" },
                new[] { Unique("SF"), "NOBODY", "1", "1" }, new[] { fresh, customer, "1", "1" });
            JArray rows = (JArray)Post("/api/WayBill/ExportWaybill_DGJ", new { Token = Token(), FilePath = file })["data"];
            // Each row is checked on its own: the repeat of the first express counts as existing,
            // so rows already seen in the same file are also checked.
            Assert.Equal(new[] { "", "快递单号已存在", "客户编号不存在", "快递单号已存在" }, rows.Select(r => (string)r["Msg"]));
            Assert.True((bool)rows[0]["IsPass"]);
            // The weight text 3.5 from the sheet is parsed into a decimal, and the customer number
            // is resolved to an id.
            Assert.Equal(3.5m, (decimal)rows[0]["Weight"]);
            Assert.NotNull((long?)rows[0]["CustomerId"]);
        }

        [Fact]
        public void PushedTracksAreStoredOnceAndSignedOnesOnlyWithTheirSignature()
        {
            // A waybill with one earlier track named by hand, so the pushed track is added beside
            // it.
            long waybill = Waybill(Unique("LX"));
            Sql("insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKNAME) values(@p0,'下单')", waybill);
            // origin_no is the prefix DGJ plus the waybill id, which the service uses to find the
            // waybill.
            var pushed = new[] { new { origin_no = "DGJ" + waybill, tracking_no = "LX1", order_status = "D", status_desc = "delivered", status_date = "2026-03-01", status_time = "10:00:00" } };
            Assert.Equal("SUCCESS", (string)Post("/api/WayBill/ReceivingTrajectory", pushed)["status"]);
            // The same push a second time is refused, so a track is stored only once.
            Assert.Equal("ERROR", (string)Post("/api/WayBill/ReceivingTrajectory", pushed)["status"]);
            DataRow track = Sql("select FTRACKENNAME,FDESCRIPTION,FREMARKS,FCREATEDATE from T_SAL_WAYBILL_T where FWAYBILLID=@p0 and FTRACKNAME='已派送'", waybill).Rows[0];
            // The status desc becomes the English name, the tracking number the description, the
            // prefix the remark, and date and time are joined.
            Assert.Equal(new object[] { "delivered", "LX1", "DGJLX", new DateTime(2026, 3, 1, 10, 0, 0) }, track.ItemArray);

            string json = JsonConvert.SerializeObject(new { origin_no = "DGJ" + waybill, tracking_no = "LX2", order_status = "cd", status_desc = "done", status_date = "2026-03-02", status_time = "11:00:00" });
            // The timestamp is in Unix milliseconds and is both sent in a header and mixed into
            // the HMAC key.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Func<string, JObject> signed = key =>
            {
                // The HMAC-SHA256 key is the signing key followed by the timestamp text, and the
                // hash is over the exact JSON body sent.
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key + timestamp)))
                {
                    // The signature is lowercase hex with the dashes of BitConverter removed.
                    string signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "").ToLower();
                    return JObject.Parse(Send(HttpMethod.Post, "/api/WayBill/ReceivingTrajectoryNew", json, null,
                        new Dictionary<string, string> { { "X-Request-signature", signature }, { "X-Request-Timestamp", timestamp.ToString() } }).Content.ReadAsStringAsync().Result);
                }
            };
            // A signature made with another key is refused before anything is stored.
            Assert.Equal("Signature is not match!", (string)signed("other key")["msg"]);
            Assert.Equal("SUCCESS", (string)signed("<LX_SG_SIGNING_KEY>")["status"]);
            // The signed push stores its track, with the tracking number in the description, under
            // the name the cd status maps to.
            Assert.Equal("LX2", Value("select FDESCRIPTION from T_SAL_WAYBILL_T where FWAYBILLID=@p0 and FTRACKNAME='COMPLETE DELIVERY'", waybill));

            // The test endpoint answers 204 and writes the pushed origin_no to the log.
            Assert.Equal(204, (int)Send(HttpMethod.Post, "/api/WayBill/ReceivingTrajectoryTest", "[{\"origin_no\":\"LXTEST" + waybill + "\"}]").StatusCode);
            Assert.Contains("LXTEST" + waybill, Log());
        }

        [Fact]
        public void IsAddWaterBillTellsWhetherAWaybillsReceiptIsAudited()
        {
            // Four waybills: with an audited receipt, with a pending one, with none, and with a
            // cancelled receipt.
            long audited = Waybill(Unique("W")), pending = Waybill(Unique("W")), none = Waybill(Unique("W")), cancelled = Waybill(Unique("W"));
            long r1 = Id("insert into T_AR_RECEIPT(FAUDITSTATUS) values(1)"), r0 = Id("insert into T_AR_RECEIPT(FAUDITSTATUS) values(0)"), rc = Id("insert into T_AR_RECEIPT(FAUDITSTATUS,FCANCELSTATUS) values(0,1)");
            Sql("insert into T_SAL_WAYBILL_R(FWAYBILLID,FRECEIPTID) values(@p0,@p1),(@p2,@p3),(@p4,@p5)", audited, r1, pending, r0, cancelled, rc);
            // Sends the body as raw JSON because the array key holds characters an anonymous type
            // can't name.
            Func<long, JObject> ask = id => Post("/api/WayBill/IsAddWaterBill", "{\"Token\":\"" + Token() + "\",\"tjdsz0提交的数组0\":[{\"Id\":" + id + "}]}");

            Assert.Equal("该单已审核通过,无需再次付款", (string)ask(audited)["msg"]);
            Assert.Equal("该运单审核中，请勿重复提交", (string)ask(pending)["msg"]);
            Assert.Equal(1, (int)ask(pending)["code"]);
            // A waybill with no receipt answers code 0, and one whose only receipt is cancelled
            // gets the same message as having none.
            Assert.Equal(new object[] { 0, "没有提交过水单" }, new object[] { (int)ask(none)["code"], (string)ask(cancelled)["msg"] });
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/IsAddWaterBill", "{\"Token\":\"x\",\"tjdsz0提交的数组0\":[{\"Id\":1}]}")["msg"]);
        }

        [Fact]
        public void SetWaybillMoneyKeepsOneCostPerWaybill()
        {
            long waybill = Waybill(Unique("COST"));
            // The success message embeds the waybill id.
            Assert.Equal(string.Format("运单Id:{0}设置成本成功！", waybill), (string)Post("/api/WayBill/SetWaybillMoney", new { Token = Token(), WayBillId = waybill, Money = 100 })["msg"]);
            Post("/api/WayBill/SetWaybillMoney", new { Token = Token(), WayBillId = waybill, Money = 150.5 });
            // The second call replaces the first cost instead of adding to it, so the sum over the
            // cost rows is 150.5, not 250.5.
            Assert.Equal(150.5m, Value("select sum(FTOTALAMOUNT) from T_SAL_WAYBILL_C where FWAYBILLID=@p0", waybill));
            // An unknown id is reported by its own value.
            Assert.Equal("运单Id:-1不存在", (string)Post("/api/WayBill/SetWaybillMoney", new { Token = Token(), WayBillId = -1, Money = 1 })["msg"]);
        }

        [Fact]
        public void FreightIsSetPerWaybillOrSharedByVolumeForAFullContainer()
        {
            string n1 = Unique("FR"), n2 = Unique("FR");
            // Volumes 1 and 3 decide how a container's total freight is shared.
            long w1 = Waybill(n1, null, null, 1m), w2 = Waybill(n2, null, null, 3m);
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID) values(@p0),(@p1)", w1, w2);
            Func<long, object> cost = w => Value("select FCOSTFREIGHT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w);

            // Without a container form number each waybill gets the freight given in its own item.
            Assert.Equal(0, (int)Post("/api/WayBill/BatchBackSetFreight", new { Token = Token(), WayBillCollection = new[] { new { Number = n1, Freight = 10 }, new { Number = n2, Freight = 20 } } })["code"]);
            Assert.Equal(new object[] { 10m, 20m }, new[] { cost(w1), cost(w2) });
            // For a full container the total is split by volume: 1000 × 1/4 = 250 and 1000 × 3/4 =
            // 750.
            Post("/api/WayBill/BatchBackSetFreight", new { Token = Token(), FormNO = "FCL", TotalFreight = 1000, WayBillCollection = new[] { new { Number = n1 }, new { Number = n2 } } });
            Assert.Equal(new object[] { 250m, 750m }, new[] { cost(w1), cost(w2) });
            // Full-container mode needs a total freight; without it the call fails with the
            // empty-freight message.
            Assert.Equal("批量返回设置运费失败：运单及整柜运费不能为空！", (string)Post("/api/WayBill/BatchBackSetFreight", new { Token = Token(), FormNO = "FCL", WayBillCollection = new[] { new { Number = n1 } } })["msg"]);
        }

        [Fact]
        public void ChargeVolumeIsTheConfirmedVolumeElseTheBoxes()
        {
            long waybill = Waybill(Unique("CV"), null, null, 2m);
            Func<JToken> charge = () => Post("/api/WayBill/GetChargeVolume", new { Token = Token(), Id = waybill })["data"];
            // With no boxes and no confirmed volume, the waybill's own volume 2 is charged.
            Assert.Equal(2m, (decimal)charge());
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FVOLUME) values(@p0,1.5),(@p0,1)", waybill);
            // Once boxes exist, their volumes are summed: 1.5 + 1 = 2.5, replacing the waybill's
            // volume.
            Assert.Equal(2.5m, (decimal)charge());
            Sql("update T_SAL_WAYBILL set FCONFIRMVOLUME=3 where FID=@p0", waybill);
            // A confirmed volume of 3 wins over both.
            Assert.Equal(3m, (decimal)charge());
            Assert.Equal("运单不存在！", (string)Post("/api/WayBill/GetChargeVolume", new { Token = Token(), Id = -1 })["msg"]);
        }

        [Fact]
        public void APeerQueriesTheFreightOfItsOwnWaybills()
        {
            string token = Unique("TK"), mine = Unique("FEE"), theirs = Unique("FEE");
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'PEER',@p0)", token);
            // The second waybill belongs to another customer id, so the token must not reach its
            // fees.
            long w1 = Waybill(mine, customer), w2 = Waybill(theirs, customer + 1);
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTOTALAMOUNT,FCHARGEVOLUME) values(@p0,88,99,1.2),(@p1,1,1,1)", w1, w2);

            JToken fees = Post("/api/WayBill/QueryWayBillFeeInfo", new { Token = token, WayBillNumbers = new[] { mine, theirs } })["data"];
            // Only the caller's own waybill is answered, with its freight 88 and total 99.
            Assert.Equal(new object[] { mine, 88m, 99m }, new object[] { (string)fees.Single()["Number"], (decimal)fees[0]["Freight"], (decimal)fees[0]["TotalAmount"] });
            // A request of 50 numbers is refused outright.
            Assert.Equal("一次只能查询50个单号的运费", (string)Post("/api/WayBill/QueryWayBillFeeInfo", new { Token = token, WayBillNumbers = Enumerable.Range(0, 50).Select(i => "N" + i) })["msg"]);
            // An internal login token is not a customer token and is refused.
            Assert.Equal("身份识别错误，请检查Token", (string)Post("/api/WayBill/QueryWayBillFeeInfo", new { Token = Token(), WayBillNumbers = new[] { mine } })["msg"]);
        }

        [Fact]
        public void SplitMovesTheChosenBoxesToANewWaybill()
        {
            string number = Unique("SP");
            long waybill = Waybill(number);
            // Three boxes of one piece each, weighing 10, 20 and 30 with volumes of a hundredth of
            // the weight.
            long[] boxes = new[] { 10, 20, 30 }.Select(w => Id("insert into T_SAL_WAYBILL_V(FWAYBILLID,FQTY,FWEIGHT,FVOLUME) values(@p0,1,@p1,@p2)", waybill, (decimal)w, w / 100m)).ToArray();

            // VolumeIds is a comma-separated list of box ids; here the two heavier boxes move.
            JObject split = Post("/api/WayBill/SplitWayBillDetail", new { Token = Token(), Id = waybill, Number = number, VolumeIds = boxes[1] + "," + boxes[2] });
            Assert.Equal(string.Format("订单{0}拆分成功！", number), (string)split["msg"]);
            DataTable rows = Sql("select FNUMBER,FQTY,FWEIGHT,FVOLUME from T_SAL_WAYBILL where FNUMBER like @p0 order by FNUMBER", number + "%");
            // The original keeps box one: quantity 1, weight 10, volume 0.1.
            Assert.Equal(new object[] { number, 1, 10m, 0.1m }, rows.Rows[0].ItemArray);
            // The new waybill takes the original number plus -1 and the moved boxes' sums:
            // quantity 2, weight 20 + 30 = 50, volume 0.2 + 0.3 = 0.5.
            Assert.Equal(new object[] { number + "-1", 2, 50m, 0.5m }, rows.Rows[1].ItemArray);
            // After the split only one box remains, so splitting it out would empty the original
            // and is refused.
            Assert.Equal("不能拆出运单的全部箱！", (string)Post("/api/WayBill/SplitWayBillDetail", new { Token = Token(), Id = waybill, VolumeIds = boxes[0].ToString() })["msg"]);
        }

        [Fact]
        public void ReceivableFreightIsImportedOrModifiedAndTheTotalFollows()
        {
            string n1 = Unique("AR"), n2 = Unique("AR");
            long w1 = Waybill(n1), w2 = Waybill(n2);
            // The first waybill's total is 30 above its freight, which shows that other charges
            // are kept when freight changes.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTOTALAMOUNT) values(@p0,100,130),(@p1,10,10)", w1, w2);
            Func<long, object[]> fee = w => Sql("select FFREIGHT,FTOTALAMOUNT,FREMARKS from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w).Rows[0].ItemArray;

            Assert.Equal("导入成功！", (string)Post("/api/WayBill/ImportReceivableInfo", new { Token = Token(), FilePath = ImportFile(new[] { "运单号", "运费" }, new[] { n1, "150" }, new[] { n2, "20" }) })["msg"]);
            // Freight becomes 150 and the total follows by the same difference: 130 - 100 + 150 =
            // 180.
            Assert.Equal(new object[] { 150m, 180m, DBNull.Value }, fee(w1));
            // The header is row 1, so the second data row is row 3 in the message.
            Assert.Equal(string.Format("导入失败：第3行运单号{0}没有应收！", "NONE"),
                (string)Post("/api/WayBill/ImportReceivableInfo", new { Token = Token(), FilePath = ImportFile(new[] { "运单号", "运费" }, new[] { n2, "1" }, new[] { "NONE", "1" }) })["msg"]);
            // The valid first row of the failed import was not applied either: the freight is
            // still 20, so an import is all or nothing.
            Assert.Equal(20m, fee(w2)[0]);

            JObject modified = Post("/api/WayBill/BatchModifyReceivableInfo", new { Token = Token(), Receivables = new[] { new { WayBillId = w1, Freight = 50, Remarks = "改价" } } });
            Assert.Equal(new object[] { 0, 1 }, new object[] { (int)modified["code"], (int)modified["count"] });
            // Freight 50 moves the total to 50 + 30 = 80, and the remark is stored.
            Assert.Equal(new object[] { 50m, 80m, "改价" }, fee(w1));
            Assert.Equal("未找到运单应收！", (string)Post("/api/WayBill/BatchModifyReceivableInfo", new { Token = Token(), Receivables = new[] { new { WayBillId = -1, Freight = 1 } } })["msg"]);
        }

        [Fact]
        public void ModifyStatementAccountSetsTheStatementsBankAccount()
        {
            string number = Unique("ST");
            Sql("insert into T_AR_STATEMENT(FNUMBER) values(@p0)", number);
            // Code 0 when a statement with that number exists, code 1 when none does.
            Assert.Equal(0, (int)Post("/api/WayBill/ModifyStatementAccount", new { Token = Token(), StatementNumber = number, BankAccountId = 7 })["code"]);
            Assert.Equal(7L, Value("select FBANKACCOUNTID from T_AR_STATEMENT where FNUMBER=@p0", number));
            Assert.Equal(1, (int)Post("/api/WayBill/ModifyStatementAccount", new { Token = Token(), StatementNumber = "NONE", BankAccountId = 7 })["code"]);
        }

        [Fact]
        public void PushedWaybillsGetThePlatformsTrackingNumber()
        {
            string n1 = Unique("PS"), n2 = Unique("PS"), bare = Unique("PS");
            long w1 = Waybill(n1), w2 = Waybill(n2), w3 = Waybill(bare);
            Sql("update T_SAL_WAYBILL set FAddress=null where FID=@p0", w3);
            // Pushing gives each waybill a push flag and a tracking number.
            Assert.Equal("批量同步推送数据成功！", (string)Post("/api/WayBill/BatchSynchronousPushData", new { Token = Token(), WayBillIds = new[] { w1, w2 } })["msg"]);
            DataTable rows = Sql("select FISPUSH,FTRACKNO from T_SAL_WAYBILL where FID in (@p0,@p1)", w1, w2);
            Assert.All(rows.Rows.Cast<DataRow>(), r => Assert.Equal(1, r[0]));
            // Each tracking number is PT followed by ten upper hex digits, different per waybill.
            Assert.All(rows.Rows.Cast<DataRow>(), r => Assert.Matches("^PT[0-9A-F]{10}$", (string)r[1]));
            Assert.NotEqual(rows.Rows[0][1], rows.Rows[1][1]);
            // One waybill without an address fails the whole batch, and the message names its
            // number.
            Assert.Equal(string.Format("批量同步推送数据失败：收件地址不能为空：{0}！", bare), (string)Post("/api/WayBill/BatchSynchronousPushData", new { Token = Token(), WayBillIds = new[] { w1, w3 } })["msg"]);
        }
    }
}
