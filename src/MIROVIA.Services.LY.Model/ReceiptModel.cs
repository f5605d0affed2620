namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 收款水单（T_AR_RECEIPT）
    /// </summary>
    public class ReceiptModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public decimal? Amount { get; set; }
        public string PaidDate { get; set; }
        /// <summary>
        /// 审核状态（1 已审核）
        /// </summary>
        public string AuditStatus { get; set; }
        /// <summary>
        /// 作废状态（1 已作废）
        /// </summary>
        public string CancelStatus { get; set; }
        public string Remarks { get; set; }
        public long? CompanyId { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 核销的运单（拼团主运单）
        /// </summary>
        public long? WayBillId { get; set; }
        /// <summary>
        /// 收款账户
        /// </summary>
        public long? AccountId { get; set; }
        public long? CurrencyId { get; set; }
        /// <summary>
        /// 收款方式
        /// </summary>
        public string PayType { get; set; }
        /// <summary>
        /// 流水号
        /// </summary>
        public string SerialNumber { get; set; }
        public decimal? ExchangeRate { get; set; }
    }
}
