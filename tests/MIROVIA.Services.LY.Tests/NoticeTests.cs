/*
 * Takes one notice through add, lookup by title, edit and forbidding. It checks that the
 * current-notice query returns the edited text until the notice is forbidden. The id found by the
 * title search is used by every later call, so the steps have to run in this order.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class NoticeTests
    {
        [Fact]
        public void TheLatestActiveNoticeIsTheCurrentOne()
        {
            string title = "NT" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, (int)Post("/api/Notice/AddNotice", new { Token = Token(), Title = title, Contents = "closed on Monday" })["code"]);
            // The title is unique per run, so the title search returns exactly one notice and
            // Single picks it.
            long id = (long)((JArray)Post("/api/Notice/QueryAllNotice", new { Token = Token(), Title = title })["data"]).Single()["Id"];
            Post("/api/Notice/ModifyNotice", new { Token = Token(), Id = id, Title = title, Contents = "closed on Tuesday" });
            JToken current = Post("/api/Notice/QueryNotice", new { Token = Token() })["data"];
            Assert.Equal(title, (string)current["Title"]);
            Assert.Equal("closed on Tuesday", (string)current["Contents"]);

            // Ids is sent as a string. After forbidding, the current-notice data is either a JSON
            // null or a different notice.
            Assert.Equal(0, (int)Post("/api/Notice/ForbiddenNotice", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 })["code"]);
            Assert.Equal(1, (int)((JArray)Post("/api/Notice/QueryAllNotice", new { Token = Token(), Title = title })["data"]).Single()["ForbidStatus"]);
            JToken after = Post("/api/Notice/QueryNotice", new { Token = Token() })["data"];
            Assert.True(after.Type == JTokenType.Null || (long)after["Id"] != id);
        }
    }
}
