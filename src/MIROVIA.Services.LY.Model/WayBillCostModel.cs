namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单成本
    /// </summary>
    public class WayBillCostModel : BaseModel
    {
        public long? WayBillId { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? ChargeVolume { get; set; }
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 1：无需核算录入
        /// </summary>
        public string SubmitStatus { get; set; }
        public string Remarks { get; set; }
    }
}
