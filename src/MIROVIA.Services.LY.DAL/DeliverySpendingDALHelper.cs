/*
 * Adds, edits, fetches, lists, enables or disables, and deletes delivery-spending records in
 * T_BD_DELIVERYSPENDING. The by-id fetch and the list use the shared Fields column list, so both
 * map the same columns onto their models. Enabling and disabling go through
 * BaseDataDALHelper.Forbidden with the table's Id key.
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
    /// 派送支出
    /// </summary>
    public static class DeliverySpendingDALHelper
    {
        /// <summary>
        /// Column aliases must match the model property names for DataTableToList to fill them. The
        /// list query adds CreaterName after these columns.
        /// </summary>
        private const string Fields = "d.Id,d.SpendingDate,d.DriverName,d.Amount,d.Remarks,d.ForbidStatus,d.CreaterId,d.CreateDate,d.ModifierId,d.ModifyDate";

        /// <summary>
        /// 添加派送支出
        /// </summary>
        public static bool AddDeliverySpending(DeliverySpendingModel model)
        {
            // SpendingDate is cast to date, so any time part of the input is dropped.
            return SqlHelper.ExecuteSQL("insert into T_BD_DELIVERYSPENDING(SpendingDate,DriverName,Amount,Remarks,CreaterId,CreateDate) values(cast(@SpendingDate as date),@DriverName,@Amount,@Remarks,@CreaterId,now())",
                BaseDataDALHelper.P("@SpendingDate", model.SpendingDate), BaseDataDALHelper.P("@DriverName", model.DriverName), BaseDataDALHelper.P("@Amount", model.Amount),
                BaseDataDALHelper.P("@Remarks", model.Remarks), BaseDataDALHelper.P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改派送支出
        /// </summary>
        public static bool ModifyDeliverySpending(DeliverySpendingModel model)
        {
            // Every listed column is overwritten from the model. A missing Id becomes 0.
            return SqlHelper.ExecuteSQL("update T_BD_DELIVERYSPENDING set SpendingDate=cast(@SpendingDate as date),DriverName=@DriverName,Amount=@Amount,Remarks=@Remarks,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id",
                BaseDataDALHelper.P("@SpendingDate", model.SpendingDate), BaseDataDALHelper.P("@DriverName", model.DriverName), BaseDataDALHelper.P("@Amount", model.Amount),
                BaseDataDALHelper.P("@Remarks", model.Remarks), BaseDataDALHelper.P("@ModifierId", model.ModifierId), BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 按Id查询派送支出
        /// </summary>
        public static DeliverySpendingModel QueryDeliverySpendingById(UserSession userSession, string id)
        {
            long value;
            // An id that does not parse leaves value at 0, and the method then returns the row
            // with Id 0 if one exists, otherwise null.
            long.TryParse(id, out value);
            return Transformation.DataTableToList<DeliverySpendingModel>(SqlHelper.Query("select " + Fields + " from T_BD_DELIVERYSPENDING d where d.Id=@Id",
                BaseDataDALHelper.P("@Id", value)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 查询派送支出列表（司机、日期区间、状态）
        /// </summary>
        public static List<V_DeliverySpendingModel> QueryDeliverySpendingInfoList(UserSession userSession, V_DeliverySpendingModel model)
        {
            StringBuilder sql = new StringBuilder("select " + Fields + ",c.FNAME CreaterName from T_BD_DELIVERYSPENDING d left join T_BD_STAFF c on c.FID=d.CreaterId where 1=1");
            // Id and ForbidStatus are numeric, so they go into the SQL text directly.
            if (model.Id > 0) sql.AppendFormat(" and d.Id={0}", model.Id);
            // Single quotes in the driver name are doubled so it stays inside the literal; it is
            // matched as a substring.
            if (!string.IsNullOrWhiteSpace(model.DriverName)) sql.AppendFormat(" and d.DriverName like '%{0}%'", model.DriverName.Replace("'", "''"));
            if (model.ForbidStatus.HasValue) sql.AppendFormat(" and d.ForbidStatus={0}", model.ForbidStatus);
            DateTime date;
            // Dates that fail DateTime.TryParse are silently ignored. Parsed dates are written as
            // yyyy-MM-dd. Because SpendingDate is a date, both bounds are inclusive.
            if (DateTime.TryParse(model.StartDate, out date)) sql.AppendFormat(" and d.SpendingDate>='{0:yyyy-MM-dd}'", date);
            if (DateTime.TryParse(model.EndDate, out date)) sql.AppendFormat(" and d.SpendingDate<='{0:yyyy-MM-dd}'", date);
            sql.Append(" order by d.SpendingDate desc,d.Id desc");
            return Transformation.DataTableToList<V_DeliverySpendingModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }

        /// <summary>
        /// 禁用/生效派送支出
        /// </summary>
        public static bool ForbiddenDeliverySpending(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return BaseDataDALHelper.Forbidden("T_BD_DELIVERYSPENDING", "Id", userSession, forbiddenModel);
        }

        /// <summary>
        /// 删除派送支出
        /// </summary>
        public static bool DeleteDeliverySpending(V_DeliverySpendingModel model)
        {
            // A missing Id becomes 0.
            return SqlHelper.ExecuteSQL("delete from T_BD_DELIVERYSPENDING where Id=@Id", BaseDataDALHelper.P("@Id", model.Id ?? 0)) > 0;
        }
    }
}
