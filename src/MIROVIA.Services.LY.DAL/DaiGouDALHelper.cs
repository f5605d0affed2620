/*
 * Handles cart deletion, the current customer's open cart, and adding and searching goods records
 * in 商品信息. The cart query reads goods names from the same 商品信息 table that AddGoodsInfo writes.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Extend;
using MIROVIA.Services.LY.Model.KDModel;
using MIROVIA.Services.LY.WebApi.Models;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 代购：购物车与商品信息
    /// </summary>
    public static partial class DaiGouDALHelper
    {
        /// <summary>
        /// 删除未下单的购物车商品
        /// </summary>
        public static bool DelShoppingCartGoodsInfo(BatchShoppingCartModel model)
        {
            // A null or empty id list returns false without touching the database. The ids are
            // longs, so the joined list is purely numeric.
            List<long> ids = model.Ids ?? new List<long>();
            // Only rows whose order key is null are removed; cart rows already placed on an order
            // stay.
            return ids.Count > 0 && SqlHelper.ExecuteSQL(string.Format("delete from 购物车信息 where 订单表外键 is null and FID in ({0})", string.Join(",", ids))) > 0;
        }

        /// <summary>
        /// 查询客户未下单的购物车（客户为当前登录客户）
        /// </summary>
        public static List<CustomerShoppingCartModel> QueryShoppingCart(CustomerShoppingCartModel model, UserSession userSession)
        {
            // The lateral subquery picks the name from the 商品信息 row with the highest FID for that
            // 商品Id. This gives each cart row at most one goods name, even when the goods were
            // added several times. Unlike QueryShoppingCartJ_B, an empty-string order key counts
            // as ordered here.
            string sql = @"select a.FID Id,a.商品Id GoodsId,g.商品名称 GoodsName,a.商品规格 Specification,a.商品规格Id SpecificationId,a.客户Id CustomerId,a.数量 Qty,
                a.商品单价 UnitPrice,a.规格图片链接 SpecImageUrl,a.商家Id MerchantId,a.创建日期 CreateDate
                from 购物车信息 a left join lateral (select 商品名称 from 商品信息 where 商品Id=a.商品Id order by FID desc limit 1) g on true
                where a.订单表外键 is null and a.客户Id=@CustomerId order by a.FID desc";
            // The customer always comes from the session's UserId; the model's fields are not used
            // for filtering.
            return Transformation.DataTableToList<CustomerShoppingCartModel>(SqlHelper.Query(sql, new SqlParameter("@CustomerId", (long)userSession.UserId)).Tables[0]);
        }

        /// <summary>
        /// 新增商品信息，返回新商品的 FID
        /// </summary>
        public static string AddGoodsInfo(GoodsInfoModel model)
        {
            // "returning FID" makes the insert yield one row, and its first cell is returned as a
            // string. Missing ShopId, Price or CreaterId are stored as 0.
            return SqlHelper.Query(@"insert into 商品信息(商品Id,店铺Id,商品名称,商品价格,商品图片,商品链接,创建人,创建日期)
                values(@GoodsId,@ShopId,@GoodsName,@Price,@ImageUrl,@GoodsUrl,@CreaterId,now()) returning FID",
                new SqlParameter("@GoodsId", model.GoodsId), new SqlParameter("@ShopId", model.ShopId ?? 0), new SqlParameter("@GoodsName", model.GoodsName),
                new SqlParameter("@Price", model.Price ?? 0), new SqlParameter("@ImageUrl", model.ImageUrl), new SqlParameter("@GoodsUrl", model.GoodsUrl),
                new SqlParameter("@CreaterId", model.CreaterId ?? 0)).Tables[0].Rows[0][0].ToString();
        }

        /// <summary>
        /// 查询商品信息（按商品Id、名称关键字）
        /// </summary>
        public static List<GoodsInfoModel> QueryGoodsInfo(GoodsInfoModel model, UserSession userSession)
        {
            string sql = @"select FID Id,商品Id GoodsId,店铺Id ShopId,商品名称 GoodsName,商品价格 Price,商品图片 ImageUrl,商品链接 GoodsUrl,创建人 CreaterId,创建日期 CreateDate
                from 商品信息 where (@GoodsId='' or 商品Id=@GoodsId) and (@Keywords='' or 商品名称 like '%'||@Keywords||'%') order by FID desc";
            // An empty-string parameter turns its filter off through the "@X='' or ..." form.
            // Keywords falls back to GoodsName, then to "", so with both unset every goods row is
            // returned.
            return Transformation.DataTableToList<GoodsInfoModel>(SqlHelper.Query(sql, new SqlParameter("@GoodsId", model.GoodsId ?? ""),
                new SqlParameter("@Keywords", model.Keywords ?? model.GoodsName ?? "")).Tables[0]);
        }
    }
}
