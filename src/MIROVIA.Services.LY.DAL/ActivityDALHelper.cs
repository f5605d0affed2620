/*
 * Stores activity records in T_BD_ACTIVITY and reads them back, either for the logged-in company
 * or by service link type. Insert and update share one parameter builder, Parameters, which passes
 * each date string through Date so that a blank value becomes a database null. Both queries select
 * the Fields list, so every date comes back as formatted text rather than as a date value. Each
 * write returns true only when SqlHelper.ExecuteSQL returns a count above zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 活动记录
    /// </summary>
    public static class ActivityDALHelper
    {
        /// <summary>
        /// Column list shared by both queries. to_char renders each timestamp as 'YYYY-MM-DD
        /// HH24:MI:SS' text, so the model's date fields receive strings in the same form that Date
        /// parses back on write.
        /// </summary>
        private const string Fields = "Id,Title,Content,ImageUrl,LinkUrl,ServiceLinkType,to_char(BeginDate,'YYYY-MM-DD HH24:MI:SS') BeginDate,to_char(EndDate,'YYYY-MM-DD HH24:MI:SS') EndDate,CreaterId,to_char(CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate,ModifierId,to_char(ModifyDate,'YYYY-MM-DD HH24:MI:SS') ModifyDate";

        /// <summary>
        /// 新增活动（记入登录公司）
        /// </summary>
        public static bool AddActivity(ActivityModel model, UserSession userSession)
        {
            // The company comes from the session, and CommonCache.GetCompanyName supplies it when
            // LoginCompany is null. CreaterId is appended after the seven field parameters that
            // Parameters builds.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_ACTIVITY(Title,Content,ImageUrl,LinkUrl,ServiceLinkType,BeginDate,EndDate,LoginCompany,CreaterId)
                values(@Title,@Content,@ImageUrl,@LinkUrl,@ServiceLinkType,@BeginDate,@EndDate,@LoginCompany,@CreaterId)", Parameters(model,
                BaseDataDALHelper.P("@LoginCompany", userSession.LoginCompany ?? CommonCache.GetCompanyName("")), BaseDataDALHelper.P("@CreaterId", model.CreaterId))) > 0;
        }

        /// <summary>
        /// 修改活动
        /// </summary>
        public static bool ModifyActivity(ActivityModel model)
        {
            // The database clock sets ModifyDate. A null Id is sent as 0, and the method returns
            // false when no row with that Id is updated.
            return SqlHelper.ExecuteSQL(@"update T_BD_ACTIVITY set Title=@Title,Content=@Content,ImageUrl=@ImageUrl,LinkUrl=@LinkUrl,ServiceLinkType=@ServiceLinkType,
                BeginDate=@BeginDate,EndDate=@EndDate,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id", Parameters(model,
                BaseDataDALHelper.P("@ModifierId", model.ModifierId), BaseDataDALHelper.P("@Id", model.Id ?? 0))) > 0;
        }

        /// <summary>
        /// 删除活动
        /// </summary>
        public static bool DeleteActivity(ActivityModel model)
        {
            // Through P, a null Id is sent as DBNull. "Id=NULL" matches no row, so the call then
            // returns false.
            return SqlHelper.ExecuteSQL("delete from T_BD_ACTIVITY where Id=@Id", BaseDataDALHelper.P("@Id", model.Id)) > 0;
        }

        /// <summary>
        /// 查询登录公司的活动（可按Id、标题、进行中）
        /// </summary>
        public static List<ActivityModel> QueryActivity(ActivityModel model, UserSession userSession)
        {
            // Every result is limited to the session's company, and each optional filter below is
            // appended with AND.
            StringBuilder sql = new StringBuilder("select " + Fields + " from T_BD_ACTIVITY where LoginCompany=@LoginCompany");
            // Id is nullable, so a null Id fails the > 0 test and the filter is skipped. The
            // number is written into the SQL text.
            if (model != null && model.Id > 0) sql.AppendFormat(" and Id={0}", model.Id);
            // Single quotes in the title are doubled so the literal stays closed. For example,
            // Tom's becomes like '%Tom''s%'.
            if (model != null && !string.IsNullOrWhiteSpace(model.Title)) sql.AppendFormat(" and Title like '%{0}%'", model.Title.Replace("'", "''"));
            // Only the exact keyword "进行中" adds the date window. A missing BeginDate or EndDate
            // leaves that side open, so an activity with no BeginDate and a future EndDate is
            // included.
            if (model != null && !string.IsNullOrWhiteSpace(model.Keywords) && model.Keywords == "进行中") sql.Append(" and (BeginDate is null or BeginDate<=now()) and (EndDate is null or EndDate>=now())");
            // Newest rows come first, and Id breaks ties between rows that share a CreateDate.
            sql.Append(" order by CreateDate desc,Id desc");
            return Transformation.DataTableToList<ActivityModel>(SqlHelper.Query(sql.ToString(), BaseDataDALHelper.P("@LoginCompany", userSession.LoginCompany)).Tables[0]);
        }

        /// <summary>
        /// 按服务链接类型查询服务链接
        /// </summary>
        public static List<ActivityModel> QueryServiceLinksByType(ServiceLinkQueryCondition condition, UserSession userSession)
        {
            string sql = "select " + Fields + " from T_BD_ACTIVITY where ServiceLinkType=@ServiceLinkType and coalesce(LinkUrl,'')<>'' order by Id";
            // No company filter applies here. Rows whose LinkUrl is null or empty are left out. A
            // null ServiceLinkType is sent as an empty string and so matches only rows stored with
            // an empty type.
            return Transformation.DataTableToList<ActivityModel>(SqlHelper.Query(sql, BaseDataDALHelper.P("@ServiceLinkType", condition.ServiceLinkType ?? "")).Tables[0]);
        }

        /// <summary>
        /// Builds the seven field parameters shared by insert and update, then appends the caller's
        /// extra parameters, such as the company, user id or row Id, that its own statement needs.
        /// </summary>
        private static System.Data.SqlClient.SqlParameter[] Parameters(ActivityModel model, params System.Data.SqlClient.SqlParameter[] more)
        {
            List<System.Data.SqlClient.SqlParameter> list = new List<System.Data.SqlClient.SqlParameter>
            {
                BaseDataDALHelper.P("@Title", model.Title), BaseDataDALHelper.P("@Content", model.Content), BaseDataDALHelper.P("@ImageUrl", model.ImageUrl),
                BaseDataDALHelper.P("@LinkUrl", model.LinkUrl), BaseDataDALHelper.P("@ServiceLinkType", model.ServiceLinkType),
                BaseDataDALHelper.P("@BeginDate", Date(model.BeginDate)), BaseDataDALHelper.P("@EndDate", Date(model.EndDate))
            };
            list.AddRange(more);
            return list.ToArray();
        }

        /// <summary>
        /// 日期字符串转时间，空为空值
        /// </summary>
        internal static object Date(string value)
        {
            // Blank or whitespace text becomes null, which P turns into DBNull. Any other text
            // goes to Convert.ToDateTime, which throws FormatException when the text is not a
            // date, so a bad BeginDate aborts the write before any SQL runs.
            return string.IsNullOrWhiteSpace(value) ? null : (object)Convert.ToDateTime(value);
        }
    }
}
