/*
 * Covers the waybill actions around holding goods for payment, outbound scanning, costs and
 * profit, freight quotes, write-offs, cancellation and deletion, track numbers, shelving and
 * measuring, pushing waybills to outside systems, batch adding and export, and group labels. Each
 * test builds its own customer, channels and waybills with SQL helpers that give every number a
 * fresh Unique suffix. It then posts to /api/WayBill/<action> with an admin Token(), a customer
 * token or a tenant host, and checks the reply message and the rows left behind. Fee links a
 * waybill to its receivable through the waybill's own customer, so it has to run after WayBill.
 * Deduction reads the hold state that several tests compare before and after
 * BatchCheckDeductionState.
 */
using System;
using System.IO;
using System.Linq;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillHoldTests
    {
        /// <summary>
        /// Draws a new GUID on every call, so each number is unique even within one test.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Adds a RETURNING FID clause to the insert and returns the new id; it fails if no row
        /// comes back.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        /// <summary>
        /// First cell of the first row; an empty result makes the lookup fail rather than give
        /// null.
        /// </summary>
        private static object Value(string sql, params object[] args)
        {
            return Sql(sql, args).Rows[0][0];
        }

        private static long Customer()
        {
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", Unique("C"));
        }

        /// <summary>
        /// Defaults give an in-stock waybill (已入库) of 2 cartons, 10 kg and 0.12 volume, with a
        /// consignee, a phone number and an address that the push to T-Cat accepts until a test
        /// spoils them.
        /// </summary>
        private static long WayBill(long customerId, string status = "已入库", object channelId = null, decimal weight = 10, decimal volume = 0.12m)
        {
            return Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FSHIPPINGCHANNELID,FWEIGHT,FVOLUME,FQTY,FConsignees,FTEL,FAddress) values(@p0,@p1,@p2,@p3,@p4,@p5,2,'Lin','0912345678','台北市1号')",
                Unique("W"), customerId, status, channelId, weight, volume);
        }

        /// <summary>
        /// The insert selects from the waybill itself, so the fee takes the waybill's customer, and
        /// a waybill id that does not exist inserts nothing.
        /// </summary>
        private static void Fee(long wayBillId, decimal total, string status = "未付款")
        {
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FTOTALAMOUNT,FPAYMENTSTATUS) select FID,FCUSTOMERID,@p1,@p2 from T_SAL_WAYBILL where FID=@p0", wayBillId, total, status);
        }

        /// <summary>
        /// online = 1 marks a channel that the applet quote may offer; FSEQ -1 is set on every
        /// channel made here.
        /// </summary>
        private static long Channel(string transport, int online = 0)
        {
            return Id("insert into T_BD_SHIPPINGCHANNELENTRY(FNAME,FTRANSPORTTYPE,FISONLINE,FSEQ) values(@p0,@p1,@p2,-1)", Unique("CH"), transport, online);
        }

        /// <summary>
        /// A null hold state reads as 0. States seen in these tests: 1 is held by the batch check,
        /// 2 is held by hand and 3 is released by hand.
        /// </summary>
        private static int Deduction(long id)
        {
            return Convert.ToInt32(Value("select isnull(FDEDUCTIONSTATUS,0) from T_SAL_WAYBILL where FID=@p0", id));
        }

        [Fact]
        public void UnpaidWaybillsAreHeldPaidOnesReleasedAndPaymentCanBeReturned()
        {
            long c = Customer(), unpaid = WayBill(c), paid = WayBill(c);
            Fee(unpaid, 80);
            Fee(paid, 50, "已付款");
            // The batch check holds the waybill whose fee is unpaid and leaves the paid one alone.
            Assert.Equal("更新扣货状态成功！", (string)Post("/api/WayBill/BatchCheckDeductionState", new { Token = Token() })["msg"]);
            Assert.Equal(1, Deduction(unpaid));
            Assert.Equal(0, Deduction(paid));

            JObject list = Post("/api/WayBill/QueryUnpaidWayBill", new { Token = Token(), CustomerId = c.ToString() });
            // Only the held, unpaid waybill is listed for the customer.
            Assert.Equal(new[] { unpaid }, list["data"].Select(x => (long)x["Id"]).ToArray());

            Assert.Equal(0, (int)Post("/api/WayBill/WayBillPaid", new { Token = Token(), WaybillIds = new[] { unpaid } })["code"]);
            Assert.Equal("已付款", Value("select FPAYMENTSTATUS from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", unpaid));
            // Marking it paid copies the total of 80 into the actual payment and lifts the hold.
            Assert.Equal(80m, Value("select FACTUALPAYMENT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", unpaid));
            Assert.Equal(0, Deduction(unpaid));
            // The log entry for the internal payment confirmation stores the waybill id as its
            // contents.
            Assert.Equal(unpaid.ToString(), Value("select Contents from T_BD_OPERATIONLOG where OperateType='华星内部确认付款' order by Id desc limit 1"));
            Assert.Empty(Post("/api/WayBill/QueryUnpaidWayBill", new { Token = Token(), CustomerId = c.ToString() })["data"]);

            // Returning the payment sets the fee back to unpaid and the waybill to the
            // freight-update status (待更新运费).
            Assert.Equal("退回到待更新运费成功！", (string)Post("/api/WayBill/ReturnWayBillPaymentStatus", new { Token = Token(), WaybillIds = new[] { unpaid } })["msg"]);
            Assert.Equal("未付款", Value("select FPAYMENTSTATUS from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", unpaid));
            Assert.Equal("待更新运费", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", unpaid));
            // A write-off record on the paid waybill blocks its return.
            Sql("insert into T_AR_WRITEOFFRECORDS(FSRCID,FWRITEOFFAMOUNT) values(@p0,50)", paid);
            Assert.Equal("退回到待更新运费失败：运单已核销，不能退回！", (string)Post("/api/WayBill/ReturnWayBillPaymentStatus", new { Token = Token(), WaybillIds = new[] { paid } })["msg"]);
        }

        [Fact]
        public void ManualHoldAndReleaseStandAgainstTheBatchCheck()
        {
            long c = Customer(), w = WayBill(c), other = WayBill(c);
            Fee(w, 10, "已付款");
            Fee(other, 10);
            // The manual hold is put on a waybill that is already paid.
            Assert.Equal("手动扣货成功！", (string)Post("/api/WayBill/WayBillWithholding_A", new { Token = Token(), Id = w })["msg"]);
            Post("/api/WayBill/BatchCheckDeductionState", new { Token = Token() });
            // After the batch check the manual hold (2) is still there, although the fee is paid.
            Assert.Equal(2, Deduction(w));
            // The ids are a comma-separated string, and the released set includes the unpaid
            // waybill.
            Assert.Equal("手动放货成功！", (string)Post("/api/WayBill/WayBillRelease_A", new { Token = Token(), ids = other + "," + w })["msg"]);
            Post("/api/WayBill/BatchCheckDeductionState", new { Token = Token() });
            // The manual release (3) is still there after the batch check, although the fee is
            // unpaid.
            Assert.Equal(3, Deduction(other));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/WayBillWithholding_A", new { Token = "x", Id = w })["msg"]);
        }

        [Fact]
        public void HeldWaybillsCannotBeScannedOutAndShipmentsCanBeUndone()
        {
            long w = WayBill(Customer());
            string number = (string)Value("select FNUMBER from T_SAL_WAYBILL where FID=@p0", w);
            Assert.Equal("扣货成功！", (string)Post("/api/WayBill/WayBillWithholding", new { Token = Token(), Id = w })["msg"]);
            // A held waybill cannot be scanned out.
            Assert.Equal("运单已扣货，不能出库！", (string)Post("/api/WayBill/ScanningPicking", new { Token = Token(), Number = number })["msg"]);
            Assert.Equal("放货成功！", (string)Post("/api/WayBill/WayBillRelease", new { Token = Token(), Id = w })["msg"]);

            JObject scan = Post("/api/WayBill/ScanningPicking", new { Token = Token(), Number = number });
            // A successful scan returns the waybill number and moves it to the shipped status
            // (已出库).
            Assert.Equal(number, (string)scan["data"]);
            Assert.Equal("已出库", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w));
            // Scanning a shipped waybill again is refused, as is a number that does not exist.
            Assert.Equal("运单已出库，不能出库！", (string)Post("/api/WayBill/ScanningPicking", new { Token = Token(), Number = number })["msg"]);
            Assert.Equal("运单不存在！", (string)Post("/api/WayBill/ScanningPicking", new { Token = Token(), Number = Unique("NO") })["msg"]);

            // Undoing the shipment moves the waybill back to in stock, and a second undo is
            // refused because it is no longer shipped.
            Assert.Equal("撤销出货成功！", (string)Post("/api/WayBill/CancelShipmentWayBill", new { Token = Token(), Id = w })["msg"]);
            Assert.Equal("已入库", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w));
            Assert.Equal("运单未出货，不能撤销出货！", (string)Post("/api/WayBill/CancelShipmentWayBill", new { Token = Token(), Id = w })["msg"]);

            // On this tenant, scanning by id creates an outbound-stock record and returns that
            // record's number.
            string outNo = (string)Post("/api/WayBill/ScanningPicking", new { Token = Token(), Id = w }, "zaldaren.tenant.test")["data"];
            Assert.Equal(outNo, Value("select Number from T_SAL_OUTSTOCK where WayBillId=@p0", w));
            Post("/api/WayBill/CancelShipmentWayBill", new { Token = Token(), Id = w });
            // Undoing that shipment also deletes its outbound-stock record.
            Assert.Equal(0L, Value("select count(1) from T_SAL_OUTSTOCK where WayBillId=@p0", w));
        }

        [Fact]
        public void CostsAreSetFromTheCostPriceListAndProfitsComputed()
        {
            long ch = Channel("空运"), c = Customer(), w = WayBill(c, channelId: ch, weight: 30, volume: 0.12m), free = WayBill(c, channelId: ch);
            // Two cost bands for the channel: 9 up to 25 and 7 from 25 with no upper limit.
            Sql("insert into T_BD_AIRCOSTPRICELIST(ChannelId,StartWeight,EndWeight,Price) values(@p0,0,25,9),(@p0,25,null,7)", ch);
            Fee(w, 500);
            JObject set = Post("/api/WayBill/BatchSetWayBillCost", new { Token = Token(), SubmitStatus = "0", wayBills = new[] { new { Id = w } } });
            Assert.Equal(0, (int)set["code"]);
            // The 30 kg waybill falls in the open band, so its cost is 30 × 7 = 210.
            Assert.Equal(210m, Value("select FTOTALAMOUNT from T_SAL_WAYBILL_C where FWAYBILLID=@p0", w));
            Assert.Equal(0, (int)Post("/api/WayBill/BatchSetWayBillCost", new { Token = Token(), SubmitStatus = "1", wayBills = new[] { new { Id = free } } })["code"]);
            // Submit status "1" is stored on the cost row.
            Assert.Equal("1", Value("select FSUBMITSTATUS from T_SAL_WAYBILL_C where FWAYBILLID=@p0", free));
            long noPrice = WayBill(c, channelId: Channel("空运"));
            // A channel with no cost bands gives an error naming the missing cost price.
            Assert.Contains("没有适用的成本价", (string)Post("/api/WayBill/BatchSetWayBillCost", new { Token = Token(), SubmitStatus = "0", wayBills = new[] { new { Id = noPrice } } })["msg"]);

            JToken cost = Post("/api/WayBill/QueryWayBillCost", new { Token = Token(), WayBillId = w })["data"].Single();
            Assert.Equal(7m, (decimal)cost["UnitPrice"]);
            // The cost row shows the band price 7 and the charged quantity 30 behind the 210.
            Assert.Equal(30m, (decimal)cost["ChargeVolume"]);

            JObject profit = Post("/api/WayBill/QueryWayBillProfit", new { Token = Token(), CustomerId = c.ToString(), page = 1, limit = 3 });
            // count is the customer's total of three waybills, whatever the page size.
            Assert.Equal(3, (int)profit["count"]);
            // Profit is the receivable minus the cost: 500 − 210 = 290.
            Assert.Equal(290m, (decimal)profit["data"].Single(r => (long)r["Id"] == w)["Profit"]);
            JObject mf = Post("/api/WayBill/QueryWayBillProfit", new { Token = Token(), CustomerId = c.ToString(), page = 2, limit = 2 }, "oblaria.tenant.test");
            Assert.Equal(3, (int)mf["count"]);
            // With 3 rows and pages of 2, page 2 holds only the last row.
            Assert.Single(mf["data"]);

            long box = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", Unique("BOX"));
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1),(@p0,@p2)", box, w, free);
            JToken row = Post("/api/WayBill/QueryWayBillProfitByContainer_MF", new { Token = Token(), CustomerId = c.ToString() })["data"].Single();
            // The container's profit row counts its two waybills and carries the total profit of
            // 290.
            Assert.Equal(2, (int)row["Qty"]);
            Assert.Equal(290m, (decimal)row["Profit"]);
        }

        [Fact]
        public void FreightIsTriedOnEachChannelAndTheAppletSeesOnlineOnes()
        {
            string goods = Unique("G");
            long air = Channel("空运", 1), sea = Channel("海运"), goodsId = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME) values(@p0,@p0)", goods);
            Sql("insert into T_BD_AIRPRICELIST(ChannelId,GoodsType,StartWeight,Price) values(@p0,@p1,0,20)", air, goods);
            Sql("insert into T_BD_MARINEPRICELIST(ChannelId,GoodsType,Price) values(@p0,@p1,1000)", sea, goods);
            // Only the two channels made here are kept, because the quote covers every channel.
            JToken[] tried = Post("/api/WayBill/TryFreight", new { Weight = 5, Volume = 0.06, GoodsNatureId = goodsId })["data"]
                .Where(x => (long)x["ShippingChannelId"] == air || (long)x["ShippingChannelId"] == sea).ToArray();
            // The expected order puts sea first, at 0.06 × 1000 = 60. Air is 200, which is 10 × 20
            // rather than the actual 5 kg × 20.
            Assert.Equal(new[] { 60m, 200m }, tried.Select(x => (decimal)x["Freight"]).ToArray());

            // 50 × 40 × 30 cm is 60000 cm³, the same 0.06 volume as above, so air again comes to
            // 200 although the weight is 1.
            JToken[] applet = Post("/api/WayBill/AppletsTryFreight", new { Token = Token(), Length = 50, Width = 40, Height = 30, Weight = 1, GoodsNatureId = goodsId })["data"].ToArray();
            Assert.Equal(200m, (decimal)applet.Single(x => (long)x["ShippingChannelId"] == air)["Freight"]);
            // The sea channel is not online, so the applet quote leaves it out.
            Assert.DoesNotContain(applet, x => (long)x["ShippingChannelId"] == sea);
            // A zero weight with no volume is refused.
            Assert.Equal("请输入重量或体积！", (string)Post("/api/WayBill/TryFreight", new { Weight = 0 })["msg"]);
        }

        [Fact]
        public void ExpensesAreWrittenOffFromTheCustomersReceiptsAtOutbound()
        {
            long c = Customer(), w = WayBill(c);
            // Without a fee row there is nothing to write off.
            Assert.Equal("核价失败：运单未设置应收！", (string)Post("/api/WayBill/CheckAndWriteOffWayBillExpenses", new { Token = Token(), Id = w })["msg"]);
            Fee(w, 120);
            // Only audited receipts count: the 500 receipt is unaudited, so the balance is 100,
            // below the 120 due.
            Sql("insert into T_AR_RECEIPT(FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,100,1),(@p0,500,0)", c);
            Assert.Equal("核价失败：客户余额100.00不足以核销120.00！", (string)Post("/api/WayBill/CheckAndWriteOffWayBillExpenses", new { Token = Token(), Id = w })["msg"]);
            // A second audited receipt raises the balance to 150, enough to cover 120.
            Sql("insert into T_AR_RECEIPT(FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,50,1)", c);
            Assert.Equal("核价成功！", (string)Post("/api/WayBill/CheckAndWriteOffWayBillExpenses", new { Token = Token(), Id = w })["msg"]);
            Assert.Equal(120m, Value("select FWRITEOFFAMOUNT from T_AR_WRITEOFFRECORDS where FSRCID=@p0 and FCUSTOMERID=@p1", w, c));
            Assert.Equal("已付款", Value("select FPAYMENTSTATUS from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w));
            // A waybill that has been written off cannot be written off again.
            Assert.Equal("核价失败：运单已核销！", (string)Post("/api/WayBill/CheckAndWriteOffWayBillExpenses", new { Token = Token(), Id = w })["msg"]);
        }

        [Fact]
        public void OrdersAreCancelledAndDeletedIntoTheRecycleBinWithTheirLog()
        {
            long c = Customer(), paid = WayBill(c, "待入库"), open = WayBill(c, "待入库");
            Fee(paid, 10, "已付款");
            // The batch includes a paid waybill, so the cancellation is refused with that reason.
            Assert.Contains("已付款或已出库，不能取消", (string)Post("/api/WayBill/CancelOrder", new { Token = Token(), ids = paid + "," + open })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/CancelOrder", new { Token = "bad", CustomerId = c, Id = open })["msg"]);
            // A customer session for c; a cancel sent with it records c as the modifier.
            string customerToken = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)c }), LoginContextEncryKey.ExternalKey);
            Assert.Equal("取消成功！", (string)Post("/api/WayBill/CancelOrder", new { Token = customerToken, Id = open })["msg"]);
            Assert.Equal("已取消", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", open));
            Assert.Equal(c, Convert.ToInt64(Value("select FMODIFIERID from T_SAL_WAYBILL where FID=@p0", open)));

            // On this tenant only an administrator may delete, so a customer-service post is
            // refused.
            Assert.Equal("管理员才可以删除运单！", (string)Post("/api/WayBill/DeleteWayBill", new { Token = Token(postName: "客服"), Id = open }, "jalvera.tenant.test")["msg"]);
            Assert.Equal("删除失败：运单已付款，不能删除！", (string)Post("/api/WayBill/DeleteWayBill", new { Token = Token(), Id = paid })["msg"]);
            // Deleting as user 900123 removes the row and copies it to the recycle-bin table under
            // the same id with that user as deleter.
            Assert.Equal("删除成功！", (string)Post("/api/WayBill/DeleteWayBill", new { Token = Token(900123), Id = open })["msg"]);
            Assert.Equal(0L, Value("select count(1) from T_SAL_WAYBILL where FID=@p0", open));
            Assert.Equal(900123L, Value("select DeleterId from T_SAL_DELETERECOVERYWAYBILL where Id=@p0", open));
            // Deletion leaves exactly one log entry for the waybill.
            JToken log = Post("/api/WayBill/QueryOrderOperateLog", new { Token = Token(), BillId = open })["data"].Single();
            Assert.Equal("删除运单", (string)log["OperateType"]);
        }

        [Fact]
        public void TrackNumbersAreChangedWithALogAndSubOrdersOnlyBySubOrderAction()
        {
            long c = Customer(), main = WayBill(c), sub = WayBill(c);
            // Makes sub a split order of main.
            Sql("update T_SAL_WAYBILL set FSPLITID=@p0 where FID=@p1", main, sub);
            Assert.Equal("修改成功！", (string)Post("/api/WayBill/ChangeTrackNO", new { Token = Token(), Id = main, ExpressNo = "CAB123" })["msg"]);
            Assert.Equal("CAB123", Value("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", main));
            // The change log records the new track number as its contents.
            Assert.Equal("CAB123", (string)Post("/api/WayBill/QueryOrderOperateLog", new { Token = Token(), BillId = main })["data"].Single()["Contents"]);
            // The sub-order action refuses the main waybill and accepts only a split order.
            Assert.Equal(1, (int)Post("/api/WayBill/ChangeSubOrderTrackNO", new { Token = Token(), Id = main, ExpressNo = "SUB1" })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBill/ChangeSubOrderTrackNO", new { Token = Token(), Id = sub, ExpressNo = "SUB1" })["code"]);
            Assert.Equal("SUB1", Value("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", sub));
        }

        [Fact]
        public void WaybillsAreShelvedMeasuredAndTheirGoodsPictured()
        {
            long w = WayBill(Customer());
            // Two measured lines: 0.5 volume with 12 kg and 0.25 volume with 3 kg; v keeps the
            // first line's id for the image update.
            long v = Id("insert into T_SAL_WAYBILL_V(FWAYBILLID,FVOLUME,FWEIGHT,FQTY) values(@p0,0.5,12,1)", w);
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FVOLUME,FWEIGHT,FQTY) values(@p0,0.25,3,1)", w);
            Assert.Equal("上架成功", (string)Post("/api/WayBill/WayBillPutShelf", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = w, ShelfNo = "B-07" } } })["msg"]);
            Assert.Equal("B-07", Value("select FSHELFNO from T_SAL_WAYBILL where FID=@p0", w));
            // A line without a shelf number is refused.
            Assert.Equal("上架失败：请输入货架号！", (string)Post("/api/WayBill/WayBillPutShelf", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = w } } })["msg"]);

            Assert.Equal("完成测量成功！", (string)Post("/api/WayBill/WayBillCompletedMeasure", new { Token = Token(), Id = w })["msg"]);
            // Completing the measurement sums the lines: 0.5 + 0.25 = 0.75 volume and 12 + 3 = 15
            // kg, and marks the waybill measured (已测量).
            AssertMeasured(w, 0.75m, 15m);
            Assert.Equal("修改成功！", (string)Post("/api/WayBill/UpdateWaybillGoodsImage", new { Token = Token(), Id = v, WayBillId = w, ImageUrl = "http://img/1.jpg" })["msg"]);
            Assert.Equal("http://img/1.jpg", Value("select FIMAGEURL from T_SAL_WAYBILL_V where FID=@p0", v));
            // The line does not belong to waybill w + 1, so the update fails.
            Assert.Equal(1, (int)Post("/api/WayBill/UpdateWaybillGoodsImage", new { Token = Token(), Id = v, WayBillId = w + 1, ImageUrl = "x" })["code"]);
        }

        /// <summary>
        /// Reads the confirmed volume and weight and the status in that column order.
        /// </summary>
        private static void AssertMeasured(long w, decimal volume, decimal weight)
        {
            var row = Sql("select FCONFIRMVOLUME,FCONFIRMWEIGHT,FSTATUS from T_SAL_WAYBILL where FID=@p0", w).Rows[0];
            Assert.Equal(volume, (decimal)row[0]);
            Assert.Equal(weight, (decimal)row[1]);
            Assert.Equal("已测量", row[2]);
        }

        [Fact]
        public void WaybillsArePushedToThePlatformAndToTCat()
        {
            long c = Customer(), a = WayBill(c), b = WayBill(c);
            Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,Qty) values(@p0,'Shoes',2)", a);
            Assert.Equal("推送成功", (string)Post("/api/WayBill/BatchPushWaybill", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = a } } })["msg"]);
            // The platform push marks the waybill pushed and gives it a track number starting with
            // "PT".
            Assert.StartsWith("PT", (string)Value("select FTRACKNO from T_SAL_WAYBILL where FID=@p0 and FISPUSH=1", a));

            Assert.Equal("推送成功", (string)Post("/api/WayBill/BatchPushWaybill_TT", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = a }, new { WayBillId = b } } })["msg"]);
            var rows = Sql("select FDELIVERYEXPRESSNO,FDELIVERYEXPRESSCOMPANY from T_SAL_WAYBILL where FID in (@p0,@p1) and FISPUSH_TT=1 order by FID", a, b).Rows;
            Assert.Equal(2, rows.Count);
            // Each waybill pushed to T-Cat gets its own 12-digit delivery number.
            Assert.Matches("^[0-9]{12}$", (string)rows[0][0]);
            Assert.NotEqual(rows[0][0], rows[1][0]);
            // Waybills already pushed are skipped, which leaves nothing to push.
            Assert.Equal("推送失败：没有可推送的运单！", (string)Post("/api/WayBill/BatchPushWaybill_TT", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = a } } })["msg"]);
            long bad = WayBill(c);
            // A non-numeric phone makes the T-Cat push refuse the waybill.
            Sql("update T_SAL_WAYBILL set FTEL='abc' where FID=@p0", bad);
            Assert.Contains("收件人、电话或地址有误", (string)Post("/api/WayBill/BatchPushWaybill_TT", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = bad } } })["msg"]);
        }

        [Fact]
        public void StatementRowsAreAddedAsWaybillsQueriedAndExported()
        {
            long c = Customer();
            string n1 = Unique("S"), n2 = Unique("S");
            Assert.Equal("添加成功", (string)Post("/api/WayBill/BatchAddWayBill", new { Token = Token(), CustomerId = c, Data = new[] { new { Number = n1, GoodsName = "Tea" }, new { Number = n2, GoodsName = "Cup" } } })["msg"]);
            // Batch-added waybills start as awaiting arrival (待入库).
            Assert.Equal("待入库", Value("select FSTATUS from T_SAL_WAYBILL where FNUMBER=@p0 and FCUSTOMERID=@p1", n2, (int)c));
            // Adding a number that already exists is refused, and the message names that number.
            Assert.Contains("运单号已存在：" + n1, (string)Post("/api/WayBill/BatchAddWayBill", new { Token = Token(), CustomerId = c, Data = new[] { new { Number = n1 } } })["msg"]);

            Sql("update T_SAL_WAYBILL set FSALERID=900777 where FNUMBER=@p0", n1);
            JObject query = Post("/api/WayBill/QueryWayBillExport", new { Token = Token(), CustomerId = c, page = 1, limit = 1 });
            // count is the total of 2 even though the page holds 1 row.
            Assert.Equal(2, (int)query["count"]);
            JObject saler = Post("/api/WayBill/QueryWayBillExport", new { Token = Token(900777, "销售"), CustomerId = c });
            // A sales token sees only the waybill carrying that salesperson's id.
            Assert.Equal(n1, (string)saler["data"].Single()["Number"]);

            string file = (string)Post("/api/WayBill/LJLQueryWayBillExport", new { Token = Token(), CustomerId = c })["data"];
            Assert.StartsWith("Files/", file);
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, file)))
            {
                var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // LastRowNum is zero-based: a header row plus the two waybills gives 2.
                Assert.Equal(2, sheet.LastRowNum);
                Assert.Equal(new[] { n1, n2 }, new[] { sheet.GetRow(1).GetCell(0).StringCellValue, sheet.GetRow(2).GetCell(0).StringCellValue });
            }
            // A new customer with no waybills yields a message instead of a file.
            Assert.Equal("导出运单失败：没有可导出的运单！", (string)Post("/api/WayBill/LJLQueryWayBillExport", new { Token = Token(), CustomerId = Customer() })["msg"]);
        }

        [Fact]
        public void GroupLabelsArePrintedForWaybillsInAGroup()
        {
            long c = Customer(), main = WayBill(c), member = WayBill(c), alone = WayBill(c);
            string group = Unique("GB");
            Sql("insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FWAYBILLID) values(@p0,@p1)", group, main);
            // The member points to the group's main waybill by storing main's id as text in its
            // combine number.
            Sql("update T_SAL_WAYBILL set FCOMBINENO=@p0 where FID=@p1", main.ToString(), member);
            string file = (string)Post("/api/WayBill/BatchGetGroupPrintDataCOMONE", new { Token = Token(), WaybillIds = new[] { member } })["data"];
            // The returned path is read from disk under AppRoot, and its first four characters
            // must be the PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(AppRoot, file)).Substring(0, 4));
            // A waybill outside any group is refused.
            Assert.Contains("没有参加拼团", (string)Post("/api/WayBill/BatchGetGroupPrintDataCOMONE", new { Token = Token(), WaybillIds = new[] { alone } })["msg"]);
        }
    }
}
