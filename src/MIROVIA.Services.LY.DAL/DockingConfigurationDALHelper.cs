/*
 * Maintains docking configurations that tie a channel supplier to one external service provider
 * with its credentials, and finds the enabled configuration for a waybill. Add and modify both run
 * a per-supplier uniqueness check before writing and share one parameter builder, to which modify
 * appends Id and ForbidStatus. Both waybill lookups go through a private overload that joins the
 * waybill's channel supplier to an enabled configuration.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 对接配置：渠道供应商对接的物流商或服务商
    /// </summary>
    public static class DockingConfigurationDALHelper
    {
        /// <summary>
        /// Column list read by QueryDockingConfiguration and, once every comma gets a d. prefix, by
        /// the private waybill join.
        /// </summary>
        private const string Fields = "Id,Service,LogisticsProvidersName,ChannelSupplierId,AppKey,AppSecret,AppToken,CustomerCode,Remarks,CompanyId,ForbidStatus,CreaterId,CreateDate,ModifierId,ModifyDate";

        /// <summary>
        /// 添加对接配置：一个渠道供应商只对接一个服务商
        /// </summary>
        public static bool AddDockingConfigurationModel(DockingConfigurationModel model, UserSession userSession)
        {
            // A null ChannelSupplierId fails the > 0 test, because a lifted comparison with null
            // is false.
            if (string.IsNullOrWhiteSpace(model.Service) || !(model.ChannelSupplierId > 0))
            {
                throw new Exception("服务商和渠道供应商不能为空");
            }
            // On insert model.Id is normally null and is checked as 0, so any existing row for
            // this supplier counts as a duplicate.
            CheckChannelSupplier(model);
            return SqlHelper.ExecuteSQL(@"insert into T_BD_DOCKINGCONFIGURATION(Service,LogisticsProvidersName,ChannelSupplierId,AppKey,AppSecret,CustomerCode,Remarks,CompanyId,CreaterId,CreateDate)
                values(@Service,@LogisticsProvidersName,@ChannelSupplierId,@AppKey,@AppSecret,@CustomerCode,@Remarks,@CompanyId,@UserId,now())", Parameters(model, userSession).ToArray()) > 0;
        }

        /// <summary>
        /// 修改对接配置
        /// </summary>
        public static bool ModifyDockingConfiguration(DockingConfigurationModel model, UserSession userSession)
        {
            // Modify excludes its own row from the check, so moving a configuration to a supplier
            // that already has one throws before the update.
            CheckChannelSupplier(model);
            List<SqlParameter> parameters = Parameters(model, userSession);
            parameters.Add(BaseDataDALHelper.P("@Id", model.Id ?? 0));
            // A null ForbidStatus writes 0, which is the value GetService treats as enabled.
            parameters.Add(BaseDataDALHelper.P("@ForbidStatus", model.ForbidStatus ?? 0));
            return SqlHelper.ExecuteSQL(@"update T_BD_DOCKINGCONFIGURATION set Service=@Service,LogisticsProvidersName=@LogisticsProvidersName,ChannelSupplierId=@ChannelSupplierId,AppKey=@AppKey,AppSecret=@AppSecret,
                CustomerCode=@CustomerCode,Remarks=@Remarks,ForbidStatus=@ForbidStatus,ModifierId=@UserId,ModifyDate=now() where Id=@Id", parameters.ToArray()) > 0;
        }

        /// <summary>
        /// Throws when a row with a different Id already uses this channel supplier, so writes
        /// through this class keep at most one configuration per supplier.
        /// </summary>
        private static void CheckChannelSupplier(DockingConfigurationModel model)
        {
            if (SqlHelper.Query("select 1 from T_BD_DOCKINGCONFIGURATION where ChannelSupplierId=@ChannelSupplierId and Id<>@Id",
                BaseDataDALHelper.P("@ChannelSupplierId", model.ChannelSupplierId ?? 0), BaseDataDALHelper.P("@Id", model.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("该渠道供应商已有对接配置");
            }
        }

        private static List<SqlParameter> Parameters(DockingConfigurationModel model, UserSession userSession)
        {
            return new List<SqlParameter>
            {
                BaseDataDALHelper.P("@Service", model.Service), BaseDataDALHelper.P("@LogisticsProvidersName", model.LogisticsProvidersName), BaseDataDALHelper.P("@ChannelSupplierId", model.ChannelSupplierId),
                BaseDataDALHelper.P("@AppKey", model.AppKey), BaseDataDALHelper.P("@AppSecret", model.AppSecret), BaseDataDALHelper.P("@CustomerCode", model.CustomerCode),
                BaseDataDALHelper.P("@Remarks", model.Remarks), BaseDataDALHelper.P("@CompanyId", model.CompanyId ?? userSession.Company), BaseDataDALHelper.P("@UserId", userSession.UserId)
            };
        }

        /// <summary>
        /// 删除对接配置
        /// </summary>
        public static bool DeleteDockingConfigurationModel(DockingConfigurationModel model, UserSession userSession)
        {
            // A null Id is sent as 0; returns false when no row is deleted.
            return SqlHelper.ExecuteSQL("delete from T_BD_DOCKINGCONFIGURATION where Id=@Id", BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询对接配置
        /// </summary>
        public static List<DockingConfigurationModel> QueryDockingConfiguration(DockingConfigurationModel model, UserSession userSession)
        {
            // Each filter is appended only when its value is set; numbers are formatted straight
            // into the SQL and text has single quotes doubled, e.g. Service O'K gives and
            // Service='O''K'.
            StringBuilder sql = new StringBuilder("select " + Fields + " from T_BD_DOCKINGCONFIGURATION where 1=1");
            if (model.Id > 0) sql.AppendFormat(" and Id={0}", model.Id);
            if (model.ChannelSupplierId > 0) sql.AppendFormat(" and ChannelSupplierId={0}", model.ChannelSupplierId);
            // ForbidStatus filters whenever it has a value, including 0, while Id and
            // ChannelSupplierId must be positive to filter.
            if (model.ForbidStatus.HasValue) sql.AppendFormat(" and ForbidStatus={0}", model.ForbidStatus);
            if (!string.IsNullOrWhiteSpace(model.Service)) sql.AppendFormat(" and Service='{0}'", model.Service.Replace("'", "''"));
            if (!string.IsNullOrWhiteSpace(model.LogisticsProvidersName)) sql.AppendFormat(" and LogisticsProvidersName like '%{0}%'", model.LogisticsProvidersName.Replace("'", "''"));
            sql.Append(" order by Id");
            return Transformation.DataTableToList<DockingConfigurationModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 运单的渠道供应商对接的服务商（未配置或已禁用时为空）
        /// </summary>
        public static DockingConfigurationModel GetService(V_WayBillModel wayBillModel, UserSession userSession)
        {
            // Both public overloads ignore the session and differ only in the waybill model type.
            return GetService(wayBillModel.Id, wayBillModel.Number);
        }

        /// <summary>
        /// 运单的渠道供应商对接的服务商（未配置或已禁用时为空）
        /// </summary>
        public static DockingConfigurationModel GetService(JunChuanWayBillModel wayBillModel, UserSession userSession)
        {
            return GetService(wayBillModel.Id, wayBillModel.Number);
        }

        private static DockingConfigurationModel GetService(long? id, string number)
        {
            // Matches the waybill by FID, or by FNUMBER only when the Id is 0 (null is sent as 0);
            // e.g. Id null and Number W1 finds W1's supplier. Returns null when that supplier has
            // no configuration with ForbidStatus 0.
            return Transformation.DataTableToList<DockingConfigurationModel>(SqlHelper.Query("select d." + Fields.Replace(",", ",d.") + @" from T_SAL_WAYBILL w
                join T_BD_DOCKINGCONFIGURATION d on d.ChannelSupplierId=w.FCHANNELSUPPLIERID and d.ForbidStatus=0 where w.FID=@Id or (@Id=0 and w.FNUMBER=@Number) limit 1",
                BaseDataDALHelper.P("@Id", id ?? 0), BaseDataDALHelper.P("@Number", number ?? "")).Tables[0]).FirstOrDefault();
        }
    }
}
