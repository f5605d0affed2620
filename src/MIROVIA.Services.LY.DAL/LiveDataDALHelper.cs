/*
 * Stores and reads dashboard rows in T_BD_LIVEDATA, each holding a department, channel, sailing
 * date, total capacity and used capacity. Add inserts every field. Modify updates by Id and keeps
 * the stored value of any field sent as SQL NULL. The two queries map their rows to LiveDataModel,
 * adding remaining capacity and a usage ratio.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 看板数据（T_BD_LIVEDATA）：各部门、渠道的船期与仓容
    /// </summary>
    public static class LiveDataDALHelper
    {
        /// <summary>
        /// 新增看板数据
        /// </summary>
        public static bool AddLiveData(LiveDataModel model)
        {
            // SailingDate is cast to date in SQL. Returns true when at least one row is inserted.
            return SqlHelper.ExecuteSQL(@"insert into T_BD_LIVEDATA(DepartmenName,ChannelName,SailingDate,TotalCapacity,UsedCapacity,CreaterId) values(@DepartmenName,@ChannelName,cast(@SailingDate as date),@TotalCapacity,@UsedCapacity,@CreaterId)",
                new SqlParameter("@DepartmenName", model.DepartmenName), new SqlParameter("@ChannelName", model.ChannelName), new SqlParameter("@SailingDate", model.SailingDate),
                new SqlParameter("@TotalCapacity", model.TotalCapacity), new SqlParameter("@UsedCapacity", model.UsedCapacity), new SqlParameter("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改看板数据
        /// </summary>
        public static bool ModifyLiveData(LiveDataModel model)
        {
            // Each isnull(@Param, Column) keeps the current column value when the parameter is
            // NULL. ModifierId and ModifyDate are always written. A null Id is sent as 0.
            return SqlHelper.ExecuteSQL(@"update T_BD_LIVEDATA set DepartmenName=isnull(@DepartmenName,DepartmenName),ChannelName=isnull(@ChannelName,ChannelName),SailingDate=isnull(cast(@SailingDate as date),SailingDate),
 TotalCapacity=isnull(@TotalCapacity,TotalCapacity),UsedCapacity=isnull(@UsedCapacity,UsedCapacity),ModifierId=@ModifierId,ModifyDate=getdate() where Id=@Id",
                new SqlParameter("@DepartmenName", model.DepartmenName), new SqlParameter("@ChannelName", model.ChannelName), new SqlParameter("@SailingDate", model.SailingDate),
                new SqlParameter("@TotalCapacity", model.TotalCapacity), new SqlParameter("@UsedCapacity", model.UsedCapacity),
                new SqlParameter("@ModifierId", model.ModifierId), new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询看板数据：剩余仓容 = 总仓容 - 已用仓容，仓容预警 = 已用仓容 / 总仓容
        /// </summary>
        public static List<LiveDataModel> QueryLiveData(LiveDataModel model)
        {
            // Remaining capacity counts nulls as 0; for example, total 100 and used 30 give 70.
            // nullif turns a total of 0 into null, so the ratio is null rather than a division
            // error. The ratio is rounded to 4 places and returned as text.
            StringBuilder sql = new StringBuilder(@"select Id,DepartmenName,ChannelName,to_char(SailingDate,'YYYY-MM-DD') SailingDate,TotalCapacity,UsedCapacity,isnull(TotalCapacity,0)-isnull(UsedCapacity,0) ResidualCapacity,
 round(UsedCapacity/nullif(TotalCapacity,0),4)::text EarlyWarning,CreaterId,CreateDate,ModifierId,ModifyDate from T_BD_LIVEDATA where 1=1");
            // A null or non-positive Id adds no Id filter.
            if (model.Id > 0) sql.Append(" and Id=@Id");
            // Channel and department filters are substring matches, because their parameters are
            // wrapped in %.
            if (!string.IsNullOrWhiteSpace(model.ChannelName)) sql.Append(" and ChannelName like @ChannelName");
            if (!string.IsNullOrWhiteSpace(model.DepartmenName)) sql.Append(" and DepartmenName like @DepartmenName");
            sql.Append(" order by SailingDate,Id");
            // All three parameters are always sent, even when the matching filter was not
            // appended.
            return Transformation.DataTableToList<LiveDataModel>(SqlHelper.Query(sql.ToString(), new SqlParameter("@Id", model.Id ?? 0),
                new SqlParameter("@ChannelName", "%" + model.ChannelName + "%"), new SqlParameter("@DepartmenName", "%" + model.DepartmenName + "%")).Tables[0]);
        }

        /// <summary>
        /// 按渠道汇总已用仓容、剩余仓容
        /// </summary>
        public static List<LiveDataModel> QueryLiveDataTotalbyChannel(LiveDataModel model)
        {
            // One row per channel across all records, with null capacities counted as 0.
            return Transformation.DataTableToList<LiveDataModel>(SqlHelper.Query(@"select ChannelName,sum(isnull(UsedCapacity,0)) UsedCapacity,sum(isnull(TotalCapacity,0)-isnull(UsedCapacity,0)) ResidualCapacity
 from T_BD_LIVEDATA group by ChannelName order by ChannelName").Tables[0]);
        }
    }
}
