/*
 * Tests warehouse maintenance through its API: two warehouses sharing a unique name prefix are
 * added and found by name. One is changed and the other forbidden, and then both are deleted in
 * one batch.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WarehouseTests
    {
        [Fact]
        public void WarehousesAreAddedModifiedForbiddenAndDeleted()
        {
            string name = "WH" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, (int)Post("/api/Warehouse/AddWarehouse", new { Token = Token(), Number = "W1", Name = name })["code"]);
            // The name of the second warehouse starts with the first one's name, so the name query
            // returns both. That suggests Name is matched as a prefix or substring, not exactly.
            Post("/api/Warehouse/AddWarehouse", new { Token = Token(), Number = "W2", Name = name + "B" });
            JArray found = (JArray)Post("/api/Warehouse/QueryWarehouse", new { Token = Token(), Name = name })["data"];
            long a = (long)found.Single(w => (string)w["Number"] == "W1")["Id"], b = (long)found.Single(w => (string)w["Number"] == "W2")["Id"];

            Post("/api/Warehouse/ModifyWarehouse", new { Token = Token(), Id = a, Number = "W1", Name = name, Address = "Klang" });
            Assert.Equal(0, (int)Post("/api/Warehouse/ForbiddenWarehouse", new { Token = Token(), Ids = b.ToString(), ForbidStatus = 1 })["code"]);
            found = (JArray)Post("/api/Warehouse/QueryWarehouse", new { Token = Token(), Name = name })["data"];
            Assert.Equal("Klang", (string)found.Single(w => (long)w["Id"] == a)["Address"]);
            // A forbidden warehouse still appears in QueryWarehouse, with ForbidStatus 1.
            Assert.Equal(1, (int)found.Single(w => (long)w["Id"] == b)["ForbidStatus"]);

            // The ids string mixes a bare id with a single-quoted one, and both are deleted.
            Assert.Equal(0, (int)Post("/api/Warehouse/BacthDelWarehouse", new { Token = Token(), ids = a + ",'" + b + "'" })["code"]);
            Assert.Empty((JArray)Post("/api/Warehouse/QueryWarehouse", new { Token = Token(), Name = name })["data"]);
            // An ids value with no usable id gives code 1.
            Assert.Equal(1, (int)Post("/api/Warehouse/BacthDelWarehouse", new { Token = Token(), ids = "x" })["code"]);
        }
    }
}
