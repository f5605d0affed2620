/*
 * Treats T_BD_WHATSAPPPUSH as a work queue for push clients. A client first takes one message,
 * which flips it from 待推送 to 推送中. It then reports the outcome by Id as either 失败 with a reason or
 * 成功.
 */
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model.BD.WhatsAppPushModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// WhatsApp 推送：推送端轮询取待推送消息，再传回结果
    /// </summary>
    public static class WhatsAppPushHelper
    {
        /// <summary>
        /// 取最早一条待推送消息并标为推送中；没有时为空
        /// </summary>
        public static WhatsAppPushMsgModel WhatsAppGetPushMsg()
        {
            // The subquery locks the oldest pending row and skips rows already locked, so
            // concurrent pollers each get a different message. The status change in the same
            // statement keeps it from being handed out twice. The method returns null when nothing
            // is pending.
            return Transformation.DataTableToList<WhatsAppPushMsgModel>(SqlHelper.Query(@"update T_BD_WHATSAPPPUSH set Status='推送中',PushDate=now()
                where Id=(select Id from T_BD_WHATSAPPPUSH where Status='待推送' order by Id limit 1 for update skip locked) returning Id,PushPhone,Message").Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 推送失败：记录原因
        /// </summary>
        public static bool WhatsAppPushiFail(WhatsAppPushFailModel model)
        {
            // The result is true only when a row with that Id exists; the current status is not
            // checked.
            return SqlHelper.ExecuteSQL("update T_BD_WHATSAPPPUSH set Status='失败',FailReason=@FailReason where Id=@Id",
                BaseDataDALHelper.P("@FailReason", model.FailReason), BaseDataDALHelper.P("@Id", model.Id)) > 0;
        }

        /// <summary>
        /// 推送成功
        /// </summary>
        public static bool WhatsAppPushiSuccess(WhatsAppPushFailModel model)
        {
            // FailReason is cleared, so a retried message that finally succeeds carries no stale
            // reason.
            return SqlHelper.ExecuteSQL("update T_BD_WHATSAPPPUSH set Status='成功',FailReason=null where Id=@Id", BaseDataDALHelper.P("@Id", model.Id)) > 0;
        }
    }
}
