/*
 * Checks the endpoints that push waybills and customers to an outside carrier, mail pushed
 * waybills, list one channel supplier's waybills for a salesman, run timer jobs on demand, read
 * amounts aloud in Malay and send queued WeChat messages. Rows are seeded through Sql with numbers
 * from Unique, and the API is called with Post. Results are then checked both in the responses and
 * in the database columns the endpoints write. Sent mail is read back through Mails from the HTTP
 * service whose address Stubs reads from the program's Web.config. Several tests call a trigger
 * endpoint twice to show that the second run skips what the first one already handled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WstTests
    {
        /// <summary>
        /// Returns the prefix plus the first 10 hex characters of a new GUID in upper case (for
        /// example "WS" + "3F2A9C0D1B"), so seeded numbers differ between runs.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Runs an insert and reads the first column of its first row as a long. The inserts below
        /// fill that column with their returning clause.
        /// </summary>
        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert, args).Rows[0][0]);

        /// <summary>
        /// The stand-ins' address, from the running program's Web.config.
        /// </summary>
        internal static string Stubs => Regex.Match(File.ReadAllText(Path.Combine(AppRoot, "Web.config")), "http://127.0.0.1:\\d+").Value;

        [Fact]
        public void WaybillsArePushedToDongMaOnceAndListedWithTheirNumbers()
        {
            string number = Unique("WS"), bad = Unique("WS");
            // This waybill has consignee, phone, address, quantity and salesman 900007. The second
            // waybill has only a consignee. Pushing both ids therefore gives 2 requested, 1
            // succeeded and 1 failed, and the failure text names the bad number.
            long id = Id("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FTEL,FAddress,FQTY,FSALERID) values(@p0,'Ali','601','Jalan 1',2,900007) returning 1*FID", number);
            long noAddress = Id("insert into T_SAL_WAYBILL(FNUMBER,FConsignees) values(@p0,'Bo') returning 1*FID", bad);
            JObject push = Post("/api/Wst/WstWayBillPush", new { Token = Token(), WayBillIds = new[] { id, noAddress } });
            Assert.Equal("2|1|1", push["data"]["requestCount"] + "|" + push["data"]["successCount"] + "|" + push["data"]["failCount"]);
            Assert.Contains(bad, (string)push["data"]["failMsg"]);

            // The list is filtered by salesman. A sales-post token for user 900007 sees the
            // waybill with the tracking number the push wrote to FWSTTRACKNO, while user 900008
            // gets nothing for the same number.
            JObject list = Post("/api/Wst/QueryWstWayBill", new { Token = Token(postName: "销售", userId: 900007), Number = number, IsPush = "1" });
            string track = Sql("select FWSTTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)id).Rows[0][0].ToString();
            Assert.Equal(number + "|" + track, list["data"].Single()["Number"] + "|" + list["data"].Single()["WstTrackNo"]);
            Assert.Empty(Post("/api/Wst/QueryWstWayBill", new { Token = Token(postName: "销售", userId: 900008), Number = number })["data"]);
            // Pushing the same id again is reported in failMsg as already pushed, so each waybill
            // goes out once.
            Assert.Contains("已推送", (string)Post("/api/Wst/WstWayBillPush", new { Token = Token(), WayBillIds = new[] { id } })["data"]["failMsg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Wst/WstWayBillPush", new { Token = "bad", WayBillIds = new[] { id } })["msg"]);
        }

        [Fact]
        public void CustomersArePushedByIdAndTheTimerWorkPushesTheRestOnce()
        {
            string a = Unique("C"), b = Unique("C");
            // Two customers are seeded, and only A is pushed by id, which leaves B for the timer
            // job.
            long idA = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL) values(@p0,'A','1') returning 1*FID", a);
            Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL) values(@p0,'B','2') returning 1*FID", b);
            JObject push = Post("/api/Wst/WstCustomerPush", new { Token = Token(), CustomerIds = new[] { idA } });
            Assert.Equal("1|1|0", push["data"]["requestCount"] + "|" + push["data"]["successCount"] + "|" + push["data"]["failCount"]);

            // Wst/Test runs the DongMaPush_Customer timer's work: every customer not pushed yet
            JArray pushed = (JArray)Post("/api/Wst/Test", new { Token = Token() })["data"]["SuccessNumber"];
            // The first run must include B and leave out A, which was already pushed by id. The
            // second run must leave out B, so each customer is sent once.
            Assert.True(pushed.Any(x => (string)x == b) && !pushed.Any(x => (string)x == a));
            Assert.DoesNotContain(b, Post("/api/Wst/Test", new { Token = Token() })["data"]["SuccessNumber"].Select(x => (string)x));
        }

        /// <summary>
        /// Fetches the messages held for one recipient as a JSON array whose entries carry a text
        /// field. The address is escaped for the query string, and the call blocks on Result.
        /// </summary>
        private static JArray Mails(string to)
        {
            using (HttpClient client = new HttpClient())
            {
                return JArray.Parse(client.GetStringAsync(Stubs + "/mail/messages?to=" + Uri.EscapeDataString(to)).Result);
            }
        }

        /// <summary>
        /// Returns the lowest FID among channel suppliers with the given number. If no supplier
        /// matches, Rows[0] is out of range and the lookup throws.
        /// </summary>
        private static long Supplier(string number) => Convert.ToInt64(Sql("select FID from T_BD_CHANNEL_SUPPLIER where FNUMBER=@p0 order by FID limit 1", number).Rows[0][0]);

        [Fact]
        public void PushedWaybillsAreMailedToDongMaOnce()
        {
            string number = Unique("WS");
            // FWSTTRACKNO is set to "T" plus the number, so the waybill counts as pushed. For
            // example, "WS3F2A9C0D1B" gets "TWS3F2A9C0D1B", and the mail line is expected as the
            // number, a space, then the tracking number.
            long id = Id("insert into T_SAL_WAYBILL(FNUMBER,FWSTTRACKNO) values(@p0,'T'||@p0) returning 1*FID", number);
            // ZalreRo/TestPushEmail runs the DongMaSendEmail timer's work
            Post("/api/ZalreRo/TestPushEmail", new { Token = Token() });
            // The newest mail to that address must contain the line, and FWSTEMAILDATE must be
            // filled once the waybill is mailed.
            Assert.Contains(number + " T" + number, (string)Mails("dongma@mirovia.local").Last()["text"]);
            Assert.NotEqual(DBNull.Value, Sql("select FWSTEMAILDATE from T_SAL_WAYBILL where FID=@p0", (int)id).Rows[0][0]);
            // A second run must not mail the waybill again: only one message to that address may
            // mention the number.
            Post("/api/ZalreRo/TestPushEmail", new { Token = Token() });
            Assert.Single(Mails("dongma@mirovia.local").Where(m => ((string)m["text"]).Contains(number)));
        }

        [Fact]
        public void MailIsSentToTheAddressWithItsContent()
        {
            // A fresh lower-case recipient keeps this test's messages apart from every other
            // test's mail.
            string to = Unique("m").ToLower() + "@example.com";
            JObject sent = Post("/api/ZalreRo/SendEmailMessage", new { Token = Token(), Number = "WB1", Email = to, Title = "到货通知", Content = "您的包裹已到" });
            Assert.Equal("邮件发送成功！", (string)sent["msg"]);
            string text = (string)Mails(to).Single()["text"];
            Assert.True(text.Contains("到货通知") && text.Contains("您的包裹已到"), text);
            // A request without Content is refused with the empty-content message. The address
            // "nobody" gives a reply starting with the send-failure text.
            Assert.Equal("邮件内容不能为空！", (string)Post("/api/ZalreRo/SendEmailMessage", new { Token = Token(), Email = to })["msg"]);
            Assert.StartsWith("邮件发送失败", (string)Post("/api/ZalreRo/SendEmailMessage", new { Token = Token(), Email = "nobody", Content = "x" })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/ZalreRo/SendEmailMessage", new { Token = "bad", Email = to, Content = "x" })["msg"]);
        }

        [Fact]
        public void ZalreRoListsItsChannelsWaybillsForTheSalesman()
        {
            string a = Unique("ZR"), b = Unique("ZR");
            // Seeds a under the supplier for salesman 900011, b under the same supplier for
            // salesman 900012, and a+"X" with no supplier for salesman 900011.
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FSALERID) values(@p0,@p2,900011),(@p1,@p2,900012),(@p0||'X',null,900011)", a, b, Supplier("ZalreRo"));
            // Salesman 900011 sees only a, with count 1. a+"X" is not returned, and b stays hidden
            // because it belongs to another salesman.
            JObject list = Post("/api/ZalreRo/QueryWayBillFromZalreRo", new { Token = Token(postName: "销售", userId: 900011), Number = a, page = 1, limit = 10 });
            Assert.Equal(a + "|1", list["data"].Single()["Number"] + "|" + list["count"]);
            Assert.Empty(Post("/api/ZalreRo/QueryWayBillFromZalreRo", new { Token = Token(postName: "销售", userId: 900011), Number = b })["data"]);
        }

        [Fact]
        public void TheYcTimerWorkPushesAfulogisticsWaybillsOnce()
        {
            string a = Unique("AF"), b = Unique("AF");
            // ok has a consignee and an address under the supplier used by that timer job.
            // noAddress has neither, so it must stay without a tracking number.
            long ok = Id("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FConsignees,FAddress) values(@p0,@p1,'Ali','Jalan 2') returning 1*FID", a, Supplier("Afulogistics_YC"));
            long noAddress = Id("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID) values(@p0,@p1) returning 1*FID", b, Supplier("Afulogistics_YC"));
            // ZalreRo/YCPush_Test runs the AfulogisticsWork_YC_New timer's work
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/ZalreRo/YCPush_Test", new { })["msg"]);
            // FTRACKNO is still null after the refused call, so the call without a Token did no
            // work.
            Assert.Equal(DBNull.Value, Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)ok).Rows[0][0]);
            Post("/api/ZalreRo/YCPush_Test", new { Token = Token() });
            string track = Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)ok).Rows[0][0].ToString();
            // One run writes a tracking number starting with "AFU" to the waybill that has an
            // address.
            Assert.StartsWith("AFU", track);
            Assert.Equal(DBNull.Value, Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)noAddress).Rows[0][0]);
            // A second run leaves the tracking number unchanged, so each waybill is pushed once.
            Post("/api/ZalreRo/YCPush_Test", new { Token = Token() });
            Assert.Equal(track, Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)ok).Rows[0][0].ToString());
        }

        [Fact]
        public void AmountsAreReadInMalay()
        {
            // 1234.5 becomes the currency word, then thousand, hundreds, tens and units, then "dan
            // sen lima puluh", so the single decimal digit 5 counts as 50 sen. 2000011 becomes two
            // million plus eleven, with the empty thousands group skipped.
            Assert.Equal("ringgit seribu dua ratus tiga puluh empat dan sen lima puluh", (string)Post("/api/ZalreRo/TestTranslate?number=1234.5", new { })["data"]);
            Assert.Equal("ringgit dua juta sebelas", (string)Post("/api/ZalreRo/TestTranslate?number=2000011", new { })["data"]);
        }

        [Fact]
        public void QueuedWeChatMessagesAreSentOnceAndARefusalDoesNotStopTheQueue()
        {
            string order = Unique("WB");
            // Queues three messages for one order: x9 and o123 with one status and o124 with
            // another. x9 is the open id the WeChat service refuses.
            Sql("insert into T_BD_APPLETMESSAGE(OpenId,OrderId,Status,TemplateId,OperationDate) values('x9',@p0,'已到港','tpl',now()),('o123',@p0,'已到港','tpl',now()),('o124',@p0,'已清关','tpl',now())", order);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/ZalreRo/TestPush", new { OrderId = order })["msg"]);
            // TestPush sends two messages and TestPush2 then sends none, so the first run handles
            // every row even though x9 is refused.
            Assert.Equal(2, (int)Post("/api/ZalreRo/TestPush", new { Token = Token(), OrderId = order })["data"]);
            Assert.Equal(0, (int)Post("/api/ZalreRo/TestPush2", new { Token = Token(), OrderId = order })["data"]);
            // IsSend ends at 1 for the two rows that were sent and at 2 for the refused one, and
            // the refusal is logged with its open id.
            Assert.Equal("x9:2,o123:1,o124:1", string.Join(",", Sql("select OpenId||':'||IsSend from T_BD_APPLETMESSAGE where OrderId=@p0 order by Id", order).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Contains("被微信拒收：微信接口错误：user refuse to accept the msg: x9", Log());
        }
    }
}
