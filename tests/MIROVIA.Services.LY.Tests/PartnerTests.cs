/*
 * Drives the partner-facing and carrier endpoints end to end. Each test seeds customers, channel
 * suppliers or waybills with Sql, calls the endpoints with Post or Send, and checks both the JSON
 * reply and the rows the call wrote. Tag gives every test a fresh suffix, so seeded numbers stay
 * distinct from earlier rows. Partner makes a customer whose token authenticates partner calls,
 * WayBill stores a waybill under a supplier named after the carrier, and Pdf checks that a
 * returned path points to a PDF. Carrier tests use the shared Token() rather than a partner token.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Partners calling us (BelriDex, GarteLor, QiShun, the Ninjavan webhook), the GarteLor push queue, and the carriers Ninjavan, YiCang, DPE and FB
    /// (their waybill lists, orders, labels and tracks, through the carrier stand-in).
    /// </summary>
    public class PartnerTests
    {
        /// <summary>
        /// Ten upper-case hex digits taken from a new GUID, used as a per-test suffix on seeded
        /// numbers.
        /// </summary>
        private static string Tag()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();
        }

        /// <summary>
        /// A customer with an API token; the token.
        /// </summary>
        private static string Partner(string tag, out int customerId)
        {
            // The repeated @p0 gives FNUMBER and FNAME the same 'P' plus tag value. FTOKEN is 'PT'
            // plus tag, and FFORBIDSTATUS 0 leaves the customer not forbidden. The first cell of
            // the result is the new FID.
            customerId = (int)Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN,FFORBIDSTATUS) values(@p0,@p0,@p1,0) returning FID", "P" + tag, "PT" + tag).Rows[0][0];
            return "PT" + tag;
        }

        /// <summary>
        /// A waybill of the carrier (its channel supplier's number); its id.
        /// </summary>
        private static long WayBill(string carrier, string number, string address)
        {
            // Convert.ToInt64 accepts whichever integer type the returned FID column has.
            long supplier = Convert.ToInt64(Sql("insert into T_BD_CHANNEL_SUPPLIER(FNUMBER,FNAME) values(@p0,@p0) returning FID", carrier).Rows[0][0]);
            // The waybill gets status '已入库', quantity 2, weight 3.5 and the new supplier. The
            // carrier tests pass an empty address to build a waybill the carrier refuses.
            return Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FTEL,FAddress,FQTY,FWEIGHT,FCHANNELSUPPLIERID,FSTATUS) values(@p0,'李四','0912345678',@p1,2,3.5,@p2,'已入库') returning FID",
                number, address, supplier).Rows[0][0]);
        }

        private static string Pdf(string url)
        {
            // Keeps only the first four bytes, read as ASCII, which for a PDF file are '%PDF'. A
            // file shorter than four bytes makes Substring throw.
            return Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(AppRoot, url))).Substring(0, 4);
        }

        [Fact]
        public void BelriDexPushesPackagesAndOrders()
        {
            string tag = Tag(), token = Partner(tag, out int customerId);
            // A token that matches no customer gets the identity error message.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/BelriDex/BelriDexReceivePackage", new { Token = "nope", request = new { ExpressNO = "B" + tag } })["msg"]);
            // A valid push stores the express row for this customer with two pieces and a storage
            // date; the next query checks status, customer and pieces.
            Assert.Equal(0, (int)Post("/api/BelriDex/BelriDexReceivePackage", new { Token = token, request = new { ExpressNO = "B" + tag, CustomerId = customerId, Pcs = 2, Weight = 1.5 } })["code"]);
            Assert.Equal(new object[] { "已入库", customerId, 2 }, Sql("select FSTATUS,FCUSTOMERID,FPCS from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0 and FSTORAGEDATE is not null", "B" + tag).Rows[0].ItemArray);
            // ExpressNO is required, so a request carrying only Pcs is refused with this message.
            Assert.Equal("快递单号不能为空", (string)Post("/api/BelriDex/BelriDexReceivePackage", new { Token = token, request = new { Pcs = 1 } })["msg"]);

            // The same request object is posted twice: first to create the order, then to show
            // that a repeated order number is refused.
            var order = new { Token = token, request = new { OrderNo = tag, ExpressNo = "BO" + tag, ReceiverName = "王五", ReceiverPhone = "0911", ReceiverAddress = "台北市1号", Qty = 3, Weight = 2.0 } };
            Assert.Equal(0, (int)Post("/api/BelriDex/BelriDexReceiveOrder", order)["code"]);
            // The created waybill's number is 'BLD' plus the order number. It starts in status
            // '待入库' with the receiver name and quantity from the order.
            Assert.Equal(new object[] { "待入库", "王五", 3 }, Sql("select FSTATUS,FConsignees,FQTY from T_SAL_WAYBILL where FNUMBER=@p0", "BLD" + tag).Rows[0].ItemArray);
            Assert.Equal("订单" + tag + "已推送", (string)Post("/api/BelriDex/BelriDexReceiveOrder", order)["msg"]);
            // the last BelriDex order has no BelriDex number yet: BelriDex refuses the query
            JObject yubao = JObject.Parse(Send(HttpMethod.Get, "/api/BelriDex/GetYUbao", null).Content.ReadAsStringAsync().Result);
            Assert.Equal(1, (int)yubao["code"]);
            Assert.StartsWith("no such tracking number", (string)yubao["msg"]);
        }

        [Fact]
        public void GarteLorRegistersForecastsOrdersAndQueries()
        {
            // The partner's own customer id is discarded; RegisteredCustomer creates a separate
            // customer from the request fields.
            string tag = Tag(), token = Partner(tag, out int _);
            JObject registered = Post("/api/GarteLor/RegisteredCustomer", new { Token = token, CustomerId = "G" + tag, Name = "GarteLor客户", Tel = "0922" });
            // The reply data is the new customer's id. It is read as long and cast to int for the
            // Sql lookup.
            long customerId = (long)registered["data"];
            Assert.Equal("GarteLor客户", Sql("select FNAME from T_BD_CUSTOMER where FID=@p0", (int)customerId).Rows[0][0]);
            // Registering the same CustomerId again returns the existing id and does not make a
            // new customer.
            Assert.Equal(customerId, (long)Post("/api/GarteLor/RegisteredCustomer", new { Token = token, CustomerId = "G" + tag })["data"]);
            Assert.Equal("请检查是否填写客户id", (string)Post("/api/GarteLor/RegisteredCustomer", new { Token = token })["msg"]);

            // An express entry without ExpressNO fails the required-field check.
            Assert.Equal("请检查必填项是否已填！", (string)Post("/api/GarteLor/ForecastPackageInfo", new { Token = token, CustomerId = customerId, ExpressList = new[] { new { Pcs = 1 } } })["msg"]);
            Assert.Equal(0, (int)Post("/api/GarteLor/ForecastPackageInfo", new { Token = token, CustomerId = customerId, ExpressList = new[] { new { ExpressNO = "GF" + tag, Pcs = 2, Weight = 1.2 } } })["code"]);
            // A successful forecast also queues a T_BD_GARTELORPUSH row of type '预报' for this
            // express number.
            Assert.Equal("预报", Sql("select Type from T_BD_GARTELORPUSH where ExpressNo=@p0", "GF" + tag).Rows[0][0]);
            JObject package = Post("/api/GarteLor/QueryPackageInfo", new { Token = token, CustomerId = customerId, ExpressNO = "GF" + tag });
            Assert.Equal(new object[] { "GF" + tag, 2 }, new object[] { (string)package["data"]["ExpressNo"], (int)package["data"]["Pcs"] });
            Assert.Equal("客户id必填！", (string)Post("/api/GarteLor/QueryPackageInfo", new { Token = token, ExpressNO = "GF" + tag })["msg"]);

            // Without consignee, address and goods the order is refused. The next call supplies
            // them and gets the new waybill number back as data.
            Assert.Equal("生成失败，请检查输入参数是否正确！", (string)Post("/api/GarteLor/GeneratingAnOrder", new { Token = token, CustomerId = customerId })["msg"]);
            string billno = (string)Post("/api/GarteLor/GeneratingAnOrder", new { Token = token, CustomerId = customerId, Consignees = "赵六", Address = "高雄市2号", GoodsName = "衣服", QTY = 4 })["data"];
            JObject orders = Post("/api/GarteLor/QueryOrderInfo", new { Token = token, CustomerId = customerId.ToString() });
            // The fresh customer has exactly one order, rendered as 'number goods qty' for
            // comparison.
            Assert.Equal(new[] { billno + " 衣服 4" }, orders["data"].Select(o => o["Number"] + " " + o["GoodsName"] + " " + o["Qty"]));

            long id = Convert.ToInt64(Sql("select FID from T_SAL_WAYBILL where FNUMBER=@p0", billno).Rows[0][0]);
            // Two track rows are seeded with increasing creation times, and the query returns them
            // oldest first.
            Sql("insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKNAME,FCREATEDATE) values(@p0,'已入库','2026-01-02 08:00'),(@p0,'已发货','2026-01-03 08:00')", id);
            Assert.Equal(new[] { "已入库", "已发货" }, Post("/api/GarteLor/QueryTrajectoryInfo", new { Token = token, Number = billno })["data"].Select(t => (string)t["TrackName"]));

            // The properties are named billno and paystatus in lower case, taken from the variable
            // name and the literal.
            Assert.Equal(0, (int)Post("/api/GarteLor/OrderPayStatusReceive", new { Token = token, billno, paystatus = "已付款" })["code"]);
            Assert.Equal("已付款", Sql("select FPAYSTATUS from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);
            // An unknown bill number is refused with a message naming that number.
            Assert.Equal("运单不存在：X" + tag, (string)Post("/api/GarteLor/OrderPayStatusReceive", new { Token = token, billno = "X" + tag, paystatus = "已付款" })["msg"]);
        }

        [Fact]
        public void GarteLorPushSendsWhatIsQueued()
        {
            string tag = Tag();
            // The later count also covers QQ2222 and Q123, which are expected to be queued by this
            // call.
            Post("/api/GarteLor/testPush", new { });
            // Two rows are queued by hand: a valid one for this tag, and one with an empty express
            // number and empty JSON data.
            Sql("insert into T_BD_GARTELORPUSH(Type,ExpressNo,Data) values('入库',@p0,@p1),('入库','','{}')", "GP" + tag, "{\"customerid\":1,\"status\":\"已入库\",\"expressno\":\"GP" + tag + "\"}");
            // Sending marks each accepted row with a PushDate.
            Send(HttpMethod.Post, "/api/GarteLor/testPush1", "{}");
            // A count of zero unsent rows among the three numbers means all of them were pushed.
            Assert.Equal(0L, Sql("select count(1) from T_BD_GARTELORPUSH where ExpressNo in ('QQ2222','Q123',@p0) and PushDate is null", "GP" + tag).Rows[0][0]);
            // a push GarteLor refuses stays queued with the reason
            Assert.Equal("expressno is required", Sql("select Msg from T_BD_GARTELORPUSH where ExpressNo='' and PushDate is null").Rows[0][0]);
        }

        [Fact]
        public void QiShunPushesWayBillsAndPrintsFaceSheets()
        {
            string tag = Tag(), token = Partner(tag, out int customerId);
            // The data field is itself a JSON string, so it is parsed a second time to read the
            // waybill Number.
            JObject pushed = Post("/api/QiShun/QSWaybillPush", new { Token = token, OrderNo = tag, ExpressNo = "QS" + tag, ReceiverName = "陈七", ReceiverPhone = "0933", ReceiverAddress = "台中市3号", Qty = 1 });
            string number = (string)JObject.Parse((string)pushed["data"])["Number"];
            // The waybill is owned by the customer whose token made the push.
            Assert.Equal(customerId, Sql("select FCUSTOMERID from T_SAL_WAYBILL where FNUMBER=@p0", number).Rows[0][0]);
            // Reposting the same OrderNo fails with the create-failure prefix followed by the
            // already-pushed text.
            Assert.StartsWith("创建订单失败：订单" + tag + "已推送", (string)Post("/api/QiShun/QSWaybillPush", new { Token = token, OrderNo = tag })["msg"]);
            // The sheet's data is a path under AppRoot, and Pdf checks that the file there is a
            // PDF.
            JObject sheet = Post("/api/QiShun/QSPrintWayBillFaceSheet", new { Token = token, WayBillNumbers = new[] { number } });
            Assert.Equal("%PDF", Pdf((string)sheet["data"]));
            // An empty WayBillNumbers array is refused before anything is printed.
            Assert.Equal("运单Id列表为空", (string)Post("/api/QiShun/QSPrintWayBillFaceSheet", new { Token = token, WayBillNumbers = new string[0] })["msg"]);
        }

        [Theory]
        [InlineData("Ninjavan", "NinjavanPush", "NinjavanPrint")]
        [InlineData("YiCang", "YiCangPush", "YiCangPrint")]
        [InlineData("DPE", "DPEPush", "DPEPrint")]
        [InlineData("FB", "FBPush", "FBPrint")]
        public void CarrierListsPushesAndPrintsWayBills(string carrier, string push, string print)
        {
            // Runs once per InlineData row, with push and print as that carrier's action names.
            string tag = Tag(), token = Token();
            // The second waybill reuses the number with an 'X' appended and has an empty address,
            // so the carrier refuses it.
            long id = WayBill(carrier, carrier + tag, "新加坡1号"), bad = WayBill(carrier, carrier + tag + "X", "");
            JObject list = Post("/api/" + carrier + "/QueryWayBillInfo", new { Token = token, Number = carrier + tag });
            // Querying with the shorter number matches both waybills, and the 'X' one is listed
            // first.
            Assert.Equal(new[] { carrier + tag + "X", carrier + tag }, list["data"].Select(w => (string)w["Number"]));

            Assert.Equal(0, (int)Post("/api/" + carrier + "/" + push, new { Token = token, Ids = new[] { id } })["code"]);
            string trackNo = (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0];
            // The track number starts with the carrier name upper-cased and cut to at most three
            // letters, e.g. 'YiCang' gives 'YIC' and 'FB' gives 'FB'.
            Assert.StartsWith(carrier.ToUpper().Substring(0, Math.Min(3, carrier.Length)), trackNo);
            // the carrier refuses a waybill without an address, and a second order for one it has
            JObject refused = Post("/api/" + carrier + "/" + push, new { Token = token, Ids = new[] { id, bad } });
            // One refused id makes the whole reply code 1, and the refused waybill keeps a
            // database null as its track number.
            Assert.Equal(1, (int)refused["code"]);
            Assert.Equal(DBNull.Value, Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", bad).Rows[0][0]);

            JObject label = Post("/api/" + carrier + "/" + print, new { Token = token, Ids = new[] { id } });
            Assert.Equal("%PDF", Pdf((string)label["data"]));
            // A successful print raises this fresh waybill's print count to 1.
            Assert.Equal(1, Sql("select FPRINTCOUNT from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);
            // Printing a waybill that has no track number fails with a message naming that
            // waybill.
            Assert.StartsWith("打单失败：" + carrier + tag + "X：no such tracking number", (string)Post("/api/" + carrier + "/" + print, new { Token = token, Ids = new[] { bad } })["msg"]);
        }

        [Fact]
        public void CarrierTracksAndTheNinjavanWebhook()
        {
            string tag = Tag(), token = Token();
            // One waybill per carrier, each pushed below so that it gets a track number.
            long yc = WayBill("YiCang", "YC" + tag, "新加坡2号"), dpe = WayBill("DPE", "DP" + tag, "新加坡3号"), nv = WayBill("Ninjavan", "NV" + tag, "新加坡4号");
            Post("/api/YiCang/YiCangPush", new { Token = token, Ids = new[] { yc } });
            Post("/api/DPE/DPEPush", new { Token = token, Ids = new[] { dpe } });
            Post("/api/Ninjavan/NinjavanPush", new { Token = token, Ids = new[] { nv } });
            // For the two carriers tracked here, the route repeats the carrier name plus 'Track',
            // and the tuple's third item is the waybill number prefix.
            foreach (var c in new[] { Tuple.Create("YiCang", yc, "YC"), Tuple.Create("DPE", dpe, "DP") })
            {
                string trackNo = (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", c.Item2).Rows[0][0];
                JObject track = Post("/api/" + c.Item1 + "/" + c.Item1 + "Track", new { Token = token, FTRACKNO = trackNo });
                // Each track list holds a single entry: the waybill number followed by 'Order
                // received'.
                Assert.Equal(new[] { c.Item3 + tag + " Order received" }, track["data"].Select(t => t["Number"] + " " + t["TrackName"]));
                // A track number the carrier does not know gives code 1.
                Assert.Equal(1, (int)Post("/api/" + c.Item1 + "/" + c.Item1 + "Track", new { Token = token, FTRACKNO = "NONE" + tag })["code"]);
            }
            // A POST to this controller's test route gets HTTP 404.
            Assert.Equal(404, (int)Send(HttpMethod.Post, "/api/DPE/test", "{}").StatusCode);

            string nvNo = (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", nv).Rows[0][0];
            // The webhook call carries no token. A known tracking_id stores the status and
            // comments as a track row on that waybill.
            Assert.Equal(0, (int)Post("/api/Ninjavan/NinjavanTrack_Receive", new { tracking_id = nvNo, status = "Delivered", timestamp = "2026-02-01 10:00:00", comments = "门口" })["code"]);
            Assert.Equal(new object[] { "Delivered", "门口" }, Sql("select FTRACKNAME,FREMARKS from T_SAL_WAYBILL_T where FWAYBILLID=@p0", nv).Rows[0].ItemArray);
            // An unknown tracking_id is refused with the save-failure message.
            Assert.StartsWith("保存webhook运单Ninjavan轨迹失败：运单不存在", (string)Post("/api/Ninjavan/NinjavanTrack_Receive", new { tracking_id = "NONE" + tag, status = "Delivered" })["msg"]);
        }
    }
}
