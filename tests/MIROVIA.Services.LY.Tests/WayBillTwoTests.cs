/*
 * Exercises the waybill intercept endpoints end to end against the database. Waybills are inserted
 * directly through Sql. They are intercepted through InsertInterceptWaybill, then read back,
 * changed, annotated and deleted through the HTTP API. NewWayBill and Intercepted are the shared
 * helpers, and every waybill number is fresh so repeated runs don't collide in the shared tables.
 * The first test follows one pair of records through their whole life, and each step reads what
 * the previous one wrote, so the order matters. The second test covers batch failure counts and
 * messages, and shows that a waybill can be intercepted again once its intercept has moved to
 * status 1.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillTwoTests
    {
        /// <summary>
        /// Builds a number from "IC" plus the first 12 hex characters of a new GUID (for example
        /// "IC3f2a9c0d1b7e"), inserts a waybill with only that number, and returns it for
        /// interception.
        /// </summary>
        private static string NewWayBill()
        {
            string number = "IC" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Sql("insert into T_SAL_WAYBILL(FNUMBER) values(@p0)", number);
            return number;
        }

        /// <summary>
        /// Queries intercept records for one waybill number and returns the data array. Callers
        /// expect one entry per intercept, and an empty array once the records are deleted.
        /// </summary>
        private static JArray Intercepted(string number)
        {
            return (JArray)Post("/api/WayBillTwo/QueryInterceptWaybill", new { Token = Token(), WayBillNumber = number })["data"];
        }

        [Fact]
        public void InterceptedWaybillsAreRecordedShownChangedAndDeleted()
        {
            string n1 = NewWayBill(), n2 = NewWayBill();
            // Two numbers joined by a newline go in as one batch, and the second test does the
            // same with commas. The image URLs are stored as one comma-separated string.
            Assert.Equal("成功", (string)Post("/api/WayBillTwo/InsertInterceptWaybill", new { Token = Token(), WayBillNumber = n1 + "\n" + n2, Reason = "地址错误", ImageUrl = "http://oss/a.jpg,http://oss/b.jpg" })["data"]);
            JObject first = (JObject)Intercepted(n1).Single();
            // A new intercept keeps the reason exactly as sent and starts at status 0.
            Assert.Equal("地址错误|0", first["Reason"] + "|" + first["Status"]);
            long id = (long)first["Id"], id2 = (long)Intercepted(n2).Single()["Id"];

            // Without a Token the call is refused with the sign-in message even though the Id
            // exists.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBillTwo/SeeImage", new { Id = id })["msg"]);
            JObject image = Post("/api/WayBillTwo/SeeImage", new { Token = Token(), Id = id });
            // SeeImage returns the stored URLs as an Images array, so joining them with commas
            // must give back the original ImageUrl string.
            Assert.Equal(n1 + ":http://oss/a.jpg,http://oss/b.jpg", image["data"]["WayBillNumber"] + ":" + string.Join(",", image["data"]["Images"]));

            Assert.Equal("成功", (string)Post("/api/WayBillTwo/ModifyInterceptWaybill", new { Token = Token(), Id = id, Status = 1 })["msg"]);
            // Ids takes a comma-separated list, so this single call sets the remark on both
            // records.
            Assert.Equal("成功", (string)Post("/api/WayBillTwo/UpdateWaybillRemark", new { Token = Token(), Ids = id + "," + id2, Remark = "已联系客户" })["msg"]);
            first = (JObject)Intercepted(n1).Single();
            Assert.Equal("地址错误|1|已联系客户", first["Reason"] + "|" + first["Status"] + "|" + first["Remark"]);
            // id is now at status 1, so a status-0 query for this reason must still return id2 on
            // page 1 with limit 1. The next assertion checks that id drops out of status 0.
            JObject paged = Post("/api/WayBillTwo/QueryInterceptWaybill", new { Token = Token(), Reason = "地址错误", Status = 0, page = 1, limit = 1 });
            Assert.Contains(id2, paged["data"].Select(r => (long)r["Id"]));
            Assert.DoesNotContain(id, Post("/api/WayBillTwo/QueryInterceptWaybill", new { Token = Token(), Status = 0 })["data"].Select(r => (long)r["Id"]));

            Assert.Equal("成功", (string)Post("/api/WayBillTwo/DeletInterceptWaybill", new { Token = Token(), Ids = id + "," + id2 })["msg"]);
            Assert.Empty(Intercepted(n1));
            // Deleting id a second time, after the row is gone, answers code 0 with the failure
            // text instead of success.
            JObject again = Post("/api/WayBillTwo/DeletInterceptWaybill", new { Token = Token(), Ids = id.ToString() });
            Assert.Equal("0:失败", again["code"] + ":" + again["msg"]);
        }

        [Fact]
        public void WaybillsMissingOrAlreadyInterceptedAreCountedAsFailures()
        {
            // missing gets a "NONE" prefix and is never inserted, so the endpoint cannot find any
            // waybill with that number.
            string n1 = NewWayBill(), n2 = NewWayBill(), missing = "NONE" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, (int)Post("/api/WayBillTwo/InsertInterceptWaybill", new { Token = Token(), WayBillNumber = n1 })["code"]);
            // n1 was intercepted by the call above, so of the three comma-separated numbers only
            // n2 is accepted.
            JObject insert = Post("/api/WayBillTwo/InsertInterceptWaybill", new { Token = Token(), WayBillNumber = string.Join(",", n1, n2, missing) });
            // The message gives the failure count first, then each failed number with its reason,
            // separated by semicolons in input order.
            Assert.Equal(string.Format("2条失败，详情：{0}：运单已在拦截中；{1}：运单不存在", n1, missing), (string)insert["msg"]);
            Assert.Single(Intercepted(n2));

            // Moving n1's intercept to status 1 lets the same waybill be intercepted again, which
            // leaves two records for n1.
            Assert.Equal(0, (int)Post("/api/WayBillTwo/ModifyInterceptWaybill", new { Token = Token(), Id = (long)Intercepted(n1).Single()["Id"], Status = 1 })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBillTwo/InsertInterceptWaybill", new { Token = Token(), WayBillNumber = n1 })["code"]);
            Assert.Equal(2, Intercepted(n1).Count);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBillTwo/InsertInterceptWaybill", new { Token = "bad", WayBillNumber = n1 })["msg"]);
            // An Id that matches no record answers code 1.
            Assert.Equal(1, (int)Post("/api/WayBillTwo/SeeImage", new { Token = Token(), Id = -1 })["code"]);
        }
    }
}
