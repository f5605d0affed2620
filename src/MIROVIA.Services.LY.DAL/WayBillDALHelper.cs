/*
 * Supplies two waybill lookups. getWaybillId reserves the next value of the sequence behind the
 * waybill table's fid column. QueryShippingMarks lists shipping marks that are not forbidden,
 * newest first, and can narrow the list to one customer and a number fragment.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 新运单的 FID（取运单表的序列）
        /// </summary>
        public static long getWaybillId()
        {
            // nextval advances the sequence whether or not the id is ever inserted, so each call
            // uses up one value. The (long) cast unboxes, so the cell must hold a 64-bit integer.
            return (long)SqlHelper.Query("select nextval(pg_get_serial_sequence('t_sal_waybill','fid'))").Tables[0].Rows[0][0];
        }

        /// <summary>
        /// 查询未禁用的唛头；客户端（customerole）只查该客户的
        /// </summary>
        public static List<ShippingMarksModel> QueryShippingMarks(ShippingMarksModel model, UserSession userSession, bool customerole = false)
        {
            StringBuilder sql = new StringBuilder("select FID Id,FNUMBER Number,FCUSTOMERID CustomerId,FCREATEDATE CreateDate from T_BD_SHIPPINGMARKS where FFORBIDSTATUS=0");
            // When customerole is true the filter is added even if CustomerId is null; the
            // parameter is then 0, so only rows whose FCUSTOMERID is 0 match.
            if (customerole || model.CustomerId > 0) sql.Append(" and FCUSTOMERID=@CustomerId");
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.Append(" and FNUMBER like @Number");
            sql.Append(" order by FID desc");
            // Both parameters are always passed, even when their filters are absent. Number is
            // wrapped for a contains match, so "AB" becomes "%AB%".
            return Transformation.DataTableToList<ShippingMarksModel>(SqlHelper.Query(sql.ToString(),
                new SqlParameter("@CustomerId", model.CustomerId ?? 0), new SqlParameter("@Number", "%" + model.Number + "%")).Tables[0]);
        }
    }
}
