/*
 * Result of a freight calculation for one waybill and shipping method. It holds the sale-side
 * chargeable quantity, unit price and freight, the matching cost-side figures, the formula text
 * and two adjustments.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单费用（运费计算结果）
    /// </summary>
    public class WayBillFeeModel
    {
        public long? WayBillId { get; set; }
        public long? ShippingMethodId { get; set; }
        /// <summary>
        /// 计费重量（空运为重量，海运为体积）
        /// </summary>
        public decimal? ChargeVolume { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? Freight { get; set; }
        /// <summary>
        /// CostFreight sits beside Freight so one result carries both sale and cost. CostUnitPrice
        /// and CostChargeVolume give its inputs.
        /// </summary>
        public decimal? CostFreight { get; set; }
        /// <summary>
        /// 计费公式
        /// </summary>
        public string CalculationFormula { get; set; }
        /// <summary>
        /// 成本单价、成本计费重量（体积）
        /// </summary>
        public decimal? EXTRALONGFEE { get; set; }
        /// <summary>
        /// MembershipDiscount is nullable; a null means no discount value was produced, which is
        /// distinct from a zero discount.
        /// </summary>
        public decimal? MembershipDiscount { get; set; }
        public decimal? CostUnitPrice { get; set; }
        public decimal? CostChargeVolume { get; set; }
    }
}
