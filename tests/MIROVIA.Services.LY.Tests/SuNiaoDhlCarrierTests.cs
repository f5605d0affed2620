/*
 * Drives the carrier push, listing, tracking and label endpoints for SuNiao, RTB, DHL, XZH,
 * Jygjexp and SF. Each test first creates waybills straight through SQL with the WayBill helper.
 * Next come the posts: an addressless or otherwise invalid waybill in the batch, then a normal
 * push, a second push or a print of an unpushed waybill, a query by waybill number and a label
 * request. Results are checked through the JSON replies and by reading columns such as FTRACKNO
 * back from the database. Label files are checked for a PDF header under AppRoot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class SuNiaoDhlCarrierTests
    {
        /// <summary>
        /// Appends ten upper-case hex characters of a new GUID, so numbers from repeated runs do
        /// not clash with rows already in the database.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>A waybill on a channel of the carrier, with one box; its id and number.</summary>
        private static Tuple<long, string> WayBill(string carrier, string address = "Jalan 7", int saler = 0, string account = null)
        {
            string number = Unique("WB");
            // Every call inserts its own channel supplier named after the carrier, so no two
            // waybills share a supplier row. The account is stored only when given, as the XZH
            // test does.
            long supplier = Convert.ToInt64(Sql("insert into T_BD_CHANNEL_SUPPLIER(FNAME,FSUPPLIERNAME,FACCOUNT) values(@p0,@p1,@p2) returning FID", carrier + "渠道", carrier, account).Rows[0][0]);
            // Fixed recipient, quantity 2, weight 5.5 and declared value 40. The print count
            // starts at 0, so the SF test can expect exactly 1 after one successful print.
            long id = Convert.ToInt64(Sql(@"insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FConsignees,FTEL,FAddress,FQTY,FWEIGHT,FGOODSNAME,FACTUALDECLAREDVALUE,FSALERID,FPRINTCOUNT)
                values(@p0,@p1,'Ana','0123',@p2,2,5.5,'Books',40,@p3,0) returning FID", number, supplier, address, saler).Rows[0][0]);
            // Adds one box, 10 by 20 by 30, whose weight equals the waybill's 5.5.
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FWEIGHT) values(@p0,10,20,30,5.5)", id);
            return Tuple.Create(id, number);
        }

        private static string TrackNo(long id) => Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0] as string;

        /// <summary>
        /// Turns backslashes into slashes before joining with AppRoot, so Windows-style relative
        /// paths in replies still resolve, then checks that the file starts with the ASCII bytes
        /// %PDF.
        /// </summary>
        private static void AssertPdf(string file) => Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(AppRoot, file.Replace('\\', '/')))));

        [Fact]
        public void SuNiaoOrdersArePushedListedTrackedAndPrinted()
        {
            var w = WayBill("速鸟", saler: 900101);
            var bare = WayBill("速鸟", address: "");
            // SuNiao rejects the whole batch when one waybill has no address, so the valid waybill
            // must still have no track number afterwards.
            JObject refused = Post("/api/SuNiao/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = w.Item1 }, new { Id = bare.Item1 } } });
            Assert.Contains("收件地址为空", (string)refused["msg"]);
            Assert.Null(TrackNo(w.Item1));

            JObject pushed = Post("/api/SuNiao/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = w.Item1 } } });
            Assert.Equal(0, (int)pushed["code"]);
            string track = TrackNo(w.Item1);
            Assert.Equal(track, (string)pushed["data"][0]);
            // A second push of an already pushed waybill must be refused with the 已推送 message.
            Assert.Contains("已推送", (string)Post("/api/SuNiao/BatchCreateOrder", new { Token = Token(), wayBills = new[] { new { Id = w.Item1 } } })["msg"]);

            // A salesperson token matching the waybill's saler 900101 sees the waybill, while
            // salesperson 900102 gets an empty list.
            JArray mine = (JArray)Post("/api/SuNiao/QueryWayBillFromSuNiao", new { Token = Token(900101, "销售"), Number = w.Item2 })["data"];
            Assert.Equal(track, (string)mine.Single()["TrackNo"]);
            Assert.Empty(Post("/api/SuNiao/QueryWayBillFromSuNiao", new { Token = Token(900102, "销售"), Number = w.Item2 })["data"]);

            Assert.Equal("Order received", (string)Post("/api/SuNiao/QueryOrderTracking", new { Token = Token(), TrackNO = track })["data"][0]["status"]);
            // Prefixing the track number with X gives a number the tracking lookup must not know.
            Assert.Contains("no such tracking number", (string)Post("/api/SuNiao/QueryOrderTracking", new { Token = Token(), TrackNO = "X" + track })["msg"]);

            JObject label = Post("/api/SuNiao/PackingPrint", new { Token = Token(), Id = w.Item1, TrackNO = track });
            // The reply carries only the file name, track plus .pdf, and the file itself is
            // expected under Files/ShippingLabel.
            Assert.Equal(track + ".pdf", (string)label["data"]["data"]);
            AssertPdf("Files/ShippingLabel/" + track + ".pdf");
        }

        [Fact]
        public void RtbAndDhlOrdersArePushedListedAndPrinted()
        {
            // The same steps run for both carriers, with route names built from the carrier name,
            // for example /api/RTB/RTBPrint.
            foreach (string carrier in new[] { "RTB", "DHL" })
            {
                var w = WayBill(carrier);
                var bare = WayBill(carrier, address: "");
                // Printing before any push must fail with the 未推送 message.
                Assert.Contains("未推送", (string)Post("/api/" + carrier + "/" + carrier + "Print", new { Token = Token(), Id = w.Item1 })["msg"]);

                // Unlike SuNiao, the mixed batch still pushes the valid waybill. It returns code 1
                // with the address error for the other one, which is why a track number is read
                // back next.
                JObject partly = Post("/api/" + carrier + "/BatchCreateOrder", new { Token = Token(), JunChuanWayBills = new[] { new { Id = w.Item1 }, new { Id = bare.Item1 } } });
                Assert.Equal(1, (int)partly["code"]);
                Assert.Contains("receiver address are required", (string)partly["msg"]);
                string track = TrackNo(w.Item1);
                // Both branches yield the carrier name itself, so the track number must start with
                // RTB or DHL.
                Assert.StartsWith(carrier == "RTB" ? "RTB" : "DHL", track);

                Assert.Equal(track, (string)Post("/api/" + carrier + "/QueryWayBill", new { Token = Token(), Number = w.Item2 })["data"].Single()["TrackNo"]);
                JObject label = Post("/api/" + carrier + "/" + carrier + "Print", new { Token = Token(), Id = w.Item1 });
                Assert.Equal(0, (int)label["code"]);
                AssertPdf((string)label["data"]);
            }

            // A fresh DHL waybill that was never pushed must still get a customs invoice PDF. A
            // waybill on an RTB channel is refused with 不是DHL渠道.
            var d = WayBill("DHL");
            JObject invoice = Post("/api/DHL/GetCustomsPrintInfo", new { Token = Token(), WaybillIds = new[] { d.Item1.ToString() } });
            AssertPdf((string)invoice["data"]);
            Assert.Contains("不是DHL渠道", (string)Post("/api/DHL/GetCustomsPrintInfo", new { Token = Token(), WaybillIds = new[] { WayBill("RTB").Item1.ToString() } })["msg"]);
        }

        [Fact]
        public void XzhShipmentsArePushedListedAndPrinted()
        {
            // The XZH supplier carries the account XZH-EXPRESS. The second waybill lacks an
            // address and, after the update below, also has quantity 0.
            var w = WayBill("新智慧", account: "XZH-EXPRESS");
            var bare = WayBill("新智慧", address: "");
            Sql("update T_SAL_WAYBILL set FQTY=0 where FID=@p0", bare.Item1);
            // Ids go as one comma-joined string. The reply counts one failure and names the bad
            // waybill's number with the quantity error rather than the address error.
            JObject pushed = Post("/api/XZH/Push", new { Token = Token(), ids = w.Item1 + "," + bare.Item1 });
            Assert.Contains("推送失败1条", (string)pushed["msg"]);
            Assert.Contains(bare.Item2 + "推送失败：运单件数QTY为0", (string)pushed["msg"]);
            // A successful push also sets the status to 已出货 and the complete flag to 1, joined
            // here as 已出货|1.
            Assert.Equal("已出货|1", string.Join("|", Sql("select FSTATUS,FISCOMPLETE from T_SAL_WAYBILL where FID=@p0", w.Item1).Rows[0].ItemArray));
            string track = TrackNo(w.Item1);
            Assert.StartsWith("XZH", track);

            Assert.Equal(track, (string)Post("/api/XZH/QueryWayBillFromXZH", new { Token = Token(), Number = w.Item2 })["data"].Single()["TrackNo"]);
            JObject label = Post("/api/XZH/printLabel", new { Token = Token(), ids = w.Item1.ToString() });
            // printLabel replies with an array of label paths, one for each id.
            AssertPdf((string)label["data"][0]);
            // Printing the waybill whose push failed returns code 1. An empty ids string yields
            // the nested 全部推送失败 message.
            Assert.Equal(1, (int)Post("/api/XZH/printLabel", new { Token = Token(), ids = bare.Item1.ToString() })["code"]);
            Assert.Equal("全部推送失败！原因：全部推送失败：请传入ids", (string)Post("/api/XZH/Push", new { Token = Token(), ids = "" })["msg"]);
        }

        [Fact]
        public void JygjexpOrdersArePushedListedPrintedAndTracked()
        {
            var w = WayBill("佳邮");
            // The first push succeeds and the second is refused as 已推送, the same rule as SuNiao.
            Assert.Equal(0, (int)Post("/api/Jygjexp/BatchCreateOrder", new { Token = Token(), JygjexpWayBills = new[] { new { Id = w.Item1 } } })["code"]);
            string track = TrackNo(w.Item1);
            Assert.Contains("已推送", (string)Post("/api/Jygjexp/BatchCreateOrder", new { Token = Token(), JygjexpWayBills = new[] { new { Id = w.Item1 } } })["msg"]);
            Assert.Equal(track, (string)Post("/api/Jygjexp/QueryWayBillFromJygjexp", new { Token = Token(), Number = w.Item2 })["data"].Single()["TrackNo"]);

            JObject label = Post("/api/Jygjexp/JygjexpPrint", new { Token = Token(), Id = w.Item1 });
            Assert.Equal(0, (int)label["code"]);
            AssertPdf((string)label["data"]);

            // The proof-of-delivery lookup by track number returns a status object. Prefixing NO
            // gives an unknown number that must produce an error.
            JObject pod = Post("/api/Jygjexp/GetOrderfindPod", new { Token = Token(), TrackNo = track });
            Assert.Equal("Order received", (string)pod["data"]["status"]);
            Assert.Contains("no such tracking number", (string)Post("/api/Jygjexp/GetOrderfindPod", new { Token = Token(), TrackNo = "NO" + track })["msg"]);
        }

        [Fact]
        public void SfOrdersArePushedListedAndPrinted()
        {
            var w = WayBill("顺丰");
            var bare = WayBill("顺丰", address: "");
            // Printing before pushing returns code 1, and the print count check at the end shows
            // this failed print is not counted.
            Assert.Equal(1, (int)Post("/api/SF/SF_SG_Print", new { Token = Token(), ids = w.Item1.ToString() })["code"]);

            JObject partly = Post("/api/SF/SF_SG_Push", new { Token = Token(), ids = w.Item1 + "," + bare.Item1 });
            Assert.Equal(1, (int)partly["code"]);
            // The error names the failed waybill by its database id, not by its number.
            Assert.Contains(bare.Item1 + "：reference and receiver address are required", (string)partly["msg"]);
            string track = TrackNo(w.Item1);
            Assert.Equal(track, (string)Post("/api/SF/QueryWayBillInfo", new { Token = Token(), Number = w.Item2 })["data"].Single()["TrackNo"]);

            JObject label = Post("/api/SF/SF_SG_Print", new { Token = Token(), ids = w.Item1.ToString() });
            AssertPdf((string)label["data"]);
            // The print count goes from its initial 0 to 1 after the single successful print.
            Assert.Equal(1, Sql("select FPRINTCOUNT from T_SAL_WAYBILL where FID=@p0", w.Item1).Rows[0][0]);
        }
    }
}
