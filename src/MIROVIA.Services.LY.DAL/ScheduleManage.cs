/*
 * Runs background jobs on System.Threading timers. Each public method registers one periodic job
 * through Start, which wraps the work so exceptions are logged instead of escaping. Start also
 * keeps the timer in a shared list so ShutdownAll can dispose all of them. Each call to a public
 * method adds another timer, so calling one twice runs that job twice per period.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 定时任务
    /// </summary>
    public static class ScheduleManage
    {
        /// <summary>
        /// A single log4net logger is shared by every job, for both failure and info messages.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// Keeps every started timer referenced so it stays alive and can later be disposed. All
        /// access is under a lock on the list itself.
        /// </summary>
        private static readonly List<Timer> timers = new List<Timer>();

        /// <summary>
        /// 启动一个周期定时器；work 为空表示该任务的工作尚未接入
        /// </summary>
        private static void Start(string name, TimeSpan period, Action work)
        {
            // A null work item is logged once here, yet a timer is still created that does nothing
            // on each tick.
            if (work == null)
            {
                logger.Info(string.Format("定时任务{0}：工作尚未接入", name));
            }
            // The first run comes one full period after start, not immediately, then once per
            // period. Callbacks run on the thread pool, so a run longer than the period can
            // overlap the next one.
            Timer timer = new Timer(state =>
            {
                try
                {
                    if (work != null)
                    {
                        work();
                    }
                }
                catch (Exception ex)
                {
                    // Catching here keeps an exception from leaving the thread-pool callback,
                    // where an unhandled exception would end the process. The job simply runs
                    // again on the next tick.
                    logger.Error(string.Format("定时任务{0}执行失败", name), ex);
                }
            }, null, period, period);
            // Locked the same way as ShutdownAll, so adding a timer and clearing the list never
            // interleave.
            lock (timers)
            {
                timers.Add(timer);
            }
        }

        /// <summary>
        /// 阿孚物流推送（YC 新接口）
        /// </summary>
        public static void AfulogisticsWork_YC_New() { Start("AfulogisticsWork_YC_New", TimeSpan.FromMinutes(10), () => AfulogisticsDALHelper.AfulogisticsPush_YC_New()); }

        /// <summary>
        /// 阿孚物流推送
        /// </summary>
        public static void AfulogisticsWork() { Start("AfulogisticsWork", TimeSpan.FromMinutes(10), () => AfulogisticsDALHelper.AfulogisticsPush()); }

        /// <summary>
        /// 轨迹消息推送：为客户运单的最新轨迹生成待推送消息，并发送小程序订阅消息
        /// </summary>
        public static void Show()
        {
            Start("Show", TimeSpan.FromMinutes(10), () =>
            {
                // Pending messages are added first, using the template id from config, and the
                // send step runs right after in the same callback.
                AppletMessageDALHelper.AddAllPushMessage(new Model.AppletMessageModel { templateId = Library.ConfigHelper.GetConfigValue("WxTrackTemplateId") });
                AppletMessageDALHelper.PushWeChatSubscriptionMessage(new Model.AppletMessageModel());
            });
        }

        /// <summary>
        /// GarteLor 推送：发送推送队列中未推送的数据
        /// </summary>
        public static void GarteLorWork() { Start("GarteLorWork", TimeSpan.FromMinutes(10), GarteLorDALHelper.GarteLorPush); }

        /// <summary>
        /// 地派轨迹推送易境通
        /// </summary>
        public static void YiJingTongWork() { Start("YiJingTongWork", TimeSpan.FromMinutes(10), DiPaiOrderDALHelper.PushDiPaiOrderTrackToYiJingTong); }

        /// <summary>
        /// 东马客户推送
        /// </summary>
        public static void DongMaPush_Customer() { Start("DongMaPush_Customer", TimeSpan.FromMinutes(30), () => WstDAL.WstDALHelper.PushCustomerToWst(new Model.Wst.WstCustomerPushModel(), "Asax")); }

        /// <summary>
        /// 东马邮件发送
        /// </summary>
        public static void DongMaSendEmail() { Start("DongMaSendEmail", TimeSpan.FromMinutes(30), WstDAL.WstDALHelper.PushDongMaEmail); }

        /// <summary>
        /// 微信推送 RPA 回收：租约到期或心跳超时的任务退回待领取或记为失败
        /// </summary>
        public static void WxPushRpaReaper()
        {
            Start("WxPushRpaReaper", TimeSpan.FromMinutes(5), () =>
            {
                // Logs only when something was reclaimed, so quiet periods leave no log lines.
                int reaped = WxPushRpaHelper.ReapExpiredTasks();
                if (reaped > 0)
                {
                    logger.Info(string.Format("定时任务WxPushRpaReaper：回收{0}个RPA任务", reaped));
                }
            });
        }

        /// <summary>
        /// 轨迹拉取：创建当天的 TRACK_PULL 任务（已有则不重复创建）
        /// </summary>
        public static void TrackPullTask() { Start("TrackPullTask", TimeSpan.FromMinutes(30), () => WxPushRpaHelper.CreateDailyTrackPullTask(DateTime.Today)); }

        /// <summary>
        /// 停止全部定时任务
        /// </summary>
        public static void ShutdownAll()
        {
            // Disposing stops further callbacks, though one already running may still finish.
            // Clearing the list lets jobs be started again afterwards without keeping dead timers.
            lock (timers)
            {
                foreach (Timer timer in timers)
                {
                    timer.Dispose();
                }
                timers.Clear();
            }
        }
    }
}
