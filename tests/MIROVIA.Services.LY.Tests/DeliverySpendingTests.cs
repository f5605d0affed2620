/*
 * Drives the delivery-spending API end to end through the shared Post and Token helpers. It adds a
 * May and a June spending for a fresh driver, then isolates the May one with an end-date filter.
 * It modifies that spending, forbids it and finally deletes it, checking after each step through
 * the list or by-id queries.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class DeliverySpendingTests
    {
        [Fact]
        public void SpendingsAreRecordedModifiedForbiddenAndDeleted()
        {
            // A driver name unique to each run keeps the list queries from matching rows left by
            // earlier runs, so Single and the count of 1 below hold.
            string driver = "DR" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, (int)Post("/api/DeliverySpending/AddDeliverySpending", new { Token = Token(), SpendingDate = "2024-05-01", DriverName = driver, Amount = 12.5m })["code"]);
            Post("/api/DeliverySpending/AddDeliverySpending", new { Token = Token(), SpendingDate = "2024-06-01", DriverName = driver, Amount = 30m });
            // EndDate 2024-05-31 leaves out the June spending, so exactly one row comes back;
            // Single throws if both get through.
            JArray may = (JArray)Post("/api/DeliverySpending/QueryDeliverySpendingInfoList", new { Token = Token(), DriverName = driver, EndDate = "2024-05-31" })["data"];
            long id = (long)may.Single()["Id"];

            Post("/api/DeliverySpending/ModifyDeliverySpending", new { Token = Token(), Id = id, SpendingDate = "2024-05-02", DriverName = driver, Amount = 20m, Remarks = "fuel" });
            JToken one = Post("/api/DeliverySpending/QueryDeliverySpendingById", new { Token = Token(), Id = id })["data"];
            // The modify call replaced amount 12.5 with 20 and moved the date by one day.
            Assert.Equal(20m, (decimal)one["Amount"]);
            Assert.StartsWith("2024-05-02", (string)one["SpendingDate"]);

            Post("/api/DeliverySpending/ForbiddenDeliverySpending", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            // After the May spending is forbidden, the ForbidStatus 0 filter still counts 1: the
            // June spending, which was never forbidden.
            JObject active = Post("/api/DeliverySpending/QueryDeliverySpendingInfoList", new { Token = Token(), DriverName = driver, ForbidStatus = 0, page = 1, limit = 10 });
            Assert.Equal(1, (int)active["count"]);
            Assert.Equal(0, (int)Post("/api/DeliverySpending/DeleteDeliverySpending", new { Token = Token(), Id = id })["code"]);
            // Once the row is deleted, the by-id query answers with JSON null data rather than an
            // error code.
            Assert.Equal(JTokenType.Null, Post("/api/DeliverySpending/QueryDeliverySpendingById", new { Token = Token(), Id = id })["data"].Type);
        }
    }
}
