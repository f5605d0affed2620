/*
 * Checks the repeated express number statistics query. It inserts delivery express rows whose
 * numbers share a random suffix, queries by that suffix, and expects only numbers with more than
 * one row, each with its row count. A bad token must be refused.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class StasticsTests
    {
        [Fact]
        public void QueryDoubleExpressCountsRepeatedNumbers()
        {
            string no = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Three rows hold the A number, two the B number and one the C number, so the expected
            // result has two entries, A:3 and B:2, and C is left out.
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0),(@p0),(@p0),(@p1),(@p1),(@p2)", "A" + no, "B" + no, "C" + no);
            JObject result = Post("/api/Stastics/QueryDoubleExpress", new { Token = Token(), ExpressNO = no, BegDate = DateTime.Today.ToString("yyyy-MM-dd"), page = 1, limit = 10 });
            Assert.Equal(0, (int)result["code"]);
            Assert.Equal(2, (int)result["count"]);
            Assert.Equal(new[] { "A" + no + ":3", "B" + no + ":2" }, result["data"].Select(d => (string)d["ExpressNO"] + ":" + (int)d["Num"]));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Stastics/QueryDoubleExpress", new { Token = "x" })["msg"]);
        }
    }
}
