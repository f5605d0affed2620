/*
 * Exercises the waybill API end to end against a database and HTTP host reached through the Sql,
 * Post, Send and Token helpers imported from Program. Each test seeds rows with raw SQL through
 * the small insert helpers, calls one or more actions, then checks both the JSON answer and the
 * rows the action wrote. Numbers, tokens and express numbers all carry the per-run suffix u, so
 * repeated runs don't collide with rows left by earlier ones. Customer, WayBill and Express return
 * new FIDs that later calls pass back as ids or join keys.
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
    public class WayBillPackageTests
    {
        /// <summary>
        /// Eight hex characters of a fresh GUID, shared by every test in this class; appended to
        /// numbers, tokens and express numbers so the uniqueness checks in the actions only see
        /// rows from this run.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Appends a PostgreSQL returning clause so an insert yields its new key, then reads the
        /// first column of the first row and widens it to long; it throws if the statement returns
        /// no rows.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        private static object Value(string sql, params object[] args)
        {
            return Sql(sql, args).Rows[0][0];
        }

        /// <summary>
        /// The same value is used for code and name; with no apiToken the customer gets a null
        /// FTOKEN.
        /// </summary>
        private static long Customer(string apiToken = null)
        {
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,@p0,@p1)", "C" + u, apiToken);
        }

        /// <summary>
        /// Volume, consignee and goods are fixed; passing null for address writes a waybill the
        /// face-sheet printer refuses, and customerId may be null. The suffix u is added here, so
        /// callers pass the bare prefix and later look it up as number + u.
        /// </summary>
        private static long WayBill(object customerId, string number, string address = "1 Harbour Rd", int qty = 1, decimal weight = 2)
        {
            return Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FQTY,FWEIGHT,FVOLUME,FAddress,FConsignees,FGOODSNAME) values(@p0,@p1,@p2,@p3,0.5,@p4,'Ann','Toys')",
                number + u, customerId, qty, weight, address);
        }

        /// <summary>
        /// Creates an express with a fixed status and links it through the T_SAL_WAYBILL_E join
        /// table; a waybill can hold several, as the picking test adds two.
        /// </summary>
        private static long Express(long wayBillId, string expressNo)
        {
            long e = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FSTATUS) values(@p0,'已入库')", expressNo + u);
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", wayBillId, e);
            return e;
        }

        /// <summary>
        /// Downloads a generated file relative to the host root, checks it is a PDF and counts its
        /// page objects.
        /// </summary>
        private static int Pages(string url)
        {
            string pdf = Encoding.ASCII.GetString(Send(HttpMethod.Get, "/" + url, null).Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("%PDF", pdf);
            // The \b after Page keeps the /Type /Pages tree node out of the count, so a file for
            // two waybills gives 2.
            return Regex.Matches(pdf, @"/Type\s*/Page\b").Count;
        }

        [Fact]
        public void ApiOrdersAreCreatedForTheTokensCustomerByTenant()
        {
            long c = Customer("T" + u);
            JObject answer = Post("/api/WayBill/AddWayBillByApi", new { Token = "T" + u, Consignees = "Bo", Address = "2 Quay St", QTY = 3, Weight = 4.5, ExpressNo = "SF" + u });
            Assert.Equal("创建订单成功！", (string)answer["msg"]);
            var row = Sql("select FCUSTOMERID,FQTY,FWEIGHT,FSTATUS,FID from T_SAL_WAYBILL where FNUMBER=@p0", (string)answer["data"]).Rows[0];
            // FCUSTOMERID comes back as int while Id returns long; Assert.Equal on object arrays
            // compares boxed values by type, so c is cast to int.
            Assert.Equal(new object[] { (int)c, 3, 4.5m, "待入库" }, new[] { row[0], row[1], Convert.ToDecimal(row[2]), row[3] });
            Assert.Equal("SF" + u, (string)Value("select e.FEXPRESSNO from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=@p0", row[4]));

            // On this tenant host the FormNO becomes the order number with a JB prefix, and a
            // second call with the same FormNO is refused.
            Assert.Equal("JB" + "F" + u, (string)Post("/api/WayBill/AddWayBillByApi", new { Token = "T" + u, FormNO = "F" + u }, "jibao.tenant.test")["data"]);
            Assert.Equal("创建订单失败：订单号F" + u + "已存在！", (string)Post("/api/WayBill/AddWayBillByApi", new { Token = "T" + u, FormNO = "F" + u }, "jibao.tenant.test")["msg"]);
            // Another tenant host uses the express number itself as the waybill number; reusing
            // that express number on the default host is then refused because it already belongs
            // to a waybill.
            Assert.Equal("YT" + u, (string)Post("/api/WayBill/AddWayBillByApi", new { Token = "T" + u, ExpressNo = "YT" + u }, "daguanjia.tenant.test")["data"]);
            Assert.Equal("创建订单失败：快递单YT" + u + "已在运单YT" + u + "中！", (string)Post("/api/WayBill/AddWayBillByApi", new { Token = "T" + u, ExpressNo = "YT" + u })["msg"]);
            // Three orders exist: the first call and the two tenant calls that succeeded; the
            // refused calls add none.
            Assert.Equal(3L, Convert.ToInt64(Value("select count(*) from T_SAL_WAYBILL where FCUSTOMERID=@p0", (int)c)));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/AddWayBillByApi", new { Token = "bad" + u })["msg"]);
        }

        [Fact]
        public void DaGuanJiaPushesAnOrderOnce()
        {
            long c = Customer("D" + u);
            object push = new { Token = "D" + u, OrderNo = "O" + u, ExpressNo = "ZT" + u, ReceiverName = "Cy", ReceiverAddress = "3 Dock Ln", Qty = 2, Weight = 1.5 };
            JObject answer = Post("/api/WayBill/DaGuanJiaWaybillPush", push);
            Assert.Equal("同步运单成功！", (string)answer["msg"]);
            // data is itself a JSON string holding Id and Number, so it is parsed a second time;
            // Number is DGJ plus the pushed OrderNo.
            JObject data = JObject.Parse((string)answer["data"]);
            Assert.Equal("DGJO" + u, (string)data["Number"]);
            var row = Sql("select FCUSTOMERID,FORDERID,FConsignees,FQTY from T_SAL_WAYBILL where FID=@p0", (int)data["Id"]).Rows[0];
            Assert.Equal(new object[] { (int)c, "O" + u, "Cy", 2 }, row.ItemArray);
            // Pushing the same OrderNo again is refused rather than creating a second waybill.
            Assert.Equal("创建订单失败：订单O" + u + "已推送！", (string)Post("/api/WayBill/DaGuanJiaWaybillPush", push)["msg"]);
        }

        [Fact]
        public void CustomersEnterOrdersWithTheirLogin()
        {
            long c = Customer();
            // Builds the customer-side login: a UserSession serialized to JSON and DES-encrypted
            // with the external key, with UserId set to the new customer.
            string token = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)c, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);
            JObject answer = Post("/api/WayBill/AddWayBillByExternal", new { Token = token, Number = "X" + u, GoodsName = "Lamp", Qty = 4, Address = "4 Pier" });
            Assert.Equal("录单成功！", (string)answer["msg"]);
            Assert.Equal(new object[] { (int)c, "Lamp", 4 }, Sql("select FCUSTOMERID,FGOODSNAME,FQTY from T_SAL_WAYBILL where FID=@p0", (int)answer["data"]).Rows[0].ItemArray);
            // On this tenant host the entered number gets an ENT prefix, and the waybill still
            // belongs to the session's customer.
            Assert.Equal("ENTY" + u, (string)Post("/api/WayBill/AddWayBillByExternal", new { Token = token, Number = "Y" + u }, "ent.tenant.test")["data"]);
            Assert.Equal(1L, Convert.ToInt64(Value("select count(*) from T_SAL_WAYBILL where FNUMBER=@p0 and FCUSTOMERID=@p1", "ENTY" + u, (int)c)));
            // The value from Token() is refused by this external endpoint.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/AddWayBillByExternal", new { Token = Token() })["msg"]);
        }

        [Fact]
        public void FaceSheetsComeFromThePrintingPlatformAsPdf()
        {
            long c = Customer("P" + u);
            // w1 and w2 are printable, w2 also gets express EX below, and bare has a null address.
            long w1 = WayBill(c, "FA"), w2 = WayBill(c, "FB"), bare = WayBill(c, "FC", null);
            Express(w2, "EX");
            // Looked up by number with the customer's API token; the answer is a relative path
            // under Files that Pages fetches.
            string byNumber = (string)Post("/api/WayBill/DGJPrintWayBillFaceSheet", new { Token = "P" + u, WayBillNumbers = new[] { "FA" + u, "FB" + u } })["data"];
            Assert.StartsWith("Files/DGJFaceSheet_", byNumber);
            Assert.Equal(2, Pages(byNumber));
            // By express number only w2 matches, so the file has one page.
            Assert.Equal(1, Pages((string)Post("/api/WayBill/DGJPrintWayBillFaceSheetByExpressNO", new { Token = "P" + u, WayBillNumbers = new[] { "EX" + u } })["data"]));
            // The staff-token variant takes FIDs and returns the path in msg rather than data.
            Assert.Equal(2, Pages((string)Post("/api/WayBill/PrintWayBillFaceSheet", new { Token = Token(), WaybillIds = new[] { w1, w2 } })["msg"]));
            // One waybill without an address fails the whole batch, and the message names its
            // number.
            Assert.Equal("收件地址不能为空：FC" + u + "！", (string)Post("/api/WayBill/PrintWayBillFaceSheet", new { Token = Token(), WaybillIds = new[] { w1, bare } })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/PrintWayBillFaceSheet", new { WaybillIds = new[] { w1 } })["msg"]);
            // This endpoint's login message has no trailing exclamation mark, unlike the others.
            Assert.Equal("身份识别错误，请重新登录", (string)Post("/api/WayBill/DGJPrintWayBillFaceSheet", new { Token = "x", WayBillNumbers = new[] { "FA" + u } })["msg"]);
        }

        [Fact]
        public void DhlLabelsKeepTheirTrackingNumberOnReprint()
        {
            // No customer is needed for this label.
            long w = WayBill(null, "DH");
            string label = (string)Post("/api/WayBill/PrintWayBillFaceSheet_DHL", new { Token = Token(), Id = w })["msg"];
            Assert.Equal(1, Pages(label));
            // The first print stores a tracking number starting with JD on the waybill.
            string tracking = (string)Value("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)w);
            Assert.StartsWith("JD", tracking);
            // Reprinting by Number instead of Id keeps the stored tracking number and raises
            // FPRINTCOUNT to 2.
            Post("/api/WayBill/PrintWayBillFaceSheet_DHL", new { Token = Token(), Number = "DH" + u });
            Assert.Equal(new object[] { tracking, 2 }, Sql("select FTRACKNO,FPRINTCOUNT from T_SAL_WAYBILL where FID=@p0", (int)w).Rows[0].ItemArray);
            // A nonexistent FID gives the not-found message.
            Assert.Equal("运单不存在！", (string)Post("/api/WayBill/PrintWayBillFaceSheet_DHL", new { Token = Token(), Id = -5 })["msg"]);
        }

        [Fact]
        public void ComOnePrintDataIsPerWaybillOrPerBox()
        {
            long w = WayBill(null, "CO");
            // Two box rows, weighing 3 and 4, under the same waybill.
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FQTY,FWEIGHT) values(@p0,1,3),(@p0,1,4)", w);
            // Per-waybill data is a single entry with the waybill number and a barcode starting
            // C1.
            JToken data = Post("/api/WayBill/GetPrintDataCOMONE", new { Token = Token(), Id = w })["data"];
            Assert.Equal("CO" + u, (string)data.Single()["Number"]);
            Assert.StartsWith("C1", (string)data.Single()["Barcode"]);
            // Per-box data takes ids as a comma-separated string and yields one entry per box,
            // numbered with -1 and -2 suffixes and carrying each box's own weight.
            JToken boxes = Post("/api/WayBill/GetPrintDataCOMONE_FY", new { Token = Token(), ids = w.ToString() })["data"];
            Assert.Equal(new[] { "CO" + u + "-1", "CO" + u + "-2" }, boxes.Select(x => (string)x["Number"]));
            Assert.Equal(new[] { 3m, 4m }, boxes.Select(x => (decimal)x["Weight"]));
        }

        [Fact]
        public void SeaSmallParcelsGoIntoABigParcel()
        {
            // Worked numbers: s1 and s2 give qty 1+2=3 and weight 2+3=5; adding s3 later gives
            // 3+4=7 and 5+5=10.
            long s1 = WayBill(null, "S1", qty: 1, weight: 2), s2 = WayBill(null, "S2", qty: 2, weight: 3), s3 = WayBill(null, "S3", qty: 4, weight: 5);
            Assert.Equal("海运小包转海运大包成功！", (string)Post("/api/WayBill/TransferToSeaBigParcel", new { Token = Token(), ids = s1 + "," + s2 })["msg"]);
            // The big parcel's number is HY plus the first small parcel's number.
            long big = Convert.ToInt64(Value("select FID from T_SAL_WAYBILL where FNUMBER=@p0", "HYS1" + u));
            // The cast to numeric(18,0) returns the weight as a whole-number decimal.
            Assert.Equal(new object[] { 3, 5m }, Sql("select FQTY,FWEIGHT::numeric(18,0) from T_SAL_WAYBILL where FID=@p0", (int)big).Rows[0].ItemArray);
            // Because s2 is already inside a big parcel the whole request fails, no big parcel
            // HYS2 is created, and s3 stays free for the next step.
            Assert.Equal("海运小包转海运大包失败：运单S2" + u + "已转海运大包！", (string)Post("/api/WayBill/TransferToSeaBigParcel", new { Token = Token(), ids = s2 + "," + s3 })["msg"]);
            Assert.Equal(0L, Convert.ToInt64(Value("select count(*) from T_SAL_WAYBILL where FNUMBER=@p0", "HYS2" + u)));
            // Adding to s1 is refused because it is a small parcel, not a big one.
            Assert.Equal("海运小包转海运大包失败：该运单不是海运大包！", (string)Post("/api/WayBill/SeaBigParcelAdditional", new { Token = Token(), Id = s1, ids = s3.ToString() })["msg"]);

            Assert.Equal(0, (int)Post("/api/WayBill/SeaBigParcelAdditional", new { Token = Token(), Id = big, ids = s3.ToString() })["code"]);
            Assert.Equal(new object[] { 7, 10m }, Sql("select FQTY,FWEIGHT::numeric(18,0) from T_SAL_WAYBILL where FID=@p0", (int)big).Rows[0].ItemArray);
            JToken detail = Post("/api/WayBill/QueryTransferToSeaBigParcelDetail", new { Token = Token(), Id = big.ToString() })["data"];
            // The detail lists the small parcels in the order they were added.
            Assert.Equal(new[] { s1, s2, s3 }, detail.Select(x => (long)x["Id"]));
        }

        [Fact]
        public void WaybillsArePackedOnlyWhenEveryParcelIsPicked()
        {
            // Waybill PK gets two linked expresses, A and B.
            long c = Customer(), w = WayBill(c, "PK");
            Express(w, "A");
            Express(w, "B");
            // Picking is per express; after only A is picked, packing is refused because B is
            // still unpicked.
            Assert.Equal("快递单A" + u + "完成拣货！", (string)Post("/api/WayBill/CompletePicking", new { Token = Token(), Id = w.ToString(), ExpressNO = "A" + u })["msg"]);
            Assert.Equal("完成打包失败：运单PK" + u + "未完成拣货！", (string)Post("/api/WayBill/FinishPacking", new { Token = Token(), Id = w.ToString() })["msg"]);
            // An express not linked to this waybill is rejected.
            Assert.Equal("完成拣货失败：快递单Z" + u + "不在该运单中！", (string)Post("/api/WayBill/CompletePicking", new { Token = Token(), Id = w.ToString(), ExpressNO = "Z" + u })["msg"]);
            Post("/api/WayBill/CompletePicking", new { Token = Token(), Id = w.ToString(), ExpressNO = "B" + u });
            Assert.Equal("完成打包！", (string)Post("/api/WayBill/FinishPacking", new { Token = Token(), Id = w.ToString() })["msg"]);
            // Once both are picked, packing sets the status, FPICKSTATUS 1 and the picker id.
            Assert.Equal(new object[] { "已打包", 1, 900000L }, Sql("select FSTATUS,FPICKSTATUS,FPICKERID from T_SAL_WAYBILL where FID=@p0", (int)w).Rows[0].ItemArray);
        }

        [Fact]
        public void ParcelsAreAddedByStaffPickedAndByCustomersToTheirOwnWaybills()
        {
            // The customer gets an explicit FID between 10000 and 1009999 instead of a sequence
            // value; other belongs to a separate customer.
            long c = Id("insert into T_BD_CUSTOMER(FID,FNUMBER) values(@p0,@p1)", 10000 + new Random().Next(1000000), "C" + u), w = WayBill(c, "AD"), other = WayBill(Customer(), "OT");
            // Staff add P with a weight, and it is picked at once.
            Assert.Equal("完成追加并拣货！", (string)Post("/api/WayBill/AdditionalPackage", new { Token = Token(), WayBillId = w, ExpressNO = "P" + u, Weight = 1.2 })["msg"]);
            string token = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)c, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);
            // The customer, signed in through the external session, adds Q to their own waybill;
            // it stays forecast rather than picked.
            Assert.Equal("追加快递成功！", (string)Post("/api/WayBill/AdditionalExpress", new { Token = token, WayBillId = w, ExpressNO = "Q" + u })["msg"]);
            // Another customer's waybill reads as not found to this customer.
            Assert.Equal("追加快递失败：运单不存在！", (string)Post("/api/WayBill/AdditionalExpress", new { Token = token, WayBillId = other, ExpressNO = "R" + u })["msg"]);
            // An express already in one waybill cannot be added to another.
            Assert.Equal("追加失败：快递单P" + u + "已在运单AD" + u + "中！", (string)Post("/api/WayBill/AdditionalPackage", new { Token = Token(), WayBillId = other, ExpressNO = "P" + u })["msg"]);
            var rows = Sql(@"select e.FEXPRESSNO,e.FSTATUS,e.FCUSTOMERID from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=@p0 order by e.FID", w).Rows;
            // Ordered by express FID, P then Q; each row joins number, status and owner c into one
            // string.
            Assert.Equal(new[] { "P" + u + "已拣货" + c, "Q" + u + "已预报" + c }, rows.Cast<System.Data.DataRow>().Select(r => "" + r[0] + r[1] + r[2]));
        }
    }
}
