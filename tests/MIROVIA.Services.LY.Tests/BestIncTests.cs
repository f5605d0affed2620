using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class BestIncTests
    {
        private static string U(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert, args).Rows[0][0]);

        [Fact]
        public void OpenGroupsAreListedWithTheirMembers()
        {
            string open = U("PT"), closed = U("PT");
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'Wei') returning 1*FID", U("C"));
            long g1 = Id("insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FCUTOFFTIME) values(@p0,now()+interval '1 day') returning 1*FID", open);
            long g2 = Id("insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FSTATUS) values(@p0,1) returning 1*FID", closed);
            Sql("insert into T_SAL_GROUPCUSTOMER(FGROUPID,FCUSTOMERID) values(@p0,@p2),(@p0,@p2+100000),(@p1,@p2)", (int)g1, (int)g2, (int)customer);
            JArray rows = (JArray)Post("/api/WelmeVia/PingTu", new { })["data"];
            Assert.Equal("Wei|2", string.Join(",", rows.Where(r => (string)r["GroupNumber"] == open && (long)r["CustomerId"] == customer).Select(r => r["CustomerName"] + "|" + r["MemberCount"])));
            Assert.DoesNotContain(rows, r => (string)r["GroupNumber"] == closed);
        }

        [Fact]
        public void TeachersInUseAreListed()
        {
            string a = U("T"), b = U("T");
            Sql("insert into T_BD_TEACH(Name,ForbidStatus) values(@p0,0),(@p1,1)", a, b);
            JArray rows = (JArray)Post("/api/WelmeVia/QueryTeach", new { Token = Token() })["data"];
            Assert.True(rows.Any(r => (string)r["Name"] == a) && !rows.Any(r => (string)r["Name"] == b));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WelmeVia/QueryTeach", new { Token = "bad" })["msg"]);
        }

        [Fact]
        public void ACustomersWeChatQrCodeNamesTheCustomer()
        {
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'Q') returning 1*FID", U("C"));
            JObject code = Post("/api/WelmeVia/GetWxQRCode", new { Token = Token(), CustomerId = customer.ToString() });
            Assert.Equal(customer.ToString(), (string)code["data"]["CustomerId"]);
            Assert.StartsWith("http://weixin.qq.com/q/", (string)code["data"]["Url"]);
            Assert.Contains("客户不存在", (string)Post("/api/WelmeVia/GetWxQRCode", new { Token = Token(), CustomerId = "-5" })["msg"]);
        }
    }
}
