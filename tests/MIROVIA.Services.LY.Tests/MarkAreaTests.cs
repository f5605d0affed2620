/*
 * Creates shipping-mark-to-area links singly and in batches under a GUID tag, then checks paging
 * counts, single and batch moves to a new area, and single and batch deletes. A second test checks
 * that a mark already linked to an area stops a batch add, and that deletes without ids are
 * refused with fixed messages.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class MarkAreaTests
    {
        [Fact]
        public void MarksAreLinkedToAreasOneByOneAndInBatches()
        {
            // The tag u keeps these marks and area codes apart from other tests' rows.
            string u = Guid.NewGuid().ToString("N").Substring(0, 10);
            Assert.Equal(0, (int)Post("/api/MarkArea/AddMarkArea", new { Token = Token(), ShippingMark = "A" + u, AreaCode = "X" + u })["code"]);
            // The batch add splits ShippingMark on the newline, giving two marks for the same
            // area.
            Assert.Equal(0, (int)Post("/api/MarkArea/BatchAddMarkArea", new { Token = Token(), ShippingMark = "B" + u + "\nC" + u, AreaCode = "X" + u })["code"]);
            JObject page = Post("/api/MarkArea/QueryMarkArea", new { Token = Token(), AreaCode = "X" + u, page = 1, limit = 2 });
            // With limit 2 the count is 3, so count is the total across pages, not the rows
            // returned.
            Assert.Equal(3, (int)page["count"]);
            JArray all = (JArray)Post("/api/MarkArea/QueryMarkArea", new { Token = Token(), AreaCode = "X" + u })["data"];
            // Without page and limit every row comes back, and A's Id is picked out by its exact
            // mark.
            long a = (long)all.Single(m => (string)m["ShippingMark"] == "A" + u)["Id"];

            Post("/api/MarkArea/ModifyMarkArea", new { Token = Token(), Id = a, ShippingMark = "A" + u, AreaCode = "Y" + u });
            // After the single modify, area Y holds only A.
            Assert.Equal(a, (long)((JArray)Post("/api/MarkArea/QueryMarkArea", new { Token = Token(), AreaCode = "Y" + u })["data"]).Single()["Id"]);
            long[] rest = all.Where(m => (long)m["Id"] != a).Select(m => (long)m["Id"]).ToArray();
            // The batch modify moves the other two ids, so area Y then holds all three marks.
            Post("/api/MarkArea/BatchModifyMarkArea", new { Token = Token(), Ids = rest, AreaCode = "Y" + u });
            Assert.Equal(3, ((JArray)Post("/api/MarkArea/QueryMarkArea", new { Token = Token(), AreaCode = "Y" + u })["data"]).Count);

            Assert.Equal(0, (int)Post("/api/MarkArea/BatchDeleteMarkArea", new { Token = Token(), Ids = rest })["code"]);
            Assert.Equal(0, (int)Post("/api/MarkArea/DeleteMarkArea", new { Token = Token(), Id = a })["code"]);
            // The final query uses the shared tag u and must come back empty after both deletes.
            Assert.Empty((JArray)Post("/api/MarkArea/QueryMarkArea", new { Token = Token(), ShippingMark = u })["data"]);
        }

        [Fact]
        public void AMarkHasOneAreaAndDeletesNeedIds()
        {
            string mark = "D" + Guid.NewGuid().ToString("N");
            // The mark is linked to area Q1 first, so a second link to Q2 must be refused.
            Post("/api/MarkArea/AddMarkArea", new { Token = Token(), ShippingMark = mark, AreaCode = "Q1" });
            // This batch separates its two marks with a comma. Because mark is already linked, the
            // call fails with a message starting '批量添加失败：唛头已关联库区', and mark still has a single
            // record.
            Assert.StartsWith("批量添加失败：唛头已关联库区", (string)Post("/api/MarkArea/BatchAddMarkArea", new { Token = Token(), ShippingMark = "N" + mark + "," + mark, AreaCode = "Q2" })["msg"]);
            Assert.Single((JArray)Post("/api/MarkArea/QueryMarkArea", new { Token = Token(), ShippingMark = mark })["data"]);
            // A delete with no Id and a batch delete with an empty Ids array are each refused with
            // their own fixed message.
            Assert.Equal("删除失败：需要指定删除记录的ID！！", (string)Post("/api/MarkArea/DeleteMarkArea", new { Token = Token() })["msg"]);
            Assert.Equal("批量删除失败：需要指定删除记录的ID！！", (string)Post("/api/MarkArea/BatchDeleteMarkArea", new { Token = Token(), Ids = new long[0] })["msg"]);
        }
    }
}
