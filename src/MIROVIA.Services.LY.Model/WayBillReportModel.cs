/*
 * Holds the filter for a waybill report query and the shape of one result row. WayBillReportForm
 * narrows by waybill number, customer, salesperson and creation-date range. V_WayBillReportModel
 * carries one waybill's goods, declaration, charge, excess-fee and woven-bag figures. Neither
 * class has logic, and every numeric field declared here is nullable, so an absent figure stays
 * null rather than becoming zero.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单报表查询条件（报关单、费用、超额费用、编织袋费用）
    /// </summary>
    public class WayBillReportForm : BaseModel
    {
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        /// <summary>
        /// 业务员（销售只能看自己的单）
        /// </summary>
        public long? SalerId { get; set; }
        /// <summary>
        /// 开始日期、结束日期（运单创建日期）
        /// </summary>
        public string StartDate { get; set; }
        /// <summary>
        /// StartDate and EndDate are plain strings, so this class neither parses them nor checks
        /// that one comes before the other.
        /// </summary>
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 运单报表行
    /// </summary>
    public class V_WayBillReportModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// The creation date is carried as text, not as a DateTime, so its format is whatever the
        /// code filling the row writes.
        /// </summary>
        public string CreateDate { get; set; }
        public string CustomerName { get; set; }
        public string SalerName { get; set; }
        public string GoodsName { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        /// <summary>
        /// 申报行数、申报件数、海关编码、申报总价值
        /// </summary>
        public int? DeclareCount { get; set; }
        public int? DeclareQty { get; set; }
        /// <summary>
        /// All of a waybill's customs codes share this one string, even when DeclareCount reports
        /// several declaration lines.
        /// </summary>
        public string HsCodes { get; set; }
        public decimal? TotalDeclaredValue { get; set; }
        public decimal? Freight { get; set; }
        public decimal? Tax { get; set; }
        public decimal? ExtrasAmount { get; set; }
        public decimal? DeliveryCharge { get; set; }
        public decimal? PackingCharge { get; set; }
        /// <summary>
        /// 应收合计、成本合计、利润
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// CostAmount and Profit are stored values; nothing in this class computes Profit from
        /// TotalAmount and CostAmount.
        /// </summary>
        public decimal? CostAmount { get; set; }
        public decimal? Profit { get; set; }
        /// <summary>
        /// 超长费、附加费、超额费用合计
        /// </summary>
        public decimal? ExtraLongFee { get; set; }
        public decimal? Surcharge { get; set; }
        /// <summary>
        /// ExcessAmount is its own field, not summed here from ExtraLongFee and Surcharge.
        /// </summary>
        public decimal? ExcessAmount { get; set; }
        /// <summary>
        /// 编织袋数
        /// </summary>
        public int? WovenBags { get; set; }
    }
}
