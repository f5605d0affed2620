/*
 * Checks the worker-facing RPA endpoints by seeding tasks and waybills with Sql and then walking
 * each task through its queue states. Every fact registers a customer whose FTOKEN is the Token
 * sent on each call, and the claim reply supplies the workerId that later calls must repeat.
 * Imports are checked for deduplication and for rejecting bad times. A task that has completed is
 * checked to refuse further imports, and one that keeps failing is checked to end as FAILED once
 * its attempts run out.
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
    /// The RPA task queue (claim, heartbeat, complete, fail) and the track pull: the day's task, its waybill list and the track imports.
    /// </summary>
    public class WxPushRpaTests
    {
        /// <summary>
        /// Uppercased, so every generated number, token and type is in upper case.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Appends a returning clause to the insert and reads the first cell as the new key; it
        /// works only for tables with an FID column.
        /// </summary>
        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert + " returning 1*FID", args).Rows[0][0]);

        /// <summary>
        /// A customer's API token (T_BD_CUSTOMER.FTOKEN), which the worker sends.
        /// </summary>
        private static string ApiToken()
        {
            string token = Unique("RPA");
            // The token serves as both customer number and FTOKEN, so it is unique and doubles as
            // the API token.
            Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'RPA',@p0)", token);
            return token;
        }

        /// <summary>
        /// One track event as the import endpoints take it; the id may be null to test events that
        /// have no external id.
        /// </summary>
        private static object Event(string id, string time, string name) => new { source = "WEB", event_time = time, track_name = name, location = "KL", external_event_id = id };

        [Fact]
        public void TrackPullTaskListsWaybillsAndTakesTheirTracks()
        {
            string token = ApiToken();
            HttpResponseMessage created = Send(HttpMethod.Get, "/api/WxPushRpa/CreateDailyTrackPullTaskTest", null);
            long taskId = (long)JObject.Parse(created.Content.ReadAsStringAsync().Result)["data"];
            // A second call returns the same id, so only one track-pull task exists per business
            // date, which must be today.
            Assert.Equal(taskId, (long)JObject.Parse(Send(HttpMethod.Get, "/api/WxPushRpa/CreateDailyTrackPullTaskTest", null).Content.ReadAsStringAsync().Result)["data"]);
            Assert.Equal(DateTime.Today, Sql("select BizDate from T_WX_RPATASK where Id=@p0 and TaskType='TRACK_PULL'", taskId).Rows[0][0]);
            // Resets the task to unclaimed with no attempts, so the claim below can take it
            // whatever state an earlier run left.
            Sql("update T_WX_RPATASK set Status='PENDING',WorkerId=null,Attempts=0 where Id=@p0", taskId);

            // Other TRACK_PULL tasks may be pending too, so up to 5 are claimed and this one is
            // picked by id.
            JToken task = Post("/api/WxPushRpa/ClaimTaskBatch", new { Token = token, type = "TRACK_PULL", count = 5 })["data"].Single(x => (long)x["taskId"] == taskId);
            string worker = (string)task["workerId"];
            Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd"), (string)task["payload"]);

            string supplier = Unique("SUP");
            long supplierId = Id("insert into T_BD_CHANNEL_SUPPLIER(FNUMBER,FNAME) values(@p0,@p0)", supplier);
            string number = Unique("RW");
            // Of three waybills for the supplier, only the shipped one with a track number may be
            // listed. The signed one and the one without a track number or status are left out.
            long open = Id("insert into T_SAL_WAYBILL(FNUMBER,FTRACKNO,FCHANNELSUPPLIERID,FSTATUS) values(@p0,@p1,@p2,'已出货')", number, number + "T", supplierId);
            Id("insert into T_SAL_WAYBILL(FNUMBER,FTRACKNO,FCHANNELSUPPLIERID,FSTATUS) values(@p0,@p0,@p1,'已签收')", Unique("RS"), supplierId);
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID) values(@p0,@p1)", Unique("RN"), supplierId);

            object ask = new { Token = token, taskId, workerId = worker, supplierCodes = new[] { supplier } };
            JToken waybills = Post("/api/WxPushRpa/GetTrackPullWaybills", ask)["data"]["waybills"];
            Assert.Equal(new[] { open.ToString(), number + "T", supplier }, new[] { "waybillId", "trackNo", "supplierCode" }.Select(k => (string)waybills.Single()[k]));
            // The task must be used with the worker that claimed it, and supplierCodes is
            // required.
            Assert.Equal("TRACK_PULL任务不存在、已过期或不属于当前机器人！", (string)Post("/api/WxPushRpa/GetTrackPullWaybills", new { Token = token, taskId, workerId = "other", supplierCodes = new[] { supplier } })["msg"]);
            Assert.Equal("物流商编码集合不能为空！", (string)Post("/api/WxPushRpa/GetTrackPullWaybills", new { Token = token, taskId, workerId = worker })["msg"]);

            // Four events: E1 twice, E2 with an unparsable time and one without an id. They give 2
            // inserted (the first E1 and the id-less event), 1 duplicated and 1 invalid.
            object import = new
            {
                Token = token, taskId, workerId = worker,
                items = new[] { new { waybillId = open, supplierCode = supplier, events = new[] { Event("E1", "2026-08-01 10:00", "已出库"), Event("E1", "2026-08-01 10:00", "已出库"), Event("E2", "not a date", "x"), Event(null, "2026-08-02 12:00", "派送中") } } }
            };
            JToken result = Post("/api/WxPushRpa/ImportWaybillTracksBatch", import)["data"].Single();
            Assert.Equal(new[] { 2, 1, 1 }, new[] { "inserted", "duplicated", "invalid" }.Select(k => (int)result[k]));
            // Sending the same batch again inserts nothing, not even the id-less event.
            Assert.Equal(0, (int)Post("/api/WxPushRpa/ImportWaybillTracksBatch", import)["data"][0]["inserted"]);
            var rows = Sql("select FTRACKNAME,FLOCATION,FSTAGE,FEXTERNALEVENTID from T_SAL_WAYBILL_T where FWAYBILLID=@p0 order by FCREATEDATE", open);
            // Rows come back in creation order. The supplier code is stored as the stage, and the
            // id-less event keeps a null external id.
            Assert.Equal(new object[] { "已出库", "KL", supplier, "E1" }, rows.Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, rows.Rows[1][3]);

            JToken done = Post("/api/WxPushRpa/CompleteTaskBatch", new { Token = token, items = new[] { new { taskId, workerId = worker, result = "1 waybill" } } })["data"].Single();
            Assert.True((bool)done["success"]);
            Assert.Equal("SUCCESS", (string)Sql("select Status from T_WX_RPATASK where Id=@p0", taskId).Rows[0][0]);
            // Once completed, the task counts as gone, so its imports are refused with the same
            // message as a wrong worker.
            Assert.Equal("TRACK_PULL任务不存在、已过期或不属于当前机器人！", (string)Post("/api/WxPushRpa/ImportWaybillTracksBatch", import)["msg"]);
        }

        [Fact]
        public void QueueHandsOutRenewsAndTakesBackTasks()
        {
            string token = ApiToken(), type = Unique("TYPE");
            // Two tasks of a type no other fact uses, each allowed 2 attempts; claiming one takes
            // the first inserted and counts attempt 1.
            long first = Convert.ToInt64(Sql("insert into T_WX_RPATASK(TaskType,Payload,MaxAttempts) values(@p0,'a',2),(@p0,'b',2) returning Id", type).Rows[0][0]);
            JToken claimed = Post("/api/WxPushRpa/ClaimTaskBatch", new { Token = token, type, count = 1 })["data"].Single();
            Assert.Equal(first, (long)claimed["taskId"]);
            Assert.Equal(1, (int)claimed["attempts"]);
            string worker = (string)claimed["workerId"];

            // The lease is cut to one minute so the heartbeat's renewal is visible: afterwards it
            // must reach more than 9 minutes ahead.
            Sql("update T_WX_RPATASK set LeaseUntil=getdate()+interval '1 minute' where Id=@p0", first);
            Assert.Equal(1, (int)Post("/api/WxPushRpa/HeartbeatBatch", new { Token = token, workerId = worker })["data"]["renewed"]);
            Assert.True((bool)Sql("select LeaseUntil>getdate()+interval '9 minutes' from T_WX_RPATASK where Id=@p0", first).Rows[0][0]);
            Assert.Equal("workerId 不能为空！", (string)Post("/api/WxPushRpa/HeartbeatBatch", new { Token = token })["msg"]);

            // A batch call reports a wrong worker per item in the data rather than failing the
            // whole request.
            JToken wrong = Post("/api/WxPushRpa/CompleteTaskBatch", new { Token = token, items = new[] { new { taskId = first, workerId = "other" } } })["data"].Single();
            Assert.Equal("任务不存在、已过期或不属于当前机器人", (string)wrong["msg"]);

            // A retryable failure gives the task back until its attempts are used up.
            object fail = new { Token = token, items = new[] { new { taskId = first, workerId = worker, error = "timeout", retryable = true } } };
            Assert.Equal("PENDING", (string)Post("/api/WxPushRpa/FailTaskBatch", fail)["data"][0]["status"]);
            // Both tasks are claimable again, under a new workerId; the second failure uses up the
            // 2 attempts, so the task ends FAILED and keeps the last error.
            JToken again = Post("/api/WxPushRpa/ClaimTaskBatch", new { Token = token, type, count = 5 })["data"];
            Assert.Equal(2, again.Count());
            Assert.NotEqual(worker, (string)again[0]["workerId"]);
            fail = new { Token = token, items = new[] { new { taskId = first, workerId = (string)again[0]["workerId"], error = "timeout again", retryable = true } } };
            Assert.Equal("FAILED", (string)Post("/api/WxPushRpa/FailTaskBatch", fail)["data"][0]["status"]);
            Assert.Equal("timeout again", Sql("select Error from T_WX_RPATASK where Id=@p0", first).Rows[0][0]);

            Assert.Equal("Token错误", (string)Post("/api/WxPushRpa/ClaimTaskBatch", new { Token = "nobody", type, count = 1 })["msg"]);
        }

        [Fact]
        public void TracksAreImportedForOneWaybillAndByDebugCallback()
        {
            string token = ApiToken(), number = Unique("RD");
            long waybill = Id("insert into T_SAL_WAYBILL(FNUMBER,FTRACKNO) values(@p0,@p1)", number, number + "Q");
            // The supplier code is sent padded with spaces and is stored trimmed, which is why
            // both stages later read "SF"; the reply also carries the waybill number.
            JToken one = Post("/api/WxPushRpa/ImportWaybillTracks", new { Token = token, waybillId = waybill, supplierCode = " SF ", events = new[] { Event("D1", "2026-09-01 09:00", "已揽件") } })["data"];
            Assert.Equal(new[] { "1", number }, new[] { "inserted", "number" }.Select(k => (string)one[k]));
            Assert.Equal("运单ID或供应商代码无效！", (string)Post("/api/WxPushRpa/ImportWaybillTracks", new { Token = token, waybillId = 0, supplierCode = "SF" })["msg"]);

            // The debug callback finds the waybill by track number. D1 was already imported, so of
            // its two events 1 is inserted and 1 is a duplicate.
            JToken debug = Post("/api/WxPushRpa/DebugTrackPullCallback", new { Token = token, supplierCode = "SF", queryNo = number + "Q", success = true, events = new[] { Event("D1", "2026-09-01 09:00", "已揽件"), Event("D2", "2026-09-02 09:00", "运输中") } })["data"];
            Assert.Equal(2, (int)debug["eventCount"]);
            Assert.Equal(new[] { 1, 1 }, new[] { "inserted", "duplicated" }.Select(k => (int)debug["import"][k]));
            Assert.Equal(new object[] { "SF", "SF" }, Sql("select FSTAGE from T_SAL_WAYBILL_T where FWAYBILLID=@p0", waybill).Rows.Cast<System.Data.DataRow>().Select(r => r[0]));

            // A failed query must carry an error. An unmatched number on success is reported in
            // the import message, and a failure with an error is simply acknowledged.
            Assert.Equal("查询失败时 error 不能为空！", (string)Post("/api/WxPushRpa/DebugTrackPullCallback", new { Token = token, supplierCode = "SF", queryNo = number, success = false })["msg"]);
            Assert.Equal("查询单号未找到运单：NONE", (string)Post("/api/WxPushRpa/DebugTrackPullCallback", new { Token = token, supplierCode = "SF", queryNo = "NONE", success = true })["data"]["import"]["msg"]);
            Assert.True((bool)Post("/api/WxPushRpa/DebugTrackPullCallback", new { Token = token, supplierCode = "SF", queryNo = "NONE", success = false, error = "not found" })["data"]["received"]);
        }
    }
}
