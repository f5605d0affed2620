/*
 * Integration tests for the waybill query, editing, warehouse and carrier endpoints. Helpers
 * insert customers, waybills and box rows through Sql, Call posts to /api/WayBill/ plus an action
 * with an optional host, and CustomerToken builds a customer login token. Each test seeds fresh
 * rows this way, then checks the JSON reply and the resulting database state. The tests cover
 * filtered and paged queries with per-caller visibility, detail variants, confirmed volume copying
 * and editing, saves guarded by the modify date, batch address changes, status moves from receipt
 * to processed, API-token cut-off, expense details, carrier pushes per tenant host, tracking
 * lookup, and group picking labels and scans.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillScanTests
    {
        /// <summary>
        /// SC followed by the first 10 hex digits of a new GUID gives every customer and waybill a
        /// unique number.
        /// </summary>
        private static string No() => "SC" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Appends returning FID to the insert, so the new row's id comes back as the first cell.
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);

        /// <summary>
        /// Returns the first cell of the first row; callers compare it directly or convert it.
        /// </summary>
        private static object Value(string sql, params object[] args) => Sql(sql, args).Rows[0][0];

        /// <summary>
        /// Uses the same unique value as both number and name, with an optional API token and
        /// forbid status 0.
        /// </summary>
        private static long Customer(string token = null) => Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN,FFORBIDSTATUS) values(@p0,@p0,@p1,0)", No(), token);

        /// <summary>
        /// Defaults give quantity 2, weight 10, volume 0.5, consignee Ann and phone 555. Tests
        /// override the status, address or number only where a case needs it.
        /// </summary>
        private static long WayBill(long customerId, string status = "待入库", string address = "1 Main St", string number = null) =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FQTY,FWEIGHT,FVOLUME,FConsignees,FTEL,FAddress) values(@p0,@p1,@p2,2,10,0.5,'Ann','555',@p3)", number ?? No(), customerId, status, address);

        /// <summary>
        /// Adds one box of 10 × 20 × 30 = 6000, stored as volume 0.006 (6000 / 1,000,000), with
        /// quantity 1 and the given weight.
        /// </summary>
        private static void Box(long wayBillId, decimal weight) =>
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY) values(@p0,10,20,30,0.006,@p1,1)", wayBillId, weight);

        /// <summary>
        /// host is passed through to Post, so a test can call as a different tenant host.
        /// </summary>
        private static JObject Call(string action, object body, string host = null) => Post("/api/WayBill/" + action, body, host);

        /// <summary>
        /// UserId is the customer id, which the CustomerId checks compare against; AllCompany 1
        /// matches the company the tests use.
        /// </summary>
        private static string CustomerToken(long customerId) =>
            EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)customerId, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);

        [Fact]
        public void WaybillsAreQueriedByFiltersPagedAndLimitedToTheCallersOwn()
        {
            // d gets saler 4242 and the only fee row. b is the only waybill not left in the
            // default status.
            long c = Customer(), a = WayBill(c), b = WayBill(c, "已出货"), d = WayBill(c);
            Sql("update T_SAL_WAYBILL set FSALERID=4242 where FID=@p0; insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FFREIGHT,FTOTALAMOUNT) values(@p0,80,90)", d);
            // count reports all 3 matches, while page 1 of size 2 holds the two newest ids, d then
            // b.
            JObject all = Call("QueryWayBill", new { Token = Token(), CustomerId = c.ToString(), page = 1, limit = 2 });
            Assert.Equal(3, (int)all["count"]);
            Assert.Equal(new[] { d, b }, all["data"].Select(x => (long)x["Id"]));
            // Page 2 of the same size holds only the remaining, oldest waybill a.
            JObject speed = Call("QueryWayBillSpeed", new { Token = Token(), CustomerId = c.ToString(), page = 2, limit = 2 });
            Assert.Equal(3, (int)speed["count"]);
            Assert.Equal(a, (long)speed["data"].Single()["Id"]);
            // The wrong-waybill query returns d and a but not b, which differs from a only in
            // status.
            Assert.Equal(new[] { d, a }, Call("QueryWrongWayBill", new { Token = Token(), CustomerId = c.ToString() })["data"].Select(x => (long)x["Id"]));
            JObject freight = Call("QueryWayBillUpdateFreight", new { Token = Token(), CustomerId = c.ToString() });
            // Only d has a fee row, so its freight of 80 is the single result.
            Assert.Equal(80m, (decimal)freight["data"].Single()["Freight"]);
            // 销售只看自己的运单；客户只能查自己的
            Assert.Equal(d, (long)Call("QueryWayBill", new { Token = Token(4242, "销售"), CustomerId = c.ToString() })["data"].Single()["Id"]);
            // A customer token for c sees all three waybills. One for c + 1 asking for c is
            // refused.
            Assert.Equal(3, Call("QueryWayBill", new { Token = CustomerToken(c), CustomerId = c.ToString() })["data"].Count());
            Assert.Equal("非法请求参数CustomerId！", (string)Call("QueryWayBill", new { Token = CustomerToken(c + 1), CustomerId = c.ToString() })["msg"]);
            // An unreadable token gets the identity message.
            Assert.Equal("身份识别错误，请重新登录！", (string)Call("QueryWayBill", new { Token = "bad", CustomerId = c.ToString() })["msg"]);
        }

        [Fact]
        public void DetailsGiveTheWaybillItsBoxesDeclarationsAndConfirmedBoxes()
        {
            long c = Customer(), w = WayBill(c);
            // Two boxes weighing 4 and 6 and one declaration line give the detail variants
            // something to include or leave out.
            Box(w, 4); Box(w, 6);
            Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,Qty) values(@p0,'shoes',3)", w);
            JObject detail = Call("QueryWayBillDetailById", new { Token = Token(), Id = w });
            Assert.Equal("Ann", (string)detail["data"]["Consignees"]);
            // The full detail lists the boxes in insert order.
            Assert.Equal(new[] { 4m, 6m }, detail["data"]["Volumes"].Select(x => (decimal)x["Weight"]));
            Assert.Equal("shoes", (string)Call("QueryWayBillDetailById_Dy", new { Token = Token(), Id = w })["data"]["Declares"].Single()["GoodsName"]);
            // The base detail leaves Volumes null instead of loading the boxes.
            Assert.Equal(JTokenType.Null, Call("QueryWayBillBaseDetailById", new { Token = Token(), Id = w })["data"]["Volumes"].Type);
            Assert.Equal(2, Call("QueryWayBillVolumeById", new { Token = Token(), Id = w })["data"].Count());
            // No confirmed boxes exist until CopyWayBillVolume runs.
            Assert.Empty(Call("QueryWayBillConfirmVolumeById", new { Token = Token(), Id = w })["data"]);
            // A call without Id fails with a message. A customer token is refused here even for
            // that customer's own waybill.
            Assert.Equal("请传入单号Id！", (string)Call("QueryWayBillDetailById", new { Token = Token() })["msg"]);
            Assert.Equal("非法请求参数CustomerId！", (string)Call("QueryWayBillDetailById", new { Token = CustomerToken(c), Id = w })["msg"]);
        }

        [Fact]
        public void ConfirmedVolumeIsCopiedFromTheBoxesAndEdited()
        {
            long w = WayBill(Customer());
            Box(w, 4); Box(w, 6);
            // Copying twice succeeds both times, and the query afterwards still finds two
            // confirmed rows, so each copy replaces the earlier rows rather than adding to them.
            Assert.Equal("复制运单体积信息到确认体积成功", (string)Call("CopyWayBillVolume", new { Token = Token(), WayBillId = w })["msg"]);
            Assert.Equal(0, (int)Call("CopyWayBillVolume", new { Token = Token(), WayBillId = w })["code"]);
            JToken[] rows = Call("QueryWayBillConfirmVolumeById", new { Token = Token(), Id = w })["data"].ToArray();
            Assert.Equal(2, rows.Length);
            // The waybill's confirmed weight is the sum of the box weights, 4 + 6 = 10.
            Assert.Equal(10m, (decimal)Value("select FCONFIRMWEIGHT from T_SAL_WAYBILL where FID=@p0", w));
            // Row 0 becomes 100 × 100 × 50 = 500,000 per piece, times 2 pieces = 1,000,000, which
            // is 1.0 after dividing by 1,000,000. Adding the other row's 0.006 gives the 1.006
            // checked next.
            Assert.Equal(0, (int)Call("ModifyWayBillCVolume", new { Token = Token(), Id = (long)rows[0]["Id"], Length = 100, Width = 100, Height = 50, QTY = 2, Weight = 9 })["code"]);
            Assert.Equal(1.006m, (decimal)Value("select FCONFIRMVOLUME from T_SAL_WAYBILL where FID=@p0", w));
            // Weight is summed as sent, without multiplying by QTY: 9 + 6 = 15.
            Assert.Equal(15m, (decimal)Value("select FCONFIRMWEIGHT from T_SAL_WAYBILL where FID=@p0", w));
            // Id 0 names no row and gives code 1.
            Assert.Equal(1, (int)Call("ModifyWayBillCVolume", new { Token = Token(), Id = 0 })["code"]);
        }

        [Fact]
        public void AWaybillIsModifiedOnlyFromItsLatestVersion()
        {
            long w = WayBill(Customer());
            // Only the fields sent are changed: the consignee and quantity change, while the phone
            // keeps 555.
            Assert.Equal("修改运单成功！", (string)Call("ModifyWayBill", new { Token = Token(), Id = w, Consignees = "Bob", QTY = 5 })["msg"]);
            Assert.Equal("Bob", Value("select FConsignees from T_SAL_WAYBILL where FID=@p0", w));
            Assert.Equal(5, Value("select FQTY from T_SAL_WAYBILL where FID=@p0", w));
            Assert.Equal("555", Value("select FTEL from T_SAL_WAYBILL where FID=@p0", w));
            // 拿旧版本（修改时间为空）再保存：被拒
            Assert.Equal("其他人已经修改过这个订单，请点击刷新重新修改和保存！", (string)Call("ModifyWayBill", new { Token = Token(), Id = w, Tel = "1" })["msg"]);
            // Sending back the ModifyDate just read lets the save through.
            string modified = (string)Call("QueryWayBillBaseDetailById", new { Token = Token(), Id = w })["data"]["ModifyDate"];
            Assert.Equal(0, (int)Call("ModifyWayBill", new { Token = Token(), Id = w, Tel = "1", ModifyDate = modified })["code"]);
            // 银合：按运输方式给默认渠道
            modified = (string)Call("QueryWayBillBaseDetailById", new { Token = Token(), Id = w })["data"]["ModifyDate"];
            // Sent through another host with shipping method 15, the save also fills the shipping
            // channel, channel supplier and modifier id checked below.
            Call("ModifyWayBill", new { Token = Token(), Id = w, ShippingMethodId = 15, ModifyDate = modified }, "partner-logistics.example");
            Assert.Equal(37L, Convert.ToInt64(Value("select FSHIPPINGCHANNELID from T_SAL_WAYBILL where FID=@p0", w)));
            Assert.Equal(26L, Convert.ToInt64(Value("select FCHANNELSUPPLIERID from T_SAL_WAYBILL where FID=@p0", w)));
            Assert.Equal(900000L, Convert.ToInt64(Value("select FMODIFIERID from T_SAL_WAYBILL where FID=@p0", w)));
        }

        [Fact]
        public void AddressesAreChangedInBatch()
        {
            long c = Customer(), a = WayBill(c), b = WayBill(c), other = WayBill(c);
            // Both listed waybills take the address and postcode from the single WayBills object.
            JObject r = Call("BatchModifyWayBillAddress", new { Token = Token(), WaybillIds = new[] { a, b }, WayBills = new { Address = "2 New Rd", Postcode = "10001" } });
            Assert.Equal("操作成功！运单批量修改地址成功！", (string)r["msg"]);
            // Counting over all three ids shows that exactly 2 match: other is unchanged and the
            // consignee Ann survives.
            Assert.Equal(2L, Convert.ToInt64(Value("select count(1) from T_SAL_WAYBILL where FAddress='2 New Rd' and FPostcode='10001' and FConsignees='Ann' and FMODIFIERID=900000 and FID in (@p0,@p1,@p2)", a, b, other)));
            // An empty id list gives code 1.
            Assert.Equal(1, (int)Call("BatchModifyWayBillAddress", new { Token = Token(), WaybillIds = new long[0], WayBills = new { Address = "x" } })["code"]);
        }

        [Fact]
        public void WarehouseConfirmsReceiptThenFinishesProcessing()
        {
            long c = Customer(), w = WayBill(c), stored = WayBill(c, "已入库");
            // w moves to the warehoused status and gets a track row with the same name. stored,
            // already in that status, gets no track row.
            Assert.Equal("确认收货成功！", (string)Call("WayBillConfirmReceipt", new { Token = Token(), WaybillIds = new[] { w, stored } })["msg"]);
            Assert.Equal("已入库", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w));
            Assert.Equal("已入库", Value("select t.FTRACKNAME from T_SAL_WAYBILL_T t where t.FWAYBILLID=@p0", w));
            Assert.Equal(0L, Convert.ToInt64(Value("select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=@p0", stored)));
            // Once w is warehoused, confirming it again gives code 1.
            Assert.Equal(1, (int)Call("WayBillConfirmReceipt", new { Token = Token(), WaybillIds = new[] { w } })["code"]);
            // Processing then moves w on to awaiting shipment.
            Assert.Equal("操作成功！运单处理完成待发货！", (string)Call("WayBillProcessed", new { Token = Token(), WaybillIds = new[] { w } })["msg"]);
            Assert.Equal("待发货", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", w));
        }

        [Fact]
        public void CustomersCutOffTheirOwnWaybillsThroughTheApiToken()
        {
            string token = No();
            long c = Customer(token), mine = WayBill(c), theirs = WayBill(Customer());
            // The plain token is matched against the customer's FTOKEN. Of the two ids, only mine
            // belongs to that customer and is cut off.
            JObject r = Call("UpdateCompleteWayBillByApi", new { Token = token, Ids = mine + "," + theirs, ForbidStatus = 1 });
            Assert.Equal("截单/反截单成功", (string)r["msg"]);
            Assert.Equal(1, Value("select FISCOMPLETE from T_SAL_WAYBILL where FID=@p0", mine));
            // theirs is not touched, so FISCOMPLETE stays null.
            Assert.Equal(DBNull.Value, Value("select FISCOMPLETE from T_SAL_WAYBILL where FID=@p0", theirs));
            // A list holding only another customer's waybill gives code 1.
            Assert.Equal(1, (int)Call("UpdateCompleteWayBillByApi", new { Token = token, Ids = theirs.ToString(), ForbidStatus = 1 })["code"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Call("UpdateCompleteWayBillByApi", new { Token = "nobody", Ids = mine.ToString(), ForbidStatus = 0 })["msg"]);
            // ForbidStatus 0 reverses the cut-off by writing 0 rather than clearing the column.
            Call("UpdateCompleteWayBillByApi", new { Token = token, Ids = mine.ToString(), ForbidStatus = 0 });
            Assert.Equal(0, Value("select FISCOMPLETE from T_SAL_WAYBILL where FID=@p0", mine));
        }

        [Fact]
        public void AgentsKeepExpenseDetailsThatTheFeeQuerySums()
        {
            long c = Customer(), w = WayBill(c);
            // Lines of 30 and 12.5 are added, so the fee query below sums them to 42.5.
            Assert.Equal("费用明细添加成功", (string)Call("AddWayBillExpense", new { Token = Token(), WayBillId = w, ExpenseName = "派送费", Amount = 30 })["msg"]);
            Call("AddWayBillExpense", new { Token = Token(), WayBillId = w, ExpenseName = "关税", Amount = 12.5 });
            // WayBillId 0 is refused with code 1.
            Assert.Equal(1, (int)Call("AddWayBillExpense", new { Token = Token(), WayBillId = 0, ExpenseName = "x", Amount = 1 })["code"]);
            JToken row = Call("QueryAgencyWayBillFee", new { Token = Token(), CustomerId = c.ToString() })["data"].Single();
            Assert.Equal(42.5m, (decimal)row["ExpenseAmount"]);
            long id = Convert.ToInt64(Value("select Id from T_SAL_WAYBILLEXPENSEDETAILS where WayBillId=@p0 and ExpenseName='关税'", w));
            // Raising the 12.5 line to 20 gives 30 + 20 = 50.
            Assert.Equal("修改运单费用明细成功", (string)Call("ModifyWayBillExpense", new { Token = Token(), Id = id, ExpenseName = "关税", Amount = 20 })["msg"]);
            Assert.Equal(50m, (decimal)Call("QueryAgencyWayBillFee", new { Token = Token(), CustomerId = c.ToString() })["data"].Single()["ExpenseAmount"]);
            Assert.Equal("删除成功！", (string)Call("DeleteWayBillExpense", new { Token = Token(), Id = id })["msg"]);
            // Deleting the line a second time gives code 1, and the sum falls back to 30.
            Assert.Equal(1, (int)Call("DeleteWayBillExpense", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(30m, (decimal)Call("QueryAgencyWayBillFee", new { Token = Token(), CustomerId = c.ToString() })["data"].Single()["ExpenseAmount"]);
        }

        /// <summary>
        /// A null host uses the YM carrier. Each tenant host pushes to its own carrier, whose
        /// tracking numbers start with the paired prefix.
        /// </summary>
        [Theory]
        [InlineData(null, "YM")]
        [InlineData("mingsu.tenant.test", "YM")]
        [InlineData("lanyi.tenant.test", "LY")]
        [InlineData("zhitong.tenant.test", "ZT")]
        [InlineData("exteam.tenant.test", "EC")]
        [InlineData("junmin.tenant.test", "JM")]
        public void WaybillsArePushedToTheTenantsCarrierWhichGivesTrackingNumbers(string host, string prefix)
        {
            // noAddress has an empty address and, after the next line, a null phone, so the second
            // push contains one invalid waybill.
            long c = Customer(), w = WayBill(c), noAddress = WayBill(c, address: "");
            Sql("update T_SAL_WAYBILL set FTEL=null where FID=@p0", noAddress);
            Box(w, 3);
            JObject r = Call("BatchCreateOrder_YM", new { Token = Token(), v_WayBills = new[] { new { Id = w } } }, host);
            Assert.Equal("推送完成", (string)r["msg"]);
            // The lookup also requires FISPUSH = 1, so it finds no row unless the push marked the
            // waybill.
            string track = (string)Value("select FTRACKNO from T_SAL_WAYBILL where FID=@p0 and FISPUSH=1", w);
            Assert.StartsWith(prefix, track);
            // Pushing w again together with noAddress gives code 1 with exactly one error, and the
            // message names the bad id; w is not counted as an error.
            r = Call("BatchCreateOrder_YM", new { Token = Token(), v_WayBills = new[] { new { Id = w }, new { Id = noAddress } } }, host);
            Assert.Equal(1, (int)r["code"]);
            Assert.Equal(1, (int)r["data"]["Error"]);
            Assert.Contains(noAddress + "异常", (string)r["msg"]);
        }

        [Fact]
        public void TheForwarderGivesBackPushedWaybillsAndTheirTrackingNumbers()
        {
            string number = No();
            long w = WayBill(Customer(), number: number);
            // Before any push, the forwarder has no order for w.
            Assert.Contains("订单不存在", (string)Call("GetWayBill", new { Token = Token(), Id = w })["msg"]);
            // No host is given, so the push goes to the YM carrier checked below.
            Call("BatchCreateOrder_YM", new { Token = Token(), v_WayBills = new[] { new { Id = w } } });
            JObject got = Call("GetWayBill", new { Token = Token(), Id = w });
            Assert.Equal("1 Main St", (string)got["data"]["Address"]);
            Assert.Equal("MIROVIA", (string)got["data"]["Sender"]["Contact"]);
            // Clearing the stored track number shows that the track query fetches it again by
            // waybill number and writes it back.
            Sql("update T_SAL_WAYBILL set FTRACKNO=null where FID=@p0", w);
            JObject track = Call("GetWayBillTrack", new { Token = Token(), Number = number });
            Assert.Equal(0, (int)track["code"]);
            Assert.Equal((string)track["data"]["TrackNo"], Value("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", w));
            Assert.StartsWith("YM", (string)track["data"]["TrackNo"]);
        }

        [Fact]
        public void GroupWaybillsArePickedFromALabelAndScannedOut()
        {
            long c = Customer(), main = WayBill(c), m1 = WayBill(c, "待发货"), m2 = WayBill(c, "待发货");
            string group = No();
            // main is the group's waybill. m1 and m2 point to it through FCOMBINENO, which holds
            // main's id as text.
            Sql("insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FWAYBILLID) values(@p0,@p1); update T_SAL_WAYBILL set FCOMBINENO=@p1::varchar where FID in (@p2,@p3)", group, main, m1, m2);
            Assert.Equal(group, (string)Call("QueryGroupWayBill", new { Token = Token(), CustomerId = c.ToString() })["data"].Single()["GroupNumber"]);
            // The label is a PDF under Files, fetched by GET. The regex counts page objects, with
            // \b keeping /Pages from matching, and one page is expected for the group.
            string url = (string)Call("PrintGroupPickingLabel", new { Token = Token(), WaybillIds = new[] { main, m1 } })["msg"];
            Assert.StartsWith("Files/GroupPickingLabel_", url);
            string pdf = Encoding.ASCII.GetString(Send(HttpMethod.Get, "/" + url, null).Content.ReadAsByteArrayAsync().Result);
            Assert.Single(Regex.Matches(pdf, @"/Type\s*/Page\b").Cast<Match>());
            // Printing for m1 alone, without main, gives code 1.
            Assert.Equal(1, (int)Call("PrintGroupPickingLabel", new { Token = Token(), WaybillIds = new[] { m1 } })["code"]);

            string n1 = (string)Value("select FNUMBER from T_SAL_WAYBILL where FID=@p0", m1);
            // Scanning m1 ships it and reports one member, m2, still left in the group.
            JObject r = Call("PTScanningPicking", new { Token = Token(), Number = n1 });
            Assert.Equal("出库成功！", (string)r["msg"]);
            Assert.Equal(1, (int)r["data"]["GroupLeft"]);
            Assert.Equal("已出货", Value("select FSTATUS from T_SAL_WAYBILL where FID=@p0", m1));
            // A second scan names the already-shipped waybill, and an unknown number is reported
            // as not found.
            Assert.Equal("运单已出库：" + n1, (string)Call("PTScanningPicking", new { Token = Token(), Number = n1 })["msg"]);
            Assert.StartsWith("未找到运单", (string)Call("PTScanningPicking", new { Token = Token(), Number = No() })["msg"]);
        }

        [Fact]
        public void AddressImportStaysDisabled()
        {
            // The endpoint answers with a fixed message saying the address import is disabled.
            Assert.Equal("导入运单地址暂时禁止使用", (string)Call("BatchAdditionalAddress", new { Token = Token() })["msg"]);
        }
    }
}
