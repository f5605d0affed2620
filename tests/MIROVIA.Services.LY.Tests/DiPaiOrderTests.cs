/*
 * Exercises the DiPai order endpoints against the live database. Rows are seeded directly with the
 * shared Sql helper, actions are sent through Batch to /api/DiPaiOrder, and results are read back
 * from the API and straight from T_SAL_DIPAIORDER and its track table. The tests cover syncing
 * container waybills into orders and back, add, modify, import and delete, a status walk that
 * records a track per step, volume totals, and track pushing with container tracks. Each test keys
 * its rows on Unique numbers so runs do not collide.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class DiPaiOrderTests
    {
        /// <summary>
        /// Appends the first 10 hex characters of a new GUID in upper case, so "WB" becomes a
        /// 12-character number that differs between runs.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// The insert must return one row whose first column is the new key; Rows[0] throws if
        /// nothing comes back.
        /// </summary>
        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert, args).Rows[0][0]);

        /// <summary>
        /// Every order created here starts in status 待入库 with a fixed address; insideNo may be
        /// null, leaving the order outside any container.
        /// </summary>
        private static long Order(string number, string insideNo = null) =>
            Id("insert into T_SAL_DIPAIORDER(Number,Status,InsideNO,Address) values(@p0,'待入库',@p1,'Jalan 5') returning Id", number, insideNo);

        private static object Col(string column, long id) => Sql("select " + column + " from T_SAL_DIPAIORDER where Id=@p0", (int)id).Rows[0][0];

        private static JObject Batch(string action, object body) => Post("/api/DiPaiOrder/" + action, body);

        [Fact]
        public void ContainersAreSynchronizedIntoOrdersAndUnsynchronized()
        {
            string inside = Unique("CN"), number = Unique("WB");
            // A container, a waybill with 4 pieces for consignee Ali, and the link row between
            // them form the minimum the sync needs.
            long container = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0) returning FID", inside);
            long waybill = Id("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FQTY) values(@p0,'Ali',4) returning 1*FID", number);
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", container, waybill);

            // The first sync creates an order that copies consignee and quantity from the waybill
            // and starts in status 待入库.
            Assert.Equal(0, (int)Batch("SynchronizeContainerData", new { Token = Token(), InsideNOCollection = new[] { inside } })["code"]);
            Assert.Equal("Ali|4|待入库", string.Join("|", Sql("select Consignees,Qty,Status from T_SAL_DIPAIORDER where Number=@p0 and InsideNO=@p1", number, inside).Rows[0].ItemArray));
            // Syncing the same inside number a second time is refused with code 1.
            Assert.Equal(1, (int)Batch("SynchronizeContainerData", new { Token = Token(), InsideNOCollection = new[] { inside } })["code"]);

            Assert.Equal(0, (int)Batch("DiPai_UnsynchronizingContainerData", new { Token = Token(), InsideNOCollection = new[] { inside } })["code"]);
            // Unsyncing removes the order created from the waybill.
            Assert.Equal(0, Sql("select 1 from T_SAL_DIPAIORDER where Number=@p0", number).Rows.Count);
            // An invalid token is answered through msg with the re-login message rather than an
            // HTTP error.
            Assert.Equal("身份识别错误，请重新登录！", (string)Batch("SynchronizeContainerData", new { Token = "bad", InsideNOCollection = new[] { inside } })["msg"]);
        }

        [Fact]
        public void OrdersAreAddedModifiedImportedAndDeleted()
        {
            string number = Unique("DP");
            Assert.Equal(0, (int)Batch("AddDiPaiOrder", new { Token = Token(), Number = number, Consignees = "Bo", Qty = 2 })["code"]);
            // A second add with the same number fails, and its message contains 已存在.
            Assert.Contains("已存在", (string)Batch("AddDiPaiOrder", new { Token = Token(), Number = number })["msg"]);
            long id = (long)Batch("QueryDiPaiOrder", new { Token = Token(), Number = number })["data"].Single()["Id"];
            Assert.Equal(0, (int)Batch("ModifyDiPaiOrder", new { Token = Token(), Id = id, Consignees = "Cy", Qty = 3, DeliveryMethod = "自提" })["code"]);
            Assert.Equal("Cy|3|自提", string.Join("|", Sql("select Consignees,Qty,DeliveryMethod from T_SAL_DIPAIORDER where Id=@p0", (int)id).Rows[0].ItemArray));

            string known = Unique("WB"), fresh = Unique("DI");
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FAddress) values(@p0,'Jalan 8')", known);
            // Numbers mixes newline and comma separators. It holds an existing waybill number, a
            // number known nowhere, and the number of the order added above.
            Assert.Equal(0, (int)Batch("ImportDiPaiOrder", new { Token = Token(), Numbers = known + "\n" + fresh + "," + number })["code"]);
            // An order created from a known waybill copies that waybill's address.
            Assert.Equal("Jalan 8", Sql("select Address from T_SAL_DIPAIORDER where Number=@p0", known).Rows[0][0]);
            // The count of 2 means one row each: the unknown number still becomes an order, and
            // the existing order is not duplicated.
            Assert.Equal(2, Sql("select 1 from T_SAL_DIPAIORDER where Number in (@p0,@p1)", fresh, number).Rows.Count);
            // Input made only of blanks yields no numbers and is rejected.
            Assert.Contains("没有要导入的单号", (string)Batch("ImportDiPaiOrder", new { Token = Token(), Numbers = " " })["msg"]);

            Assert.Equal(0, (int)Batch("DeleteDiPaiOrder", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_DIPAIORDER where Id=@p0", (int)id).Rows.Count);
        }

        [Fact]
        public void OrdersMoveThroughTheirStatusesWithTracks()
        {
            // Both orders share one inside number so the status query can group them.
            string inside = Unique("CS"), a = Unique("SA"), b = Unique("SB");
            long ia = Order(a, inside), ib = Order(b, inside);
            string[] both = { ia.ToString(), ib.ToString() };
            Assert.Equal("入库成功", (string)Batch("DiPaiOrderWarehouse", new { Token = Token(), IdCollection = both, OperationType = "入库" })["msg"]);
            // IsDeduction "1" holds back only order b.
            Assert.Equal(0, (int)Batch("DiPaiOrderWithholding", new { Token = Token(), IdCollection = new[] { ib.ToString() }, IsDeduction = "1" })["code"]);
            Assert.Equal(0, (int)Batch("DiPaiOrderDelivery", new { Token = Token(), IdCollection = both })["code"]);
            // Delivery still returns code 0 but moves only a to 派送中; the held order b keeps status
            // 入库.
            Assert.Equal("派送中|入库", Col("Status", ia) + "|" + Col("Status", ib));
            // IsDeduction "0" releases the hold.
            Assert.Equal("放货成功！", (string)Batch("DiPaiOrderWithholding", new { Token = Token(), IdCollection = new[] { ib.ToString() }, IsDeduction = "0" })["msg"]);

            Batch("DiPaiOrderAbnormal", new { Token = Token(), IdCollection = new[] { ib.ToString() }, Remarks = "破损" });
            Assert.Equal("异常", Col("Status", ib));
            Batch("DiPaiOrderTransferToPostOffice", new { Token = Token(), IdCollection = new[] { ib.ToString() } });
            Assert.Equal("转邮局", Col("Status", ib));
            // Changing the delivery method works on both orders regardless of their current
            // statuses.
            Assert.Equal(0, (int)Batch("ModifyDiPaiOrderDeliveryMethod", new { Token = Token(), IdCollection = both, DeliveryMethod = "邮政" })["code"]);
            Assert.Equal("邮政", Col("DeliveryMethod", ia));

            Assert.Equal(0, (int)Batch("DiPaiOrderSignFor", new { Token = Token(), IdCollection = new[] { ia.ToString() }, ImageUrls = new[] { "http://img/a.jpg" } })["code"]);
            Assert.Equal(0, (int)Batch("BatchDiPaiOrderSignFor", new { Token = Token(), NumberCollection = new[] { b } })["code"]);
            // Signing a and b again fails with code 1 because both are already signed, and
            // delivery of signed orders fails below as well.
            Assert.Equal(1, (int)Batch("BatchDiPaiOrderSignFor", new { Token = Token(), NumberCollection = new[] { a, b } })["code"]);
            Assert.Equal(1, (int)Batch("DiPaiOrderDelivery", new { Token = Token(), IdCollection = both })["code"]);

            JArray status = (JArray)Batch("QueryDiPaiOrderStatus", new { Token = Token(), InsideNO = inside })["data"];
            // One row comes back for the shared inside number, counting both orders.
            Assert.Equal(2, (int)status.Single()["OrderCount"]);
            Assert.Equal("http://img/a.jpg", (string)Batch("QuerySignForPhotoByDiPaiOrderNumber", new { Token = Token(), Number = a })["data"].Single()["ImageUrl"]);
            JArray tracks = (JArray)Batch("QueryDiPaiOrderTrack", new { Token = Token(), TrackKeywords = b, page = 1, limit = 20 })["data"];
            // Tracks for b come newest first, one per step applied to b, with the new method
            // appended to the modify entry. No delivery track appears because b was held when
            // delivery ran.
            Assert.Equal(new[] { "已签收", "修改派送方式：邮政", "转邮局", "异常", "放货", "扣货", "入库" }, tracks.Select(t => (string)t["TrackName"]));
            // Page 2 with limit 1 holds the second of the two signed orders in the query's order,
            // which is a.
            JArray page = (JArray)Batch("QueryDiPaiOrder", new { Token = Token(), InsideNO = inside, Status = "已签收", page = 2, limit = 1 })["data"];
            Assert.Equal(a, (string)page.Single()["Number"]);
        }

        [Fact]
        public void VolumesAddUpOnTheOrderAndShowInItsDetail()
        {
            long id = Order(Unique("DV"));
            // 100×50×20 = 100000 per piece, ×2 pieces = 200000, which the detail reports as 0.2.
            Assert.Equal(0, (int)Batch("DiPaiOrderAddVolume", new { Token = Token(), DiPaiOrderId = id, Length = 100, Width = 50, Height = 20, Qty = 2 })["code"]);
            // 10×10×10 = 1000 with no Qty gives 0.001, so a missing quantity counts as one piece
            // and the total becomes 0.201.
            Batch("DiPaiOrderAddVolume", new { Token = Token(), DiPaiOrderId = id, Length = 10, Width = 10, Height = 10 });
            // Width and height are missing here, so the length-width-height check rejects the
            // volume and stores nothing.
            Assert.Contains("长宽高必须大于0", (string)Batch("DiPaiOrderAddVolume", new { Token = Token(), DiPaiOrderId = id, Length = 10 })["msg"]);
            JToken detail = Batch("QueryDiPaiOrderDetailById", new { Token = Token(), Id = id })["data"];
            Assert.Equal(0.201m, (decimal)detail["Volume"]);
            JArray volumes = (JArray)detail["Volumes"];
            Assert.Equal(2, volumes.Count);

            // volumes[0] is the 0.2 entry, because the stored total drops to the remaining 0.001
            // once it is deleted.
            Assert.Equal(0, (int)Batch("DeleteDiPaiOrderVolume", new { Token = Token(), Id = (long)volumes[0]["Id"] })["code"]);
            Assert.Equal(0.001m, Convert.ToDecimal(Col("Volume", id)));
            // Deleting the same volume id again returns code 1.
            Assert.Equal(1, (int)Batch("DeleteDiPaiOrderVolume", new { Token = Token(), Id = (long)volumes[0]["Id"] })["code"]);
        }

        [Fact]
        public void TracksArePushedToYiJingTongAndContainerTracksAdded()
        {
            long id = Order(Unique("DT"));
            // Warehousing creates one track row for the order.
            Batch("DiPaiOrderWarehouse", new { Token = Token(), IdCollection = new[] { id.ToString() }, OperationType = "入库" });
            // A second track with a null name is inserted directly.
            long bad = Id("insert into T_SAL_DIPAIORDER_T(DiPaiOrderId,TrackName) values(@p0,null) returning Id", id);
            // The token goes in the query string, escaped, because this endpoint is reached with
            // GET and no body.
            Assert.True(Send(HttpMethod.Get, "/api/DiPaiOrder/TEST?Token=" + Uri.EscapeDataString(Token()), null).IsSuccessStatusCode);
            // Ordered by Id, the warehouse track is marked pushed (1) while the null-name track
            // stays 0.
            Assert.Equal("1|0", string.Join("|", Sql("select IsPush from T_SAL_DIPAIORDER_T where DiPaiOrderId=@p0 order by Id", id).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal(0, Convert.ToInt32(Sql("select IsPush from T_SAL_DIPAIORDER_T where Id=@p0", (int)bad).Rows[0][0]));

            long container = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0) returning FID", Unique("CT"));
            long track = Id("insert into T_BD_SUPPORTINFO(FNAME,FENAME) values('到港','Arrived') returning FID");
            // ContainerIds is sent as a string; the track name is copied from the support-info
            // row's FNAME into the container track.
            Assert.Equal(0, (int)Batch("AddContainerTrack", new { Token = Token(), ContainerIds = container.ToString(), TrackId = track, Remarks = "R" })["code"]);
            Assert.Equal("到港", Sql("select FTRACKNAME from T_SAL_CONTAINER_T where FCONTAINERID=@p0", container).Rows[0][0]);
        }
    }
}
