/*
 * Data access for vehicle usage records in T_BD_VEHICLEUSAGE. It offers parameterized insert,
 * update and delete, plus two reads mapped through Transformation.DataTableToList using the shared
 * Fields list. Enabling and disabling is delegated to BaseDataDALHelper.Forbidden. The insert,
 * update and delete return true when at least one row changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 用车记录
    /// </summary>
    public static class VehicleUsageDALHelper
    {
        /// <summary>
        /// Column names match model property names, so DataTableToList fills VehicleUsageModel and
        /// V_VehicleUsageModel without aliases.
        /// </summary>
        private const string Fields = "d.Id,d.VehicleNo,d.DriverName,d.UseDate,d.Mileage,d.Purpose,d.ForbidStatus,d.CreaterId,d.CreateDate,d.ModifierId,d.ModifyDate";

        /// <summary>
        /// 添加用车记录
        /// </summary>
        public static bool AddVehicleUsage(VehicleUsageModel model)
        {
            // UseDate is cast to date, so any time part is dropped; CreateDate comes from the
            // database clock, not from the model.
            return SqlHelper.ExecuteSQL("insert into T_BD_VEHICLEUSAGE(VehicleNo,DriverName,UseDate,Mileage,Purpose,CreaterId,CreateDate) values(@VehicleNo,@DriverName,cast(@UseDate as date),@Mileage,@Purpose,@CreaterId,now())",
                BaseDataDALHelper.P("@VehicleNo", model.VehicleNo), BaseDataDALHelper.P("@DriverName", model.DriverName), BaseDataDALHelper.P("@UseDate", model.UseDate), BaseDataDALHelper.P("@Mileage", model.Mileage),
                BaseDataDALHelper.P("@Purpose", model.Purpose), BaseDataDALHelper.P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改用车记录
        /// </summary>
        public static bool ModifyVehicleUsage(VehicleUsageModel model)
        {
            // A null Id is sent as 0, so the update only changes a row whose Id is 0. The creator
            // fields are left as they were.
            return SqlHelper.ExecuteSQL("update T_BD_VEHICLEUSAGE set VehicleNo=@VehicleNo,DriverName=@DriverName,UseDate=cast(@UseDate as date),Mileage=@Mileage,Purpose=@Purpose,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id",
                BaseDataDALHelper.P("@VehicleNo", model.VehicleNo), BaseDataDALHelper.P("@DriverName", model.DriverName), BaseDataDALHelper.P("@UseDate", model.UseDate), BaseDataDALHelper.P("@Mileage", model.Mileage),
                BaseDataDALHelper.P("@Purpose", model.Purpose), BaseDataDALHelper.P("@ModifierId", model.ModifierId), BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 按Id查询用车记录
        /// </summary>
        public static VehicleUsageModel QueryVehicleUsageById(UserSession userSession, string id)
        {
            long value;
            // An id that does not parse leaves value at 0; when no row matches, the result is
            // null.
            long.TryParse(id, out value);
            return Transformation.DataTableToList<VehicleUsageModel>(SqlHelper.Query("select " + Fields + " from T_BD_VEHICLEUSAGE d where d.Id=@Id",
                BaseDataDALHelper.P("@Id", value)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 查询用车记录列表（车牌、司机、状态）
        /// </summary>
        public static List<V_VehicleUsageModel> QueryVehicleUsageInfoList(UserSession userSession, V_VehicleUsageModel model)
        {
            // The staff join is a left join, so records whose creator is missing still appear,
            // with a null CreaterName.
            StringBuilder sql = new StringBuilder("select " + Fields + ",c.FNAME CreaterName from T_BD_VEHICLEUSAGE d left join T_BD_STAFF c on c.FID=d.CreaterId where 1=1");
            // Id and ForbidStatus are numeric and formatted straight into the SQL; a null Id or
            // ForbidStatus adds no condition.
            if (model.Id > 0) sql.AppendFormat(" and d.Id={0}", model.Id);
            // Text filters are substring matches, with single quotes doubled so the value stays
            // inside the literal.
            if (!string.IsNullOrWhiteSpace(model.DriverName)) sql.AppendFormat(" and d.DriverName like '%{0}%'", model.DriverName.Replace("'", "''"));
            if (model.ForbidStatus.HasValue) sql.AppendFormat(" and d.ForbidStatus={0}", model.ForbidStatus);
            if (!string.IsNullOrWhiteSpace(model.VehicleNo)) sql.AppendFormat(" and d.VehicleNo like '%{0}%'", model.VehicleNo.Replace("'", "''"));
            // Newest use date first; the Id breaks ties between records of the same day.
            sql.Append(" order by d.UseDate desc,d.Id desc");
            return Transformation.DataTableToList<V_VehicleUsageModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 禁用/生效用车记录
        /// </summary>
        public static bool ForbiddenVehicleUsage(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // Only the table name and key column are passed here; BaseDataDALHelper.Forbidden does
            // the update.
            return BaseDataDALHelper.Forbidden("T_BD_VEHICLEUSAGE", "Id", userSession, forbiddenModel);
        }

        /// <summary>
        /// 删除用车记录
        /// </summary>
        public static bool DeleteVehicleUsage(V_VehicleUsageModel model)
        {
            // A null Id is sent as 0, as in ModifyVehicleUsage.
            return SqlHelper.ExecuteSQL("delete from T_BD_VEHICLEUSAGE where Id=@Id", BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }
    }
}
