/*
 * Reads and writes announcements in T_BD_NOTICE. Adds and edits use parameters and let the
 * database stamp the dates with now(). The single-notice and list queries share the Fields column
 * list and map rows to Notice through Transformation.DataTableToList. Enabling and disabling is
 * delegated to the generic BaseDataDALHelper.Forbidden.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 公告
    /// </summary>
    public static class NoticeDALHelper
    {
        private const string Fields = "Id,Title,Contents,ForbidStatus,CreaterId,CreateDate,ModifierId,ModifyDate";

        /// <summary>
        /// 添加公告
        /// </summary>
        public static bool AddNotice(Notice notice)
        {
            // ForbidStatus is not written here, so a new notice takes whatever default the table
            // gives that column.
            return SqlHelper.ExecuteSQL("insert into T_BD_NOTICE(Title,Contents,CreaterId,CreateDate) values(@Title,@Contents,@CreaterId,now())",
                BaseDataDALHelper.P("@Title", notice.Title), BaseDataDALHelper.P("@Contents", notice.Contents), BaseDataDALHelper.P("@CreaterId", notice.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改公告
        /// </summary>
        public static bool ModifyNotice(Notice notice)
        {
            // A null Id is sent as 0; the result is false when no row matched.
            return SqlHelper.ExecuteSQL("update T_BD_NOTICE set Title=@Title,Contents=@Contents,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id",
                BaseDataDALHelper.P("@Title", notice.Title), BaseDataDALHelper.P("@Contents", notice.Contents),
                BaseDataDALHelper.P("@ModifierId", notice.ModifierId), BaseDataDALHelper.P("@Id", notice.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 当前公告：最近发布的未禁用公告
        /// </summary>
        public static Notice QueryNotice(UserSession userSession)
        {
            // CreateDate descending picks the newest enabled notice, and Id descending breaks ties
            // between equal dates; with no enabled notice FirstOrDefault yields null.
            return Transformation.DataTableToList<Notice>(SqlHelper.Query("select " + Fields + " from T_BD_NOTICE where ForbidStatus=0 order by CreateDate desc,Id desc limit 1").Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 全部公告（标题、状态）
        /// </summary>
        public static List<Notice> QueryAllNotice(UserSession userSession, Notice notice)
        {
            StringBuilder sql = new StringBuilder("select " + Fields + " from T_BD_NOTICE where 1=1");
            // Comparing a null Id with 0 is false, so a missing Id adds no filter.
            if (notice.Id > 0) sql.AppendFormat(" and Id={0}", notice.Id);
            // Single quotes are doubled before the title is placed in the like pattern; for
            // example O'Neil becomes like '%O''Neil%'.
            if (!string.IsNullOrWhiteSpace(notice.Title)) sql.AppendFormat(" and Title like '%{0}%'", notice.Title.Replace("'", "''"));
            // The nullable value is formatted straight into the text, so 0 or 1 appears as a
            // literal.
            if (notice.ForbidStatus.HasValue) sql.AppendFormat(" and ForbidStatus={0}", notice.ForbidStatus);
            sql.Append(" order by CreateDate desc,Id desc");
            return Transformation.DataTableToList<Notice>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 禁用/生效公告
        /// </summary>
        public static bool ForbiddenNotice(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return BaseDataDALHelper.Forbidden("T_BD_NOTICE", "Id", userSession, forbiddenModel);
        }
    }
}
