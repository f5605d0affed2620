/*
 * Integration tests for shipping marks, receiving, splitting, remarks, cancelling, freight
 * calculation, coupon release, order download, forecasts, a client's unpaid list, fee import and
 * invoice files, each driving one /api/WayBill action and then reading the database. Call and Code
 * post to an action and read its answer; No gives a unique number; WayBill and Box insert a
 * waybill waiting for storage and its boxes and return their ids. Read opens a file the service
 * wrote under AppRoot, either whole or as one entry of a zip archive such as an .xlsx.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillMarksTests
    {
        private static JObject Call(string action, object body) => Post("/api/WayBill/" + action, body);

        private static int Code(string action, object body) => (int)Call(action, body)["code"];

        /// <summary>
        /// T followed by the first 12 hex digits of a new GUID.
        /// </summary>
        private static string No() => "T" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Appends a returning FID clause and reads the new id from the first cell.
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);

        private static object One(string sql, params object[] args) => Sql(sql, args).Rows[0][0];

        /// <summary>
        /// A waybill waiting for storage, with fields set by the extra columns.
        /// </summary>
        private static long WayBill(string number, int customer = 900000, string columns = "", string values = "") =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FGOODSNAME,FQTY,FWEIGHT,FConsignees,FTEL,FAddress" + columns + ") values(@p0,@p1,'待入库','鞋',1,8,'张三','138','吉隆坡'" + values + ")", number, customer);

        /// <summary>
        /// Every box gets the same dimensions, and its goods name is a fixed text followed by its
        /// weight, so later file checks can tell boxes apart.
        /// </summary>
        private static long Box(long wayBill, decimal weight, decimal volume) =>
            Id("insert into T_SAL_WAYBILL_V(FWAYBILLID,FQTY,FWEIGHT,FVOLUME,FLENGTH,FWIDTH,FHEIGHT,FGOODSNAME) values(@p0,1,@p1,@p2,50,40,30,'箱货'||@p1)", wayBill, weight, volume);

        private static string Read(string path, string entry = null)
        {
            // Backslashes in a returned path become slashes before it is joined to AppRoot.
            string local = Path.Combine(AppRoot, path.Replace('\\', '/'));
            if (entry == null) return File.ReadAllText(local);
            // Without an entry name the file is read whole; with one it is opened as a zip and
            // only that entry is read.
            using (ZipArchive zip = ZipFile.OpenRead(local))
            using (StreamReader reader = new StreamReader(zip.GetEntry(entry).Open()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void MarksAreAddedQueriedAndDeleted()
        {
            string no = No();
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'唛头客户')", no);
            Assert.Equal(0, Code("AddMarks", new { Token = Token(), Number = no, CustomerId = customer }));
            // A bad token gets code 1 from the shipping-marks action.
            Assert.Equal(1, Code("AddShippingMarks", new { Token = "bad", Number = no + "B", CustomerId = customer }));
            // Adding the same number again is refused as existing.
            Assert.Contains("已存在", (string)Call("AddMarks", new { Token = Token(), Number = no, CustomerId = customer })["msg"]);

            JObject mark = (JObject)Call("QueryMarks", new { Token = Token(), Number = no })["data"];
            Assert.Equal("唛头客户", (string)mark["CustomerName"]);
            // Only one mark row exists for the customer, so neither the bad-token call nor the
            // repeat added one.
            Assert.Equal(new[] { 900000 }, Sql("select FCREATERID from T_BD_SHIPPINGMARKS where FCUSTOMERID=@p0 order by FID", customer).Rows.Cast<System.Data.DataRow>().Select(r => (int)r[0]));

            Assert.Equal(0, Code("DeleteShippingMarks", new { Token = Token(), Id = (long)mark["Id"] }));
            Assert.Equal(JTokenType.Null, Call("QueryMarks", new { Token = Token(), Number = no })["data"].Type);
            // Deleting an id a second time gives code 1.
            Assert.Equal(1, Code("DeleteShippingMarks", new { Token = Token(), Id = (long)mark["Id"] }));
        }

        [Fact]
        public void WayBillIsReceivedOnce()
        {
            string no = No();
            long id = WayBill(no);
            Assert.Equal(0, Code("WayBillWarehousing", new { Token = Token(), Number = no, Weight = 12.5, QTY = 3 }));
            System.Data.DataRow row = Sql("select FSTATUS,FWEIGHT,FQTY,FSTORAGEDATE,(select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=w.FID) tracks from T_SAL_WAYBILL w where FID=@p0", id).Rows[0];
            // Receiving sets the status, the given weight and quantity, a storage date and exactly
            // one track.
            Assert.Equal(new object[] { "已入库", 12.5m, 3, 1L }, new[] { row[0], row[1], row[2], row[4] });
            Assert.NotEqual(DBNull.Value, row[3]);

            // A waybill already received can't be received again.
            Assert.Contains("不能收货", (string)Call("WayBillWarehousing", new { Token = Token(), Id = id })["msg"]);
            // An unknown number gives code 1.
            Assert.Equal(1, Code("WayBillWarehousing", new { Token = Token(), Number = No() }));
        }

        [Fact]
        public void BoxesAreSplitOffAndRestored()
        {
            string no = No();
            long id = WayBill(no);
            // Three boxes weighing 10, 20 and 30 with volumes 0.1, 0.2 and 0.3.
            long[] boxes = { Box(id, 10, 0.1m), Box(id, 20, 0.2m), Box(id, 30, 0.3m) };
            JObject split = (JObject)Call("SplitWayBill", new { Token = Token(), Id = id, VolumeIds = boxes[1] + "," + boxes[2] })["data"];
            Assert.Equal(no + "-1", (string)split["Number"]);
            long child = (long)split["Id"];
            Assert.Equal(10m, One("select FWEIGHT from T_SAL_WAYBILL where FID=@p0", id));
            // The child carries the moved boxes' sums (20 + 30 = 50, quantity 2, 0.2 + 0.3 = 0.5)
            // and the parent's id as its split link.
            Assert.Equal(new object[] { 50m, 2, 0.5m, id }, Sql("select FWEIGHT,FQTY,FVOLUME,FSPLITID from T_SAL_WAYBILL where FID=@p0", child).Rows[0].ItemArray);
            // Splitting out the only box left is refused.
            Assert.Equal(1, Code("SplitWayBill", new { Token = Token(), Id = id, VolumeIds = boxes[0].ToString() }));

            Assert.Equal(0, Code("RestoreSplitWayBill", new { Token = Token(), Id = child }));
            // Restoring the child adds its boxes back to the parent: weight 10 + 50 = 60, quantity
            // 3, and the child is gone.
            Assert.Equal(new object[] { 60m, 3 }, Sql("select FWEIGHT,FQTY from T_SAL_WAYBILL where FID=@p0", id).Rows[0].ItemArray);
            Assert.Equal(0L, One("select count(1) from T_SAL_WAYBILL where FSPLITID=@p0", id));
            // Restoring a waybill that has no split link gives code 1.
            Assert.Equal(1, Code("RestoreSplitWayBill", new { Token = Token(), Id = id }));
        }

        [Fact]
        public void RemarksChangeButPickedWayBillKeepsItsChannel()
        {
            // The waybill is already picked (pick status 1) and has channel 5.
            long id = WayBill(No(), 900000, ",FPICKSTATUS,FSHIPPINGCHANNELID", ",1,5");
            Assert.Equal(0, Code("updateWayBillForRemarks", new { Token = Token(), Id = id, Remarks = "加急" }));
            Assert.Equal("加急", One("select FREMARKS from T_SAL_WAYBILL where FID=@p0", id));
            // Remarks alone can change, but a new channel on a picked waybill is refused and
            // channel 5 stays.
            Assert.Contains("已捡完货", (string)Call("updateWayBillForRemarks", new { Token = Token(), Id = id, Remarks = "x", ShippingChannelId = 6 })["msg"]);
            Assert.Equal(5L, One("select FSHIPPINGCHANNELID from T_SAL_WAYBILL where FID=@p0", id));
        }

        [Fact]
        public void CancelFreesExpressesUnlessPaid()
        {
            long a = WayBill(No()), paid = WayBill(No());
            long express = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FISORDER) values(@p0,'已下单')", No());
            // The first waybill has an ordered express and a fee row; the second has a write-off
            // record, which counts as paid.
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1);insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT) values(@p0,9);insert into T_AR_WRITEOFFRECORDS(FSRCID) values(@p2)", a, express, paid);

            // A batch holding a paid waybill is refused, and the check below shows the paid one
            // still waiting.
            Assert.Contains("已付款", (string)Post("/api/WayBill/CacalWaybill", new { Token = Token(), ids = a + "," + paid })["msg"]);
            // Ids must be comma-separated; a semicolon is a format error.
            Assert.Equal("运单编号格式错误！", (string)Post("/api/WayBill/CacalWaybill", new { Token = Token(), ids = a + ";1" })["msg"]);
            Assert.Equal(0, (int)Post("/api/WayBill/CacalWaybill", new { Token = Token(), ids = a.ToString() })["code"]);
            // Cancelling frees the express (its order flag cleared) and deletes the waybill's
            // express link and fee rows.
            Assert.Equal(new object[] { "已取消", "", 0L, 0L }, Sql("select (select FSTATUS from T_SAL_WAYBILL where FID=@p0),(select FISORDER from T_SAL_DELIVERYEXPRESS where FID=@p1),"
                + "(select count(1) from T_SAL_WAYBILL_E where FWAYBILLID=@p0),(select count(1) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0)", a, express).Rows[0].ItemArray);
            Assert.Equal("待入库", One("select FSTATUS from T_SAL_WAYBILL where FID=@p0", paid));

            long own = WayBill(No(), 900101), others = WayBill(No(), 900102);
            // Builds a customer token the way the service reads it: the session JSON with user
            // 900101, DES-encrypted with the external key.
            string customer = MIROVIA.Services.LY.Library.EncryDecryHelper.DESEncrypt(Newtonsoft.Json.JsonConvert.SerializeObject(new MIROVIA.Services.LY.Model.UserSession { UserId = 900101 }), MIROVIA.Services.LY.Library.LoginContextEncryKey.ExternalKey);
            // A customer may cancel only its own waybills; a mixed batch is refused and the other
            // customer's waybill is untouched.
            Assert.Equal("取消的运单中有其他客户的运单！", (string)Post("/api/WayBill/CacalWaybill", new { Token = customer, ids = own + "," + others })["msg"]);
            Assert.Equal("待入库", One("select FSTATUS from T_SAL_WAYBILL where FID=@p0", others));
            Assert.Equal(0, (int)Post("/api/WayBill/CacalWaybill", new { Token = customer, ids = own.ToString() })["code"]);
            Assert.Equal("已取消", One("select FSTATUS from T_SAL_WAYBILL where FID=@p0", own));
        }

        [Fact]
        public void FreightComesFromTheWeightBandOfTheChannel()
        {
            long channel = Id("insert into T_BD_SHIPPINGCHANNELENTRY(FNAME,FTRANSPORTTYPE) values(@p0,'空运')", No());
            Sql("insert into T_BD_AIRPRICELIST(ChannelId,StartWeight,EndWeight,Price) values(@p0,0,10,5),(@p0,10,100,4)", channel);
            // 8 kg, 0.06 m3 (10 kg by volume): charged 10 kg at 4
            long a = WayBill(No(), 900000, ",FVOLUME,FSHIPPINGCHANNELID", ",0.06," + channel), b = WayBill(No(), 900000, ",FSHIPPINGCHANNELID", "," + channel);
            // The token comes only in the first item; the second gives its own unit price 6 and so
            // skips the price list: 8 × 6 = 48.
            Assert.Equal(0, Code("BacthCalFreight", new object[] { new { Token = Token(), Id = a, Tax = 2 }, new { Id = b, UnitPrice = 6 } }));
            // Freight is the charged 10 kg × 4 = 40, and the total adds the tax of 2 to give 42.
            Assert.Equal(new object[] { 40m, 10m, 4m, 42m }, Sql("select FFREIGHT,FCHARGEVOLUME,FUNITPRICE,FTOTALAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", a).Rows[0].ItemArray);
            Assert.Equal(48m, One("select FFREIGHT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", b));

            long none = WayBill(No(), 900000, ",FSHIPPINGCHANNELID", ",999999");
            // A channel with no price list gives a message that freight can't be calculated.
            Assert.Contains("无法计算运费", (string)Call("BacthCalFreight", new[] { new { Token = Token(), Id = none } })["msg"]);
        }

        [Fact]
        public void UnbindingGivesBackPointsAndCoupon()
        {
            long id = WayBill(No());
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT,FCOUPON,FPOINTSAMOUNT,FACTUALPAYMENT) values(@p0,100,10,5,85);"
                + "insert into T_BD_POINTSRECORD(FCUSTOMERID,FWAYBILLID,FTYPE) values(900000,@p0,'冻结');insert into T_BD_CUSTOMER_COUPON(FCUSTOMERID,FWAYBILLID) values(900000,@p0)", id);
            // The response is not checked; only the fee, points and coupon rows are.
            Send(HttpMethod.Post, "/api/WayBill/UnbindIntegral", new JObject { ["Token"] = Token(), ["Id"] = id }.ToString());
            // Actual payment returns to the full 100 once the coupon of 10 and the points of 5 are
            // released, and the frozen points and coupon rows are removed.
            Assert.Equal(new object[] { 100m, 0m, 0L, 0L }, Sql("select FACTUALPAYMENT,FCOUPON,(select count(1) from T_BD_POINTSRECORD where FWAYBILLID=@p0),"
                + "(select count(1) from T_BD_CUSTOMER_COUPON where FWAYBILLID=@p0) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", id).Rows[0].ItemArray);
        }

        [Fact]
        public void GuanYiOrdersBecomeWayBillsOnce()
        {
            string shop = No();
            Assert.Equal(0, Code("bacthDownOrder_603", new { Token = Token(), ShopCode = shop, BegDate = "2026-03-01", EndDate = "2026-03-03" }));
            // The waybill number is the shop code followed by the order's date digits, and the
            // order's consignee and quantity are copied.
            Assert.Equal(new object[] { "收件人2", 3, "待入库" }, Sql("select FConsignees,FQTY,FSTATUS from T_SAL_WAYBILL where FNUMBER=@p0 and FCUSTOMERID=900000", shop + "20260302").Rows[0].ItemArray);
            Assert.Equal(0, Code("bacthDownOrder_603", new { Token = Token(), ShopCode = shop, BegDate = "2026-03-01", EndDate = "2026-03-04" }));
            // A wider range over the same days adds only the new orders, giving four in all, so an
            // order becomes a waybill once.
            Assert.Equal(4L, One("select count(1) from T_SAL_WAYBILL where FORDERID like @p0", shop + "%"));
            // An empty shop code fails the download.
            Assert.Equal("下单异常！", (string)Call("bacthDownOrder_603", new { Token = Token(), ShopCode = "", BegDate = "2026-03-01", EndDate = "2026-03-01" })["msg"]);
        }

        [Fact]
        public void DistributionForecastIsOnePerExpress()
        {
            string express = No();
            // One forecast makes a waiting waybill numbered by the express number and marks the
            // express as ordered.
            Assert.Equal(0, Code("OneForDistribution", new { Token = Token(), ExpressNo = express, Consignees = "李四", GoodsName = "衣服", Weight = 2 }));
            Assert.Equal(new object[] { express, "李四", "待入库", "已下单" }, Sql("select w.FNUMBER,w.FConsignees,w.FSTATUS,d.FISORDER from T_SAL_DELIVERYEXPRESS d join T_SAL_WAYBILL_E e on e.FEXPRESSID=d.FID "
                + "join T_SAL_WAYBILL w on w.FID=e.FWAYBILLID where d.FEXPRESSNO=@p0", express).Rows[0].ItemArray);
            // A second forecast for the same express is refused.
            Assert.Equal("请勿重复预报！", (string)Call("OneForDistribution", new { Token = Token(), ExpressNo = express })["msg"]);
        }

        [Fact]
        public void ClientSeesOnlyItsUnpaidWayBills()
        {
            // A random customer id in a high range keeps other tests' waybills out of the count.
            int customer = new Random().Next(1000000, 2000000);
            long unpaid = WayBill(No(), customer), paid = WayBill(No(), customer), writtenOff = WayBill(No(), customer);
            // Unpaid (paid flag 0), paid (flag 1), and a third with no flag but a write-off
            // record.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT,ISPAY) values(@p0,50,0),(@p1,30,1),(@p2,20,null);insert into T_AR_WRITEOFFRECORDS(FSRCID) values(@p2)", unpaid, paid, writtenOff);
            JObject answer = Call("QueryWayBillToPayInClient", new { Token = Token(customer) });
            Assert.Equal(1, (int)answer["count"]);
            // Only the unpaid waybill is listed, with its total of 50.
            Assert.Equal(new[] { unpaid, 50L }, new[] { (long)answer["data"][0]["Id"], (long)answer["data"][0]["TotalAmount"] });
        }

        [Fact]
        public void ImportedFreightReplacesTheOldAndAddsCost()
        {
            string no = No();
            long id = WayBill(no);
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTOTALAMOUNT,FACTUALPAYMENT) values(@p0,10,15,15)", id);
            // An unknown number fails the whole import, and the check below shows the first row's
            // freight was not applied.
            Assert.Contains("不存在", (string)Call("ImportWaybillFee", new { Token = Token(), Data = new[] { new { Number = no, Freight = 99 }, new { Number = No(), Freight = 1 } } })["msg"]);
            Assert.Equal(0, Code("ImportWaybillFee", new { Token = Token(), Data = new[] { new { Number = no, Freight = 25, CostFreight = 7 } } }));
            // Freight 25 keeps the 5 of other charges in the total, 30, and the cost freight 7
            // goes into the cost table.
            Assert.Equal(new object[] { 25m, 30m, 7m }, Sql("select FFREIGHT,FTOTALAMOUNT,(select FTOTALAMOUNT from T_SAL_WAYBILL_C where FWAYBILLID=@p0) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", id).Rows[0].ItemArray);
        }

        [Fact]
        public void InvoicesAndReceiptsAreWrittenForTheWayBillsAsked()
        {
            string a = No(), b = No();
            long idA = WayBill(a), idB = WayBill(b);
            Box(idA, 11, 0.1m);
            Box(idA, 12, 0.1m);
            // Each item may carry its own token; the second has an empty one and is still
            // included.
            string zip = (string)Call("GenerateInvoiceXml", new[] { new { Token = Token(), Id = idA }, new { Token = "", Id = idB } })["msg"];
            // A waybill with boxes lists each box by name in its XML entry, named by the waybill
            // number.
            Assert.Contains("<Name>箱货12</Name>", Read(zip, a + ".xml"));
            // A waybill without boxes falls back to its own goods name.
            Assert.Contains("<Name>鞋</Name>", Read(zip, b + ".xml"));
            Assert.Contains("运单不存在", (string)Call("GenerateInvoiceXml", new[] { new { Token = Token(), Id = 0 } })["msg"]);

            // msg holds the path of the .xlsx, whose text lives in its shared strings entry.
            string xlsx = (string)Call("ExportInvoice_LY", new[] { new { Token = Token(), Id = idB } })["msg"];
            Assert.Contains(b, Read(xlsx, "xl/sharedStrings.xml"));

            // The receipt workbook's path comes back in data, and it lists the box names.
            Assert.Contains("箱货11", Read((string)Call("PrintReceiptOrder", new { Token = Token(), Id = idA })["data"], "xl/sharedStrings.xml"));
            string pdf = (string)Call("PrintReceiptOrderPdf", new { Token = Token(), Id = idA })["data"];
            Assert.EndsWith(".pdf", pdf);
            Assert.StartsWith("%PDF", Read(pdf));
        }
    }
}
