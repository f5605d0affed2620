/*
 * Drives the DeliveryOrder API through an order's life. It covers adding, copying and deleting
 * orders, queries and status counts, dispatch and sign-for, and pickup-point storage with customer
 * pickup. It also covers delivery lines with drivers, bulk imports, spreadsheet exports, waybill
 * and container tracks, and problem waybills. Order seeds rows straight into T_SAL_DELIVERYORDER,
 * Status reads a status back, and Sheet opens an exported workbook as string rows. Several calls
 * pass a tenant host as Post's third argument, because pickup, warehousing and export rules differ
 * per tenant. Each fact tags its numbers with a GUID slice so filters only see its own rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
    /// Delivery orders: orders, status, intake and pickup, lines and drivers, imports, exports, tracks and problem waybills.
    /// </summary>
    public class DeliveryOrderTests
    {
        /// <summary>
        /// Ten hex characters added to numbers, InsideNO values and site names so this fact's
        /// filters match only its own rows.
        /// </summary>
        private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Every seeded order has address 路1号 and weight 1.5, and defaults to status 待入仓. InsideNO
        /// and Marks may be null. The new Id is returned.
        /// </summary>
        private static long Order(string number, string status = "待入仓", string inside = null, string consignee = "张三", int qty = 2, int selfPickup = 0, string marks = null)
        {
            return Convert.ToInt64(Sql("insert into T_SAL_DELIVERYORDER(Number,Status,InsideNO,Consignee,Address,Qty,Weight,IsSelfPickup,Marks) values(@p0,@p1,@p2,@p3,'路1号',@p4,1.5,@p5,@p6) returning Id",
                number, status, inside, consignee, qty, selfPickup, marks).Rows[0][0]);
        }

        private static string Status(long id) => (string)Sql("select Status from T_SAL_DELIVERYORDER where Id=@p0", id).Rows[0][0];

        /// <summary>
        /// Asserts a successful export, whose msg carries the file path relative to AppRoot and
        /// starting with Files/, then reads the first sheet.
        /// </summary>
        private static List<string[]> Sheet(JObject answer)
        {
            Assert.Equal(0, (int)answer["code"]);
            Assert.StartsWith("Files/", (string)answer["msg"]);
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, (string)answer["msg"])))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Range(1, LastRowNum) yields sheet rows 1 through LastRowNum, so the header row 0
                // is skipped and list index 0 is sheet row 1. Absent rows are dropped, and absent
                // cells up to LastCellNum become empty strings.
                return Enumerable.Range(1, sheet.LastRowNum).Select(r => sheet.GetRow(r)).Where(r => r != null)
                    .Select(r => Enumerable.Range(0, r.LastCellNum).Select(c => r.GetCell(c)?.ToString() ?? "").ToArray()).ToList();
            }
        }

        [Fact]
        public void OrdersAreAddedModifiedCopiedAndDeleted()
        {
            string tag = Tag();
            // The add is keyed by Number. A second add with the same Number answers the
            // already-exists message.
            JObject added = Post("/api/DeliveryOrder/AddDeliveryOrder", new { Token = Token(), Number = "D" + tag, InsideNO = "C" + tag, Consignee = "李四", Qty = 3, ImgUrl = "http://img/" + tag + ".jpg" });
            Assert.Equal("添加派送订单信息成功！", (string)added["msg"]);
            long id = Convert.ToInt64(Sql("select Id from T_SAL_DELIVERYORDER where Number=@p0", "D" + tag).Rows[0][0]);
            Assert.Contains("已存在", (string)Post("/api/DeliveryOrder/AddDeliveryOrder", new { Token = Token(), Number = "D" + tag })["msg"]);

            Assert.Equal(0, (int)Post("/api/DeliveryOrder/ModifyDeliveryOrder", new { Token = Token(), Id = id, Number = "D" + tag, InsideNO = "C" + tag, Consignee = "王五", Qty = 5 })["code"]);
            // The copy gets the source number with "-1" appended and takes the modified consignee
            // and qty, with status 待入仓.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/CopyDeliveryOrder", new { Token = Token(), Id = id })["code"]);
            DataTable copy = Sql("select Consignee,Qty,Status from T_SAL_DELIVERYORDER where Number=@p0", "D" + tag + "-1");
            Assert.Equal(new object[] { "王五", 5, "待入仓" }, copy.Rows[0].ItemArray);

            JObject img = Post("/api/DeliveryOrder/QueryDeliveryOrderImgById", new { Token = Token(), Id = id });
            // The ImgUrl given at add time comes back as the order's first image.
            Assert.Equal("http://img/" + tag + ".jpg", (string)img["data"][0]["Url"]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeleteDeliveryOrder", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_DELIVERYORDER where Id=@p0", id).Rows.Count);
            // The log outlives the deleted order and lists entries newest first: delete, modify,
            // add. The copy adds nothing to this order's log.
            JArray log = (JArray)Post("/api/DeliveryOrder/QueryDeliveryOperateLog", new { Token = Token(), BillId = id, TableName = "Deliver" })["data"];
            Assert.Equal(new[] { "删除", "修改", "新增" }, log.Select(l => (string)l["OperateType"]));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/DeliveryOrder/AddDeliveryOrder", new { Token = "bad", Number = "X" })["msg"]);
        }

        [Fact]
        public void OrdersAreQueriedCountedAndShownInDetail()
        {
            string tag = Tag();
            // Both orders share one InsideNO. b alone gets a waybill and urgent level 2.
            long a = Order("QA" + tag, "已入仓", "C" + tag), b = Order("QB" + tag, "待入仓", "C" + tag);
            long w = Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FSTATUS) values(@p0,'已出货') returning FID", "W" + tag).Rows[0][0]);
            Sql("update T_SAL_DELIVERYORDER set WayBillId=@p0,UrgentLevel=2 where Id=@p1", w, b);
            // With limit 1, count stays 2 and the single row shown is QB.
            JObject list = Post("/api/DeliveryOrder/QueryDeliveryOrder", new { Token = Token(), InsideNO = "C" + tag, page = 1, limit = 1 });
            Assert.Equal(2, (int)list["count"]);
            Assert.Equal("QB" + tag, (string)list["data"][0]["Number"]);
            // Only b has a waybill, so it alone comes back, carrying the waybill's number.
            JArray withWaybill = (JArray)Post("/api/DeliveryOrder/QueryDeliveryWayBillOrder", new { Token = Token(), InsideNO = "C" + tag })["data"];
            Assert.Equal("W" + tag, (string)withWaybill.Single()["WayBillNumber"]);
            JArray status = (JArray)Post("/api/DeliveryOrder/QueryDeliveryOrderStatus", new { Token = Token(), InsideNO = "C" + tag })["data"];
            // One entry per status with its count. Both sides are sorted because the group order
            // is not part of the check.
            Assert.Equal(new[] { "已入仓:1", "待入仓:1" }.OrderBy(x => x), status.Select(s => s["Status"] + ":" + s["Num"]).OrderBy(x => x));
            Assert.Equal("QA" + tag, (string)Post("/api/DeliveryOrder/QueryDeliveryOrderDetailById", new { Token = Token(), Id = a })["data"]["Number"]);
            Assert.Equal("已出货", (string)Post("/api/DeliveryOrder/QueryDeliveryDetailById", new { Token = Token(), Id = b })["data"]["WayBillStatus"]);
            string number = (string)Post("/api/DeliveryOrder/GetENTTotalNumber", new { Token = Token() })["data"];
            // The expected form is ENT, today's date as yyyyMMdd, then exactly three digits.
            Assert.Matches("^ENT" + DateTime.Now.ToString("yyyyMMdd") + @"\d{3}$", number);
        }

        [Fact]
        public void SalesmenOfTheLanYiTenantSeeOnlyTheirOrders()
        {
            string tag = Tag();
            Order("SA" + tag, inside: "C" + tag);
            // Only SA gets SalerId 4711, the id the sales-role token is made for.
            Sql("update T_SAL_DELIVERYORDER set SalerId=4711 where Number=@p0", "SA" + tag);
            Order("SB" + tag, inside: "C" + tag);
            // Under this tenant host a sales token sees only its own orders; without the host the
            // same query returns both.
            JArray mine = (JArray)Post("/api/DeliveryOrder/QueryDeliveryOrder", new { Token = Token(4711, "销售"), InsideNO = "C" + tag }, "lanyi.tenant.test")["data"];
            Assert.Equal("SA" + tag, (string)mine.Single()["Number"]);
            Assert.Equal(2, ((JArray)Post("/api/DeliveryOrder/QueryDeliveryOrder", new { Token = Token(4711, "销售"), InsideNO = "C" + tag })["data"]).Count);
        }

        [Fact]
        public void OrdersGoOutForDeliveryAndAreSignedFor()
        {
            string tag = Tag();
            long a = Order("SA" + tag, "已入仓"), b = Order("SB" + tag), c = Order("SC" + tag, "已入仓");
            // Only orders already in the warehouse are dispatched, so a becomes 派送中 and b stays
            // 待入仓. Dispatching b alone then finds nothing to dispatch.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeliveryOrderDelivery", new { Token = Token(), Ids = a + "," + b })["code"]);
            Assert.Equal(new[] { "派送中", "待入仓" }, new[] { Status(a), Status(b) });
            Assert.Contains("没有可派送的订单", (string)Post("/api/DeliveryOrder/DeliveryOrderDelivery", new { Token = Token(), Ids = b.ToString() })["msg"]);
            Assert.Equal("隐藏地址成功", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderIsShowAddress", new { Token = Token(), Ids = a.ToString(), IsShowAddress = 0, OperationType = "隐藏地址" })["msg"]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeliveryOrderUrgentLevel", new { Token = Token(), Ids = a.ToString(), UrgentLevel = 3 })["code"]);
            // The hide-address call stored 0 and the urgent call stored 3; both are read back in
            // one row.
            Assert.Equal(new object[] { 0, 3 }, Sql("select IsShowAddress,UrgentLevel from T_SAL_DELIVERYORDER where Id=@p0", a).Rows[0].ItemArray);

            // The first sign-for of SA stores its photo, and a repeat reports it is already
            // signed.
            Assert.Equal("签收成功", (string)Post("/api/DeliveryOrder/DeliveryOrderSignFor", new { Token = Token(), Number = "SA" + tag, SignForName = "本人", ImgUrl = "http://pod/" + tag })["msg"]);
            Assert.Contains("已签收", (string)Post("/api/DeliveryOrder/DeliveryOrderSignFor", new { Token = Token(), Number = "SA" + tag })["msg"]);
            // A comma-separated Number signs several orders in one call, and c ends up 已签收.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeliveryOrderSignFor", new { Token = Token(), Number = "SB" + tag + ",SC" + tag })["code"]);
            Assert.Equal("已签收", Status(c));
            // a is already signed, so the batch answers the not-found-or-signed message.
            Assert.Contains("不存在或已签收", (string)Post("/api/DeliveryOrder/BatchDeliveryOrderSignFor", new { Token = Token(), Ids = a + "," + b })["msg"]);
            JArray photos = (JArray)Post("/api/DeliveryOrder/QuerySignForPhotoByDeliveryOrderNumber", new { Token = Token(), Number = "SA" + tag })["data"];
            Assert.Equal("http://pod/" + tag, (string)photos.Single()["Url"]);
        }

        [Fact]
        public void OrdersAreStoredAtPickupPointsAndPickedUp()
        {
            string tag = Tag();
            long a = Order("PA" + tag, inside: "C" + tag), b = Order("PB" + tag, inside: "C" + tag), c = Order("PC" + tag, inside: "K" + tag);
            // The leading space does not stop the lookup. The first scan answers color 1, a repeat
            // scan color 2, and an unknown number the not-exists message.
            JObject scan = Post("/api/DeliveryOrder/ScanStorage", new { Token = Token(), Number = " PA" + tag, PickUpSite = "北站" });
            Assert.Equal(1, (int)scan["data"]["color"]);
            Assert.Equal(2, (int)Post("/api/DeliveryOrder/ScanStorage", new { Token = Token(), Number = "PA" + tag })["data"]["color"]);
            Assert.Contains("不存在", (string)Post("/api/DeliveryOrder/ScanStorage", new { Token = Token(), Number = "none" + tag })["msg"]);
            // Warehousing by InsideNO reports PB as its number. Warehousing by id under the other
            // tenant host reports PC.
            Assert.Equal("PB" + tag, (string)Post("/api/DeliveryOrder/DeliveryOrderWarehousing", new { Token = Token(), InsideNOCollection = new[] { "C" + tag } })["data"]["number"]);
            Assert.Equal("PC" + tag, (string)Post("/api/DeliveryOrder/DeliveryOrderWarehousing", new { Token = Token(), IdCollection = new[] { c.ToString() } }, "dongma.tenant.test")["data"]["number"]);

            Assert.Equal("设置自提点成功！", (string)Post("/api/DeliveryOrder/SavePickUpSite", new { Token = Token(), DeliveryIds = b.ToString(), PickUpSite = "南站", OperationType = "设置自提点" })["msg"]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/SaveDeliveryOrderSelfPickup", new { Token = Token(), Ids = c.ToString(), IsSelfPickup = 1 })["code"]);
            Assert.Equal("客户取货成功", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickup", new { Token = Token(), Ids = a.ToString(), PickupName = "赵六", OperationType = "客户取货" })["msg"]);
            // a keeps the pickup site 北站 from its scan, and records the picker's name with status
            // 已取货.
            Assert.Equal(new object[] { "已取货", "赵六", "北站" }, Sql("select Status,PickupName,PickUpSite from T_SAL_DELIVERYORDER where Id=@p0", a).Rows[0].ItemArray);

            // Batch pickup is refused on the default tenant. On the other tenant, a list that
            // includes the already picked-up a fails with PA named, and b stays 已入仓.
            Assert.Contains("当前公司不支持", (string)Post("/api/DeliveryOrder/BatchSaveDeliveryOrderCustomerPickup", new { Token = Token(), Number = "PB" + tag })["msg"]);
            Assert.Contains("PA" + tag, (string)Post("/api/DeliveryOrder/BatchSaveDeliveryOrderCustomerPickup", new { Token = Token(), Number = "PA" + tag + ",PB" + tag }, "dongma.tenant.test")["msg"]);
            Assert.Equal("已入仓", Status(b));
            // With b alone, the batch pickup succeeds.
            Assert.Equal("批量客户取货成功", (string)Post("/api/DeliveryOrder/BatchSaveDeliveryOrderCustomerPickup", new { Token = Token(), Number = "PB" + tag }, "dongma.tenant.test")["msg"]);
            Assert.Equal("已取货", Status(b));
        }

        [Fact]
        public void PdaPickupChecksTheMarksOnTheDongMaTenant()
        {
            string tag = Tag();
            // A self-pickup order in the warehouse whose marks are "M" plus the tag.
            long a = Order("PD" + tag, "已入仓", selfPickup: 1, marks: "M" + tag);
            string dm = "dongma.tenant.test";
            // Each failure has its own message: wrong marks, missing marks (in English when
            // LanguageNumber is en), an unknown number, and an unsupported tenant.
            Assert.Equal("唛头与该运单不一致！", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickupByPDA", new { Token = Token(), Number = "PD" + tag, Marks = "other" }, dm)["msg"]);
            Assert.Equal("Marks are required.", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickupByPDA", new { Token = Token(), Number = "PD" + tag, LanguageNumber = "en" }, dm)["msg"]);
            Assert.Equal("未找到该运单！", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickupByPDA", new { Token = Token(), Number = "none" + tag, Marks = "x" }, dm)["msg"]);
            Assert.Equal("当前公司不支持该操作！", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickupByPDA", new { Token = Token(), Number = "PD" + tag, Marks = "M" + tag })["msg"]);
            // "m" + tag matches the stored "M" + tag, so the marks are compared without regard to
            // case.
            Assert.Equal("客户取货成功！", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickupByPDA", new { Token = Token(), Number = "PD" + tag, Marks = "m" + tag }, dm)["msg"]);
            Assert.Equal("已取货", Status(a));
            // A second pickup fails, and the message starts with the order's current status.
            Assert.StartsWith("客户取货失败：该单状态为已取货", (string)Post("/api/DeliveryOrder/SaveDeliveryOrderCustomerPickupByPDA", new { Token = Token(), Number = "PD" + tag, Marks = "M" + tag }, dm)["msg"]);
        }

        [Fact]
        public void LinesAreArrangedGivenADriverAndPickedUp()
        {
            string tag = Tag();
            // A staff row acts as the driver. Its FID is the driver id and its name appears in the
            // line detail.
            long driver = Convert.ToInt64(Sql("insert into T_BD_STAFF(FNAME) values(@p0) returning FID", "司机" + tag).Rows[0][0]);
            long a = Order("LA" + tag, "已入仓"), b = Order("LB" + tag, "已入仓"), c = Order("LC" + tag, "待入仓");
            // Only the in-warehouse a moves to 已排线 and c stays 待入仓, so adding c alone to the line
            // finds nothing to arrange.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeliveryArrangeLine", new { Token = Token(), Number = "L" + tag, Name = "东线", DeliveryIds = a + "," + c })["code"]);
            long line = Convert.ToInt64(Sql("select Id from T_SAL_DELIVERYLINE where Number=@p0", "L" + tag).Rows[0][0]);
            Assert.Equal(new[] { "已排线", "待入仓" }, new[] { Status(a), Status(c) });
            Assert.Contains("没有可安排的订单", (string)Post("/api/DeliveryOrder/DeliverySupplementLine", new { Token = Token(), Id = line, DeliveryIds = c.ToString() })["msg"]);
            // Substring(7) skips seven leading characters so the check compares only the
            // line-not-found text.
            Assert.Equal("路线不存在！", ((string)Post("/api/DeliveryOrder/DeliverySupplementLine", new { Token = Token(), Id = 0, Number = "x", DeliveryIds = b.ToString() })["msg"]).Substring(7));
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/ModifyDeliveryLine", new { Token = Token(), Id = line, Number = "L" + tag, Name = "西线" })["code"]);

            // Arranging needs a DriverId. Cancelling twice in a row answers the no-driver message
            // on the second call.
            Assert.Contains("请选择司机", (string)Post("/api/DeliveryOrder/LineArrangeDriver", new { Token = Token(), Id = line })["msg"]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/LineArrangeDriver", new { Token = Token(), Id = line, DriverId = driver })["code"]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/LineCancelArrangeDriver", new { Token = Token(), Id = line })["code"]);
            Assert.Contains("路线未安排司机", (string)Post("/api/DeliveryOrder/LineCancelArrangeDriver", new { Token = Token(), Id = line })["msg"]);
            Post("/api/DeliveryOrder/LineArrangeDriver", new { Token = Token(), Id = line, DriverId = driver });
            // A token for another driver id is told the line is not assigned to them.
            Assert.Contains("路线未安排给该司机", (string)Post("/api/DeliveryOrder/DriverConfirmPickUp", new { Token = Token(999999, "司机"), Id = line })["msg"]);
            // A driver-role token finds its line by a Number fragment and sees the renamed 西线.
            JArray driverLines = (JArray)Post("/api/DeliveryOrder/QueryDeliveryLine", new { Token = Token((int)driver, "司机"), Number = tag })["data"];
            Assert.Equal("西线", (string)driverLines.Single()["Name"]);
            // Confirming pickup moves a to 派送中. Once the line is picked up, an order added later,
            // here b, goes straight to 派送中.
            Assert.Equal("司机确认取货成功！", (string)Post("/api/DeliveryOrder/DriverConfirmPickUp", new { Token = Token((int)driver, "司机"), Id = line })["msg"]);
            Assert.Equal("派送中", Status(a));
            Post("/api/DeliveryOrder/DeliverySupplementLine", new { Token = Token(), Id = line, DeliveryIds = b.ToString() });
            Assert.Equal("派送中", Status(b));

            JObject detail = (JObject)Post("/api/DeliveryOrder/QueryDeliveryLineDetailById", new { Token = Token(), Id = line })["data"];
            // OrderCount is 2, for a and b, read as a string.
            Assert.Equal(new[] { "司机" + tag, "2" }, new[] { (string)detail["DriverName"], (string)detail["OrderCount"] });
            // s joins the line and is signed before the line is dismantled.
            long s = Order("LS" + tag, "已入仓");
            Post("/api/DeliveryOrder/DeliverySupplementLine", new { Token = Token(), Id = line, DeliveryIds = s.ToString() });
            Assert.Equal("签收成功", (string)Post("/api/DeliveryOrder/DeliveryOrderSignFor", new { Token = Token(), Number = "LS" + tag, SignForName = "本人" })["msg"]);
            // Removing b and deleting the line puts a and b back to 已入仓, while the signed s keeps
            // 已签收.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeleteDeliveryLineOrder", new { Token = Token(), Id = line, DeliveryIds = b.ToString() })["code"]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeleteDeliveryLine", new { Token = Token(), Id = line })["code"]);
            Assert.Equal(new[] { "已入仓", "已入仓" }, new[] { Status(a), Status(b) });
            Assert.Equal("已签收", Status(s));
            // Two arrange-driver entries, one for each LineArrangeDriver call that succeeded.
            Assert.Equal(2, ((JArray)Post("/api/DeliveryOrder/QueryDeliveryOperateLog", new { Token = Token(), BillId = line, TableName = "Line" })["data"]).Count(l => (string)l["OperateType"] == "路线安排司机"));
        }

        [Fact]
        public void OrdersAreImportedAndReceived()
        {
            string tag = Tag();
            // A waybill with its own consignee and qty 7, so the GT import can fill the order from
            // it.
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FQTY) values(@p0,'运单收货人',7)", "G" + tag);
            // The LWYXHE import creates I1 and I2 under InsideNO C. Re-importing I1 reports that
            // it exists.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/ImportDeliveryOrder_LWYXHE", new { Token = Token(), Number = "C" + tag, Data = new[] { new { Number = "I1" + tag, Consignees = "甲", QTY = 1 }, new { Number = "I2" + tag, Consignees = "乙", QTY = 2 } } })["code"]);
            Assert.Contains("已存在", (string)Post("/api/DeliveryOrder/ImportDeliveryOrder_LWYXHE", new { Token = Token(), Data = new[] { new { Number = "I1" + tag } } })["msg"]);
            Post("/api/DeliveryOrder/ImportDeliveryOrder_GT", new { Token = Token(), Number = "C" + tag, Data = new[] { new { Number = "G" + tag } } });
            // The GT import copies consignee and qty from the waybill with the same number and
            // takes InsideNO from the request's Number.
            Assert.Equal(new object[] { "运单收货人", 7, "C" + tag }, Sql("select Consignee,Qty,InsideNO from T_SAL_DELIVERYORDER where Number=@p0", "G" + tag).Rows[0].ItemArray);

            // The incoming import sets I1's qty to 9 and its status to 已入仓.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/ImportDeliveryOrder_Incoming", new { Token = Token(), Data = new[] { new { Number = "I1" + tag, QTY = 9 } } })["code"]);
            // The remarks import names each unknown number in its message.
            Assert.Contains("不存在：none" + tag, (string)Post("/api/DeliveryOrder/ImportDeliveryOrder_Remarks", new { Token = Token(), Data = new[] { new { Number = "I2" + tag, Remarks = "r" }, new { Number = "none" + tag, Remarks = "r" } } })["msg"]);
            Post("/api/DeliveryOrder/ImportDeliveryOrder_Remarks", new { Token = Token(), Data = new[] { new { Number = "I2" + tag, Remarks = "放门口" } } });
            // Only the I-numbered orders under C, ordered so that I1 comes before I2. I1 has no
            // remarks, so its cell is DBNull.
            DataTable rows = Sql("select Number,Status,Qty,Remarks from T_SAL_DELIVERYORDER where InsideNO=@p0 and Number like 'I%' order by Number", "C" + tag);
            Assert.Equal(new object[] { "I1" + tag, "已入仓", 9, DBNull.Value }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { "I2" + tag, "待入仓", 2, "放门口" }, rows.Rows[1].ItemArray);

            // Receiving under a container number updates the existing I2 with the new consignee
            // and creates R1. Both then carry InsideNO R.
            Assert.Equal("接收信息成功！", (string)Post("/api/DeliveryOrder/BatchReceiveDeliveryOrder", new { Token = Token(), ContainerNo = "R" + tag, Orders = new[] { new { Number = "I2" + tag, Consignee = "丙" }, new { Number = "R1" + tag, Consignee = "丁" } } })["msg"]);
            Assert.Equal(2, Sql("select 1 from T_SAL_DELIVERYORDER where InsideNO=@p0", "R" + tag).Rows.Count);
            Assert.Equal("丙", Sql("select Consignee from T_SAL_DELIVERYORDER where Number=@p0", "I2" + tag).Rows[0][0]);
        }

        [Fact]
        public void SendListsReportsAndDriverListsAreExported()
        {
            string tag = Tag();
            // a and b go to consignee CA with qty 2 and 3; c goes to CB and has its address
            // hidden.
            long a = Order("EA" + tag, inside: "C" + tag, consignee: "CA"), b = Order("EB" + tag, inside: "C" + tag, consignee: "CA", qty: 3), c = Order("EC" + tag, inside: "C" + tag, consignee: "CB");
            Sql("update T_SAL_DELIVERYORDER set IsShowAddress=0 where Id=@p0", c);
            List<string[]> summary = Sheet(Post("/api/DeliveryOrder/ExportContainerSendListSummary", new { Token = Token(), InsideNO = "C" + tag }));
            // The CA row shows 2 orders and 2 + 3 = 5 pieces. The next row, for CB, has an empty
            // address because its address is hidden.
            Assert.Equal(new[] { "C" + tag, "CA", "", "路1号", "2", "5" }, summary[1].Take(6));
            Assert.Equal("", summary[2][3]);
            // The summary for the two selected ids has two more rows than data rows, hence the -
            // 2.
            Assert.Equal(2, Sheet(Post("/api/DeliveryOrder/ExportSendListSummary", new { Token = Token(), Ids = a + "," + c })).Count - 2);
            // On the ent tenant, a role without export rights gets the no-permission message.
            Assert.Equal("您没有导出派送单权限！！！！", (string)Post("/api/DeliveryOrder/ExportSendList", new { Token = Token(1, "中国操作"), InsideNO = "C" + tag }, "ent.tenant.test")["msg"]);
            Assert.Equal(new[] { "EA" + tag, "EB" + tag, "EC" + tag }, Sheet(Post("/api/DeliveryOrder/ExportSendList", new { Token = Token(), InsideNO = "C" + tag })).Skip(1).Take(3).Select(r => r[0]));
            // An InsideNO with no orders answers that there is nothing to export.
            Assert.Equal("没有可导出的派送订单！", (string)Post("/api/DeliveryOrder/ExportSendList", new { Token = Token(), InsideNO = "none" + tag })["msg"]);
            Assert.Equal(4, Sheet(Post("/api/DeliveryOrder/ExportPackingIncoming", new { Token = Token(), InsideNOCollection = new[] { "C" + tag } })).Count - 1);

            // Scanning EA into pickup site P + tag puts it into that site's report as the first
            // row.
            Post("/api/DeliveryOrder/ScanStorage", new { Token = Token(), Number = "EA" + tag, PickUpSite = "P" + tag });
            List<string[]> report = Sheet(Post("/api/DeliveryOrder/ExportPickupPointReport", new { Token = Token(), PickUpSite = "P" + tag }));
            Assert.Equal(new[] { "P" + tag, "EA" + tag, "CA" }, report[1].Take(3));
            Assert.Equal(4, Sheet(Post("/api/DeliveryOrder/ExportDriverDeliveryOrder", new { Token = Token(), Ids = a + "," + b + "," + c })).Count - 1);
            List<string[]> stops = Sheet(Post("/api/DeliveryOrder/ExportDriverDeliveryOrder2", new { Token = Token(), Ids = a + "," + b + "," + c }));
            // The second driver export groups stops by consignee: CA lists EA and EB joined by a
            // comma, with 2 orders and 5 pieces.
            Assert.Equal(new[] { "CA", "", "路1号", "EA" + tag + ",EB" + tag, "2", "5" }, stops[1].Take(6));
        }

        [Fact]
        public void TracksAreAddedAndDeletedByNumber()
        {
            string tag = Tag();
            long w = Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER) values(@p0) returning FID", "T" + tag).Rows[0][0]);
            // Any existing support-info row serves as the track id.
            long track = Convert.ToInt64(Sql("select FID from T_BD_SUPPORTINFO order by FID limit 1").Rows[0][0]);
            // Unknown numbers in the comma list are named in the not-found message.
            Assert.Contains("运单不存在：none" + tag, (string)Post("/api/DeliveryOrder/BatchAddContainerTrackByInsideNO", new { Token = Token(), Number = "T" + tag + ",none" + tag, TrackId = track })["msg"]);
            // The remark is stored in the waybill track table. Deleting by number removes the
            // track, and a second delete finds nothing to remove.
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/BatchAddContainerTrackByInsideNO", new { Token = Token(), Number = "T" + tag, TrackId = track, Remarks = "到港" })["code"]);
            Assert.Equal("到港", Sql("select FREMARKS from T_SAL_WAYBILL_T where FWAYBILLID=@p0", w).Rows[0][0]);
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/BatchDelWaybillTrackByNumber", new { Token = Token(), Number = "T" + tag })["code"]);
            Assert.Contains("没有可删除的轨迹", (string)Post("/api/DeliveryOrder/BatchDelWaybillTrackByNumber", new { Token = Token(), Number = "T" + tag })["msg"]);

            long container = Convert.ToInt64(Sql("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0) returning FID", "K" + tag).Rows[0][0]);
            // Linking w to the container lets AddContainerTrack write one container track row.
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", container, w);
            Assert.Equal("柜子添加轨迹成功！", (string)Post("/api/DeliveryOrder/AddContainerTrack", new { Token = Token(), ContainerIds = container.ToString(), TrackId = track })["msg"]);
            Assert.Equal(1, Sql("select 1 from T_SAL_CONTAINER_T where FCONTAINERID=@p0", container).Rows.Count);
        }

        [Fact]
        public void ProblemWaybillsAreMarkedHandledAndDeleted()
        {
            string tag = Tag();
            long order = Order("PW" + tag);
            // The problem record is tied to the order through its Number. A call without a Number
            // answers the empty-number message.
            Assert.Equal("标记问题件添加成功！", (string)Post("/api/DeliveryOrder/AddProblemWaybill", new { Token = Token(), Number = "PW" + tag, ProblemType = "破损", Contents = "外箱破" })["msg"]);
            Assert.Contains("单号不能为空", (string)Post("/api/DeliveryOrder/AddProblemWaybill", new { Token = Token() })["msg"]);
            JObject list = Post("/api/DeliveryOrder/QueryProblemWaybill", new { Token = Token(), Number = "PW" + tag, page = 1, limit = 10 });
            JToken problem = list["data"].Single();
            // The record carries the order's id and starts at 未处理.
            Assert.Equal(new[] { order.ToString(), "未处理" }, new[] { (string)problem["DeliveryOrderId"], (string)problem["Status"] });
            long id = (long)problem["Id"];
            // Handling the record sets its status to 已处理 and stores the Result text.
            Assert.Equal("处理问题件成功！", (string)Post("/api/DeliveryOrder/ModifyProblemWaybill", new { Token = Token(), Id = id, Result = "已赔付" })["msg"]);
            JToken handled = Post("/api/DeliveryOrder/QueryProblemWaybillById", new { Token = Token(), Id = id })["data"];
            Assert.Equal(new[] { "已处理", "已赔付" }, new[] { (string)handled["Status"], (string)handled["Result"] });
            Assert.Equal(0, (int)Post("/api/DeliveryOrder/DeleteProblemWaybill", new { Token = Token(), Id = id })["code"]);
            // Once the record is deleted, the by-id query answers null data.
            Assert.Equal(JTokenType.Null, Post("/api/DeliveryOrder/QueryProblemWaybillById", new { Token = Token(), Id = id })["data"].Type);
            JArray log = (JArray)Post("/api/DeliveryOrder/QueryDeliveryOperateLog", new { Token = Token(), BillId = id, TableName = "Problem" })["data"];
            // The log lists entries newest first: delete, handle, add.
            Assert.Equal(new[] { "删除", "处理", "新增" }, log.Select(l => (string)l["OperateType"]));
        }
    }
}
