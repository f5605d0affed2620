/*
 * Seeds waybills, their boxes (T_SAL_WAYBILL_V rows) and containers directly in the database,
 * drives the container endpoints through PostContainer, and checks the tables and exported
 * workbooks they leave. Exported files come back as a path in msg, which Sheet opens relative to
 * AppRoot. Line then flattens a row by cell index. Numbers from Unique keep each test's rows
 * apart, and queries that match on a prefix can still pick up a sibling built from the same tag.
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
    /// <summary>
    /// Containers: loading by box and by waybill, volumes, pass flags, tracks, costs and payments, gross, documents and reports,
    /// the partner push, and the outbound bags and shippings.
    /// </summary>
    public class ContainerRecordTests
    {
        /// <summary>
        /// Same scheme as the list tests: prefix plus 10 hex digits of a GUID.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql, args).Rows[0][0]);

        /// <summary>
        /// Waybills are seeded in the waiting-to-ship status, the one the box queries and the
        /// loading endpoints act on.
        /// </summary>
        private static long WayBill(string number, int qty = 2, decimal weight = 10, decimal volume = 1) =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FQTY,FWEIGHT,FVOLUME,FSTATUS) values(@p0,@p1,@p2,@p3,'待出货') returning FID", number, qty, weight, volume);

        /// <summary>
        /// One 10×10×10 box of quantity 1; weight and volume are set by the caller, not computed
        /// from the dimensions.
        /// </summary>
        private static long Box(long wayBill, decimal weight, decimal volume) =>
            Id("insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FQTY,FWEIGHT,FVOLUME) values(@p0,10,10,10,1,@p1,@p2) returning FID", wayBill, weight, volume);

        /// <summary>
        /// loadingDate is cast to timestamp in SQL. Because the waybill ids are a params array
        /// after an optional parameter, callers that link waybills must pass the date first.
        /// </summary>
        private static long Container(string insideNo, string loadingDate = "2041-01-10", params long[] wayBills)
        {
            long id = Id("insert into T_SAL_CONTAINER(FINSIDENO,FLOADINGDATE) values(@p0,@p1::timestamp) returning FID", insideNo, loadingDate);
            foreach (long w in wayBills) Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", id, w);
            return id;
        }

        /// <summary>
        /// A null host leaves the request on the default tenant.
        /// </summary>
        private static JObject PostContainer(string action, object body, string host = null) => Post("/api/Container/" + action, body, host);

        private static ISheet Sheet(string url)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, url)))
                return new XSSFWorkbook(stream).GetSheetAt(0);
        }

        /// <summary>
        /// Every index up to LastCellNum is read and missing cells become null, which string.Join
        /// writes as empty, so "a||b" marks a blank cell. This differs from Rows in the list tests,
        /// which drops blanks. A missing row throws.
        /// </summary>
        private static string Line(ISheet sheet, int row) => string.Join("|", Enumerable.Range(0, sheet.GetRow(row).LastCellNum).Select(c => sheet.GetRow(row).GetCell(c)?.ToString()));

        [Fact]
        public void BoxesAreEstimatedIntoANewContainerWhoseVolumesAreCopiedAndModified()
        {
            string tag = Unique("CL");
            long w1 = WayBill(tag + "A", 2, 10, 1.5m), w2 = WayBill(tag + "B", 1, 4, 0.5m);
            long b1 = Box(w1, 6, 1), b2 = Box(w1, 4, 0.5m), b3 = Box(w2, 4, 0.5m);
            // Three boxes carry numbers starting with tag: b1 and b2 on w1, b3 on w2.
            Assert.Equal(3, ((JArray)PostContainer("QueryWaitShipWayBillVolume", new { Token = Token(), Number = tag })["data"]).Count);
            JArray chosen = (JArray)PostContainer("QueryWaitLoadingWayBillVolume", new { Token = Token(), Id = w1 + "," + w2, VolumeId = b1 + "," + b3 })["data"];
            Assert.Equal(new[] { b1.ToString(), b3.ToString() }, chosen.Select(x => (string)x["VolumeIds"]));

            // Pre-loads only the chosen boxes b1 and b3 into a new container named by InsideNO.
            Assert.Equal("预装柜成功！", (string)PostContainer("EstimatedContainerToVolume", new { Token = Token(), InsideNO = tag, VolumeIds = b1 + "," + b3 })["msg"]);
            var c = Sql("select FID,FQTY,FWEIGHT,FVOLUME,FSTATUS,FCREATERID from T_SAL_CONTAINER where FINSIDENO=@p0", tag).Rows[0];
            long container = Convert.ToInt64(c["FID"]);
            // The container takes its totals from the boxes: 2 boxes, weight 6 + 4 = 10, volume 1
            // + 0.5 = 1.5, stored with 3 and 4 decimals. The creator id is the one the default
            // token carries.
            Assert.Equal("2|10.000|1.5000|预装柜|900000", string.Join("|", c.ItemArray.Skip(1)));
            // Only b2 is still waiting once b1 and b3 are loaded.
            Assert.Equal(new[] { b2.ToString() }, ((JArray)PostContainer("QueryWaitShipWayBillVolume", new { Token = Token(), Number = tag })["data"]).Select(x => (string)x["VolumeIds"]));
            // A box already in a container is refused even for a different inside number.
            Assert.Equal("预装柜：所选的箱已装柜！", (string)PostContainer("EstimatedContainerToVolume", new { Token = Token(), InsideNO = tag + "X", VolumeIds = b1.ToString() })["msg"]);

            Assert.Equal(0, (int)PostContainer("CopyWayBillVolumeToContainer", new { Token = Token(), Id = container })["code"]);
            // Both of w1's boxes are copied into confirm-volume rows, and the waybill's confirmed
            // volume equals its own 1.5.
            Assert.Equal(2L, Id("select count(1) from T_SAL_WAYBILLCONFIRMVOLUME where WayBillId=@p0", w1));
            Assert.Equal(1.5m, Sql("select FCONFIRMVOLUME from T_SAL_WAYBILL where FID=@p0", w1).Rows[0][0]);
            Assert.Equal(0, (int)PostContainer("CopyWayBillVolumeToContainerVolume", new { Token = Token(), Id = container })["code"]);
            // The container volume becomes 2 = 1.5 (w1) + 0.5 (w2), the waybill volumes rather
            // than the 1.5 of the chosen boxes.
            Assert.Equal(2m, Sql("select FVOLUME from T_SAL_CONTAINER where FID=@p0", container).Rows[0][0]);
            Assert.Equal("修改柜子信息成功！", (string)PostContainer("ModifyContainerVolume", new { Token = Token(12), Id = container, InsideNO = tag, Volume = 2.75 })["msg"]);
            // Token(12) sets the modifier to 12, and 2.75 is stored with four decimals.
            Assert.Equal("2.7500|12", string.Join("|", Sql("select FVOLUME,FMODIFIERID from T_SAL_CONTAINER where FID=@p0", container).Rows[0].ItemArray));
            Assert.Equal("身份识别错误，请重新登录！", (string)PostContainer("ModifyContainerVolume", new { Token = "x", Id = container })["msg"]);
        }

        [Fact]
        public void WayBillsAreLoadedOnceIntoAContainer()
        {
            string tag = Unique("CR");
            long w = WayBill(tag), container = Container(tag);
            Assert.Equal("运单装柜成功！", (string)PostContainer("RelationContainerWaybill", new { Token = Token(), Id = container, WayBillIds = w.ToString() })["msg"]);
            Assert.Equal("已装柜", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0]);
            Assert.Equal("运单装柜失败：运单已装柜：" + tag + "！", (string)PostContainer("RelationContainerWaybill", new { Token = Token(), Id = container, WayBillIds = w.ToString() })["msg"]);
            // The refused second load adds no link row.
            Assert.Equal(1L, Id("select count(1) from T_SAL_CONTAINER_W where FWAYBILLID=@p0", w));
        }

        [Fact]
        public void ClearanceAndDeliveryArePassedAndUnpassed()
        {
            long a = Container(Unique("CP")), b = Container(Unique("CP"));
            Assert.Equal("操作成功！", (string)PostContainer("CustomsClearancePassed", new { Token = Token(), Ids = a + "," + b, IsPassed = 1 })["msg"]);
            Assert.Equal(0, (int)PostContainer("DeliveryThrough", new { Token = Token(), Ids = b.ToString(), IsPassed = 1 })["code"]);
            Assert.Equal(0, (int)PostContainer("CustomsClearancePassed", new { Token = Token(), Ids = a.ToString(), IsPassed = 0 })["code"]);
            // Ordered by FID: a was passed, then unpassed (0|0), while b keeps clearance and gains
            // delivery (1|1).
            Assert.Equal("0|0,1|1", string.Join(",", Sql("select FISCLEARANCEPERSON,FISDELIVER from T_SAL_CONTAINER where FID in (@p0,@p1) order by FID", a, b).Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1])));
            Assert.Equal("派送通过/反通过失败，请联系管理员！", (string)PostContainer("DeliveryThrough", new { Token = Token(), Ids = "0", IsPassed = 1 })["msg"]);
        }

        [Fact]
        public void ATrackIsAddedToEachContainerAndItsWayBills()
        {
            string tag = Unique("CT");
            long container = Container(tag, "2041-01-10", WayBill(tag + "A"), WayBill(tag + "B"));
            // The track is a support-info row; its Chinese name goes to the container track and
            // its English name to the waybill tracks.
            long track = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FENAME) values(@p0,'已到港','ARRIVED') returning FID", tag);
            Assert.Equal("柜子批量添加轨迹成功！", (string)PostContainer("BacthAddContainerTrack", new { Token = Token(), ContainerIds = container.ToString(), TrackId = track, Location = "LA" })["msg"]);
            Assert.Equal("已到港|LA", string.Join("|", Sql("select FTRACKNAME,FLOCATION from T_SAL_CONTAINER_T where FCONTAINERID=@p0", container).Rows[0].ItemArray));
            // One track row per waybill in the container, two here.
            Assert.Equal(2L, Id("select count(1) from T_SAL_WAYBILL_T t join T_SAL_CONTAINER_W w on w.FWAYBILLID=t.FWAYBILLID where w.FCONTAINERID=@p0 and t.FTRACKENNAME='ARRIVED'", container));
            // TrackId 0 counts as not selected.
            Assert.Equal("柜子添加轨迹失败：请选择柜子和轨迹！", (string)PostContainer("BacthAddContainerTrack", new { Token = Token(), ContainerIds = container.ToString(), TrackId = 0 })["msg"]);
        }

        [Fact]
        public void CostsAreKeptAndTheGrossIsTheWayBillsReceivableLessThem()
        {
            string tag = Unique("CG");
            long w = WayBill(tag), a = Container(tag, "2041-01-10", w), b = Container(tag + "B");
            // Container a's only waybill has an actual payment of 1000, the receivable the gross
            // is taken from; b has no waybills.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FACTUALPAYMENT) values(@p0,1000)", w);
            Assert.Equal("柜子费用明细添加成功", (string)PostContainer("AddContainerExpense", new { Token = Token(), ContainerId = a, FeeTypeId = 1, Amount = 100, ExchangeRate = 2 })["msg"]);
            long fee = Id("select FID from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0", a);
            // The modify passes no exchange rate, and the later 300.00 (150 × 2) shows the rate
            // from the add is kept.
            Assert.Equal("修改柜子费用明细成功", (string)PostContainer("ModifyContainerExpense", new { Token = Token(), Id = fee, FeeTypeId = 1, Amount = 150 })["msg"]);
            // Adds a type-2 fee of 50 to each listed container.
            Assert.Equal("批量修改柜子费用信息成功！", (string)PostContainer("UpdateContainerCost", new { Token = Token(), ContainerIds = a + "," + b, CostCollection = new[] { new { FeeTypeId = 2, Amount = 50 } } })["msg"]);
            Assert.Equal(1L, Id("select count(1) from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0 and FFEETYPEID=2 and FAMOUNT=50", b));

            // INSIDENO = tag also returns container tag+"B", so the match is not exact.
            JArray gross = (JArray)PostContainer("QueryContainerGross", new { Token = Token(), INSIDENO = tag, page = 1, limit = 10 })["data"];
            Assert.Equal(new[] { "50.00" }, gross.Where(g => (long)g["ContainerId"] == b).Select(g => (string)g["AMOUNT"]));
            // One row per fee, each repeating the container gross: 1000 − 300 − 50 = 650.
            Assert.Equal(new[] { "300.00|650", "50.00|650" }, gross.Where(g => (long)g["ContainerId"] == a).Select(g => g["AMOUNT"] + "|" + g["Gross"]));
            JToken paged = PostContainer("QueryContainerGross", new { Token = Token(), INSIDENO = tag, page = 2, limit = 1 })["data"][0];
            // With limit 1, page 2 is the second row in the endpoint's own order, which is a's
            // 300.00 fee.
            Assert.Equal("300.00|650", paged["AMOUNT"] + "|" + paged["Gross"]);

            Assert.Equal("删除柜子费用成功！", (string)PostContainer("DeleteContainerExpense", new { Token = Token(), Id = Id("select FID from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0", b) })["msg"]);
            Assert.Equal(0L, Id("select count(1) from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0", b));
        }

        [Fact]
        public void PaidCostsAreWrittenOffUndoneAndRequested()
        {
            long container = Container(Unique("CW"));
            long fee = Id("insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FAMOUNT) values(@p0,80) returning FID", container);
            string account = Unique("AC");
            // The odd property names are the keys the endpoint reads: the first array holds the
            // payee with an empty FID for a new one, the second the fee ids being paid.
            JObject paid = Post("/api/Container/WriteOffAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = "", FACCOUNT = account, FPAYAMOUNT = 80 } }, tjdsz0提交的数组0 = new[] { new { FEEID = fee } } });
            Assert.Equal("操作成功", (string)paid["msg"]);
            // Writing off stores a new supplier carrying the account and points the fee at it.
            long supplier = Id("select FSUPPLIERID from T_SAL_CONTAINER_FEE where FID=@p0", fee);
            Assert.Equal(account, Sql("select FACCOUNT from T_BD_SUPPLIER where FID=@p0", supplier).Rows[0][0]);
            Assert.Equal("删除柜子费用失败：已付款的费用不能删除！", (string)PostContainer("DeleteContainerExpense", new { Token = Token(), Id = fee })["msg"]);

            Assert.Equal("操作成功", (string)Post("/api/Container/DeAudit", new { Token = Token(), ids = supplier.ToString() })["msg"]);
            // DeAudit takes supplier ids, resets the fee's link to 0 and deletes the supplier row.
            Assert.Equal(0L, Id("select FSUPPLIERID from T_SAL_CONTAINER_FEE where FID=@p0", fee));
            Assert.Equal(0, Sql("select 1 from T_BD_SUPPLIER where FID=@p0", supplier).Rows.Count);

            long request = Id("insert into T_BD_PAYMENTREQUEST(FNUMBER) values(@p0) returning FID", account);
            // The fee is linked to a payment request by hand, so that deleting the request can be
            // checked to clear the link.
            Sql("update T_SAL_CONTAINER_FEE set FPAYMENTREQUESTID=@p0 where FID=@p1", request, fee);
            Assert.Equal("操作成功", (string)Post("/api/Container/DeletePaymentRequest", new { Token = Token(), ids = request.ToString() })["msg"]);
            Assert.Equal(0L, Id("select FPAYMENTREQUESTID from T_SAL_CONTAINER_FEE where FID=@p0", fee));
            // A non-numeric id is refused as a parameter error.
            Assert.Equal("参数错误！", (string)Post("/api/Container/DeletePaymentRequest", new { Token = Token(), ids = "x" })["msg"]);
        }

        [Fact]
        public void CustomsFormsAndReportsAreWrittenFromTheContainersRows()
        {
            string tag = Unique("CX");
            long w1 = WayBill(tag + "A", 3, 30, 2), w2 = WayBill(tag + "B", 1, 5, 1);
            long a = Container(tag, "2043-05-02", w1, w2), b = Container(tag + "B", "2043-06-01");
            // w1 gets two declare lines and w2 one; w1 alone has a receivable (500). Container a
            // has a cost of 120 and the empty container b a cost of 30.
            Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,HsCode,Qty,Amount) values(@p0,'shoes','6403',2,20),(@p0,'hats','6505',1,5),(@p1,'shoes','6403',4,40)", w1, w2);
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FACTUALPAYMENT) values(@p0,500); insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FAMOUNT) values(@p1,120),(@p2,30)", w1, a, b);

            ISheet form = Sheet((string)PostContainer("CustomsClearanceForm", new { Token = Token(), Id = a })["msg"]);
            // Rows follow the declare lines: w1's shoes on row 2, its hats on row 3, w2's shoes on
            // row 4, with blank cells between fields.
            Assert.Equal(tag + "A|shoes||6403|2||20", Line(form, 2));
            Assert.Equal(tag + "B|shoes||6403|4||40", Line(form, 4));
            ISheet wq = Sheet((string)PostContainer("CustomsClearanceForm", new { Token = Token(), Id = a }, "elrorel.tenant.test")["msg"]);
            // This host's form merges lines by HS code: 6403 gives qty 2 + 4 = 6 and amount 20 +
            // 40 = 60.
            Assert.Equal("6403|shoes||6|60", Line(wq, 2));
            // b has no waybills and so nothing to export.
            Assert.Equal("没有可导出的数据！", (string)PostContainer("CustomsClearanceForm", new { Token = Token(), Id = b })["msg"]);

            ISheet data = Sheet((string)PostContainer("ExportWaybillData", new { Token = Token(), Id = a })["msg"]);
            Assert.Equal(new[] { tag + "A", tag + "B" }, new[] { 2, 3 }.Select(r => data.GetRow(r).GetCell(1).ToString()));
            // The date range selects by loading date, which matches only the two containers seeded
            // here.
            ISheet report = Sheet((string)PostContainer("ExportCabinetReport", new { Token = Token(), StartDate = "2043-05-01", EndDate = "2043-06-30" })["msg"]);
            // Two waybills, receivable 500, cost 120, gross 500 − 120 = 380.
            Assert.Equal(tag + "|2043-05-02|2||||500|120|380", Line(report, 2));
            ISheet monthly = Sheet((string)PostContainer("ExportCabinetMonthlyReport", new { Token = Token(), StartDate = "2043-05-01", EndDate = "2043-06-30" })["msg"]);
            // One row per month: a's month has 1 container, 2 waybills and 380; b's month has 1
            // container, no waybills, cost 30 and gross 0 − 30 = −30.
            Assert.Equal(new[] { "2043-05|1|2|500|120|380", "2043-06|1|0|0|30|-30" }, new[] { 2, 3 }.Select(r => Line(monthly, r)));
        }

        [Fact]
        public void AContainerIsPushedToThePartnerAndDeletedThere()
        {
            string tag = Unique("CY"), empty = Unique("CY");
            Container(tag, "2041-01-10", WayBill(tag));
            Container(empty);
            // A container with no waybills is refused before any push.
            Assert.Equal("推送新增柜子信息失败：柜内没有运单：" + empty + "！", (string)PostContainer("AddContainerToYH", new { Token = Token(), Container = new { InsideNO = empty } })["msg"]);
            // Deleting a container that was never pushed is refused with the not-found message,
            // although the row exists locally.
            Assert.Equal("推送删除柜子信息失败：柜子不存在：" + tag + "！", (string)PostContainer("DeleteContainerToYH", new { Token = Token(), Container = new { InsideNO = tag } })["msg"]);
            Assert.Equal("推送新增柜子信息成功！", (string)PostContainer("AddContainerToYH", new { Token = Token(), Container = new { InsideNO = tag } })["msg"]);
            // A successful push sets FISPUSH_YH to 1, and the delete below resets it to 0.
            Assert.Equal(1, Sql("select FISPUSH_YH from T_SAL_CONTAINER where FINSIDENO=@p0", tag).Rows[0][0]);
            Assert.Equal("推送删除柜子信息成功！", (string)PostContainer("DeleteContainerToYH", new { Token = Token(), Container = new { InsideNO = tag } })["msg"]);
            Assert.Equal(0, Sql("select FISPUSH_YH from T_SAL_CONTAINER where FINSIDENO=@p0", tag).Rows[0][0]);
        }

        [Fact]
        public void BagsAreFilledWithWayBillsAndDeleted()
        {
            string code = Unique("BG"), number = Unique("BW");
            // The second waybill has weight 0, which a bag refuses.
            long w = WayBill(number), light = WayBill(number + "L", 1, 0);
            // An empty FID creates the bag; the same code again is refused as a duplicate.
            Assert.Equal("操作成功", (string)PostContainer("BagAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = "", FCODE = code, FSTATUS = "装袋中" } } })["msg"]);
            Assert.Equal("该袋子已存在", (string)PostContainer("BagAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = "", FCODE = code, FSTATUS = "装袋中" } } })["msg"]);
            long bag = Id("select FID from T_SAL_BAG where FCODE=@p0", code);
            // Saves the existing bag again with a second array of waybill numbers to put into it.
            Func<string, JObject> fill = n => PostContainer("BagAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = bag, FCODE = code, FSTATUS = "装袋中" } }, tjdsz1提交的数组1 = new[] { new { FNUMBER = n } } });
            Assert.Equal("操作成功", (string)fill(number)["msg"]);
            Assert.Equal(w, Id("select FWAYBILLID from T_SAL_BAG_W where FBAGID=@p0", bag));
            // Bagging moves the waybill to the shipped status.
            Assert.Equal("已出货", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0]);
            Assert.Equal("运单的重量和件数需要大于0。", (string)fill(number + "L")["msg"]);
            Assert.Equal("操作成功", (string)PostContainer("BagDel", new { Token = Token(), ids = bag.ToString() })["msg"]);
            // Both counts are summed, so 0 means the bag and its waybill links are all gone.
            Assert.Equal(0L, Id("select count(1) from T_SAL_BAG_W where FBAGID=@p0", bag) + Id("select count(1) from T_SAL_BAG where FID=@p0", bag));
            Assert.Equal("身份识别错误，请重新登录！", (string)PostContainer("BagDel", new { Token = "x", ids = "1" })["msg"]);
        }

        [Fact]
        public void ShippingsCarryAirSubWayBillsAndAreDeleted()
        {
            string mainNo = Unique("SH");
            long w = WayBill(mainNo + "W");
            // The waybill is put in stock first so the status change from saving the shipping can
            // be seen.
            Sql("update T_SAL_WAYBILL set FSTATUS='已入库' where FID=@p0", w);
            // The waybill entry's FEXPRESSBILL goes to the waybill statistics row, and saving
            // moves the waybill from in-stock to waiting-to-ship.
            JObject saved = PostContainer("ShippingAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = "", FAVIATIONMAINNO = mainNo, FSTATUS = "未完成" } }, tjdsz1提交的数组1 = new[] { new { FWAYBILLID = w, FEXPRESSBILL = 3 } } });
            Assert.Equal("操作成功", (string)saved["msg"]);
            long shipping = Id("select FID from T_SAL_SHIPPING where FAVIATIONMAINNO=@p0", mainNo);
            Assert.Equal(3, Sql("select FEXPRESSBILL from T_SAL_WAYBILL_STATISTICS where FWAYBILLID=@p0", w).Rows[0][0]);
            Assert.Equal("待出货", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0]);
            // Saving again with the completed status moves its waybills to shipped.
            PostContainer("ShippingAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = shipping, FAVIATIONMAINNO = mainNo, FSTATUS = "已完成" } }, tjdsz1提交的数组1 = new[] { new { FWAYBILLID = w } } });
            Assert.Equal("已出货", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0]);
            // A new shipping reusing an existing main number is refused.
            Assert.Equal("该航空主单号已存在", (string)PostContainer("ShippingAE", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = "", FAVIATIONMAINNO = mainNo, FSTATUS = "未完成" } } })["msg"]);
            Assert.Equal("操作成功", (string)PostContainer("ShippingDel", new { Token = Token(), ids = shipping.ToString() })["msg"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_SHIPPING where FID=@p0", shipping).Rows.Count);
        }
    }
}
