/*
 * Covers several customer-facing services through the API. Member cards are created, edited,
 * granted twice to one customer and then disabled. Activities and service links are kept, and
 * offline messages are recorded and answered. WhatsApp push rows are handed out one at a time and
 * have their results written back. Marketing messages are pushed by SMS and email. The WhatsApp
 * and marketing tests read back stored rows with SQL, and the marketing test also reads sent
 * messages from the address in WstTests.Stubs.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class MemberCardTests
    {
        /// <summary>
        /// The number gets ten hex characters from a GUID so it stays unique; the phone is supplied
        /// by the caller, and the new FID is returned as an int.
        /// </summary>
        private static int Customer(string tel)
        {
            string number = "MC" + Guid.NewGuid().ToString("N").Substring(0, 10);
            return Convert.ToInt32(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL) values(@p0,'Card customer',@p1) returning FID", number, tel).Rows[0][0]);
        }

        [Fact]
        public void MemberCardsAreKeptAndGivenToCustomers()
        {
            string number = "CARD" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The card starts at discount 90 for 3 months and is then changed to 85 for 6 months,
            // so the grants below follow the changed values.
            Assert.Equal(0, (int)Post("/api/MemberCardInfo/AddMemberCard", new { Token = Token(), Number = number, Name = "Gold", Discount = 90, ValidMonths = 3 })["code"]);
            long id = (long)((JArray)Post("/api/MemberCardInfo/QueryMemberCard", new { Token = Token(), Number = number })["data"]).Single()["Id"];
            Assert.Equal(0, (int)Post("/api/MemberCardInfo/ModifyMemberCard", new { Token = Token(), Id = id, Number = number, Name = "Gold+", Discount = 85, ValidMonths = 6 })["code"]);
            int customer = Customer("139");
            Assert.Equal(0, (int)Post("/api/MemberCardInfo/GiveMemberCard", new { Token = Token(), CustomerId = customer, MemberCardId = id })["code"]);
            // The same card is granted twice to the same customer and both grants succeed.
            Assert.Equal(0, (int)Post("/api/MemberCardInfo/GiveMemberCard", new { Token = Token(), CustomerId = customer, MemberCardId = id })["code"]);
            JArray cards = (JArray)Post("/api/MemberCardInfo/QueryMemberCardbyCustomer", new { Token = Token(), CustomerId = customer })["data"];
            Assert.Equal(2, cards.Count);
            Assert.Equal("Gold+", (string)cards[0]["MemberCardName"]);
            // cards[0] is the later grant: it begins where the first ends, and it ends 6 + 6 = 12
            // months from today.
            Assert.Equal(DateTime.Parse((string)cards[1]["EndDate"]), DateTime.Parse((string)cards[0]["BegDate"]));
            Assert.Equal(DateTime.Today.AddMonths(12), DateTime.Parse((string)cards[0]["EndDate"]).Date);
            // Despite two grants, CustomerCount is 1, so it counts customers rather than grants.
            Assert.Equal(1, (int)((JArray)Post("/api/MemberCardInfo/QueryMemberCard", new { Token = Token(), Number = number })["data"]).Single()["CustomerCount"]);

            // Ids is a string and ForbidStatus 1 disables the card. A disabled card drops out of
            // QueryMemberCard and can no longer be granted.
            Assert.Equal(0, (int)Post("/api/MemberCardInfo/ForbiddenMemberCard", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 })["code"]);
            Assert.Empty((JArray)Post("/api/MemberCardInfo/QueryMemberCard", new { Token = Token(), Number = number })["data"]);
            Assert.Contains("会员卡不存在或已禁用", (string)Post("/api/MemberCardInfo/GiveMemberCard", new { Token = Token(), CustomerId = customer, MemberCardId = id })["msg"]);
            // A token for staff 900001 with post '销售' must be refused card creation with a
            // permission message.
            Assert.Contains("没有新增会员卡的权限", (string)Post("/api/MemberCardInfo/AddMemberCard", new { Token = Token(900001, "销售"), Number = "x" })["msg"]);
        }

        [Fact]
        public void ActivitiesAndServiceLinksAreKept()
        {
            string title = "ACT" + Guid.NewGuid().ToString("N");
            // ServiceLinkType is set to the unique title, so QueryServiceLinksByType below finds
            // only this activity's link.
            Assert.Equal(0, (int)Post("/api/Activity/AddActivity", new { Token = Token(), Title = title, Content = "spring sale", LinkUrl = "https://example.com/" + title, ServiceLinkType = title })["code"]);
            // QueryActivity and QueryActivityNoToken are posted with no token and still return
            // data.
            long id = (long)((JArray)Post("/api/Activity/QueryActivity", new { Title = title })["data"]).Single()["Id"];
            Assert.Equal(0, (int)Post("/api/Activity/ModifyActivity", new { Token = Token(), Id = id, Title = title, Content = "summer sale", LinkUrl = "https://example.com/x", ServiceLinkType = title })["code"]);
            Assert.Equal("summer sale", (string)((JArray)Post("/api/Activity/QueryActivityNoToken", new { Title = title })["data"]).Single()["Content"]);
            Assert.Equal("https://example.com/x", (string)((JArray)Post("/api/Activity/QueryServiceLinksByType", new { Token = Token(), ServiceLinkType = title })["data"]).Single()["LinkUrl"]);
            // A delete without Id is refused, and only the later delete with the Id removes the
            // row.
            Assert.Contains("需要指定删除记录的ID", (string)Post("/api/Activity/DeleteActivity", new { Token = Token() })["msg"]);
            Assert.Equal(0, (int)Post("/api/Activity/DeleteActivity", new { Token = Token(), Id = id })["code"]);
            Assert.Empty((JArray)Post("/api/Activity/QueryActivity", new { Title = title })["data"]);
        }

        [Fact]
        public void OfflineMessagesAreRecordedAndAnswered()
        {
            string openId = "OID" + Guid.NewGuid().ToString("N");
            // The message is posted with no token; time is Unix seconds.
            Assert.Equal(0, (int)Post("/api/OfflinePushMessage/AddOfflinePushMessage", new { openid = openId, nick_name = "Ann", content = "where is my parcel", time = 1700000000 })["code"]);
            JToken message = ((JArray)Post("/api/OfflinePushMessage/QueryOfflinePushMessage", new { Token = Token(), OpenId = openId })["data"]).Single();
            Assert.Equal("where is my parcel", (string)message["Content"]);
            // PushDate is expected to be the epoch converted to local time plus those seconds, and
            // only the year is compared.
            Assert.Equal(new DateTime(1970, 1, 1).ToLocalTime().AddSeconds(1700000000).Year, DateTime.Parse((string)message["PushDate"]).Year);
            Assert.Equal(0, (int)Post("/api/OfflinePushMessage/ModifyOfflinePushMessage", new { Token = Token(), Id = (long)message["Id"], Status = "已处理", Reply = "on its way" })["code"]);
            // Filtering by the new status returns the row with its reply, which shows the modify
            // stored both fields.
            Assert.Equal("on its way", (string)((JArray)Post("/api/OfflinePushMessage/QueryOfflinePushMessage", new { Token = Token(), OpenId = openId, Status = "已处理" })["data"]).Single()["Reply"]);
            // A bad token gives code 1 on the query.
            Assert.Equal(1, (int)Post("/api/OfflinePushMessage/QueryOfflinePushMessage", new { Token = "bad", OpenId = openId })["code"]);
        }

        [Fact]
        public void WhatsAppMessagesAreHandedOutOnceAndTheirResultRecorded()
        {
            // The phone comes from the clock so each run uses a new number, and rows are later
            // read back by it.
            string phone = "+86" + DateTime.Now.Ticks % 1000000000;
            // Every row still '待推送' is marked '成功' first, so the two rows inserted next are the
            // only ones waiting to be handed out.
            Sql("update T_BD_WHATSAPPPUSH set Status='成功' where Status='待推送'");
            int first = Convert.ToInt32(Sql("insert into T_BD_WHATSAPPPUSH(PushPhone,Message) values(@p0,'arrived') returning Id", phone).Rows[0][0]);
            int second = Convert.ToInt32(Sql("insert into T_BD_WHATSAPPPUSH(PushPhone,Message) values(@p0,'signed') returning Id", phone).Rows[0][0]);
            JToken got = Post("/api/WhatsAppPush/WhatsAppGetPushMsg", new { Token = Token() })["data"];
            // Rows are handed out in Id order, one per call; the third call finds nothing left and
            // returns code 1.
            Assert.Equal(first, (int)got["Id"]);
            Assert.Equal(phone, (string)got["PushPhone"]);
            Assert.Equal(second, (int)Post("/api/WhatsAppPush/WhatsAppGetPushMsg", new { Token = Token() })["data"]["Id"]);
            Assert.Equal(1, (int)Post("/api/WhatsAppPush/WhatsAppGetPushMsg", new { Token = Token() })["code"]);
            // The row Id travels in the query string, while the failure reason travels in the
            // body.
            Assert.Equal(0, (int)Post("/api/WhatsAppPush/WhatsAppPushiFail?Id=" + first, new { Token = Token(), FailReason = "not on WhatsApp" })["code"]);
            Assert.Equal(0, (int)Post("/api/WhatsAppPush/WhatsAppPushiSuccess?Id=" + second, new { Token = Token() })["code"]);
            // Each row reads as Status, a space, then FailReason. The success row has no reason,
            // so coalesce leaves it ending in a bare space.
            Assert.Equal("失败 not on WhatsApp,成功 ", string.Join(",", Sql("select Status||' '||coalesce(FailReason,'') from T_BD_WHATSAPPPUSH where PushPhone=@p0 order by Id", phone).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
        }

        /// <summary>
        /// Fetches the messages recorded for one phone or email address as a JSON array whose items
        /// have kind and content.
        /// </summary>
        private static JArray Sent(string to) => JArray.Parse(new System.Net.Http.HttpClient().GetStringAsync(WstTests.Stubs + "/message/sent?to=" + Uri.EscapeDataString(to)).Result);

        [Fact]
        public void MarketingMessagesArePushedToTheChosenCustomers()
        {
            // Phone numbers come from the clock, so the keyword search below matches only this
            // test's customer.
            string tel = "137" + DateTime.Now.Ticks % 100000000, tel2 = "138" + DateTime.Now.Ticks % 100000000;
            int customer = Customer(tel), second = Customer(tel2);
            // Each email is built from the customer's own FNUMBER, which is read back next for the
            // recipient list.
            Sql("update T_BD_CUSTOMER set FEMAIL=FNUMBER||'@mail.test' where FID in (@p0,@p1)", customer, second);
            string[] numbers = new[] { customer, second }.Select(c => (string)Sql("select FNUMBER from T_BD_CUSTOMER where FID=@p0", c).Rows[0][0]).ToArray();
            Assert.Equal(customer, (int)((JArray)Post("/api/MerchandiseCat/MerchandiseCatGetCustomerList", new { Token = Token(), Keywords = tel })["data"]).Single()["Id"]);
            string title = "MK" + Guid.NewGuid().ToString("N");
            // PushType '短信,邮件' asks for SMS and email, and recipients are customer numbers joined
            // by commas with a trailing comma.
            Assert.Equal(0, (int)Post("/api/MerchandiseCat/Add", new { Token = Token(), Title = title, Content = "20% off", PushType = "短信,邮件", MASSDISTRIBUTIONOBJECT = string.Join(",", numbers) + "," })["code"]);
            long id = (long)((JArray)Post("/api/MerchandiseCat/QueryList", new { Token = Token(), Title = title })["data"]).Single()["Id"];
            Assert.Equal(0, (int)Post("/api/MerchandiseCat/Push_LY", new { Token = Token(), Id = id })["code"]);
            // Each address gets exactly one message. The expected order follows the query order:
            // both phones first, then both emails.
            Assert.Equal(new[] { "sms:20% off", "sms:20% off", "email:20% off", "email:20% off" },
                new[] { tel, tel2 }.Concat(numbers.Select(n => n + "@mail.test")).SelectMany(to => Sent(to).Select(m => m["kind"] + ":" + m["content"])));
            Assert.Equal(0, (int)Post("/api/MerchandiseCat/Push", new { Token = Token(), Id = id })["code"]);
            // Push is expected to set SendStatus to '已推送'.
            Assert.Equal("已推送", (string)((JArray)Post("/api/MerchandiseCat/QueryList", new { Token = Token(), Title = title })["data"]).Single()["SendStatus"]);

            // Both updates run in one call: the first customer's phone becomes invalid and the
            // second customer's email is cleared.
            Sql("update T_BD_CUSTOMER set FTEL='not-a-phone' where FID=@p0; update T_BD_CUSTOMER set FEMAIL=null where FID=@p1", customer, second);
            JObject failed = Post("/api/MerchandiseCat/Push_LY", new { Token = Token(), Id = id });
            // The failed push gives code 1. The message names each customer's number with its own
            // error, and the SMS error is also stored in the record's FRESULT.
            Assert.Equal(1, (int)failed["code"]);
            Assert.Contains(numbers[0] + " invalid sms request to 'not-a-phone'", (string)failed["msg"]);
            Assert.Contains(numbers[1] + " 邮箱为空", (string)failed["msg"]);
            Assert.Contains("not-a-phone", (string)Sql("select FRESULT from T_BD_MERCHANDISECATMSGPUSH where FID=@p0", id).Rows[0][0]);
            Assert.Equal(0, (int)Post("/api/MerchandiseCat/Delete", new { Token = Token(), Id = id })["code"]);
            Assert.Empty((JArray)Post("/api/MerchandiseCat/QueryList", new { Token = Token(), Title = title })["data"]);
        }
    }
}
