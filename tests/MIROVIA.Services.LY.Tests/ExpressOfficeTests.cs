/*
 * Drives the express HTTP endpoints for office work, and checks results against the database,
 * written workbooks and PDFs. The areas are forecasts and spreadsheet imports, edits and deletes,
 * returns and rejections, customer and marks links, groups and splits, list queries, exports and
 * labels, carrier look-up and the tenant's domain. Seeding reuses the floor tests' helpers, which
 * give every express 3 pieces and weight 6, and much of the arithmetic below starts from those
 * values. Import files are written under AppRoot's Files folder and passed to the server as a
 * root-relative path. Exported files come back as paths relative to AppRoot, so they are opened
 * there.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.ExpressFloorTests;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Express parcels in the office: forecasts and imports, edits, deletes and returns, customers, groups and splits,
    /// queries, exports and prints, carrier look-up, the tenant's domain.
    /// </summary>
    public class ExpressOfficeTests
    {
        /// <summary>
        /// Collects ExpressNO from each data row in response order, for order-sensitive asserts.
        /// </summary>
        private static string[] Nos(JToken data) => data.Select(t => (string)t["ExpressNO"]).ToArray();

        /// <summary>
        /// Every cell is written as a string, numbers included, and row r is created only on its
        /// first cell.
        /// </summary>
        private static string ImportFile(params string[][] rows)
        {
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
            string name = Unique("IMP") + ".xlsx";
            // The folder may not exist yet on a fresh app root.
            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            using (FileStream fs = File.Create(Path.Combine(AppRoot, "Files", name))) book.Write(fs);
            // The server gets only "/" plus the file name, and resolves it against its own Files
            // folder.
            return "/" + name;
        }

        [Fact]
        public void ForecastsAndImportsWaitForIntake()
        {
            string number = Unique("C");
            long customer = Customer(number);
            string a = Unique("F"), b = Unique("F"), c = Unique("F"), d = Unique("F");
            // Forecasting marks each express as waiting, with FISFORECAST 1 and the given
            // customer.
            Assert.Equal("预报快递信息成功！", (string)Post("/api/Express/ExpressForcast", new { Token = Token(), CustomerId = customer, ExpressCollection = new[] { a, b } })["msg"]);
            Assert.Equal(new object[] { "待入库", 1, (int)customer }, new[] { Row(a)["fstatus"], Row(a)["fisforecast"], Row(a)["fcustomerid"] });
            // Forecasting a number that already exists fails, and the message names that number.
            Assert.Equal(string.Format("快递单号{0}已存在", a), (string)Post("/api/Express/ExpressForcast", new { Token = Token(), CustomerId = customer, ExpressCollection = new[] { a } })["msg"]);

            // Modifying by number leaves a forecast express waiting.
            Assert.Equal(0, (int)Post("/api/Express/ModifyExpress", new { Token = Token(), ExpressNO = b, Remarks = "call first" })["code"]);
            Assert.Equal(new object[] { "待入库", "call first" }, new[] { Row(b)["fstatus"], Row(b)["fremarks"] });

            // Batch intake accepts a forecast number as well as a new one; both come back stored,
            // in request order.
            JToken added = Post("/api/Express/BatchAddExpress", new { Token = Token(), CustomerId = customer, ExpressCollection = new[] { a, c } })["data"];
            Assert.Equal(new[] { "已入库", "已入库" }, added.Select(t => (string)t["Status"]));
            Assert.Equal(new[] { a, c }, Nos(added));

            // a already exists, so only d is forecast and returned, and Single() asserts that.
            JToken forecast = Post("/api/Express/BatchForecastExpress", new { Token = Token(), ExpressList = new object[] { new { ExpressNO = a }, new { ExpressNO = d, CustomerNumber = number, Pcs = 2, Weight = 1.5 } } })["data"];
            Assert.Equal(new object[] { d, number, 2 }, new object[] { (string)forecast.Single()["ExpressNO"], (string)forecast[0]["CustomerNumber"], (int)forecast[0]["Pcs"] });

            string e = Unique("F");
            string[] header = { "快递单号", "客户编号", "件数", "重量" };
            // Three data rows under the header: e is valid, a already exists, and the third names
            // an unknown customer.
            string bad = ImportFile(header, new[] { e, number, "2", "3" }, new[] { a, number, "1", "1" }, new[] { Unique("F"), "NOBODY", "1", "1" });
            JToken check = Post("/api/Express/CheckForecastExpressData", new { Token = Token(), FilePath = bad })["data"];
            // Checking reports a message per row, with an empty one for the valid row.
            Assert.Equal(new[] { "", "快递单号已存在", "客户编号不存在" }, check.Select(t => (string)t["Msg"]));
            // Import stops on the first bad row, and the message begins with that row's number and
            // reason.
            Assert.StartsWith("Import failed with error message：" + a + "快递单号已存在", (string)Post("/api/Express/InportExpressData", new { Token = Token(), FilePath = bad })["msg"]);
            Assert.Equal(0, (int)Post("/api/Express/InportExpressData", new { Token = Token(), FilePath = ImportFile(header, new[] { e, number, "2", "3" }) })["code"]);
            // Imported rows wait for intake, with pieces and weight taken from the text cells as 2
            // and 3.
            Assert.Equal(new object[] { "待入库", 2, 3m }, new[] { Row(e)["fstatus"], Row(e)["fpcs"], Row(e)["fweight"] });
        }

        [Fact]
        public void EditsDeletesAndReturnsKeepShippedExpresses()
        {
            string x = Unique("E"), shipped = Unique("E"), y = Unique("E"), z = Unique("E"), mine = Unique("E"), other = Unique("E"), tr = Unique("E");
            long idx = Express(x), ids = Express(shipped, null, "已出货"), idy = Express(y), idz = Express(z), idtr = Express(tr);
            Sql("update T_SAL_DELIVERYEXPRESS set FEXPRESSTYPE='传统快递' where FID=@p0", (int)idtr);
            // Only the fields sent are changed; weight 9 replaces the seeded 6.
            Assert.Equal(0, (int)Post("/api/Express/EditExpress", new { Token = Token(), Id = idx, Remarks = "fragile", Weight = 9 })["code"]);
            Assert.Equal(new object[] { "fragile", 9m }, new[] { Row(x)["fremarks"], Row(x)["fweight"] });
            Assert.Equal("修改到货快递成功！", (string)Post("/api/Express/ModifyExpress", new { Token = Token(), Id = idx, GoodsName = "书" })["msg"]);
            Assert.Equal("书", Row(x)["fgoodsname"]);
            // A shipped express cannot be edited, nor deleted on the next line.
            Assert.Equal("快递已出货，不能修改", (string)Post("/api/Express/EditExpress", new { Token = Token(), Id = ids, Remarks = "x" })["msg"]);
            Assert.Equal("删除快递异常：没有可删除的快递！", (string)Post("/api/Express/DeleteExpress", new { Token = Token(), Id = ids })["msg"]);

            Assert.Equal("删除快递成功！", (string)Post("/api/Express/DeleteExpress", new { Token = Token(), Id = idx })["msg"]);
            // The deleted row is kept as JSON under the same id, keyed by lower-case column names.
            Assert.Equal(x, Sql("select Data->>'fexpressno' from T_SAL_DELETERECOVERYEXPRESS where Id=@p0", idx).Rows[0][0]);
            Assert.Empty(Sql("select 1 from T_SAL_DELIVERYEXPRESS where FID=@p0", (int)idx).Rows.Cast<DataRow>());
            // The batch delete takes a URL-escaped JSON string with comma-separated ids; both rows
            // land in the recovery table.
            Assert.Equal(0, (int)Post("/api/Express/BacthDeleteExpress", Uri.EscapeDataString(JsonConvert.SerializeObject(new { Token = Token(), ids = idy + "," + idz })))["code"]);
            Assert.Equal(2L, Sql("select count(1) from T_SAL_DELETERECOVERYEXPRESS where Id in (@p0,@p1)", idy, idz).Rows[0][0]);

            long idm = Express(mine), ido = Express(other);
            // Parameters bind in order, so mine gets FCREATERID 900000 and other gets 1; with the
            // test token, only mine can then be deleted through the expressman endpoint.
            Sql("update T_SAL_DELIVERYEXPRESS set FCREATERID=(case when FID=@p0 then 900000 else 1 end) where FID in (@p0,@p1)", (int)idm, (int)ido);
            Assert.Equal(1, (int)Post("/api/Express/ExpressmanDeleteExpress", new { Token = Token(), Id = ido })["code"]);
            Assert.Equal(0, (int)Post("/api/Express/ExpressmanDeleteExpress", new { Token = Token(), Id = idm })["code"]);

            // A traditional return is refused for an express that is not of the traditional type.
            Assert.Equal(1, (int)Post("/api/Express/ReturnTraditionExpress", new { Token = Token(), Id = ido })["code"]);
            Assert.Equal("退回快递成功！", (string)Post("/api/Express/ReturnExpress", new { Token = Token(), Id = ido })["msg"]);
            Assert.Equal("已退回", Row(other)["fstatus"]);
            // Rejecting a mixed list still succeeds, but the shipped express keeps its status.
            Assert.Equal("拒收快递成功！", (string)Post("/api/Express/RejectExpress", new { Token = Token(), Ids = ido + "," + ids })["msg"]);
            Assert.Equal(new[] { "已拒收", "已出货" }, new[] { Row(other)["fstatus"], Row(shipped)["fstatus"] });
            Assert.Equal("退回传统快递成功！", (string)Post("/api/Express/ReturnTraditionExpress", new { Token = Token(), Id = idtr })["msg"]);
            Assert.Equal("删除快递成功！", (string)Post("/api/Express/DelTraditionalExpress", new { Token = Token(), Id = idtr })["msg"]);
            // The log lists the newest entry first, so reversing it gives return, then rejection.
            Assert.Equal(new[] { "已退回", "已拒收" }, Post("/api/Express/QueryExpressOperateLog", new { Token = Token(), BillId = ido })["data"].Select(t => (string)t["OperateType"]).Reverse());
        }

        [Fact]
        public void CustomersGroupsAndSplits()
        {
            long customer = Customer(), other = Customer();
            string marks = Unique("MK"), a = Unique("G"), b = Unique("G");
            Sql("insert into T_BD_SHIPPINGMARKS(FNUMBER,FCUSTOMERID) values(@p0,@p1::int)", marks, other);
            long ida = Express(a), idb = Express(b);
            // An unknown customer id fails the link with its own message.
            Assert.Equal("快递关联客户成功", (string)Post("/api/Express/ExpresssRelateCustomer", new { Token = Token(), Id = ida, CustomerId = customer })["msg"]);
            Assert.Equal("快递关联客户失败：客户不存在！", (string)Post("/api/Express/ExpresssRelateCustomer", new { Token = Token(), Id = ida, CustomerId = -1 })["msg"]);
            Assert.Equal(0, (int)Post("/api/Express/ExpresssBatchRelateCustomer", new { Token = Token(), Ids = ida + "," + idb, CustomerId = customer })["code"]);
            Assert.Equal((int)customer, Row(b)["fcustomerid"]);
            // Linking shipping marks also moves the express to the customer who owns the marks.
            Assert.Equal(0, (int)Post("/api/Express/RelExpressShippingMarks", new { Token = Token(), ExpressIds = new[] { idb }, ShippingMarks = marks })["code"]);
            Assert.Equal(new object[] { marks, (int)other }, new[] { Row(b)["fshippingmarks"], Row(b)["fcustomerid"] });
            Assert.Equal("唛头不存在", (string)Post("/api/Express/RelExpressShippingMarks", new { Token = Token(), ExpressIds = new[] { idb }, ShippingMarks = "NOMARK" })["msg"]);

            long group = Id("insert into T_SAL_GROUPBUYING(FCUTOFFTIME) values(now()) returning FID");
            // Setting a group needs the group to exist; -1 fails on the next line.
            Assert.Equal("设置分组成功！", (string)Post("/api/Express/SetGroup", new { Token = Token(), Ids = ida.ToString(), GroupId = group })["msg"]);
            Assert.Equal("设置分组失败：拼团不存在！", (string)Post("/api/Express/SetGroup", new { Token = Token(), Ids = ida.ToString(), GroupId = -1 })["msg"]);
            Assert.Equal(0, (int)Post("/api/Express/BatchTurnGroup", new { Token = Token(), ExpressIds = new[] { idb }, GroupId = group })["code"]);
            Assert.Equal(new[] { a, b }, Nos(Post("/api/Express/BatchAddGroupExpress", new { Token = Token(), ExpressCollection = new[] { a, b }, GroupId = group })["data"]));
            // The group query lists b before a, and the assert fixes that order.
            Assert.Equal(new[] { b, a }, Nos(Post("/api/Express/QueryGroupExpress", new { Token = Token(), GroupId = group })["data"]));
            // Now that a is in a group, group inspection succeeds; three raw bytes stand in for an
            // image here.
            Assert.Equal("拼团快递验货成功", (string)Post("/api/Express/GroupExpressInspection", new { Token = Token(), ExpressId = ida, Images = new[] { Convert.ToBase64String(new byte[] { 1, 2, 3 }) } })["msg"]);

            // Splitting 1 piece and weight 2 off a creates a-1 with FPARENTID pointing to a, and
            // leaves a with 3-1=2 pieces and weight 6-2=4.
            Assert.Equal("快递包裹拆分成功", (string)Post("/api/Express/ExpressSplitting", new { Token = Token(), Id = ida, VolumeCollection = new[] { new { QTY = 1, Weight = 2 } } })["msg"]);
            Assert.Equal(new object[] { 1, 2m, ida }, new[] { Row(a + "-1")["fpcs"], Row(a + "-1")["fweight"], Row(a + "-1")["fparentid"] });
            Assert.Equal(new object[] { 2, 4m }, new[] { Row(a)["fpcs"], Row(a)["fweight"] });
            // Only 2 pieces remain, so asking for 5 is refused.
            Assert.Equal("快递包裹拆分失败：拆分的件数超过快递件数！", (string)Post("/api/Express/ExpressSplitting", new { Token = Token(), Id = ida, VolumeCollection = new[] { new { QTY = 5 } } })["msg"]);
            Assert.Equal(1, (int)Post("/api/Express/QueryExpresssSplitTimes", new { Token = Token(), Id = ida })["data"]);

            // Two volume rows of 1 and 2 boxes give b something to split.
            Sql("insert into T_SAL_DELIVERYEXPRESS_V(FEXPRESSID,FQTY,FWEIGHT,FVOLUME) values(@p0,1,1,0.1),(@p0,2,5,0.2)", idb);
            // One child per volume row is made, numbered -1 and -2, each with that row's box
            // count.
            Assert.Equal(string.Format("订单{0}拆分成功！", b), (string)Post("/api/Express/SplitExpressDetail", new { Token = Token(), Id = idb })["msg"]);
            Assert.Equal(new object[] { 1, 2 }, new[] { Row(b + "-1")["fpcs"], Row(b + "-2")["fpcs"] });
            // a has no volume rows, so the by-number split reports fewer than two boxes.
            Assert.Equal(string.Format("订单{0}不足两箱，不能拆分", a), (string)Post("/api/Express/SplitExpressDetail", new { Token = Token(), ExpressNO = a })["msg"]);
        }

        [Fact]
        public void QueriesFindTheRowsAsked()
        {
            long customer = Customer();
            string a = Unique("Q"), b = Unique("Q"), c = Unique("Q");
            // a is stored with the customer, b has none, and c is shipped; c is then linked to a
            // waybill and a is backdated 3 days.
            long ida = Express(a, customer), idb = Express(b), idc = Express(c, customer, "已出货");
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(1,@p0)", idc);
            Sql("update T_SAL_DELIVERYEXPRESS set FSTORAGEDATE=now()-interval '3 day' where FID=@p0", (int)ida);

            JObject all = Post("/api/Express/QueryExpress", new { Token = Token(), CustomerId = customer, page = 1, limit = 1 });
            // count counts both of the customer's expresses, while limit 1 on page 1 returns only
            // c.
            Assert.Equal(new object[] { 2, c }, new object[] { (int)all["count"], (string)all["data"].Single()["ExpressNO"] });
            Assert.Equal(new[] { a }, Nos(Post("/api/Express/QueryExpress_Index", new { Token = Token(), ExpressNO = a })["data"]));
            JObject speed = Post("/api/Express/QueryExpressSpeed", new { Token = Token(), CustomerId = customer, page = 2, limit = 1 });
            // The same paging on the speed query puts a on page 2.
            Assert.Equal(new object[] { 2, a }, new object[] { (int)speed["count"], (string)speed["data"].Single()["ExpressNO"] });
            Assert.Equal(a, (string)Post("/api/Express/QueryExpressById", new { Token = Token(), Id = ida })["data"]["ExpressNO"]);
            Assert.Equal(new[] { a, c }, Nos(Post("/api/Express/QueryExpressBatch", new { Token = Token(), BatchExpressNO = a + "\n" + c })["data"]));
            // Only c, the shipped one tied to a waybill, is listed as packed.
            Assert.Equal(new[] { c }, Nos(Post("/api/Express/QueryExpressPacked", new { Token = Token(), CustomerId = customer })["data"]));
            // b, the one without a customer, is the unknown express.
            Assert.Equal(new[] { b }, Nos(Post("/api/Express/QueryUnknownExpress", new { Token = Token(), ExpressNO = b })["data"]));
            Assert.Equal(new[] { a, b }, Nos(Post("/api/Express/QueryApplyforShipmentDetail", new { Token = Token(), Id = ida + "," + idb })["data"]));
            Assert.Equal(customer, (long)Post("/api/Express/QueryExpressByExpressNO", new { Token = Token(), ExpressNO = a })["data"]["CustomerId"]);
            // A number not in the database still yields data, with the number echoed and its
            // leading letters in Remarks.
            JToken outside = Post("/api/Express/QueryExpressByExpressNO", new { Token = Token(), ExpressNO = "YT12345" })["data"];
            Assert.Equal(new[] { "YT12345", "YT" }, new[] { (string)outside["ExpressNO"], (string)outside["Remarks"] });
            Assert.Equal(new[] { "已入库:1", "已出货:1" }, Post("/api/Express/QueryExpressCount", new { Token = Token(), CustomerId = customer })["data"].Select(t => t["Name"] + ":" + t["Count"]));

            // This body is sent as plain JSON text, not URL-escaped; only a is stored between 2
            // and 5 days, so one row with TimeoutDays 3 comes back.
            JObject timeout = Post("/api/Express/PackageTimeout", JsonConvert.SerializeObject(new { Token = Token(), qttjz前台提交值 = new[] { new { CustomerId = customer, Timeout0 = 2, Timeout1 = 5 } }, sidx = "a.FID", page = 1, limit = 10 }));
            Assert.Equal(new object[] { 1, a, 3 }, new object[] { (int)timeout["count"], (string)timeout["data"].Single()["FEXPRESSNO"], (int)timeout["data"][0]["TimeoutDays"] });
        }

        [Fact]
        public void ExportsAndPrintsWriteFiles()
        {
            long customer = Customer();
            string a = Unique("X"), b = Unique("X");
            long ida = Express(a, customer, "已入库", "S1"), idb = Express(b, customer, "已入库", "S2");
            // msg holds the workbook path relative to AppRoot.
            string excel = (string)Post("/api/Express/ExportExpress", Uri.EscapeDataString(JsonConvert.SerializeObject(new { Token = Token(), ids = ida + "," + idb })))["msg"];
            using (FileStream fs = File.OpenRead(Path.Combine(AppRoot, excel)))
            {
                ISheet sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                Assert.Equal(new[] { "快递单号", a, b }, Enumerable.Range(0, 3).Select(r => sheet.GetRow(r).GetCell(0).StringCellValue));
                // Column 4 of a's row holds its 3 pieces from the seed helper.
                Assert.Equal(3, sheet.GetRow(1).GetCell(4).NumericCellValue);
            }
            string list = (string)Post("/api/Express/ExportDeliveryList", new { Token = Token(), Ids = idb.ToString() })["msg"];
            using (FileStream fs = File.OpenRead(Path.Combine(AppRoot, list)))
            {
                IRow row = new XSSFWorkbook(fs).GetSheetAt(0).GetRow(1);
                // Column 2 holds the shelf and column 3 the number.
                Assert.Equal(new[] { "S2", b }, new[] { row.GetCell(2).StringCellValue, row.GetCell(3).StringCellValue });
            }
            Assert.Equal("没有可导出的快递！", (string)Post("/api/Express/ExportDeliveryList", new { Token = Token(), Ids = "-1" })["msg"]);

            JToken label = Post("/api/Express/DownloadExpressLabel", new { Token = Token(), ExpressIds = new[] { ida } })["data"].Single();
            // Downloading a label raises FPRINTCOUNT from 0 to 1.
            Assert.Equal(1, Row(a)["fprintcount"]);
            string pdf = (string)Post("/api/Express/SDExpressPdfPrint", new { Token = Token(), ExpressNO = b })["data"]["PdfAddress"];
            // The generated PDF address is also stored in FPDF.
            Assert.Equal(pdf, Row(b)["fpdf"]);
            // The label goes with a and the printed PDF with b; each file's first page must
            // contain its number.
            foreach (string file in new[] { (string)label["FileName"], pdf })
                using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(AppRoot, file)))
                    Assert.Contains(file == pdf ? b : a, document.GetPage(1).Text);
            Assert.Equal("快递单号不能为空", (string)Post("/api/Express/SDExpressPdfPrint", new { Token = Token(), ExpressNO = "" })["msg"]);
        }

        [Fact]
        public void CarrierLookUpAsksKdNiao()
        {
            // No token is sent; data is itself a JSON string and is parsed a second time.
            JObject traces = JObject.Parse((string)Post("/api/Express/KdSearch", new { ShipperCode = "SF", LogisticCode = "SF1234567" })["data"]);
            // 2 + 9 % 3 = 2 + 0 = 2 trace entries are expected.
            Assert.Equal(new object[] { true, "SF1234567", 2 + 9 % 3 }, new object[] { (bool)traces["Success"], (string)traces["LogisticCode"], ((JArray)traces["Traces"]).Count });
            Assert.Equal("顺丰速运", (string)Post("/api/Express/QueryExpressCompany", new { Token = Token(), ExpressNO = "SF1234567" })["data"]);
            Assert.Equal("圆通速递", (string)Post("/api/Express/QueryExpressCompany", new { Token = Token(), ExpressNO = "YT88" })["data"]);
            Assert.Equal("", (string)Post("/api/Express/QueryExpressCompany", new { Token = Token(), ExpressNO = "NONE" })["data"]);
            // A logistic code with no digits gives Success false.
            Assert.False((bool)JObject.Parse((string)Post("/api/Express/KdSearch", new { LogisticCode = "NODIGITS" })["data"])["Success"]);
        }

        [Fact]
        public void DomainNamesTheTenantOfTheRequest()
        {
            // Without a host, the default company is returned.
            Assert.Equal("MIROVIA", (string)Post("/api/Express/queryDomain", new { })["Company"]);
            // The third argument names the host the request is sent for, and the reply gives that
            // tenant's company and server URL.
            JObject dongma = Post("/api/Express/refreshDomain", new { }, "dongma.tenant.test");
            Assert.Equal(new[] { "东马", "dongma.tenant.test" }, new[] { (string)dongma["Company"], (string)dongma["ServerUrl"] });
        }
    }
}
