/*
 * Three shapes in three namespaces. The first is a purchased-goods record with shop and price. The
 * second is a customer's shopping-cart line with specification, quantity, unit price and merchant.
 * The third is a batch-delete request listing cart ids. Unlike every other model in this set, the
 * two record types carry CreateDate as DateTime? rather than as a string.
 */
using System;
using System.Collections.Generic;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.Model.Extend
{
    /// <summary>
    /// 代购商品信息（表 商品信息）
    /// </summary>
    public class GoodsInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string GoodsId { get; set; }
        public long? ShopId { get; set; }
        public string GoodsName { get; set; }
        public decimal? Price { get; set; }
        public string ImageUrl { get; set; }
        public string GoodsUrl { get; set; }
        public long? CreaterId { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.KDModel
{
    /// <summary>
    /// 客户购物车（表 购物车信息）
    /// </summary>
    public class CustomerShoppingCartModel : BaseModel
    {
        public long? Id { get; set; }
        public string GoodsId { get; set; }
        public string GoodsName { get; set; }
        public string Specification { get; set; }
        public string SpecificationId { get; set; }
        public long? CustomerId { get; set; }
        public int? Qty { get; set; }
        public decimal? UnitPrice { get; set; }
        public string SpecImageUrl { get; set; }
        public string MerchantId { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}

namespace MIROVIA.Services.LY.WebApi.Models
{
    /// <summary>
    /// 批量删除购物车
    /// </summary>
    public class BatchShoppingCartModel : BaseModel
    {
        /// <summary>
        /// Ids is a List&lt;long&gt;, whereas other batch types in this set use comma-separated
        /// strings or lists of strings.
        /// </summary>
        public List<long> Ids { get; set; }
    }
}
