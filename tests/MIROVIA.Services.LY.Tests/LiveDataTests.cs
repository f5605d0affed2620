/*
 * Adds a live-data row through the API, raises its used capacity, and checks the derived residual
 * capacity and warning ratio. It then checks that the GET views present the same row. Each GET
 * view is passed its own action name as Token, and any other value is refused with the session
 * message.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// The dashboard: sailing dates and warehouse capacity by department and channel, and its open GET views.
    /// </summary>
    public class LiveDataTests
    {
        private static JObject Get(string path)
        {
            // The body is parsed as JSON whatever the HTTP status.
            return JObject.Parse(Send(HttpMethod.Get, path, null).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void DashboardRowsAreKeptAndShown()
        {
            // The tag makes the channel and department names unique, so each Single below finds
            // only this test's row.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            Assert.Equal("新增成功！", (string)Post("/api/LiveData/AddLiveData", new { Token = Token(), DepartmenName = "D" + tag, ChannelName = "CH" + tag, SailingDate = "2026-05-06", TotalCapacity = 200, UsedCapacity = 50 })["msg"]);
            // The add call only returns a message, so the new row's Id is read from the table by
            // its unique channel name.
            long id = Convert.ToInt64(Sql("select Id from T_BD_LIVEDATA where ChannelName=@p0", "CH" + tag).Rows[0][0]);
            // Only UsedCapacity is sent, moving it from 50 to 130 while the total stays 200.
            Assert.Equal("修改成功！", (string)Post("/api/LiveData/ModifyLiveData", new { Token = Token(), Id = id, UsedCapacity = 130 })["msg"]);

            JObject row = (JObject)Post("/api/LiveData/QueryLiveData", new { Token = Token(), ChannelName = "CH" + tag })["data"].Single();
            // Residual capacity is 200 − 130 = 70, and EarlyWarning is 130 / 200 = 0.65.
            Assert.Equal(70m, (decimal)row["ResidualCapacity"]);
            Assert.Equal(0.65m, decimal.Parse((string)row["EarlyWarning"]));

            JToken table = Get("/api/LiveData/QueryLiveDataTable?Token=QueryLiveDataTable")["data"].Single(r => (string)r["ChannelName"] == "CH" + tag);
            // The table view shows the same ratio as "65%" and the sailing date 2026-05-06 as
            // "05-06".
            Assert.Equal("65%", (string)table["EarlyWarning"]);
            Assert.Equal("05-06", (string)table["SailingDate"]);
            // With Type=到仓 the block's value is the used capacity, 130. Without Type, the next
            // line expects the residual, 70.
            JToken block = Get("/api/LiveData/QueryLiveDataTotalbyChannel?Token=QueryLiveDataTotalbyChannel&Type=到仓")["data"].Single(b => (string)b["prefixText"] == "CH" + tag);
            Assert.Equal(130m, decimal.Parse((string)block["value"]));
            Assert.Equal(70m, decimal.Parse((string)Get("/api/LiveData/QueryLiveDataTotalbyChannel?Token=QueryLiveDataTotalbyChannel")["data"].Single(b => (string)b["prefixText"] == "CH" + tag)["value"]));
            // The bullet view filters by department and gives the warning percent "65" as measures
            // and the channel as title.
            JToken bullet = Get("/api/LiveData/QueryLiveDatabullet?Token=QueryLiveDatabullet&DepartmenName=D" + tag)["data"].Single();
            Assert.Equal(new[] { "65", "CH" + tag }, new[] { (string)bullet["measures"], (string)bullet["title"] });
        }

        [Fact]
        public void ViewsWithoutTheirNameAndEditsWithoutTokenAreRefused()
        {
            // Token "x" is not the action's own name, so every view must refuse it.
            foreach (string path in new[] { "QueryLiveDataTable?Token=x", "QueryLiveDataTotalbyChannel?Token=x", "QueryLiveDatabullet?Token=x&DepartmenName=D" })
            {
                Assert.Equal("身份识别错误，请重新登录！", (string)Get("/api/LiveData/" + path)["msg"]);
            }
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/LiveData/AddLiveData", new { Token = "x", ChannelName = "C" })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/LiveData/QueryLiveData", new { Token = "x" })["msg"]);
        }
    }
}
