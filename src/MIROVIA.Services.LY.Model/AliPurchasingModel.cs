/*
 * Holds request parameters for cross-border purchasing calls: order query, order creation with a
 * delivery address and item list, category lookup, keyword search, product detail and
 * recommendations. Property names are lower camel case, so a default Newtonsoft serialization
 * emits them as spelled.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 1688 查询跨境订单
    /// </summary>
    public class AliPurchasingSelectCrossOrder : BaseModel
    {
        public string webSite { get; set; }
        /// <summary>
        /// Nullable, so an omitted order id stays null instead of 0.
        /// </summary>
        public long? orderId { get; set; }
    }

    /// <summary>
    /// 1688 创建跨境订单
    /// </summary>
    public class AliPurchasingCrossOrder : BaseModel
    {
        public string flow { get; set; }
        public string message { get; set; }
        public string isvBizType { get; set; }
        public AddressParam addressParam { get; set; }
        /// <summary>
        /// One entry per item; each item is identified by offer and spec ids and carries its own
        /// quantity.
        /// </summary>
        public List<CargoParam> cargoParamList { get; set; }
    }

    /// <summary>
    /// 1688 收货地址
    /// </summary>
    public class AddressParam
    {
        public string fullName { get; set; }
        public string mobile { get; set; }
        public string phone { get; set; }
        public string postCode { get; set; }
        public string cityText { get; set; }
        public string provinceText { get; set; }
        public string areaText { get; set; }
        public string townText { get; set; }
        public string address { get; set; }
    }

    /// <summary>
    /// 1688 商品（货品 Id、规格 Id、数量）
    /// </summary>
    public class CargoParam
    {
        /// <summary>
        /// Held as a string here, while the product detail and recommendation requests hold offerId
        /// as long?.
        /// </summary>
        public string offerId { get; set; }
        public string specId { get; set; }
        /// <summary>
        /// Non-nullable, so a quantity that is not set reads as 0.
        /// </summary>
        public int quantity { get; set; }
    }

    /// <summary>
    /// 1688 类目查询
    /// </summary>
    public class AliPurchasingCategoryModel : BaseModel
    {
        public long? CategoryID { get; set; }
    }

    /// <summary>
    /// 1688 商品关键词搜索
    /// </summary>
    public class AliPurchasingProductModel : BaseModel
    {
        public string keyword { get; set; }
        /// <summary>
        /// Paging values are plain ints and default to 0 when not supplied.
        /// </summary>
        public int beginPage { get; set; }
        public int pageSize { get; set; }
        public string country { get; set; }
        public bool keywordTranslate { get; set; }
    }

    /// <summary>
    /// 1688 商品详情
    /// </summary>
    public class AliPurchasingProductDetailModel : BaseModel
    {
        public long? offerId { get; set; }
        public string country { get; set; }
    }

    /// <summary>
    /// 1688 商品推荐
    /// </summary>
    public class AliPurchasingProductRecommend : BaseModel
    {
        public long? offerId { get; set; }
        public int beginPage { get; set; }
        public int pageSize { get; set; }
        public string country { get; set; }
    }
}
