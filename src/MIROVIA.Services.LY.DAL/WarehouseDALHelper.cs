/*
 * Data access for warehouses in T_BD_WAREHOUSE. It offers parameterized insert and update,
 * enabling and disabling through BaseDataDALHelper.Forbidden, and a filtered query. The query's
 * F-prefixed columns are mapped by DataTableToList onto WarehouseModel properties, for example
 * FNAME to Name and FID to Id.
 */
using System.Collections.Generic;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 仓库
    /// </summary>
    public static class WarehouseDALHelper
    {
        /// <summary>
        /// 新增仓库
        /// </summary>
        public static bool AddWarehouse(WarehouseModel warehouseModel)
        {
            // FCREATEDATE comes from the database clock; true means a row was inserted.
            return SqlHelper.ExecuteSQL("insert into T_BD_WAREHOUSE(FNUMBER,FNAME,FADDRESS,FCREATERID,FCREATEDATE) values(@Number,@Name,@Address,@CreaterId,now())",
                BaseDataDALHelper.P("@Number", warehouseModel.Number), BaseDataDALHelper.P("@Name", warehouseModel.Name),
                BaseDataDALHelper.P("@Address", warehouseModel.Address), BaseDataDALHelper.P("@CreaterId", warehouseModel.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改仓库
        /// </summary>
        public static bool ModifyWarehouse(WarehouseModel warehouseModel)
        {
            // A null Id is sent as 0, so the update matches only FID 0. The creator fields stay
            // untouched.
            return SqlHelper.ExecuteSQL("update T_BD_WAREHOUSE set FNUMBER=@Number,FNAME=@Name,FADDRESS=@Address,FMODIFIERID=@ModifierId,FMODIFYDATE=now() where FID=@Id",
                BaseDataDALHelper.P("@Number", warehouseModel.Number), BaseDataDALHelper.P("@Name", warehouseModel.Name), BaseDataDALHelper.P("@Address", warehouseModel.Address),
                BaseDataDALHelper.P("@ModifierId", warehouseModel.ModifierId), BaseDataDALHelper.P("@Id", warehouseModel.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 禁用/反禁用仓库
        /// </summary>
        public static bool ForbiddenWarehouse(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            return BaseDataDALHelper.Forbidden("T_BD_WAREHOUSE", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 查询仓库；外部客户只看未禁用的仓库
        /// </summary>
        public static List<WarehouseModel> QueryWarehouse(WarehouseModel warehouseModel, UserSession userSession)
        {
            StringBuilder sql = new StringBuilder("select FID,FNUMBER,FNAME,FADDRESS,FFORBIDSTATUS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE from T_BD_WAREHOUSE where 1=1");
            // A positive CustomerId forces FFORBIDSTATUS=0 and overrides any ForbidStatus filter;
            // otherwise ForbidStatus filters only when it has a value.
            if (warehouseModel.CustomerId > 0) sql.Append(" and FFORBIDSTATUS=0");
            else if (warehouseModel.ForbidStatus.HasValue) sql.AppendFormat(" and FFORBIDSTATUS={0}", warehouseModel.ForbidStatus);
            // Id is numeric and formatted in. The name filter is a substring match with single
            // quotes doubled.
            if (warehouseModel.Id > 0) sql.AppendFormat(" and FID={0}", warehouseModel.Id);
            if (!string.IsNullOrWhiteSpace(warehouseModel.Name)) sql.AppendFormat(" and FNAME like '%{0}%'", warehouseModel.Name.Replace("'", "''"));
            sql.Append(" order by FID");
            return Transformation.DataTableToList<WarehouseModel>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }
    }
}
