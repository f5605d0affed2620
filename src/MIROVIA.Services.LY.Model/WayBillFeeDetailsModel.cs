namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单应收明细（T_SAL_WAYBILL_FEE）
    /// </summary>
    public class WayBillFeeDetailsModel : BaseModel
    {
        public long? WayBillId { get; set; }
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
    }
}
