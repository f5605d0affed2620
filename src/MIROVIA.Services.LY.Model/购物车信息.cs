/*
 * Holds one cart line for purchasing on a customer's behalf: a product and spec with quantity,
 * unit price, spec image and seller. It is linked to an order through 订单表外键 once the order is
 * placed.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 代购购物车（购物车信息）
    /// </summary>
    public class 购物车信息 : BaseModel
    {
        public long? FID { get; set; }
        public string 商品Id { get; set; }
        public string 商品规格Id { get; set; }
        public long? 客户Id { get; set; }
        public int? 数量 { get; set; }
        /// <summary>
        /// 订单表 FGUID（未下单时为空）
        /// </summary>
        public string 订单表外键 { get; set; }
        /// <summary>
        /// The line stores a unit price and a quantity but no line total.
        /// </summary>
        public decimal? 商品单价 { get; set; }
        public string 规格图片链接 { get; set; }
        public string 商家Id { get; set; }
        public string 创建日期 { get; set; }
    }
}
