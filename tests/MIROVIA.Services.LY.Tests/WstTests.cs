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
        private static string U(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert, args).Rows[0][0]);

        /// <summary>
        /// The stand-ins' address, from the running program's Web.config.
        /// </summary>
        internal static string Stubs => Regex.Match(File.ReadAllText(Path.Combine(AppRoot, "Web.config")), "http://127.0.0.1:\\d+").Value;

        [Fact]
        public void WaybillsArePushedToDongMaOnceAndListedWithTheirNumbers()
        {
            string number = U("WS"), bad = U("WS");
            long id = Id("insert into T_SAL_WAYBILL(FNUMBER,FConsignees,FTEL,FAddress,FQTY,FSALERID) values(@p0,'Ali','601','Jalan 1',2,900007) returning 1*FID", number);
            long noAddress = Id("insert into T_SAL_WAYBILL(FNUMBER,FConsignees) values(@p0,'Bo') returning 1*FID", bad);
            JObject push = Post("/api/Wst/WstWayBillPush", new { Token = Token(), WayBillIds = new[] { id, noAddress } });
            Assert.Equal("2|1|1", push["data"]["requestCount"] + "|" + push["data"]["successCount"] + "|" + push["data"]["failCount"]);
            Assert.Contains(bad, (string)push["data"]["failMsg"]);

            JObject list = Post("/api/Wst/QueryWstWayBill", new { Token = Token(postName: "销售", userId: 900007), Number = number, IsPush = "1" });
            string track = Sql("select FWSTTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)id).Rows[0][0].ToString();
            Assert.Equal(number + "|" + track, list["data"].Single()["Number"] + "|" + list["data"].Single()["WstTrackNo"]);
            Assert.Empty(Post("/api/Wst/QueryWstWayBill", new { Token = Token(postName: "销售", userId: 900008), Number = number })["data"]);
            Assert.Contains("已推送", (string)Post("/api/Wst/WstWayBillPush", new { Token = Token(), WayBillIds = new[] { id } })["data"]["failMsg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Wst/WstWayBillPush", new { Token = "bad", WayBillIds = new[] { id } })["msg"]);
        }

        [Fact]
        public void CustomersArePushedByIdAndTheTimerWorkPushesTheRestOnce()
        {
            string a = U("C"), b = U("C");
            long idA = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL) values(@p0,'A','1') returning 1*FID", a);
            Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL) values(@p0,'B','2') returning 1*FID", b);
            JObject push = Post("/api/Wst/WstCustomerPush", new { Token = Token(), CustomerIds = new[] { idA } });
            Assert.Equal("1|1|0", push["data"]["requestCount"] + "|" + push["data"]["successCount"] + "|" + push["data"]["failCount"]);

            // Wst/Test runs the DongMaPush_Customer timer's work: every customer not pushed yet
            JArray pushed = (JArray)Post("/api/Wst/Test", new { Token = Token() })["data"]["SuccessNumber"];
            Assert.True(pushed.Any(x => (string)x == b) && !pushed.Any(x => (string)x == a));
            Assert.DoesNotContain(b, Post("/api/Wst/Test", new { Token = Token() })["data"]["SuccessNumber"].Select(x => (string)x));
        }
    }
}
