/*
 * Tests the vehicle usage records through their API: a use is added, found by its unique plate,
 * changed, forbidden and deleted, and the list and single-record queries are checked after each
 * step.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class VehicleUsageTests
    {
        [Fact]
        public void VehicleUsesAreRecordedModifiedForbiddenAndDeleted()
        {
            string plate = "WXY" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(0, (int)Post("/api/VehicleUsage/AddVehicleUsage", new { Token = Token(), VehicleNo = plate, DriverName = "Ali", UseDate = "2024-05-01", Mileage = 80 })["code"]);
            // The query by the random plate must return exactly one row. Its Id is read as long
            // and used for every later call.
            long id = (long)((JArray)Post("/api/VehicleUsage/QueryVehicleUsageInfoList", new { Token = Token(), VehicleNo = plate })["data"]).Single()["Id"];

            Post("/api/VehicleUsage/ModifyVehicleUsage", new { Token = Token(), Id = id, VehicleNo = plate, DriverName = "Abu", UseDate = "2024-05-03", Mileage = 95.5, Purpose = "port" });
            JToken one = Post("/api/VehicleUsage/QueryVehicleUsageById", new { Token = Token(), Id = id })["data"];
            Assert.Equal("Abu", (string)one["DriverName"]);
            // A fractional mileage of 95.5 is read back as the exact decimal 95.5.
            Assert.Equal(95.5m, (decimal)one["Mileage"]);

            Post("/api/VehicleUsage/ForbiddenVehicleUsage", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            // Filtering on ForbidStatus 0 hides the forbidden record. After the delete, even the
            // unfiltered query by plate finds nothing.
            Assert.Empty((JArray)Post("/api/VehicleUsage/QueryVehicleUsageInfoList", new { Token = Token(), VehicleNo = plate, ForbidStatus = 0 })["data"]);
            Assert.Equal(0, (int)Post("/api/VehicleUsage/DeleteVehicleUsage", new { Token = Token(), Id = id })["code"]);
            Assert.Empty((JArray)Post("/api/VehicleUsage/QueryVehicleUsageInfoList", new { Token = Token(), VehicleNo = plate })["data"]);
        }
    }
}
