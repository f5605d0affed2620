/*
 * Exposes HTTP endpoints that an RPA client calls to claim, renew, complete and fail queued tasks,
 * and to write external tracking events back onto waybills. Every action except the GET test entry
 * first rejects a null body. It then authenticates through ExternalDALHelper.ProvingToken before
 * validating sizes and handing the work to WxPushRpaHelper. GetTrackPullWaybills and
 * ImportWaybillTracksBatch also require IsActiveTrackPullTask to accept the taskId and workerId
 * pair before they list or import anything. Each response starts as Fail and switches to Success
 * only after the helper returns; any exception becomes a message plus an error log entry.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// “微信运单”（wx_push）RPA 系统的对接接口：任务队列与轨迹回写。
    /// </summary>
    public class WxPushRpaController : ApiController
    {
        /// <summary>
        /// Static, so one log4net logger named "logger" is shared by every controller instance that
        /// Web API creates per request.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        #region 任务队列接口（领取 / 续租 / 完成 / 失败）

        /// <summary>
        /// 按类型批量领取待处理任务
        /// </summary>
        [HttpPost]
        public IHttpActionResult ClaimTaskBatch(RpaClaimBatchRequest request)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            // The response defaults to Fail, so every early return and the catch block report
            // failure without setting code again.
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                if (request == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                // ProvingToken returns an empty string when the token is accepted and fills
                // client; any other text is the rejection reason and is sent back as msg.
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "")
                {
                    responseModel.msg = msg;
                    return Json(responseModel);
                }
                // type and count are passed to the helper without any range check in this action.
                List<RpaTaskDto> tasks = WxPushRpaHelper.ClaimTaskBatch(request.type, request.count);
                // Logs only when something was claimed, so empty polls leave no info entry; the ?.
                // access keeps the log line from throwing if client is null.
                if (tasks != null && tasks.Count > 0)
                {
                    logger.Info($"[RPA]客户[{client?.Number}/{client?.Name}]批量领取 {tasks.Count} 个任务,type={request.type}");
                }
                responseModel.code = HttpResponseCode.Success;
                // data is the list as the helper returned it; the check above allows for it being
                // null or empty when nothing is pending.
                responseModel.data = tasks;
            }
            catch (Exception ex)
            {
                responseModel.msg = $"批量领取RPA任务失败：{ex.Message}！";
                logger.Error("批量领取RPA任务失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 按 workerId 批量续租任务
        /// </summary>
        [HttpPost]
        public IHttpActionResult HeartbeatBatch(RpaHeartbeatBatchRequest request)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                if (request == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "")
                {
                    responseModel.msg = msg;
                    return Json(responseModel);
                }
                // Checked after authentication, so a bad token is reported before a missing
                // workerId.
                if (string.IsNullOrWhiteSpace(request.workerId))
                {
                    responseModel.msg = "workerId 不能为空！";
                    return Json(responseModel);
                }
                // The renewed count is wrapped as { renewed }, so a client sees 0 rather than an
                // error when this worker held nothing.
                int renewed = WxPushRpaHelper.HeartbeatBatch(request.workerId);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = new { renewed = renewed };
            }
            catch (Exception ex)
            {
                responseModel.msg = $"RPA任务批量续租失败：{ex.Message}！";
                logger.Error("RPA任务批量续租失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 批量回写任务成功状态，逐条返回处理结果
        /// </summary>
        [HttpPost]
        public IHttpActionResult CompleteTaskBatch(RpaCompleteBatchRequest request)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                if (request == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "")
                {
                    responseModel.msg = msg;
                    return Json(responseModel);
                }
                // items is passed straight through and one RpaCallbackResult comes back per item,
                // so mixed outcomes arrive in a Success response with the per-item results in
                // data.
                List<RpaCallbackResult> results = WxPushRpaHelper.CompleteTaskBatch(request.items);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = results;
            }
            catch (Exception ex)
            {
                responseModel.msg = $"批量回写RPA任务成功状态失败：{ex.Message}！";
                logger.Error("批量回写RPA任务成功状态失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 批量上报任务失败，逐条返回处理结果
        /// </summary>
        [HttpPost]
        public IHttpActionResult FailTaskBatch(RpaFailBatchRequest request)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                if (request == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "")
                {
                    responseModel.msg = msg;
                    return Json(responseModel);
                }
                // Same shape as CompleteTaskBatch: the outer code is Success once the helper
                // returns, and each item's own outcome is in data.
                List<RpaCallbackResult> results = WxPushRpaHelper.FailTaskBatch(request.items);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = results;
            }
            catch (Exception ex)
            {
                responseModel.msg = $"批量回写RPA任务失败状态失败：{ex.Message}！";
                logger.Error("批量回写RPA任务失败状态失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 接收RPA轨迹调试回调：查询成功时按查询单号导入轨迹。
        /// </summary>
        [HttpPost]
        public IHttpActionResult DebugTrackPullCallback(TrackPullDebugCallbackRequest request)
        {
            HttpResponseModel responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            try
            {
                if (request == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "")
                {
                    responseModel.msg = msg;
                    return Json(responseModel);
                }
                // Trimming happens before the length checks, so padded input such as " SUP01 " is
                // measured and passed on as "SUP01" (5 characters).
                request.supplierCode = request.supplierCode?.Trim();
                request.queryNo = request.queryNo?.Trim();
                if (string.IsNullOrWhiteSpace(request.supplierCode) || request.supplierCode.Length > 50)
                {
                    responseModel.msg = "供应商代码不能为空且不能超过50个字符！";
                    return Json(responseModel);
                }
                if (string.IsNullOrWhiteSpace(request.queryNo) || request.queryNo.Length > 200)
                {
                    responseModel.msg = "查询单号不能为空且不能超过200个字符！";
                    return Json(responseModel);
                }
                // A missing events list is treated as empty, so a failed query may omit it; 501 or
                // more events are rejected outright.
                List<TrackPullDebugEventDto> events = request.events ?? new List<TrackPullDebugEventDto>();
                if (events.Count > 500)
                {
                    responseModel.msg = "单次调试轨迹不能超过500条！";
                    return Json(responseModel);
                }

                // A failed query must explain itself in error; a successful one may leave error
                // null, but any error given is still capped at 4000 characters below.
                if (!request.success && string.IsNullOrWhiteSpace(request.error))
                {
                    responseModel.msg = "查询失败时 error 不能为空！";
                    return Json(responseModel);
                }
                if (request.error != null && request.error.Length > 4000)
                {
                    responseModel.msg = "error 不能超过4000个字符！";
                    return Json(responseModel);
                }

                TrackPullImportResult importResult = null;
                // Tracks are imported only for a successful query; on failure importResult stays
                // null and the response still reports received = true.
                if (request.success)
                {
                    var trackEvents = new List<TrackPullEventDto>();
                    foreach (TrackPullDebugEventDto item in events)
                    {
                        // Copies the seven debug-event fields one to one into the
                        // TrackPullEventDto shape that the import helper takes.
                        trackEvents.Add(new TrackPullEventDto
                        {
                            source = item.source,
                            event_time = item.event_time,
                            track_name = item.track_name,
                            track_en_name = item.track_en_name,
                            location = item.location,
                            external_event_id = item.external_event_id,
                            raw_payload = item.raw_payload
                        });
                    }
                    // Keyed by queryNo and supplierCode rather than by a waybill id, unlike
                    // ImportWaybillTracks.
                    importResult = WxPushRpaHelper.ImportDebugWaybillTracks(request.queryNo, request.supplierCode, trackEvents, 0L);
                }

                // Logged for both outcomes, after any import, so an import that throws skips this
                // line and is recorded by the catch block instead.
                logger.Info("[RPA-DEBUG]轨迹回调 client=" + client?.Number + ",supplier=" + request.supplierCode + "," +
                            $"queryNo={request.queryNo},success={request.success},events={events.Count}");
                responseModel.code = HttpResponseCode.Success;
                // eventCount is the number received, not the number imported: 3 events on a failed
                // query still give eventCount = 3 with import = null.
                responseModel.data = new { received = true, eventCount = events.Count, import = importResult };
            }
            catch (Exception ex)
            {
                responseModel.msg = $"接收RPA轨迹调试回调失败：{ex.Message}！";
                logger.Error("接收RPA轨迹调试回调失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        #endregion

        /// <summary>
        /// 批量回写外部轨迹（需校验TRACK_PULL任务属于当前机器人且未过期）。
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportWaybillTracksBatch(TrackPullImportBatchRequest request)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            try
            {
                if (request == null) { responseModel.msg = "未接收到参数！"; return Json(responseModel); }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "") { responseModel.msg = msg; return Json(responseModel); }
                // The task ownership and expiry check runs before the item-count check, so an
                // expired task is reported even when items is also out of range.
                if (!WxPushRpaHelper.IsActiveTrackPullTask(request.taskId, request.workerId))
                {
                    responseModel.msg = "TRACK_PULL任务不存在、已过期或不属于当前机器人！";
                    return Json(responseModel);
                }
                // Accepts 1 to 200 items: a null or empty list and a 201-item list are all
                // rejected.
                if (request.items == null || request.items.Count == 0 || request.items.Count > 200)
                {
                    responseModel.msg = "单批回写单据数必须在1到200之间！";
                    return Json(responseModel);
                }
                // taskId and workerId are passed into the helper as well as into the active-task
                // check above.
                responseModel.data = WxPushRpaHelper.ImportWaybillTracksBatch(request.items, 0L,
                    request.taskId, request.workerId);
                responseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                responseModel.msg = "批量回写运单轨迹失败：" + ex.Message;
                logger.Error("批量回写RPA外部轨迹失败：" + ex);
            }
            return Json(responseModel);
        }

        [HttpPost]
        public IHttpActionResult ImportWaybillTracks(TrackPullImportRequest request)
        {
            var responseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            try
            {
                if (request == null) { responseModel.msg = "未接收到参数！"; return Json(responseModel); }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "") { responseModel.msg = msg; return Json(responseModel); }
                request.supplierCode = request.supplierCode?.Trim();
                // waybillId must be at least 1 and the trimmed supplier code 1 to 50 characters;
                // for example, waybillId 0 is rejected here before any events are read.
                if (request.waybillId < 1 || string.IsNullOrWhiteSpace(request.supplierCode) || request.supplierCode.Length > 50)
                {
                    responseModel.msg = "运单ID或供应商代码无效！";
                    return Json(responseModel);
                }
                // A null events list imports as an empty one, and more than 500 events are
                // rejected before the helper is called.
                var events = request.events ?? new List<TrackPullEventDto>();
                if (events.Count > 500) { responseModel.msg = "单次轨迹不能超过500条！"; return Json(responseModel); }
                TrackPullImportResult result = WxPushRpaHelper.ImportWaybillTracks(request.waybillId, request.supplierCode, events, 0L);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = "回写运单轨迹失败：" + ex.Message;
                logger.Error("回写RPA外部轨迹失败：" + ex);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// TRACK_PULL 运单清单下发：校验任务属于本机器人且未过期后，按物流商编码集合返回运单。
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetTrackPullWaybills(TrackPullWaybillRequest request)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                if (request == null)
                {
                    responseModel.msg = "未接收到参数！";
                    return Json(responseModel);
                }
                string msg = ExternalDALHelper.ProvingToken(request, out CustomerModel client);
                if (msg != "")
                {
                    responseModel.msg = msg;
                    return Json(responseModel);
                }
                // A worker must hold a live TRACK_PULL task under this taskId and workerId before
                // it can fetch the waybills to work on.
                if (!WxPushRpaHelper.IsActiveTrackPullTask(request.taskId, request.workerId))
                {
                    responseModel.msg = "TRACK_PULL任务不存在、已过期或不属于当前机器人！";
                    return Json(responseModel);
                }
                // Between 1 and 50 supplier codes per request: null, empty and 51 or more are
                // rejected, and the codes are neither trimmed nor de-duplicated here.
                if (request.supplierCodes == null || request.supplierCodes.Count == 0)
                {
                    responseModel.msg = "物流商编码集合不能为空！";
                    return Json(responseModel);
                }
                if (request.supplierCodes.Count > 50)
                {
                    responseModel.msg = "物流商编码集合不能超过50项！";
                    return Json(responseModel);
                }
                List<TrackPullWaybillDto> list = WxPushRpaHelper.GetTrackPullWaybills(request.supplierCodes);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = new { waybills = list };
                // Logged only after success; count is the number of waybills handed out for this
                // task.
                logger.Info($"[RPA]TRACK_PULL下发运单 taskId={request.taskId},count={list.Count},client={client?.Number}");
            }
            catch (Exception ex)
            {
                responseModel.msg = $"获取TRACK_PULL运单清单失败：{ex.Message}！";
                logger.Error("获取TRACK_PULL运单清单失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// GET 测试入口：按当前日期创建 TRACK_PULL 任务，返回任务ID。
        /// </summary>
        [HttpGet]
        public IHttpActionResult CreateDailyTrackPullTaskTest()
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                // DateTime.Today is the server's local date at 00:00, and the id of the task
                // created for that date is returned as data.
                long taskId = WxPushRpaHelper.CreateDailyTrackPullTask(DateTime.Today);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = taskId;
            }
            catch (Exception ex)
            {
                responseModel.msg = $"批量回写RPA任务失败状态失败：{ex.Message}！";
                logger.Error("批量回写RPA任务失败状态失败：" + CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
    }
}
