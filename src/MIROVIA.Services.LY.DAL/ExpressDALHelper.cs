using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 到货快递
    /// </summary>
    public static class ExpressDALHelper
    {
        /// <summary>
        /// 查询客户的到货快递（可按快递单号、状态过滤）
        /// </summary>
        public static List<ExpressModel> QueryExpress(ExpressModel model, UserSession userSession)
        {
            StringBuilder sql = new StringBuilder("select FID Id,FEXPRESSNO ExpressNo,FCUSTOMERID CustomerId,FSTATUS Status,FPCS Pcs,FWEIGHT Weight,FSTORAGEDATE StorageDate,FCREATEDATE CreateDate from T_SAL_DELIVERYEXPRESS where 1=1");
            if (model.CustomerId > 0) sql.Append(" and FCUSTOMERID=@CustomerId");
            if (!string.IsNullOrWhiteSpace(model.ExpressNo)) sql.Append(" and FEXPRESSNO like @ExpressNo");
            if (!string.IsNullOrWhiteSpace(model.Status)) sql.Append(" and FSTATUS=@Status");
            sql.Append(" order by FID desc");
            return Transformation.DataTableToList<ExpressModel>(SqlHelper.Query(sql.ToString(), new SqlParameter("@CustomerId", (object)(model.CustomerId ?? 0)),
                new SqlParameter("@ExpressNo", "%" + model.ExpressNo + "%"), new SqlParameter("@Status", model.Status ?? "")).Tables[0]);
        }
    }
}
