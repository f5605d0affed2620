/*
 * Runs JunChuan, K5 and YTOExpress, which share one route shape, through listing, batch push,
 * labels and tracking. Waybills are linked to a channel supplier whose FNUMBER is the carrier
 * name. Each test seeds a shared waybill-number prefix so that a Number search finds only its own
 * rows. Further tests cover refused pushes, Tdboms printing by waybill number with no token,
 * Teexpress orders held in T_SAL_DIPAIORDER, and YellowDuck partner actions that each write a
 * tracking number with its own prefix.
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
    public class JunChuanK5CarrierTests
    {
        /// <summary>
        /// "CB" plus ten hex characters. The value serves as a search prefix shared by a test's
        /// waybills and as a unique tail on each waybill number.
        /// </summary>
        private static string No() => "CB" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// " returning FID" is appended here, so sql must be a bare insert. The first column of the
        /// first row is returned as a long.
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);

        /// <summary>
        /// 承运商 carrier 的运单，运单号以 prefix 开头
        /// </summary>
        private static long WayBill(string carrier, string prefix, string address = "1 Main St", int saler = 0) =>
            Id(@"insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FSALERID,FQTY,FWEIGHT,FConsignees,FTEL,FAddress)
 values(@p0,(select FID from T_BD_CHANNEL_SUPPLIER where FNUMBER=@p1 limit 1),@p3,2,10,'Ann','555',@p2)", prefix + No(), carrier, address, saler);

        private static void Supplier(string carrier)
        {
            // The row is inserted only when no supplier has that FNUMBER yet, so repeated calls
            // leave a single row for the WayBill subquery to find.
            Sql("insert into T_BD_CHANNEL_SUPPLIER(FNUMBER,FNAME) select @p0,@p0 where not exists(select 1 from T_BD_CHANNEL_SUPPLIER where FNUMBER=@p0)", carrier);
        }

        /// <summary>
        /// 导出目录下的标签 PDF，每票一页
        /// </summary>
        private static void AssertPdf(JToken url, int pages)
        {
            // The label path must be relative and start with "Files/", and it is resolved against
            // AppRoot.
            Assert.StartsWith("Files/", (string)url);
            string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(AppRoot, (string)url)));
            Assert.StartsWith("%PDF", pdf);
            // The lookahead (?!s) keeps "/Type /Pages" out of the count, so the count equals the
            // number of page objects.
            Assert.Equal(pages, Regex.Matches(pdf, @"/Type\s*/Page\b(?!s)").Count);
        }

        [Theory]
        [InlineData("JunChuan", "JunChuanWayBills", "JunChuanPrint", "test")]
        [InlineData("K5", "K5WayBills", "K5Print", "test")]
        [InlineData("YTOExpress", "YTOExpressWayBills", "GetYTOExpressLabelFile", null)]
        public void WaybillsAreListedPushedLabelledAndTracked(string carrier, string listName, string print, string track)
        {
            // The supplier must exist before WayBill runs, or its subquery leaves the waybill
            // without a channel supplier.
            Supplier(carrier);
            string p = No();
            // a and b share prefix p with this carrier. other shares the prefix but belongs to
            // Tdboms, so it must be left out of this carrier's list.
            long a = WayBill(carrier, p), b = WayBill(carrier, p, saler: 4343), other = WayBill("Tdboms", p);
            JObject list = Post("/api/" + carrier + "/QueryWayBillFrom" + carrier, new { Token = Token(), Number = p, page = 1, limit = 1 });
            // With limit 1, count is still 2, so count is the total number of matches rather than
            // the page size. The one row on page 1 is b, the later inserted.
            Assert.Equal(2, (int)list["count"]);
            Assert.Equal(b, (long)list["data"].Single()["Id"]);
            // A token for salesman 4343 sees only b, the waybill inserted with that saler.
            Assert.Equal(b, (long)Post("/api/" + carrier + "/QueryWayBillFrom" + carrier, new { Token = Token(4343, "销售"), Number = p })["data"].Single()["Id"]);
            // 推单：承运商的跟踪号写回运单
            JObject push = Post("/api/" + carrier + "/BatchCreateOrder", new JObject { ["Token"] = Token(), [listName] = new JArray(new JObject { ["Id"] = a }, new JObject { ["Id"] = b }) });
            Assert.Equal(0, (int)push["code"]);
            // The FISPUSH=1 condition means Rows[0] only exists if the push flagged the waybill as
            // pushed.
            string trackNo = (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0 and FISPUSH=1", a).Rows[0][0];
            Assert.Equal(trackNo, (string)Post("/api/" + carrier + "/QueryWayBillFrom" + carrier, new { Token = Token(), Id = a })["data"].Single()["TrackNo"]);
            // 标签：两票的 PDF
            JObject label = Post("/api/" + carrier + "/" + print, new { Token = Token(), Ids = a + "," + b });
            Assert.Equal(0, (int)label["code"]);
            AssertPdf(label["data"], 2);
            if (track != null)
            {
                // Carriers with a track action are posted "{}", after which T_SAL_WAYBILL_T must
                // hold "Order received" for waybill a.
                Assert.True(Send(HttpMethod.Post, "/api/" + carrier + "/" + track, "{}").IsSuccessStatusCode);
                Assert.Equal("Order received", Sql("select FTRACKNAME from T_SAL_WAYBILL_T where FWAYBILLID=@p0", a).Rows[0][0]);
            }
            else
            {
                // YTOExpress has no track action in the data rows, so only its GET Test action is
                // checked.
                Assert.True(Send(HttpMethod.Get, "/api/" + carrier + "/Test", null).IsSuccessStatusCode);
            }
        }

        [Fact]
        public void RefusalsAreCountedAndUnpushedWaybillsGetNoLabel()
        {
            Supplier("K5");
            string p = No();
            // noAddress has an empty address, making it the one the carrier refuses.
            long good = WayBill("K5", p), noAddress = WayBill("K5", p, address: "");
            JObject push = Post("/api/K5/BatchCreateOrder", new { Token = Token(), K5WayBills = new[] { new { Id = good }, new { Id = noAddress } } });
            // A partial failure gives code 1 with succ and err counts. The message names the
            // refused waybill's id followed by '异常', and that waybill's FTRACKNO stays null.
            Assert.Equal(1, (int)push["code"]);
            Assert.Equal(1, (int)push["data"]["succ"]);
            Assert.Equal(1, (int)push["data"]["err"]);
            Assert.Contains(noAddress + "异常", (string)push["msg"]);
            Assert.Equal(DBNull.Value, Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", noAddress).Rows[0][0]);
            // 再推同一票：承运商拒收
            Assert.Contains("order already received", (string)Post("/api/K5/BatchCreateOrder", new { Token = Token(), K5WayBills = new[] { new { Id = good } } })["msg"]);
            // One unpushed id in the list is enough for the print to answer '未推送'.
            Assert.Contains("未推送", (string)Post("/api/K5/K5Print", new { Token = Token(), Ids = good + "," + noAddress })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/JunChuan/BatchCreateOrder", new { Token = "bad", JunChuanWayBills = new object[0] })["msg"]);
        }

        [Fact]
        public void TdbomsPushesAndPrintsByWaybillNumberWithoutToken()
        {
            Supplier("Tdboms");
            string p = No();
            long a = WayBill("Tdboms", p);
            // Tdboms uses the same list shape, but its push key below is spelled tdbomsWayBills
            // with a lower-case t.
            Assert.Equal(a, (long)Post("/api/Tdboms/QueryWayBillFromTdboms", new { Token = Token(), Number = p })["data"].Single()["Id"]);
            Assert.Equal(0, (int)Post("/api/Tdboms/BatchCreateOrder", new { Token = Token(), tdbomsWayBills = new[] { new { Id = a } } })["code"]);
            string number = (string)Sql("select FNUMBER from T_SAL_WAYBILL where FID=@p0", a).Rows[0][0];
            // TdbomsPrint takes the waybill's FNUMBER as CustNumer and is posted with no token; an
            // empty number gives '订单号码是有误'.
            JObject label = Post("/api/Tdboms/TdbomsPrint", new { CustNumer = number });
            Assert.Equal(0, (int)label["code"]);
            AssertPdf(label["data"], 1);
            Assert.Equal("订单号码是有误", (string)Post("/api/Tdboms/TdbomsPrint", new { CustNumer = "" })["msg"]);
        }

        [Fact]
        public void TeexpressOrdersAreListedAndPlaced()
        {
            string n = No();
            // Teexpress reads T_SAL_DIPAIORDER, whose key column is Id rather than FID, so the
            // generic Id helper is not used.
            long id = Convert.ToInt64(Sql("insert into T_SAL_DIPAIORDER(Number,Consignees,Tel,Address,Qty,Weight) values(@p0,'Bo','777','2 High St',1,3) returning Id", n).Rows[0][0]);
            Assert.Equal(id, (long)Post("/api/Teexpress/QueryDiPaiOrderFromTeexpress", new { Token = Token(), Number = n })["data"].Single()["Id"]);
            // The second id is 100000 past a freshly inserted one. It is expected not to exist,
            // giving one success and '地派单不存在' in the message.
            JObject push = Post("/api/Teexpress/BatchCreateOrder", new { Token = Token(), TeexpressOrders = new[] { new { Id = id }, new { Id = id + 100000 } } });
            Assert.Equal(1, (int)push["data"]["succ"]);
            Assert.Contains("地派单不存在", (string)push["msg"]);
            Assert.StartsWith("TEE", (string)Sql("select TrackNo from T_SAL_DIPAIORDER where Id=@p0", id).Rows[0][0]);
        }

        [Fact]
        public void YellowDuckAndItsPartnersTakeOrders()
        {
            Supplier("YellowDuck");
            string p = No();
            // actions and prefixes are paired by index: each waybill is pushed through one action,
            // and its FTRACKNO must start with the matching prefix.
            string[] actions = { "BatchCreateOrder", "TianHuiBatchCreateOrder", "TaiQiBatchCreateOrder", "FuKaLeBatchCreateOrder", "SanSeBatchCreateOrder", "YuanFengBatchCreateOrder" };
            string[] prefixes = { "YEL", "TIA", "TAI", "FUK", "SAN", "YUA" };
            for (int i = 0; i < actions.Length; i++)
            {
                long w = WayBill("YellowDuck", p);
                Assert.Equal(0, (int)Post("/api/YellowDuck/" + actions[i], new { Token = Token(), yellowDuckWayBills = new[] { new { Id = w } } })["code"]);
                Assert.StartsWith(prefixes[i], (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0]);
            }
            // All six waybills share prefix p; with limit 2 the count is still 6, the total across
            // pages.
            Assert.Equal(6, (int)Post("/api/YellowDuck/QueryWayBillFromYellowDuck", new { Token = Token(), Number = p, page = 1, limit = 2 })["count"]);
        }
    }
}
