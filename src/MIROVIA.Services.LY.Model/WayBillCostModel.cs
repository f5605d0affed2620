namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单成本（T_SAL_WAYBILL_C）
    /// </summary>
    public class WayBillCostModel : BaseModel
    {
        public long? WayBillId { get; set; }
        public decimal? UnitPrice { get; set; }
        /// <summary>
        /// 计费重量（体积）
        /// </summary>
        public decimal? ChargeVolume { get; set; }
        /// <summary>
        /// 成本合计
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 提交方式：1 无需核算录入
        /// </summary>
        public string SubmitStatus { get; set; }
        public string Remarks { get; set; }
    }
}
