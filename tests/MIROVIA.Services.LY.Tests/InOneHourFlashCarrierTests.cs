/*
 * Drives several carrier integrations end to end. Helpers insert waybills, read back the tracking
 * number written after a push, fetch the first page of a list endpoint, and count pages in a
 * returned label PDF. A push is expected to write the same tracking number to
 * T_SAL_WAYBILL_CARRIER and to the waybill's FTRACKNO, and TrackNo checks both. The tests cover a
 * single push, print and repeat for InOneHour, and a FlashExpress batch with one refused address.
 * Two carrier pairs are run through a shared theory each: one pair prints from a returned URL and
 * the other saves files under Files/Export. The last test covers salesman filtering and token
 * refusal.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class InOneHourFlashCarrierTests
    {
        /// <summary>
        /// The number gets eight hex characters from a GUID so reruns do not collide. Consignee,
        /// phone, goods, quantity 2 and weight 3.5 are fixed. Tests pass "" or " " as the address
        /// to make a carrier refuse the waybill, and saler sets whose list the waybill shows up in.
        /// </summary>
        private static long WayBill(string number, string address = "9 Quay St", int saler = 0)
        {
            return Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FTEL,FAddress,FGOODSNAME,FQTY,FWEIGHT,FSALERID) values(@p0,'Ann','555',@p1,'Toys',2,3.5,@p2) returning FID",
                number + Guid.NewGuid().ToString("N").Substring(0, 8), address, saler).Rows[0][0]);
        }

        private static string TrackNo(long id, string carrier)
        {
            // The id is cast to int for the parameter. The join also reads the waybill's own
            // FTRACKNO, so one assertion checks both copies of the tracking number.
            var rows = Sql("select c.TrackNo,w.FTRACKNO from T_SAL_WAYBILL_CARRIER c join T_SAL_WAYBILL w on w.FID=c.WayBillId where c.WayBillId=@p0 and c.Carrier=@p1", (int)id, carrier).Rows;
            // Exactly one carrier row is required per waybill and carrier, so a push that stored
            // two rows fails here.
            Assert.Equal(1, rows.Count);
            Assert.Equal(rows[0][0], rows[0][1]);
            return (string)rows[0][0];
        }

        private static int Pages(byte[] file)
        {
            // Reading the bytes as ASCII is enough to find the PDF header and the page-object
            // markers.
            string pdf = Encoding.ASCII.GetString(file);
            Assert.StartsWith("%PDF", pdf);
            // After "Page", \b needs a non-word character, so "/Type /Pages" for the page tree is
            // not counted. The result is the number of page objects, one per label.
            return Regex.Matches(pdf, @"/Type\s*/Page\b").Count;
        }

        /// <summary>
        /// The URLs returned by the print endpoints are relative, hence the leading "/".
        /// </summary>
        private static int Pages(string url) => Pages(Send(HttpMethod.Get, "/" + url, null).Content.ReadAsByteArrayAsync().Result);

        private static JArray List(string path, string token = null)
        {
            // Only the first page of up to 50 rows is read, and the token defaults to Token() when
            // none is passed.
            return (JArray)Post(path, new { Token = token ?? Token(), page = 1, limit = 50 })["data"];
        }

        [Fact]
        public void InOneHourPushListsAndPrintsTheCarriersLabel()
        {
            long w = WayBill("IOH");
            Assert.Equal(0, (int)Post("/api/InOneHour/InOneHourPush", new { Token = Token(), Id = w })["code"]);
            string trackNo = TrackNo(w, "InOneHour");
            Assert.Contains(List("/api/InOneHour/QueryWayBillInfo"), x => (long)x["Id"] == w && (string)x["TrackNO"] == trackNo);
            // InOneHourPrint returns the label URL under data.Url, and the label for one waybill
            // must be a one-page PDF.
            JObject print = Post("/api/InOneHour/InOneHourPrint", new { Token = Token(), Id = w });
            Assert.Equal(1, Pages((string)print["data"]["Url"]));

            // Pushing the same waybill a second time is refused, with "order already received" in
            // the message.
            JObject refused = Post("/api/InOneHour/InOneHourPush", new { Token = Token(), Id = w });
            Assert.Contains("order already received", (string)refused["msg"]);
        }

        [Fact]
        public void FlashExpressOrdersListLabelsAndTracks()
        {
            // b has an empty address, so the batch reports code 1 with one success and the address
            // error, and no carrier row is stored for b.
            long a = WayBill("FL"), b = WayBill("FL", "");
            JObject batch = Post("/api/FlashExpress/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = a }, new { Id = b } } });
            Assert.Equal(1, (int)batch["code"]);
            Assert.Equal(1, (int)batch["data"]["success"]);
            Assert.Contains("receiver address are required", (string)batch["msg"]);
            string trackNo = TrackNo(a, "FlashExpress");
            Assert.Empty(Sql("select 1 from T_SAL_WAYBILL_CARRIER where WayBillId=@p0", (int)b).Rows);
            Assert.Single(List("/api/FlashExpress/QueryWayBillToFlashExpress").Where(x => (long)x["Id"] == a));

            // GetSmallLabelFile returns the label URL in msg, not in data.
            JObject label = Post("/api/FlashExpress/GetSmallLabelFile", new { Token = Token(), TrackNO = trackNo });
            Assert.Equal(1, Pages((string)label["msg"]));
            JObject routes = Post("/api/FlashExpress/QueryRoutesBatch", new { Token = Token(), TrackNO = trackNo });
            Assert.Equal("Order received", (string)routes["data"][0]["status"]);
            // A tracking number the carrier does not know gives code 1.
            Assert.Equal(1, (int)Post("/api/FlashExpress/QueryRoutesBatch", new { Token = Token(), TrackNO = "NOPE" + a })["code"]);

            // The single-order CreateOrder is expected to store the carrier row just as the batch
            // call does.
            long c = WayBill("FL");
            Assert.Equal(0, (int)Post("/api/FlashExpress/CreateOrder", new { Token = Token(), Id = c })["code"]);
            TrackNo(c, "FlashExpress");
        }

        [Theory]
        [InlineData("Bsdexp", "BsdexpWayBills", "BsdexpPrint")]
        [InlineData("Badatong", "BadatongWayBills", "BadatongPrint")]
        public void LabelCarriersPushListAndPrintAPdf(string carrier, string list, string print)
        {
            long a = WayBill(carrier), b = WayBill(carrier);
            // The body key that holds the waybills differs per carrier, so it is passed in as
            // list.
            JObject body = new JObject { ["Token"] = Token(), [list] = new JArray(new JObject { ["Id"] = a }, new JObject { ["Id"] = b }) };
            Post("/api/" + carrier + "/BatchCreateOrder", body);
            TrackNo(a, carrier);
            TrackNo(b, carrier);
            // The list route is always "QueryWayBillFrom" plus the carrier name. Both pushed
            // waybills must appear on the first page.
            Assert.Equal(2, List("/api/" + carrier + "/QueryWayBillFrom" + carrier).Count(x => (long)x["Id"] == a || (long)x["Id"] == b));
            // ids is a comma-joined list, and the PDF returned in data must have one page per
            // waybill, here 2.
            JObject answer = Post("/api/" + carrier + "/" + print, new { Token = Token(), ids = a + "," + b });
            Assert.Equal(2, Pages((string)answer["data"]));

            // Printing a waybill that was never pushed gives code 1 and a message containing
            // '未推送'.
            JObject never = Post("/api/" + carrier + "/" + print, new { Token = Token(), Id = WayBill(carrier) });
            Assert.Equal(1, (int)never["code"]);
            Assert.Contains("未推送", (string)never["msg"]);
        }

        [Theory]
        [InlineData("Comone", "ComoneWayBills", "ComonePrint")]
        [InlineData("Itdida", "ItdidaWayBills", "ItdidaPrint")]
        public void DownloadCarriersSaveTheLabelUnderTheExportFolder(string carrier, string list, string print)
        {
            // b's address is a single space, which these carriers refuse just like an empty one.
            // The batch reports code 1 with '部分不符合推送条件' and only a is stored and listed.
            long a = WayBill(carrier), b = WayBill(carrier, " ");
            JObject body = new JObject { ["Token"] = Token(), [list] = new JArray(new JObject { ["Id"] = a }, new JObject { ["Id"] = b }) };
            JObject batch = Post("/api/" + carrier + "/BatchCreateOrder", body);
            Assert.Equal(1, (int)batch["code"]);
            Assert.Contains("部分不符合推送条件", (string)batch["msg"]);
            TrackNo(a, carrier);
            Assert.Single(List("/api/" + carrier + "/QueryWayBillFrom" + carrier).Where(x => (long)x["Id"] == a || (long)x["Id"] == b));

            JObject answer = Post("/api/" + carrier + "/" + print, new { Token = Token(), Id = a });
            Assert.Equal(0, (int)answer["code"]);
            // msg carries just the file name, and data is that name under the backslash path
            // Files\Export\.
            Assert.Equal(@"Files\Export\" + (string)answer["msg"], (string)answer["data"]);
            // The file is read from disk under AppRoot/Files/Export, and a single waybill's label
            // must be one page.
            Assert.Equal(1, Pages(File.ReadAllBytes(Path.Combine(AppRoot, "Files", "Export", (string)answer["msg"]))));
        }

        [Fact]
        public void SalesmenListOnlyTheirOwnWayBillsAndTokensAreRequired()
        {
            // Two waybills belong to two different salesman ids and are pushed with the default
            // token. A token for 900123 must then list only that salesman's waybill.
            long mine = WayBill("SM", saler: 900123), other = WayBill("SM", saler: 900124);
            JObject body = new JObject { ["Token"] = Token(), ["ComoneWayBills"] = new JArray(new JObject { ["Id"] = mine }, new JObject { ["Id"] = other }) };
            Assert.Equal(0, (int)Post("/api/Comone/BatchCreateOrder", body)["code"]);
            JArray seen = List("/api/Comone/QueryWayBillFromComone", Token(900123, "销售员"));
            Assert.Contains(seen, x => (long)x["Id"] == mine);
            Assert.DoesNotContain(seen, x => (long)x["Id"] == other);

            // Each of these four endpoints must answer a "bad" token with the session error
            // message before doing any work.
            foreach (string path in new[] { "/api/InOneHour/QueryWayBillInfo", "/api/FlashExpress/CreateOrder", "/api/Bsdexp/BsdexpPrint", "/api/Itdida/BatchCreateOrder" })
            {
                Assert.Equal("身份识别错误，请重新登录！", (string)Post(path, new { Token = "bad" })["msg"]);
            }
        }
    }
}
