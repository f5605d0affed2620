/*
 * Stores and manages offline messages pushed from a mini program in T_BD_OFFLINEPUSHMESSAGE. Adds
 * insert every field through parameters and take the company from the session rather than the
 * model. Updates change only the status and reply that were supplied. Queries build their filters
 * as SQL text and return dates formatted as strings.
 */
using System.Collections.Generic;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 小程序离线推送消息
    /// </summary>
    public static class OfflinePushMessageDALHelper
    {
        /// <summary>
        /// 记录推送来的离线消息
        /// </summary>
        public static bool AddOfflinePushMessage(OfflinePushMessageModel model, UserSession userSession)
        {
            // LoginCompany is taken from userSession, so callers cannot choose the company; both
            // dates pass through ActivityDALHelper.Date before binding.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_OFFLINEPUSHMESSAGE(OpenId,NickName,UserName,Scene,Content,CreateDate,PushDate,ChannelPath,LongChannelPath,LoginCompany)
                values(@OpenId,@NickName,@UserName,@Scene,@Content,@CreateDate,@PushDate,@ChannelPath,@LongChannelPath,@LoginCompany)",
                BaseDataDALHelper.P("@OpenId", model.OpenId), BaseDataDALHelper.P("@NickName", model.NickName), BaseDataDALHelper.P("@UserName", model.UserName),
                BaseDataDALHelper.P("@Scene", model.Scene), BaseDataDALHelper.P("@Content", model.Content),
                BaseDataDALHelper.P("@CreateDate", ActivityDALHelper.Date(model.CreateDate)), BaseDataDALHelper.P("@PushDate", ActivityDALHelper.Date(model.PushDate)),
                BaseDataDALHelper.P("@ChannelPath", model.ChannelPath), BaseDataDALHelper.P("@LongChannelPath", model.LongChannelPath),
                BaseDataDALHelper.P("@LoginCompany", userSession.LoginCompany)) > 0;
        }

        /// <summary>
        /// 处理离线消息：状态、回复
        /// </summary>
        public static bool ModifyOfflinePushMessage(OfflinePushMessageModel model)
        {
            // coalesce keeps the stored value when a parameter is null, so sending only Reply
            // leaves Status unchanged; a null Id is sent as 0.
            return SqlHelper.ExecuteSQL("update T_BD_OFFLINEPUSHMESSAGE set Status=coalesce(@Status,Status),Reply=coalesce(@Reply,Reply) where Id=@Id",
                BaseDataDALHelper.P("@Status", model.Status), BaseDataDALHelper.P("@Reply", model.Reply), BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询离线消息（可按Id、OpenId、状态）
        /// </summary>
        public static List<OfflinePushMessageModel> QueryOfflinePushMessage(OfflinePushMessageModel model)
        {
            // Both dates come back as text in the pattern YYYY-MM-DD HH24:MI:SS, for example
            // 2024-05-01 09:30:00, rather than as date values.
            StringBuilder sql = new StringBuilder(@"select Id,OpenId,NickName,UserName,Scene,Content,to_char(CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate,to_char(PushDate,'YYYY-MM-DD HH24:MI:SS') PushDate,
                ChannelPath,LongChannelPath,Status,Reply from T_BD_OFFLINEPUSHMESSAGE where 1=1");
            // A null Id compares false with 0, so no Id filter is added.
            if (model.Id > 0) sql.AppendFormat(" and Id={0}", model.Id);
            // Quotes in OpenId and Status are doubled before being embedded in the text.
            if (!string.IsNullOrWhiteSpace(model.OpenId)) sql.AppendFormat(" and OpenId='{0}'", model.OpenId.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(model.Status)) sql.AppendFormat(" and Status='{0}'", model.Status.Replace("'", "''"));
            // Newest push first, with Id descending as the tie-break.
            sql.Append(" order by PushDate desc,Id desc");
            return Transformation.DataTableToList<OfflinePushMessageModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }
    }
}
