/*
 * Tests entering waybills through the WayBill endpoints: operator entry with boxes, entry by
 * shipping mark from the API, updates, pictures and labels, direct-ship customers on the DongMa
 * tenant, peers printing with their API token, packing applications, shipping mark maintenance and
 * Excel import. Every test seeds its own customer, whose number is also its API token, under a
 * random number. It then calls Call and checks the stored rows in SQL. Totals are worked out from
 * the box lines sent: piece count, weight and volume in cubic metres. Labels are fetched over HTTP
 * and their PDF pages are counted.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillEntryTests
    {
        /// <summary>
        /// Every WayBill action goes through the same route prefix. The optional host picks the
        /// tenant.
        /// </summary>
        private static JObject Call(string action, object body, string host = null) => Post("/api/WayBill/" + action, body, host);

        private static string No() => "E" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// The customer number is stored both as FNUMBER and as FTOKEN, so the same string serves
        /// as the customer's marks and as its API token.
        /// </summary>
        private static long Customer(string number, string directShip = null) =>
            Convert.ToInt64(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN,FISDIRECTSHIP) values(@p0,'录单客户',@p0,@p1) returning FID", number, directShip).Rows[0][0]);

        private static int Pages(string url)
        {
            // Labels are fetched from the service itself at "/" + url, not read from disk. \b
            // after Page leaves out "/Pages", since "s" is a word character.
            string pdf = Encoding.ASCII.GetString(Send(HttpMethod.Get, "/" + url, null).Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("%PDF", pdf);
            return Regex.Matches(pdf, @"/Type\s*/Page\b").Count;
        }

        private static DataRow WayBill(string number) => Sql("select * from T_SAL_WAYBILL where FNUMBER=@p0", number).Rows[0];

        [Fact]
        public void OperatorEntersWayBillWithBoxesAndReadsItsDetail()
        {
            string no = No();
            long customer = Customer(no);
            var boxes = new[] { new { Length = 50, Width = 40, Height = 30, Weight = 12.5, QTY = 2 }, new { Length = 100, Width = 100, Height = 100, Weight = 30.0, QTY = 1 } };
            JObject added = Call("AddWayBillByOperator", new { Token = Token(), Number = no, CustomerId = customer, Marks = no, Consignees = "李四", VolumeCollection = boxes });
            Assert.Equal(0, (int)added["code"]);
            DataRow row = WayBill(no);
            Assert.Equal((string)added["data"], row["fid"].ToString());
            // Operator entry totals: 2+1 = 3 pieces. The weight is the sum of the line weights,
            // 12.5+30 = 42.5, not multiplied by QTY. The volume is 0.5*0.4*0.3*2 = 0.12 m3 plus
            // 1*1*1 = 1, which gives 1.12.
            Assert.Equal(new object[] { 3, 42.5m, 1.12m, 900000, "待入库" }, new[] { row["fqty"], row["fweight"], row["fvolume"], row["fcreaterid"], row["fstatus"] });
            // The _CB variant refuses an existing number, and it succeeds when no number is given
            // at all.
            Assert.Contains("已存在", (string)Call("AddWayBillByOperator_CB", new { Token = Token(), Number = no, CustomerId = customer })["msg"]);
            Assert.Equal(0, (int)Call("AddWayBillByOperator_CB", new { Token = Token(), CustomerId = customer })["code"]);

            JObject detail = (JObject)Call("QueryWayBillDetail", new { Token = Token(), Id = row["fid"] })["data"];
            Assert.Equal("录单客户", (string)detail["CustomerName"]);
            // Each box line keeps its own volume, with QTY already applied: 0.12 and 1.
            Assert.Equal(new[] { 0.12m, 1m }, detail["VolumeCollection"].Select(v => (decimal)v["Volume"]));
            Assert.Contains("运单不存在", (string)Call("QueryWayBillDetail", new { Token = Token(), Id = -1 })["msg"]);
            Assert.Contains("身份识别错误", (string)Call("AddWayBillByOperator", new { Token = "bad", Number = no })["msg"]);
        }

        [Fact]
        public void ApiEntryByMarksIsUpdatedPicturedAndLabelled()
        {
            string no = No();
            Customer(no);
            JObject added = Call("AddWayBillByOperator_DMApi", new { Token = Token(), Marks = no, Number = no });
            // The marks match the customer's number, and the call returns the waybill number.
            Assert.Equal(no, (string)added["data"]);
            Assert.Contains("唛头Marks不存在", (string)Call("AddWayBillByOperator_DMApi", new { Token = Token(), Marks = "NO" + no })["msg"]);

            var boxes = new[] { new { Length = 100, Width = 50, Height = 20, Weight = 4, QTY = 3 } };
            Assert.Equal(0, (int)Call("UpdateWayBillBy_Api", new { Token = Token(), Number = no, VolumeCollection = boxes })["code"]);
            // Through the API, the weight is per piece: 4 * 3 = 12. The volume is 1*0.5*0.2*3 =
            // 0.3 m3, and 4 is kept as FUNITWEIGHT on the box row.
            Assert.Equal(new object[] { 3, 12m, 0.3m }, new[] { WayBill(no)["fqty"], WayBill(no)["fweight"], WayBill(no)["fvolume"] });
            Assert.Equal(4m, Sql("select FUNITWEIGHT from T_SAL_WAYBILL_V where FWAYBILLID=@p0", WayBill(no)["fid"]).Rows[0][0]);
            // A box line with no Weight is refused, and the message names the line as [1].
            Assert.Contains("[1]运单重量Weight", (string)Call("UpdateWayBillBy_Api", new { Token = Token(), Number = no, VolumeCollection = new[] { new { Length = 1, Width = 1, Height = 1, QTY = 1 } } })["msg"]);
            Assert.Contains("不存在", (string)Call("UpdateWayBillBy_Api", new { Token = Token(), Number = "NO" + no, VolumeCollection = boxes })["msg"]);

            byte[] image = { 0xFF, 0xD8, 1, 2, 3 };
            JObject pic = Call("AddWayBillPic_Api", new { Token = Token(), Number = no, Img = Convert.ToBase64String(image) });
            using (HttpClient http = new HttpClient())
                Assert.Equal(image, http.GetByteArrayAsync((string)pic["data"]).Result);
            Assert.Equal((string)pic["data"], Sql("select FIMAGEURI from T_SAL_WAYBILL_I where FWAYBILLNUMBER=@p0", no).Rows[0][0]);
            Assert.Contains("不存在", (string)Call("AddWayBillPic_DMApi", new { Token = Token(), Number = "NO" + no, Img = "AA==" })["msg"]);

            // The label has three pages, matching the three pieces set by the update above.
            Assert.Equal(3, Pages((string)Call("AddWayBillByOperator_DMApi_Print", new { Token = Token(), Number = no })["data"]));
            Assert.Equal("打印失败！", (string)Call("AddWayBillByOperator_DMApi_Print", new { Token = Token(), Number = "NO" + no })["msg"]);
        }

        [Fact]
        public void DongMaZCustomersForecastExpressOrShipDirect()
        {
            // The customer number starts with "Z", and the calls go through the dongma.tenant.test
            // host.
            string no = "Z" + No();
            long customer = Customer(no);
            var boxes = new[] { new { Length = 999, Width = 499, Height = 299, Weight = 3, QTY = 2 } };
            // On this tenant, giving DELIVERYEXPRESSNO to a customer without direct ship records a
            // parcel forecast in T_SAL_DELIVERYEXPRESS, not a waybill.
            Assert.Equal(0, (int)Call("AddWayBillByOperator_DMApi", new { Token = Token(), Marks = no, DELIVERYEXPRESSNO = no, VolumeCollection = boxes }, "dongma.tenant.test")["code"]);
            DataRow express = Sql("select * from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0", no).Rows[0];
            Assert.Equal(new object[] { (int)customer, 2, 0.3m }, new[] { express["fcustomerid"], express["fpcs"], express["fvolume"] }); // mm, +1, to cm: 100*50*30, 0.15 m3 a piece
            // Forecasting the same express number again is refused.
            Assert.Contains("已存在", (string)Call("AddWayBillByOperator_DMApi", new { Token = Token(), Marks = no, DELIVERYEXPRESSNO = no, VolumeCollection = boxes }, "dongma.tenant.test")["msg"]);

            Sql("update T_BD_CUSTOMER set FISDIRECTSHIP='是' where FID=@p0", customer);
            // Once the customer is set to direct ship ('是'), the same call makes a waybill for
            // that customer. It removes the forecast row and copies it into
            // T_SAL_DELETERECOVERYEXPRESS, keyed by the old row id, with the express number kept
            // in the JSON Data.
            JObject direct = Call("AddWayBillByOperator_DMApi", new { Token = Token(), Marks = no, DELIVERYEXPRESSNO = no, VolumeCollection = boxes }, "dongma.tenant.test");
            Assert.Equal(customer, Convert.ToInt64(WayBill((string)direct["data"])["fcustomerid"]));
            Assert.Empty(Sql("select 1 from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0", no).Rows);
            Assert.Equal(no, Sql("select Data->>'fexpressno' from T_SAL_DELETERECOVERYEXPRESS where Id=@p0", express["fid"]).Rows[0][0]);
        }

        [Fact]
        public void PeersPrintFaceSheetsWithTheirApiToken()
        {
            string no = No();
            Customer(no);
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FQTY) values(@p0,'王五',2),(@p0||'B','赵六',1)", no);
            // The peer authenticates with the customer's FTOKEN. Unknown numbers such as "NONE"
            // are skipped, so only the two existing waybills print, one page each.
            JObject sheet = Call("DGJPrintHYDBWayBillFaceSheet", new { Token = no, WayBillNumbers = new[] { no, no + "B", "NONE" } });
            Assert.Equal(2, Pages((string)sheet["data"]));
            Assert.Contains("身份识别错误", (string)Call("DGJPrintHYDBWayBillFaceSheet", new { Token = "NO" + no, WayBillNumbers = new[] { no } })["msg"]);
            // An empty list of numbers is refused before anything is printed.
            Assert.Equal("运单Number列表为空", (string)Call("DGJPrintHYDBWayBillFaceSheet", new { Token = no, WayBillNumbers = new string[0] })["msg"]);
        }

        [Fact]
        public void AddWayBillKeepsItsBoxesAndTheParcelsAppliedForPacking()
        {
            string no = No();
            long customer = Customer(no);
            var boxes = new[] { new { Length = 50, Width = 40, Height = 30, Weight = 4.5, QTY = 2 }, new { Length = 100, Width = 50, Height = 20, Weight = 3.0, QTY = 1 } };
            Assert.Equal(0, (int)Call("AddWayBill", new { Token = Token(), Number = no, CustomerId = customer, Consignees = "钱七", Address = "Jalan 1", City = "KL", IsUnpack = "1", VolumeCollection = boxes })["code"]);
            DataRow row = WayBill(no);
            // Totals: 3 pieces, weight 4.5+3 = 7.5, and volume 0.5*0.4*0.3*2 + 1*0.5*0.2 =
            // 0.12+0.1 = 0.22 m3. IsUnpack "1" is stored as 1, and each box line becomes one
            // T_SAL_WAYBILL_V row.
            Assert.Equal(new object[] { "钱七", "KL", 1, 3, 7.5m, 0.22m, "待入库", 2L }, new[] { row["fconsignees"], row["fcity"], row["fisunpack"], row["fqty"], row["fweight"], row["fvolume"], row["fstatus"],
                Sql("select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0", row["fid"]).Rows[0][0] });

            // FormNO H5_SQDB is a packing application, and it needs at least one parcel.
            Assert.Equal("至少选择一个快递包裹才可申请打包", (string)Call("AddWayBill", new { Token = Token(), Number = no + "H", FormNO = "H5_SQDB" })["msg"]);
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTATUS,FWEIGHT) values(@p0||'A',@p1,'已入库',1),(@p0||'B',@p1,'已入库',2)", no, (int)customer);
            var parcels = new[] { new { ExpressNO = no + "A" }, new { ExpressNO = no + "B" } };
            Assert.Equal(0, (int)Call("AddWayBill", new { Token = Token(), Number = no + "H", CustomerId = customer, FormNO = "H5_SQDB", ExpressCollection = parcels })["code"]);
            // Both in-stock parcels are linked to the new waybill through T_SAL_WAYBILL_E, and
            // their status stays 已入库.
            Assert.Equal(new[] { no + "A|已入库", no + "B|已入库" }, Sql(@"select d.FEXPRESSNO||'|'||d.FSTATUS from T_SAL_WAYBILL_E e join T_SAL_DELIVERYEXPRESS d on d.FID=e.FEXPRESSID
                where e.FWAYBILLID=@p0 order by d.FEXPRESSNO", WayBill(no + "H")["fid"]).Rows.Cast<DataRow>().Select(r => r[0]));
            // A parcel already linked to waybill H cannot be applied for again. The message names
            // H, and waybill J is not created.
            Assert.Contains("已在运单" + no + "H中", (string)Call("AddWayBill", new { Token = Token(), Number = no + "J", CustomerId = customer, FormNO = "H5_SQDB", ExpressCollection = parcels })["msg"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_WAYBILL where FNUMBER=@p0", no + "J").Rows.Count);
        }

        [Fact]
        public void ShippingMarksAreImportedModifiedForbiddenAndListed()
        {
            string no = No();
            long customer = Customer(no);
            Assert.Equal(0, (int)Call("ImportShippingMarks", new { Token = Token(), Data = new[] { new { Marks = no + "A", CustomerId = customer }, new { Marks = no + "B", CustomerId = customer } } })["code"]);
            // One existing mark in the batch fails the whole _PC import.
            Assert.Contains("已存在", (string)Call("ImportShippingMarks_PC", new { Token = Token(), Data = new[] { new { Marks = no + "C" }, new { Marks = no + "A" } } })["msg"]);
            Func<string, string[]> list = action => Call(action, new { Token = Token(), CustomerId = customer })["data"].Select(m => (string)m["Number"]).ToArray();
            // The list is newest first, so B comes before A.
            Assert.Equal(new[] { no + "B", no + "A" }, list("QueryShippingMarks"));
            Assert.Equal(no, (string)Call("QueryShippingMarksByAIO", new { Token = Token(), CustomerId = customer })["data"][0]["CustomerNumber"]);
            // QueryShippingMarksByAIO without a token gives code 1.
            Assert.Equal(1, (int)Call("QueryShippingMarksByAIO", new { CustomerId = customer })["code"]);

            long b = Convert.ToInt64(Sql("select FID from T_BD_SHIPPINGMARKS where FNUMBER=@p0", no + "B").Rows[0][0]);
            // B is renamed to P and marked as picked up. Renaming it to A's number is refused
            // next.
            Assert.Equal(0, (int)Call("ModifyShippingMarks", new { Token = Token(), Id = b, Number = no + "P", CustomerId = customer, IsPickUp = 1 })["code"]);
            Assert.Contains("已存在", (string)Call("ModifyShippingMarks", new { Token = Token(), Id = b, Number = no + "A", CustomerId = customer })["msg"]);
            Assert.Equal(new[] { no + "A" }, list("QueryShippingMarksNoPickUp"));

            long a = Convert.ToInt64(Sql("select FID from T_BD_SHIPPINGMARKS where FNUMBER=@p0", no + "A").Rows[0][0]);
            Assert.Equal(0, (int)Call("ForbiddenShippingMarks", new { Token = Token(), Ids = a.ToString(), ForbidStatus = 1 })["code"]);
            // QueryMarksInfo leaves out the forbidden A, while QueryShippingMarks still lists both
            // marks.
            Assert.Equal(new[] { no + "P" }, list("QueryMarksInfo"));
            Assert.Equal(2, list("QueryShippingMarks").Length);
            Assert.Equal(1, (int)Call("ForbiddenShippingMarks", new { Token = Token(), Ids = "x" })["code"]);
        }

        [Fact]
        public void ExcelImportMakesWayBillsOrNone()
        {
            string no = No();
            Customer(no);
            // Builds an xlsx with one cell per string and saves it under AppRoot/Files. It returns
            // "\" + file name, the FilePath form the import expects.
            Func<string[][], string> write = rows =>
            {
                IWorkbook book = new XSSFWorkbook();
                ISheet sheet = book.CreateSheet();
                for (int i = 0; i < rows.Length; i++)
                {
                    IRow row = sheet.CreateRow(i);
                    for (int c = 0; c < rows[i].Length; c++) row.CreateCell(c).SetCellValue(rows[i][c]);
                }
                string file = Guid.NewGuid().ToString("N") + ".xlsx";
                Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
                using (FileStream stream = File.Create(Path.Combine(AppRoot, "Files", file))) book.Write(stream);
                return "\\" + file;
            };
            string[] header = { "客户编号", "运单号", "收件人", "品名", "件数", "重量", "体积" };
            Assert.Equal(0, (int)Call("ImportWayBill", new { Token = Token(), FilePath = write(new[] { header, new[] { no, no + "1", "甲", "鞋", "2", "5.5", "0.2" }, new[] { no, no + "2", "乙", "帽", "1", "1", "0.1" } }) })["code"]);
            Assert.Equal(new object[] { "鞋", 2, 5.5m }, new[] { WayBill(no + "1")["fgoodsname"], WayBill(no + "1")["fqty"], WayBill(no + "1")["fweight"] });
            // One existing number fails the whole file, so the new row (number 3) is not created
            // either, as is checked below.
            Assert.Contains("运单号【" + no + "2】已存在", (string)Call("ImportWayBill_D", new { Token = Token(), FilePath = write(new[] { header, new[] { no, no + "3" }, new[] { no, no + "2" } }) })["msg"]);
            Assert.Contains("客户编号【NO】不存在", (string)Call("ImportWayBill", new { Token = Token(), FilePath = write(new[] { header, new[] { "NO", no + "4" } }) })["msg"]);
            Assert.Empty(Sql("select 1 from T_SAL_WAYBILL where FNUMBER in (@p0,@p1)", no + "3", no + "4").Rows);
            Assert.Contains("上传文件没找到", (string)Call("ImportWayBill", new { Token = Token(), FilePath = "\\none.xlsx" })["msg"]);
        }
    }
}
