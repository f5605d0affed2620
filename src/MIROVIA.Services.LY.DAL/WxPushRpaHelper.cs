/*
 * Runs a lease-based task queue in T_WX_RPATASK for RPA workers. ClaimTaskBatch moves PENDING
 * tasks to RUNNING under a new worker id and lease. HeartbeatBatch extends the leases. Complete
 * and fail callbacks succeed only while that worker still holds an unexpired lease.
 * ReapExpiredTasks returns stale RUNNING tasks to PENDING, or to FAILED once attempts are used up.
 * For TRACK_PULL, one task per business day is created idempotently. The worker holding it checks
 * IsActiveTrackPullTask, lists waybills with GetTrackPullWaybills, and writes events back through
 * ImportWaybillTracksBatch, which also renews its lease.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// “微信运单”RPA 任务队列（T_WX_RPATASK）与外部轨迹回写
    /// </summary>
    public static class WxPushRpaHelper
    {
        /// <summary>
        /// 轨迹拉取任务类型
        /// </summary>
        public const string TrackPull = "TRACK_PULL";
        /// <summary>
        /// 租约分钟数：领取、续租时延长
        /// </summary>
        private const int LeaseMinutes = 10;
        /// <summary>
        /// 心跳超时分钟数：超过未续租的任务被回收
        /// </summary>
        private const int HeartbeatTimeoutMinutes = 5;

        /// <summary>
        /// The aliases match the DTO property names so DataTableToList can map the returned
        /// columns.
        /// </summary>
        private const string TaskFields = "Id taskId,TaskType type,Payload payload,WorkerId workerId,LeaseUntil leaseUntil,Attempts attempts";

        /// <summary>
        /// 按类型领取待处理任务（最多 count 个，1~50），本批任务记为同一个新的机器人标识，租约 LeaseMinutes 分钟
        /// </summary>
        public static List<RpaTaskDto> ClaimTaskBatch(string type, int count)
        {
            // Attempts is incremented at claim time, so after the third claim Attempts is 3, which
            // is the value FailTaskBatch and ReapExpiredTasks compare with MaxAttempts. Locked
            // rows are skipped, so concurrent claimers get disjoint tasks. The whole batch shares
            // one new worker id, and the caller needs it for heartbeats and callbacks.
            DataTable dt = SqlHelper.Query(string.Format(@"update T_WX_RPATASK set Status='RUNNING',WorkerId=@WorkerId,Attempts=Attempts+1,
 LeaseUntil=getdate()+interval '{0} minutes',HeartbeatDate=getdate(),ModifyDate=getdate()
 where Id in (select Id from T_WX_RPATASK where Status='PENDING' and TaskType=@Type order by Id limit @Count for update skip locked) returning {1}", LeaseMinutes, TaskFields),
                new SqlParameter("@WorkerId", Guid.NewGuid().ToString("N")), new SqlParameter("@Type", (type ?? "").Trim()),
                new SqlParameter("@Count", Math.Max(1, Math.Min(50, count)))).Tables[0];
            // Rows from RETURNING are re-sorted by id so the batch comes back in queue order.
            return Transformation.DataTableToList<RpaTaskDto>(dt).OrderBy(x => x.taskId).ToList();
        }

        /// <summary>
        /// 续租该机器人执行中的任务，返回续租数
        /// </summary>
        public static int HeartbeatBatch(string workerId)
        {
            // Only unexpired RUNNING tasks are extended, so an expired lease cannot be revived. A
            // null workerId throws on Trim.
            return SqlHelper.ExecuteSQL(string.Format(@"update T_WX_RPATASK set LeaseUntil=getdate()+interval '{0} minutes',HeartbeatDate=getdate()
 where WorkerId=@WorkerId and Status='RUNNING' and LeaseUntil>getdate()", LeaseMinutes), new SqlParameter("@WorkerId", workerId.Trim()));
        }

        /// <summary>
        /// 逐条回写：任务须为该机器人执行中且未过期
        /// </summary>
        private static List<RpaCallbackResult> Callback<T>(List<T> items, Func<T, long> taskId, Func<T, string> workerId, Func<T, string> sql, Func<T, SqlParameter[]> parameters)
        {
            // Each item is updated in its own statement and reported separately, so one bad item
            // does not stop the others.
            List<RpaCallbackResult> results = new List<RpaCallbackResult>();
            foreach (T item in items ?? new List<T>())
            {
                // @Id and @WorkerId are always supplied here; the sql fragment must stop before
                // "where", because the ownership guard is appended after it.
                List<SqlParameter> list = new List<SqlParameter> { new SqlParameter("@Id", taskId(item)), new SqlParameter("@WorkerId", workerId(item) ?? "") };
                list.AddRange(parameters(item));
                // Returning Status both proves the row matched the guard and reports the state it
                // ended in.
                DataTable dt = SqlHelper.Query(sql(item) + " where Id=@Id and WorkerId=@WorkerId and Status='RUNNING' and LeaseUntil>getdate() returning Status", list.ToArray()).Tables[0];
                results.Add(new RpaCallbackResult
                {
                    taskId = taskId(item),
                    success = dt.Rows.Count > 0,
                    status = dt.Rows.Count > 0 ? dt.Rows[0][0].ToString() : null,
                    msg = dt.Rows.Count > 0 ? "成功" : "任务不存在、已过期或不属于当前机器人"
                });
            }
            return results;
        }

        /// <summary>
        /// 批量回写任务成功
        /// </summary>
        public static List<RpaCallbackResult> CompleteTaskBatch(List<RpaCompleteItem> items)
        {
            // A null result is stored as an empty string.
            return Callback(items, x => x.taskId, x => x.workerId,
                x => "update T_WX_RPATASK set Status='SUCCESS',Result=@Result,FinishDate=getdate(),ModifyDate=getdate()",
                x => new[] { new SqlParameter("@Result", x.result ?? "") });
        }

        /// <summary>
        /// 批量上报任务失败：可重试且未到最大次数的退回待领取，否则记为失败
        /// </summary>
        public static List<RpaCallbackResult> FailTaskBatch(List<RpaFailItem> items)
        {
            // A retryable failure with Attempts below MaxAttempts goes back to PENDING with no
            // worker and no finish date. Otherwise the task becomes FAILED, keeps its worker and
            // gets a finish date. With MaxAttempts 3, a retryable failure at Attempts 2 is
            // requeued, but at Attempts 3 it fails.
            return Callback(items, x => x.taskId, x => x.workerId,
                x => @"update T_WX_RPATASK set Status=case when @Retryable and Attempts<MaxAttempts then 'PENDING' else 'FAILED' end,
 WorkerId=case when @Retryable and Attempts<MaxAttempts then null else WorkerId end,Error=@Error,ModifyDate=getdate(),
 FinishDate=case when @Retryable and Attempts<MaxAttempts then null else getdate() end",
                x => new[] { new SqlParameter("@Error", x.error ?? ""), new SqlParameter("@Retryable", x.retryable) });
        }

        /// <summary>
        /// 回收租约到期或心跳超时的执行中任务：未到最大次数的退回待领取，否则记为失败；返回回收数
        /// </summary>
        public static int ReapExpiredTasks()
        {
            // Heartbeats extend the lease to 10 minutes, yet a task is reaped after 5 minutes
            // without a heartbeat. For example, a heartbeat at 10:00 gives a lease until 10:10,
            // but the task is reapable from 10:05. Clearing WorkerId makes later callbacks from
            // the old worker fail the ownership guard.
            return SqlHelper.ExecuteSQL(string.Format(@"update T_WX_RPATASK set Status=case when Attempts<MaxAttempts then 'PENDING' else 'FAILED' end,
 WorkerId=null,Error='租约到期或心跳超时',ModifyDate=getdate(),FinishDate=case when Attempts<MaxAttempts then null else getdate() end
 where Status='RUNNING' and (LeaseUntil<=getdate() or HeartbeatDate<=getdate()-interval '{0} minutes')", HeartbeatTimeoutMinutes));
        }

        /// <summary>
        /// 创建某天的 TRACK_PULL 任务，当天已有则返回已有任务ID
        /// </summary>
        public static long CreateDailyTrackPullTask(DateTime date)
        {
            // This relies on a unique key on (TaskType, BizDate). The no-op update on conflict
            // makes RETURNING yield the existing row's Id, and the existing task's status is left
            // unchanged. date.Date maps any time on the same day to the same row. The payload
            // carries the day in yyyy-MM-dd form.
            return SqlHelper.Query(@"insert into T_WX_RPATASK(TaskType,BizDate,Payload) values(@Type,@BizDate,@Payload)
 on conflict (TaskType,BizDate) do update set TaskType=excluded.TaskType returning Id",
                new SqlParameter("@Type", TrackPull), new SqlParameter("@BizDate", date.Date),
                new SqlParameter("@Payload", "{\"bizDate\":\"" + date.ToString("yyyy-MM-dd") + "\"}")).Tables[0].Rows[0][0].ToLong();
        }

        /// <summary>
        /// 该机器人是否持有执行中且未过期的 TRACK_PULL 任务
        /// </summary>
        public static bool IsActiveTrackPullTask(long taskId, string workerId)
        {
            return SqlHelper.Query("select Id from T_WX_RPATASK where Id=@Id and TaskType=@Type and WorkerId=@WorkerId and Status='RUNNING' and LeaseUntil>getdate()",
                new SqlParameter("@Id", taskId), new SqlParameter("@Type", TrackPull), new SqlParameter("@WorkerId", workerId ?? "")).Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// 待拉取轨迹的运单：成本渠道编码在集合中、有转单号、未签收、未取消
        /// </summary>
        public static List<TrackPullWaybillDto> GetTrackPullWaybills(List<string> supplierCodes)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            List<string> names = new List<string>();
            // Codes are trimmed, blanks dropped and duplicates removed, and each gets its own
            // parameter: [" A", "A", ""] yields only @S0 = "A". A null list throws.
            foreach (string code in supplierCodes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct())
            {
                names.Add("@S" + names.Count);
                parameters.Add(new SqlParameter(names.Last(), code));
            }
            // With no usable codes the method returns an empty list instead of running an empty
            // "in ()".
            if (names.Count == 0)
            {
                return new List<TrackPullWaybillDto>();
            }
            // Only waybills with a non-empty transfer number whose status is neither signed nor
            // cancelled are listed, ordered by FID.
            return Transformation.DataTableToList<TrackPullWaybillDto>(SqlHelper.Query(string.Format(@"select w.FID waybillId,w.FNUMBER number,w.FTRACKNO trackNo,s.FNUMBER supplierCode
 from T_SAL_WAYBILL w join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID
 where s.FNUMBER in ({0}) and isnull(w.FTRACKNO,'')<>'' and isnull(w.FSTATUS,'') not in ('已签收','已取消') order by w.FID", string.Join(",", names)), parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 写入一个运单的外部轨迹：时间或名称无效的计为无效，同一外部事件（或同一时间同一轨迹）不重复写入
        /// </summary>
        public static TrackPullImportResult ImportWaybillTracks(long waybillId, string supplierCode, List<TrackPullEventDto> events, long userId)
        {
            DataTable waybill = SqlHelper.Query("select FNUMBER from T_SAL_WAYBILL where FID=@Id", new SqlParameter("@Id", waybillId)).Tables[0];
            TrackPullImportResult result = new TrackPullImportResult { waybillId = waybillId };
            // For an unknown waybill only msg is set; number and all counters stay at their
            // defaults.
            if (waybill.Rows.Count == 0)
            {
                result.msg = "运单不存在";
                return result;
            }
            result.number = waybill.Rows[0][0].ToString();
            foreach (TrackPullEventDto item in events ?? new List<TrackPullEventDto>())
            {
                DateTime time;
                // A null event, an unparsable time or a blank track name is counted as invalid and
                // skipped.
                if (item == null || !DateTime.TryParse(item.event_time, out time) || string.IsNullOrWhiteSpace(item.track_name))
                {
                    result.invalid++;
                    continue;
                }
                string eventId = string.IsNullOrWhiteSpace(item.external_event_id) ? null : item.external_event_id.Trim();
                // A blank event id is passed as "" and turned into NULL by nullif, so the id
                // comparison never matches and only the same-time-and-same-name check prevents
                // duplicates. Source falls back to the supplier code.
                int inserted = SqlHelper.ExecuteSQL(@"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKNAME,FTRACKENNAME,FLOCATION,FSTAGE,FSOURCE,FEXTERNALEVENTID,FCREATEDATE,FCREATERID)
 select @Id,@Name,@EnName,@Location,@Supplier,@Source,nullif(@EventId,''),@Time,@UserId
 where not exists(select 1 from T_SAL_WAYBILL_T where FWAYBILLID=@Id and (FEXTERNALEVENTID=nullif(@EventId,'') or (FCREATEDATE=@Time and FTRACKNAME=@Name)))",
                    new SqlParameter("@Id", waybillId), new SqlParameter("@Name", item.track_name.Trim()), new SqlParameter("@EnName", item.track_en_name ?? ""),
                    new SqlParameter("@Location", item.location ?? ""), new SqlParameter("@Supplier", supplierCode ?? ""), new SqlParameter("@Source", item.source ?? supplierCode ?? ""),
                    new SqlParameter("@EventId", eventId ?? ""), new SqlParameter("@Time", time), new SqlParameter("@UserId", userId));
                // Zero inserted rows means the not-exists guard found a matching track, so it is
                // counted as a duplicate.
                if (inserted > 0)
                {
                    result.inserted++;
                }
                else
                {
                    result.duplicated++;
                }
            }
            // msg is "成功" whenever the waybill exists, even if every event was invalid or
            // duplicated.
            result.msg = "成功";
            return result;
        }

        /// <summary>
        /// 批量写入外部轨迹（TRACK_PULL 任务回写），并续租该任务
        /// </summary>
        public static List<TrackPullImportResult> ImportWaybillTracksBatch(List<TrackPullImportRequest> items, long userId, long taskId, string workerId)
        {
            // Each request is imported independently with its supplier code trimmed. The heartbeat
            // runs only after all imports and extends every RUNNING task of workerId.
            List<TrackPullImportResult> results = items.Select(x => ImportWaybillTracks(x.waybillId, (x.supplierCode ?? "").Trim(), x.events, userId)).ToList();
            HeartbeatBatch(workerId);
            return results;
        }

        /// <summary>
        /// 调试回调：按查询单号（转单号或运单号）找到运单后写入轨迹
        /// </summary>
        public static TrackPullImportResult ImportDebugWaybillTracks(string queryNo, string supplierCode, List<TrackPullEventDto> events, long userId)
        {
            // Matches either the transfer number or the waybill number and takes the lowest FID
            // when several match.
            DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FTRACKNO=@No or FNUMBER=@No order by FID limit 1", new SqlParameter("@No", queryNo)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                // waybillId stays at its default when nothing matches.
                return new TrackPullImportResult { msg = "查询单号未找到运单：" + queryNo };
            }
            return ImportWaybillTracks(dt.Rows[0][0].ToLong(), supplierCode, events, userId);
        }
    }
}
