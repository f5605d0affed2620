/*
 * Receivable figures for one waybill, keyed by WayBillId, plus the outcome of an online payment.
 * All amounts are nullable decimals, and the status and date fields are strings.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单应收明细（T_SAL_WAYBILL_FEE）
    /// </summary>
    public class WayBillFeeDetailsModel : BaseModel
    {
        public long? WayBillId { get; set; }
        /// <summary>
        /// Freight and TotalAmount are separate fields; nothing here derives the total from the
        /// freight.
        /// </summary>
        public decimal? Freight { get; set; }
        /// <summary>
        /// 应收合计
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 实付金额
        /// </summary>
        public decimal? ActualPayment { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 在线支付：核销金额、流水号、商户订单号、付款状态、核销状态、付款时间
        /// </summary>
        public decimal? WriteOffAmount { get; set; }
        public string PaymentSerialNO { get; set; }
        public string OutTradeNo { get; set; }
        public string PaymentStatus { get; set; }
        public string WriteOffStatus { get; set; }
        public string PaymentDate { get; set; }
    }
}
