/*
 * Defines the task contract a robot worker follows. It claims a batch of tasks of one type, renews
 * the lease on them with its workerId, then reports each task as completed or failed and gets a
 * per-task result back. For TRACK_PULL tasks the worker also requests the waybills to query and
 * writes back external tracking events per waybill. The reply counts inserted, duplicate and
 * invalid events.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 批量领取任务
    /// </summary>
    public class RpaClaimBatchRequest : BaseModel
    {
        /// <summary>
        /// 任务类型（如 TRACK_PULL）
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// count is how many tasks of this type one claim asks for.
        /// </summary>
        public int count { get; set; }
    }

    /// <summary>
    /// 领取到的任务
    /// </summary>
    public class RpaTaskDto
    {
        public long taskId { get; set; }
        public string type { get; set; }
        /// <summary>
        /// payload is an untyped string whose content depends on type.
        /// </summary>
        public string payload { get; set; }
        /// <summary>
        /// 本次领取的机器人标识：续租、回写时带回
        /// </summary>
        public string workerId { get; set; }
        /// <summary>
        /// leaseUntil marks when this claim lapses. attempts counts the tries so far, the number
        /// the retryable failure path weighs against a maximum.
        /// </summary>
        public string leaseUntil { get; set; }
        public int attempts { get; set; }
    }

    /// <summary>
    /// 批量续租
    /// </summary>
    public class RpaHeartbeatBatchRequest : BaseModel
    {
        /// <summary>
        /// Only a workerId is sent, so one heartbeat covers every task that worker holds instead of
        /// naming tasks.
        /// </summary>
        public string workerId { get; set; }
    }

    /// <summary>
    /// 批量回写成功
    /// </summary>
    public class RpaCompleteBatchRequest : BaseModel
    {
        public List<RpaCompleteItem> items { get; set; }
    }

    public class RpaCompleteItem
    {
        public long taskId { get; set; }
        /// <summary>
        /// Each item carries the workerId, which ties its result to the claim that handed out the
        /// task.
        /// </summary>
        public string workerId { get; set; }
        public string result { get; set; }
    }

    /// <summary>
    /// 批量上报失败
    /// </summary>
    public class RpaFailBatchRequest : BaseModel
    {
        public List<RpaFailItem> items { get; set; }
    }

    public class RpaFailItem
    {
        public long taskId { get; set; }
        public string workerId { get; set; }
        public string error { get; set; }
        /// <summary>
        /// 可重试：未到最大次数时退回待领取
        /// </summary>
        public bool retryable { get; set; }
    }

    /// <summary>
    /// 逐条回写结果
    /// </summary>
    public class RpaCallbackResult
    {
        /// <summary>
        /// Results come back per taskId, so one batch can partly succeed, with status and msg
        /// explaining each item.
        /// </summary>
        public long taskId { get; set; }
        public bool success { get; set; }
        public string status { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// 轨迹调试回调
    /// </summary>
    public class TrackPullDebugCallbackRequest : BaseModel
    {
        /// <summary>
        /// Unlike the import path, this callback has no taskId or workerId, and it names a supplier
        /// query number instead of a waybill id.
        /// </summary>
        public string supplierCode { get; set; }
        public string queryNo { get; set; }
        public bool success { get; set; }
        public string error { get; set; }
        public List<TrackPullDebugEventDto> events { get; set; }
    }

    public class TrackPullDebugEventDto
    {
        /// <summary>
        /// Same fields as TrackPullEventDto, kept as a separate type for the debug path.
        /// </summary>
        public string source { get; set; }
        public string event_time { get; set; }
        public string track_name { get; set; }
        public string track_en_name { get; set; }
        public string location { get; set; }
        public string external_event_id { get; set; }
        public string raw_payload { get; set; }
    }

    /// <summary>
    /// 外部轨迹事件
    /// </summary>
    public class TrackPullEventDto
    {
        public string source { get; set; }
        public string event_time { get; set; }
        public string track_name { get; set; }
        public string track_en_name { get; set; }
        public string location { get; set; }
        public string external_event_id { get; set; }
        public string raw_payload { get; set; }
    }

    /// <summary>
    /// 单个运单的轨迹导入结果
    /// </summary>
    public class TrackPullImportResult
    {
        /// <summary>
        /// The counts sort this one waybill's submitted events into inserted, already present and
        /// rejected.
        /// </summary>
        public long waybillId { get; set; }
        public string number { get; set; }
        public int inserted { get; set; }
        public int duplicated { get; set; }
        public int invalid { get; set; }
        public string msg { get; set; }
    }

    /// <summary>
    /// 批量回写外部轨迹
    /// </summary>
    public class TrackPullImportBatchRequest : BaseModel
    {
        /// <summary>
        /// taskId and workerId sit on the batch, not on each item, so one import call belongs to
        /// one claimed task.
        /// </summary>
        public long taskId { get; set; }
        public string workerId { get; set; }
        public List<TrackPullImportRequest> items { get; set; }
    }

    /// <summary>
    /// 回写一个运单的外部轨迹
    /// </summary>
    public class TrackPullImportRequest : BaseModel
    {
        /// <summary>
        /// Events are attached by waybill id, not by number, and supplierCode says which supplier
        /// they came from.
        /// </summary>
        public long waybillId { get; set; }
        public string supplierCode { get; set; }
        public List<TrackPullEventDto> events { get; set; }
    }

    /// <summary>
    /// TRACK_PULL 运单清单
    /// </summary>
    public class TrackPullWaybillRequest : BaseModel
    {
        public long taskId { get; set; }
        public string workerId { get; set; }
        /// <summary>
        /// supplierCodes lists the suppliers this worker can query.
        /// </summary>
        public List<string> supplierCodes { get; set; }
    }

    public class TrackPullWaybillDto
    {
        public long waybillId { get; set; }
        public string number { get; set; }
        /// <summary>
        /// trackNo is the number to look up at the supplier, kept apart from the waybill's own
        /// number.
        /// </summary>
        public string trackNo { get; set; }
        public string supplierCode { get; set; }
    }
}
