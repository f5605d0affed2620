/*
 * Sends queued T_BD_APPLETMESSAGE rows still at IsSend=0 as WeChat subscription messages and
 * records each outcome in that column. The two public entry points differ only in the API path and
 * in which configured app id and secret are used to get the access token. Both hand off to Send,
 * which reads the pending rows, posts one request per row and then updates that row. SendMail is a
 * separate wrapper that turns a mail exception into a false result plus the exception's message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 小程序消息：发送待推送的订阅消息，发送邮件
    /// </summary>
    public static partial class AppletMessageDALHelper
    {
        /// <summary>
        /// Logger used by Send to record messages that WeChat rejects.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// 小程序订阅消息：发送待推送消息（OrderId 为空时全部），微信拒收的记为 IsSend=2，返回发送条数
        /// </summary>
        public static int PushWeChatSubscriptionMessage(AppletMessageModel model)
        {
            return Send(model, "cgi-bin/message/subscribe/send", WxCode.GetAccessToken(ConfigHelper.GetConfigValue("WxAppID"), ConfigHelper.GetConfigValue("WxSecret")));
        }

        /// <summary>
        /// 公众号订阅通知：发送待推送消息（OrderId 为空时全部），返回发送条数
        /// </summary>
        public static int NewPushWeChatSubscriptionMessage(AppletMessageModel model)
        {
            return Send(model, "cgi-bin/message/subscribe/bizsend", WxCode.GetAccessToken(ConfigHelper.GetConfigValue("WxGzhAppID"), ConfigHelper.GetConfigValue("WxGzhSecret")));
        }

        /// <summary>
        /// Returns the number of rows marked IsSend=1 during this run. A row whose request fails
        /// with a WebException is neither counted nor updated.
        /// </summary>
        private static int Send(AppletMessageModel model, string path, string accessToken)
        {
            // A blank OrderId makes "@OrderId=''" true, which selects every pending row. Otherwise
            // only that order's pending rows are read. Rows are processed in Id order.
            DataTable dt = SqlHelper.Query(@"select Id,OpenId,OrderId,Status,Marks,TemplateId,to_char(OperationDate,'YYYY-MM-DD HH24:MI:SS') OperationDate from T_BD_APPLETMESSAGE
 where IsSend=0 and (@OrderId='' or OrderId=@OrderId) order by Id", new SqlParameter("@OrderId", (model.OrderId ?? "").Trim())).Tables[0];
            int count = 0;
            foreach (DataRow dr in dt.Rows)
            {
                // A template id set on the model overrides the one stored on each row. For
                // example, rows queued with different templates are all sent with the model's
                // template when one is given.
                string templateId = string.IsNullOrWhiteSpace(model.templateId) ? dr["TemplateId"].ToString() : model.templateId;
                // A WebException is not caught, so a network failure ends the loop. The current
                // row and all later rows stay at IsSend=0 for a later run. Any other exception
                // from WxCode.Call is treated as a rejection of this row only.
                try
                {
                    // The access token goes in the query string. The data keys must match the
                    // fields of the template being used, and every message opens the same page.
                    WxCode.Call(path + "?access_token=" + accessToken, new
                    {
                        touser = dr["OpenId"].ToString(),
                        template_id = templateId,
                        page = "pages/index/index",
                        data = new
                        {
                            character_string1 = new { value = dr["OrderId"].ToString() },
                            thing2 = new { value = dr["Status"].ToString() },
                            time3 = new { value = dr["OperationDate"].ToString() },
                            thing4 = new { value = dr["Marks"].ToString() }
                        }
                    });
                }
                catch (Exception ex) when (!(ex is WebException))
                {
                    // The log entry records the row Id and the exception message.
                    logger.Error(string.Format("订阅消息{0}被微信拒收：{1}", dr["Id"], ex.Message));
                    // IsSend=2 takes the row out of the IsSend=0 selection, so a rejected message
                    // is not retried.
                    SqlHelper.ExecuteSQL("update T_BD_APPLETMESSAGE set IsSend=2 where Id=" + dr["Id"].ToLong());
                    continue;
                }
                // This line is reached only when WxCode.Call returned without throwing. Marking
                // the row 1 keeps the next run from sending it again.
                SqlHelper.ExecuteSQL("update T_BD_APPLETMESSAGE set IsSend=1 where Id=" + dr["Id"].ToLong());
                count++;
            }
            return count;
        }

        /// <summary>
        /// 发送邮件；失败时 sendResult 为原因
        /// </summary>
        public static bool SendMail(SendEmailInfo sendEmailInfo, ref string sendResult)
        {
            try
            {
                // When Title is blank, Number is used as the mail subject.
                WstDAL.WstDALHelper.SendMail(sendEmailInfo.Email, string.IsNullOrWhiteSpace(sendEmailInfo.Title) ? sendEmailInfo.Number : sendEmailInfo.Title, sendEmailInfo.Content);
                sendResult = "";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception becomes a false result, and its message is returned through
                // sendResult.
                sendResult = ex.Message;
                return false;
            }
        }
    }
}
