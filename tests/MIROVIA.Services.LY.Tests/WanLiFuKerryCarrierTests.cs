/*
 * Tests pushing waybills to the Kerry, WanLiFu, AsiaExpress, Alfred and myGDEX carriers, listing
 * what was pushed, printing labels and tracking. Waybills are inserted in SQL with a random
 * number, and the carrier order rows the services write are read back in SQL to get track numbers.
 * Label files are checked as PDFs on disk under AppRoot, and their pages are counted. The tests
 * also cover what happens when a batch holds a waybill with an empty address, when a waybill is
 * pushed twice, and how lists are scoped to a salesman.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WanLiFuKerryCarrierTests
    {
        /// <summary>
        /// Inserts a waybill with 2 pieces and a weight of 3.5. An empty address makes a waybill
        /// that the carriers' checks reject, and saler sets the salesman used to scope lists.
        /// </summary>
        private static int WayBill(string address = "1 Jalan Ampang, KL", int saler = 0)
        {
            return Convert.ToInt32(Sql("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FTEL,FAddress,FSALERID,FQTY,FWEIGHT) values(@p0,'Ali','60123',@p1,@p2,2,3.5) returning FID",
                "CW" + Guid.NewGuid().ToString("N").Substring(0, 10), address, saler).Rows[0][0]);
        }

        private static string TrackNo(int id, string carrier)
        {
            // Reads the track number of the carrier order for this waybill and carrier. Rows[0]
            // throws when the carrier order was never written, which fails the test.
            return (string)Sql("select TrackNo from T_SAL_CARRIERORDER where WayBillId=@p0 and Carrier=@p1", id, carrier).Rows[0][0];
        }

        private static int Pages(string url)
        {
            // The label path from the service is relative to AppRoot.
            string pdf = File.ReadAllText(Path.Combine(AppRoot, url));
            Assert.StartsWith("%PDF", pdf);
            // Counts page objects. [^s] leaves out the "/Type /Pages" tree node, so one label
            // prints as one page.
            return Regex.Matches(pdf, @"/Type\s*/Page[^s]").Count;
        }

        [Fact]
        public void KerryPushesWithItsTokenListsAndPrintsTheLabel()
        {
            // The two waybills get different salesmen, and both are pushed in one batch.
            int mine = WayBill(saler: 910001), other = WayBill(saler: 910002);
            JObject pushed = Post("/api/Kerry/KerryBatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = mine }, new { Id = other } } });
            Assert.Equal(0, (int)pushed["code"]);
            Assert.Equal(2, (int)pushed["data"]["successTotal"]);
            string trackNo = TrackNo(mine, "Kerry");
            // The carrier order's track number is also copied into the waybill's FTRACKNO.
            Assert.Equal(trackNo, (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", mine).Rows[0][0]);
            JObject list = Post("/api/Kerry/QueryWayBillFromKerry", new { Token = Token(), page = 1, limit = 100 });
            // The list puts the waybill pushed later first, so the other waybill comes before this
            // one.
            Assert.Equal(new[] { TrackNo(other, "Kerry"), trackNo }, list["data"].Select(x => (string)x["TrackNO"]).Take(2));
            Assert.True((int)list["count"] >= 2);
            JObject label = Post("/api/Kerry/KerryGetLabelFile", new { Token = Token(), Id = mine });
            Assert.Equal(1, Pages((string)label["data"]));
            // Pushing the same waybill again gives code 1, with the carrier's "order already
            // received" text in msg.
            JObject again = Post("/api/Kerry/KerryBatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = mine } } });
            Assert.Equal(1, (int)again["code"]);
            Assert.Contains("order already received", (string)again["msg"]);
            // The Test endpoint takes the token in the query string and returns a non-empty
            // carrier token.
            Assert.NotEmpty((string)JObject.Parse(Send(System.Net.Http.HttpMethod.Get, "/api/Kerry/Test?Token=" + Uri.EscapeDataString(Token()), null).Content.ReadAsStringAsync().Result)["data"]["token"]);
        }

        [Fact]
        public void WanLiFuPushesTheSelectedWayBillsListsPrintsAndTracksThem()
        {
            int a = WayBill(), b = WayBill(), bad = WayBill(address: "");
            // Ids is a comma-separated string, and the last waybill has an empty address.
            JObject pushed = Post("/api/WanLiFu/WanLiFuPush", new { Token = Token(), Ids = a + "," + b + "," + bad });
            // Code is 1 because one waybill failed, even though two were pushed. msg counts the
            // successes and names the failed id followed by a full-width colon.
            Assert.Equal(1, (int)pushed["code"]);
            Assert.Contains("推送成功2票", (string)pushed["msg"]);
            Assert.Contains(bad + "：", (string)pushed["msg"]);
            JObject info = Post("/api/WanLiFu/QueryWayBillInfo", new { Token = Token(), FTRACKNO = TrackNo(a, "WanLiFu"), page = 1, limit = 10 });
            Assert.Equal(1, (int)info["count"]);
            Assert.Equal(a, (int)info["data"][0]["Id"]);
            // Printing two ids gives one PDF with one page per waybill.
            Assert.Equal(2, Pages((string)Post("/api/WanLiFu/WanLiFuPrint", new { Token = Token(), Ids = a + "," + b })["data"]));
            JObject track = Post("/api/WanLiFu/WanLiFuTrack", new { Token = Token(), FTRACKNO = TrackNo(b, "WanLiFu") });
            Assert.Equal("Order received", (string)track["data"]["Status"]);
            JObject products = Post("/api/WanLiFu/WanLiFuGetProductList", new { Token = Token(), Country = "MY" });
            Assert.Equal("WANLIFU-MY-STD", (string)products["data"][0]["code"]);
            // An unknown track number gives code 1.
            Assert.Equal(1, (int)Post("/api/WanLiFu/WanLiFuTrack", new { Token = Token(), FTRACKNO = "NOPE" })["code"]);
        }

        [Fact]
        public void AsiaExpressChecksEveryWayBillBeforePushingThenTracksAndSavesTheLabel()
        {
            int good = WayBill(), bad = WayBill(address: "");
            // Because one waybill has an empty address, the whole batch is refused. No carrier
            // order is written even for the valid waybill, so every waybill is checked before
            // anything is pushed.
            JObject refused = Post("/api/ASIAExpress/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = good }, new { Id = bad } } });
            Assert.Contains(bad + "异常,收件人或地址为空", (string)refused["msg"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_CARRIERORDER where WayBillId=@p0", good).Rows.Count);
            Assert.Equal(0, (int)Post("/api/ASIAExpress/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = good } } })["code"]);
            // A second push of the same waybill is refused as already pushed to this carrier.
            Assert.Contains("已推送到亚翔快递", (string)Post("/api/ASIAExpress/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = good } } })["msg"]);
            string trackNo = TrackNo(good, "ASIAExpress");
            JArray list = (JArray)Post("/api/ASIAExpress/QueryWayBillFromAsiaExpress", new { Token = Token(), TrackNO = trackNo })["data"];
            Assert.Equal(good, (int)list.Single()["Id"]);
            Assert.Equal("Order received", (string)Post("/api/ASIAExpress/QueryOrderTracking", new { Token = Token(), Id = good })["data"]["Status"]);
            JObject print = Post("/api/ASIAExpress/PackingPrint", new { Token = Token(), Id = good });
            // PackingPrint returns only a file name. The file is saved under Files/ShippingLabel.
            Assert.Equal(1, Pages(Path.Combine("Files", "ShippingLabel", (string)print["data"]["localPdfFileName"])));
        }

        [Fact]
        public void AlfredPushesListsForTheSalesmanAndPrints()
        {
            int id = WayBill(saler: 910003);
            JObject pushed = Post("/api/Alfred/AlfredBatchCreateOrder", new { Token = Token(), AlfredWayBills = new[] { new { Id = id } } });
            Assert.Equal(1, (int)pushed["data"]["completedCount"]);
            JArray list = (JArray)Post("/api/Alfred/QueryWayBillFromAlfred", new { Token = Token(), Number = (string)Sql("select FNUMBER from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0] })["data"];
            Assert.Equal(TrackNo(id, "Alfred"), (string)list.Single()["TrackNO"]);
            // A sales token for the waybill's salesman (910003) with no filter lists only this
            // waybill. Another salesman's token lists nothing.
            Assert.Equal(id, (int)Post("/api/Alfred/QueryWayBillFromAlfred", new { Token = Token(910003, "销售") })["data"].Single()["Id"]);
            Assert.Empty(Post("/api/Alfred/QueryWayBillFromAlfred", new { Token = Token(910004, "销售") })["data"]);
            Assert.Equal(1, Pages((string)Post("/api/Alfred/AlfredGetOrderLabel", new { Token = Token(), Id = id })["data"]));
            // A waybill never pushed to Alfred has no label, and msg says it was not pushed.
            Assert.Contains("未推送", (string)Post("/api/Alfred/AlfredGetOrderLabel", new { Token = Token(), Id = WayBill() })["msg"]);
        }

        [Fact]
        public void MyGdexPushesPrintsOneOrSeveralFilesAndTracks()
        {
            int a = WayBill(), b = WayBill();
            Assert.Equal(0, (int)Post("/api/myGDEX/CreateOrder", new { Token = Token(), wayBills = new[] { new { Id = a }, new { Id = b } } })["code"]);
            var waybills = new[] { new { TrackNO = TrackNo(a, "myGDEX") }, new { TrackNO = TrackNo(b, "myGDEX") } };
            // By default, the labels for both track numbers come back in msg as one two-page PDF.
            Assert.Equal(2, Pages((string)Post("/api/myGDEX/GetSmallLabelFile", new { Token = Token(), wayBills = waybills })["msg"]));
            // With MethodTypeName "single", msg holds one path per track number, separated by
            // commas, each a one-page PDF.
            string[] singles = ((string)Post("/api/myGDEX/GetSmallLabelFile", new { Token = Token(), wayBills = waybills, MethodTypeName = "single" })["msg"]).Split(',');
            Assert.Equal(new[] { 1, 1 }, singles.Select(Pages));
            Assert.Equal(waybills[0].TrackNO, (string)Post("/api/myGDEX/QueryRoutesBatch", new { Token = Token(), TrackNO = waybills[0].TrackNO })["data"]["TrackNO"]);
            // Creating an order again for a waybill already pushed gives code 1.
            Assert.Equal(1, (int)Post("/api/myGDEX/CreateOrder", new { Token = Token(), wayBills = new[] { new { Id = a } } })["code"]);
        }
    }
}
