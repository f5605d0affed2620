namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单
    /// </summary>
    public class V_WayBillModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public string CustomerId { get; set; }
        public string Status { get; set; }
        public string GoodsName { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 应收合计
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 成本合计
        /// </summary>
        public decimal? CostAmount { get; set; }
        /// <summary>
        /// 利润
        /// </summary>
        public decimal? Profit { get; set; }
        /// <summary>
        /// 开始日期
        /// </summary>
        public string StartDate { get; set; }
        /// <summary>
        /// 结束日期
        /// </summary>
        public string EndDate { get; set; }
        public string CustomerName { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// 实付金额
        /// </summary>
        public decimal? ActualPayment { get; set; }
        /// 拆出的箱（T_SAL_WAYBILL_V 的 FID，逗号分隔）
        /// </summary>
        public string VolumeIds { get; set; }
        public string Marks { get; set; }
        /// <summary>
        /// 代收货款
        /// </summary>
        public decimal? DeliveryCompanyFee { get; set; }
        /// <summary>
        /// 已核销金额
        /// </summary>
        public decimal? WriteOffAmount { get; set; }
        /// <summary>
        /// 运单Id，逗号分隔
        /// </summary>
        public string BillId { get; set; }
        public string BankAccountIds { get; set; }
        public long? ContainerId { get; set; }
        /// <summary>
        /// 拼团的参团运单、货物（箱）
        /// </summary>
        public System.Collections.Generic.List<V_WayBillModel> GroupWayBills { get; set; }
        public System.Collections.Generic.List<WayBillVolumeModel> Volumes { get; set; }
    }
}
