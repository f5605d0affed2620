/*
 * Lists shopping-cart rows in 购物车信息 that are not yet tied to an order, optionally narrowed to one
 * customer or one row.
 */
using System.Collections.Generic;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 代购
    /// </summary>
    public static partial class DaiGouDALHelper
    {
        /// <summary>
        /// 客户购物车中未下单的商品（集豹）
        /// </summary>
        public static List<购物车信息> QueryShoppingCartJ_B(购物车信息 model, UserSession userSession)
        {
            // Treats both a null and an empty-string order key as "not ordered". Customer and FID
            // filters apply only when above zero, and results are newest first.
            StringBuilder sql = new StringBuilder("select FID,商品Id,商品规格Id,客户Id,数量,订单表外键,商品单价,规格图片链接,商家Id,创建日期 from 购物车信息 where (订单表外键 is null or 订单表外键='')");
            if (model.客户Id > 0) sql.AppendFormat(" and 客户Id={0}", model.客户Id);
            if (model.FID > 0) sql.AppendFormat(" and FID={0}", model.FID);
            sql.Append(" order by 创建日期 desc,FID desc");
            return Transformation.DataTableToList<购物车信息>(SqlHelper.Query(sql.ToString()).Tables[0]);
        }
    }
}
