/*
 * Drives the customer-facing external API, the OCR photo upload and the pickup-order endpoints
 * over HTTP, and checks both the JSON answers and the rows left in the database. Each test builds
 * its own rows around a random ten-character tag, so tests do not collide with each other or with
 * earlier runs. The helpers Id, Customer and Track seed rows directly through Sql; the tests then
 * call Post and read the tables back. Some calls pass a host as a third argument to Post, and the
 * same request then gets a different answer, so behaviour here depends on the host.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// The open API for customers with their API tokens (T_BD_CUSTOMER.FTOKEN), the OCR photo of a parcel and the SF pickup orders.
    /// </summary>
    public class ExternalApiTests
    {
        /// <summary>
        /// Runs the query and reads the first column of the first row as a long, so callers pass an
        /// insert that ends in "returning FID". It throws if no row comes back.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql, args).Rows[0][0]);
        }

        /// <summary>
        /// A customer with an API token; the token.
        /// </summary>
        private static string Customer(string tag, out long id)
        {
            // The customer gets number "C"+tag, a name built from the tag, token "TK"+tag and
            // company 1. The returned string must match the inserted token: tag "ab12" gives
            // "TKab12".
            id = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN,FCOMPANY) values(@p0,@p1,@p2,1) returning FID", "C" + tag, "客户" + tag, "TK" + tag);
            return "TK" + tag;
        }

        /// <summary>
        /// The English track name is the name plus " EN". The date text is cast to a timestamp by
        /// the database, so it must be a form PostgreSQL can parse.
        /// </summary>
        private static void Track(long waybillId, string name, string date)
        {
            Sql("insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKNAME,FTRACKENNAME,FCREATEDATE) values(@p0,@p1,@p2,@p3::timestamp)", waybillId, name, name + " EN", date);
        }

        [Fact]
        public void CustomerEntersWaybillAndReadsItsTracksAndSignFor()
        {
            // The first ten hex characters of a new GUID keep every number in this test unique.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            string token = Customer(tag, out long customerId);
            // The staff token from Token() gets a body that is exactly an empty JSON string. The
            // customer token on the next line is refused with the identity message, so the test
            // action accepts only the staff kind of token.
            Assert.Equal(JValue.CreateString(""), JToken.Parse(Send(System.Net.Http.HttpMethod.Post, "/api/ExternalAPI/test", "{\"Token\":\"" + Token() + "\"}").Content.ReadAsStringAsync().Result));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/ExternalAPI/test", new { Token = token })["msg"]);

            // There are two volume lines, with QTY 2 and 1 and weights 2.5 and 1.5. The check
            // below expects quantity 3 and weight 4.000, so the weights are summed as given (2.5 +
            // 1.5) and not multiplied by QTY, which would give 6.5.
            JObject added = Post("/api/ExternalAPI/ReceiveAddWayBill", new
            {
                Token = token, Number = "EW" + tag, Consignees = "张三", Tel = "13800000000", Address = "示例路1号",
                Volumes = new[] { new { Length = 10, Width = 10, Height = 10, Volume = 0.001, Weight = 2.5, QTY = 2 }, new { Length = 20, Width = 10, Height = 10, Volume = 0.002, Weight = 1.5, QTY = 1 } }
            });
            Assert.Equal(0, (int)added["code"]);
            // The data field holds the new waybill id as a string.
            long waybillId = long.Parse((string)added["data"]);
            DataRow row = Sql("select FNUMBER,FCUSTOMERID,FSTATUS,FQTY,FWEIGHT,(select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=w.FID) boxes from T_SAL_WAYBILL w where FID=@p0", waybillId).Rows[0];
            // FCUSTOMERID comes back as int, so the long id is cast for exact ItemArray equality.
            // Each volume line becomes one T_SAL_WAYBILL_V row, giving two rows here.
            Assert.Equal(new object[] { "EW" + tag, (int)customerId, "待入库", 3, 4.000m, 2L }, row.ItemArray);
            // Sending the same Number again is refused with a message that names the duplicate.
            // Only the start of the message is checked.
            Assert.StartsWith("录单失败：运单号EW" + tag + "已存在", (string)Post("/api/ExternalAPI/ReceiveAddWayBill", new { Token = token, Number = "EW" + tag })["msg"]);

            // These two tracks are a day apart, and the query must list the later one first, so
            // tracks come back newest first.
            Track(waybillId, "已入库", "2026-01-02 08:00:00");
            Track(waybillId, "已发货", "2026-01-03 09:30:00");
            JObject tracks = Post("/api/ExternalAPI/QueryWayBillTrackbyExternal", new { Token = token, TrackKeywords = "EW" + tag });
            Assert.Equal(new[] { "已发货", "已入库" }, tracks["data"].Select(t => (string)t["TrackName"]));
            // CreateDate comes back as "yyyy-MM-dd HH:mm:ss" text, the same form as the inserted
            // string.
            Assert.Equal("2026-01-03 09:30:00", (string)tracks["data"][0]["CreateDate"]);
            Assert.Equal("运单号不可为空！", (string)Post("/api/ExternalAPI/QueryWayBillTrackbyExternal", new { Token = token })["msg"]);

            // The express parcel is linked to the waybill only through T_SAL_WAYBILL_E. Querying
            // by its number must find the waybill and that waybill's tracks.
            long expressId = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FSTATUS) values(@p0,'已入库') returning FID", "EX" + tag);
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", waybillId, expressId);
            JObject express = Post("/api/ExternalAPI/QueryExpressTrack", new { Token = token, TrackKeywords = "EX" + tag });
            // WabyillNumber is spelled exactly as the API returns it.
            Assert.Equal("EW" + tag, (string)express["data"][0]["WabyillNumber"]);
            Assert.Equal(new[] { "已发货", "已入库" }, express["data"][0]["TrackInfo"].Select(t => (string)t["TrackName"]));
            // An unknown number is answered with a message that contains that number.
            Assert.Equal("单号NO" + tag + "未找到！", (string)Post("/api/ExternalAPI/QueryExpressTrack", new { Token = token, TrackKeywords = "NO" + tag })["msg"]);

            JObject signFor = Post("/api/ExternalAPI/SelectSignForMsgExternal", new { Token = token, Number = "EW" + tag });
            Assert.Equal(0, (int)signFor["code"]);
            Assert.Equal("EW" + tag, (string)signFor["data"]["Number"]);
        }

        [Fact]
        public void WrongCustomerTokenIsRefusedEverywhere()
        {
            // Each of the eight actions must give the same token-error message for an unknown
            // token. Number and TrackKeywords are both filled, so no action can answer with a
            // missing-field message instead.
            foreach (string action in new[] { "ReceiveAddWayBill", "QueryWayBillTrackbyExternal", "QueryExpressTrack", "SelectSignForMsgExternal", "ReceiveAddDiPaiOrder", "QueryDiPaiOrderTrack", "WayBillPaid", "OpenSwitch" })
            {
                Assert.Equal("Token错误", (string)Post("/api/ExternalAPI/" + action, new { Token = "nosuch", Number = "X", TrackKeywords = "X" })["msg"]);
            }
        }

        [Fact]
        public void DiPaiOrderIsForecastAndItsTracksRead()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            string token = Customer(tag, out long customerId);
            // The data field of the answer holds the new order id as a string.
            JObject added = Post("/api/ExternalAPI/ReceiveAddDiPaiOrder", new { Token = token, Number = "DP" + tag, Consignees = "李四", Qty = 3, Weight = 4.5 });
            Assert.Equal("预报成功！", (string)added["msg"]);
            long id = long.Parse((string)added["data"]);
            // OrderType stores the customer's name, and CustomerId reads back as long, unlike the
            // waybill's int column. The forecast status also shows up as the oldest track below.
            Assert.Equal(new object[] { "客户" + tag, (long)customerId, "已预报" }, Sql("select OrderType,CustomerId,Status from T_SAL_DIPAIORDER where Id=@p0", id).Rows[0].ItemArray);
            Assert.StartsWith("预报失败：地派单号DP" + tag + "已存在", (string)Post("/api/ExternalAPI/ReceiveAddDiPaiOrder", new { Token = token, Number = "DP" + tag })["msg"]);

            // This track is dated one hour ahead so it sorts before the track written by the
            // forecast.
            Sql("insert into T_SAL_DIPAIORDER_T(DiPaiOrderId,TrackName,CreateDate) values(@p0,'派送中',now()+interval '1 hour')", id);
            // TrackKeywords is a comma-separated list. The unknown entry NONE adds no rows and
            // does not make the query fail.
            JObject tracks = Post("/api/ExternalAPI/QueryDiPaiOrderTrack", new { Token = token, TrackKeywords = "DP" + tag + ",NONE" });
            Assert.Equal(new[] { "派送中", "已预报" }, tracks["data"].Select(t => (string)t["TrackName"]));
            Assert.Equal("未接收运单号！", (string)Post("/api/ExternalAPI/QueryDiPaiOrderTrack", new { Token = token })["msg"]);
        }

        [Fact]
        public void SwitchesAndPaymentFollowTheTenant()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            string token = Customer(tag, out long customerId);
            // The switch row is inserted without any customer column, yet OpenSwitch for this
            // customer's token must list it as open.
            Sql("insert into T_BD_OPENSWITCH(Number,Name,IsOpen) values(@p0,'外部录单',1)", "S" + tag);
            Assert.Contains(Post("/api/ExternalAPI/OpenSwitch", new { Token = token })["data"], s => (string)s["Number"] == "S" + tag && (int)s["IsOpen"] == 1);

            long waybillId = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID) values(@p0,@p1) returning FID", "PW" + tag, customerId);
            // The fee row starts with total 88, the unpaid status and no actual payment.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT,FPAYMENTSTATUS) values(@p0,88,'未付款')", waybillId);
            var body = new { Token = token, WaybillIds = new[] { waybillId.ToString() } };
            // On the default host WayBillPaid answers with the unsupported-function failure. The
            // same body sent to the tenant host on the next line succeeds.
            Assert.Equal("直接转已付款失败：暂不支持的功能!！", (string)Post("/api/ExternalAPI/WayBillPaid", body)["msg"]);
            Assert.Equal("直接转已付款成功！", (string)Post("/api/ExternalAPI/WayBillPaid", body, "lanyi.tenant.test")["msg"]);
            // After payment the status is the paid value and the actual payment equals the total
            // of 88.
            Assert.Equal(new object[] { "已付款", 88.00m }, Sql("select FPAYMENTSTATUS,FACTUALPAYMENT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", waybillId).Rows[0].ItemArray);
            // Exactly one operation-log row is written, with the waybill id as its contents.
            Assert.Equal(1L, Sql("select count(1) from T_BD_OPERATIONLOG where OperateType='第三方确认付款' and Contents=@p0", waybillId.ToString()).Rows[0][0]);
        }

        [Fact]
        public void QiShengAsksYinHeForTheContainerOfAChildNumber()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            string token = Customer(tag, out long customerId);
            // The waybill has no customer and is placed in a container through T_SAL_CONTAINER_W.
            long waybillId = Id("insert into T_SAL_WAYBILL(FNUMBER) values(@p0) returning FID", "QS" + tag);
            long containerId = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0) returning FID", "CT" + tag);
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", containerId, waybillId);
            Track(waybillId, "已入库", "2026-01-02 08:00:00");
            // On this tenant host the track query answers code 1 before the container has been
            // sent on.
            Assert.Equal(1, (int)Post("/api/ExternalAPI/QueryWayBillTrackbyExternal", new { Token = token, TrackKeywords = "QS" + tag }, "qisheng.tenant.test")["code"]);
            // Sends the container through the Container API with the staff token. Only the effect
            // on the next query is checked.
            Post("/api/Container/AddContainerToYH", new { Token = Token(), Container = new { InsideNO = "CT" + tag } });
            JObject answer = Post("/api/ExternalAPI/QueryWayBillTrackbyExternal", new { Token = token, TrackKeywords = "QS" + tag }, "qisheng.tenant.test");
            // Afterwards this host answers with an object whose number is the container's inside
            // number, not with a track list.
            Assert.Equal("CT" + tag, (string)answer["data"]["number"]);
            // Without the tenant host, the same keyword still returns the plain track list.
            Assert.Equal("已入库", (string)Post("/api/ExternalAPI/QueryWayBillTrackbyExternal", new { Token = token, TrackKeywords = "QS" + tag })["data"][0]["TrackName"]);
        }

        [Fact]
        public void OcrPhotoMarksTheParcelReceived()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            // The parcel starts in the forecast state; the photo upload must move it to the
            // received state.
            long expressId = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FSTATUS) values(@p0,'已预报') returning FID", "OC" + tag);
            // tjdsz提交的数组 is the array key the endpoint reads. The image URL contains an
            // apostrophe, and the check below expects it stored exactly as sent.
            JObject answer = Post("/api/Ocr/UpdateExpress", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = expressId, ImgUrl = "http://img/" + tag + "'.jpg" } } });
            Assert.Equal("操作成功！", (string)answer["msg"]);
            Assert.Equal("已入库", Sql("select FSTATUS from T_SAL_DELIVERYEXPRESS where FID=@p0", expressId).Rows[0][0]);
            Assert.Equal(new object[] { "OC" + tag, "http://img/" + tag + "'.jpg" }, Sql("select FEXPRESSNO,FIMAGEURI from T_SAL_DELIVERYEXPRESS_I where FEXPRESSID=@p0", expressId).Rows[0].ItemArray);
            // One log row is written for the photo, and its contents are a fixed prefix followed
            // by the express id.
            Assert.Equal(1L, Sql("select count(1) from T_BD_OPERATIONLOG where OperateType='快递上传图片' and Contents=@p0", "快递拍照 Id:" + expressId).Rows[0][0]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Ocr/UpdateExpress", new { Token = "nonsense", tjdsz提交的数组 = new[] { new { FID = expressId } } })["msg"]);
        }

        /// <summary>
        /// Builds the pickup order as a three-element array: sender, then recipient, then goods and
        /// payment. senderAddress is the only sender field that varies, so an empty string triggers
        /// the empty-address check.
        /// </summary>
        private static JObject ShunFeng(string tag, string senderAddress)
        {
            return Post("/api/ThirdPartyInterfaces/ShunFengDownOrder", new
            {
                Token = Token(),
                tjdsz提交的数组 = new object[]
                {
                    new { Address = senderAddress, City = "长沙", Contact = "寄件人", Area = "岳麓区", Phone = "13800000000", PostCode = "410000", State = "湖南省" },
                    new { Contact = "收件人" + tag, ReceveCompany = "收件公司", State = "广东省", City = "东莞", Area = "", Phone = "13900000000", CountryId = "1", PostCode = "523000", Address = "示例路(2)号", CustomerNumber = "M" + tag, CustomerId = "7", CompanyId = "1" },
                    new { payMethod = "1", expectationTime = "2026-03-01 10:00:00", total = "136.25", TotalDeclaredValue = "50", InsuranceCost = "2", GoodName = "书" + tag, weight = "1.5", ShippingChannelID = "3" },
                }
            });
        }

        [Fact]
        public void ShunFengPickupIsOrderedAndListed()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            // Stock row -15 is inserted only if absent. The on-conflict clause lets every run and
            // test share the row.
            Sql("insert into T_BD_STOCK(FID,FNAME,FADDRESS,FCONTACT,FPHONE,FCOMPANYID) values(-15,'收货仓','示例仓库(1号)','仓管','13700000000',1) on conflict (FID) do nothing");
            Assert.Equal("下单成功！", (string)ShunFeng(tag, "示例路1号")["msg"]);
            // Reads the newest order-form row, whose error code and posted JSON record the outcome
            // of the last call.
            DataRow order = Sql("select FERRORCODE,FPostJson from T_SAL_PLACEANORDERFORM order by FID desc limit 1").Rows[0];
            // The successful order records this code; the failing order at the end of the test
            // records a different one.
            Assert.Equal("S0000", order[0]);
            // The express number is taken from the stored posted JSON, not from the API answer.
            string expressNo = (string)JObject.Parse((string)order[1])["ExpressNo"];
            // The waybill, reached through its express link, stores CustomerNumber in FMARKS and
            // the recipient's name. It also stores the address with the parentheses of "(2)"
            // removed, and the initial status.
            Assert.Equal(new object[] { "M" + tag, "收件人" + tag, "示例路2号", "待入库" },
                Sql("select w.FMARKS,w.FConsignees,w.FAddress,w.FSTATUS from T_SAL_WAYBILL w join T_SAL_WAYBILL_E e on e.FWAYBILLID=w.FID join T_SAL_DELIVERYEXPRESS d on d.FID=e.FEXPRESSID where d.FEXPRESSNO=@p0", expressNo).Rows[0].ItemArray);

            // Filters by express number (kddh inside qttjz前台提交值) with page 1 and limit 10; exactly
            // one row must match.
            JObject list = Post("/api/ThirdPartyInterfaces/GetShunFengPageList", new { Token = Token(), page = 1, limit = 10, qttjz前台提交值 = new { kddh = expressNo } });
            Assert.Equal(expressNo, (string)list["data"].Single()["ExpressNo"]);
            Assert.Equal("已预报", (string)list["data"].Single()["Status"]);
            Assert.Equal("书" + tag, (string)list["data"].Single()["GoodsName"]);
            // A second order is placed, yet the filtered page of one still holds only the first
            // express number, so kddh filters the rows.
            Assert.Equal("下单成功！", (string)ShunFeng(tag + "b", "示例路1号")["msg"]);
            Assert.Equal(expressNo, (string)Post("/api/ThirdPartyInterfaces/GetShunFengPageList", new { Token = Token(), page = 1, limit = 1, qttjz前台提交值 = new { kddh = expressNo } })["data"].Single()["ExpressNo"]);

            // An empty sender address is refused with the address-and-phone message, and an
            // order-form row is still written carrying that failure's code.
            Assert.Equal("寄件人或收件人的地址、电话不能为空", (string)ShunFeng(tag, "")["msg"]);
            Assert.Equal("8016", Sql("select FERRORCODE from T_SAL_PLACEANORDERFORM order by FID desc limit 1").Rows[0][0]);
        }
    }
}
