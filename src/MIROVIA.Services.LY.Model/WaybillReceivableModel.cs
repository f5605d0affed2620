namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单应收查询条件及结果行（运单运费、对账单、客户待对账汇总）
    /// </summary>
    public class WaybillReceivableModel : BaseModel
    {
        /// <summary>
        /// 对账单Id
        /// </summary>
        public long? StatementId { get; set; }
        /// <summary>
        /// 对账单号
        /// </summary>
        public string StatementNumber { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// 业务员
        /// </summary>
        public long? SalerId { get; set; }
        /// <summary>
        /// 对账单状态（WriteOffStatus）
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 应收是否已生成：已生成/未生成
        /// </summary>
        public string ReceivableStatus { get; set; }
        public decimal? Freight { get; set; }
        /// <summary>
        /// 应收合计
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 已核销金额
        /// </summary>
        public decimal? WriteOffAmount { get; set; }
        /// <summary>
        /// 未核销金额
        /// </summary>
        public decimal? UnWriteOffAmount { get; set; }
        /// <summary>
        /// 运单票数
        /// </summary>
        public int? WayBillCount { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
