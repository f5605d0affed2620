/*
 * Holds a receipt with its customer, amount, currency, account, and audit and cancel flags. It
 * also carries two extra date strings, a balance and the list of waybills it paid.
 */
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
        /// <summary>
        /// AuditStatus and CancelStatus above are strings here, while the receivable model keeps
        /// its audit status as a nullable int.
        /// </summary>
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
        /// CurrencyId pairs with ExchangeRate at the end of the class; both are nullable, so a rate
        /// can be absent even when a currency is set.
        /// </summary>
        public long? CurrencyId { get; set; }
        /// <summary>
        /// 收款账户
        /// </summary>
        public long? AccountId { get; set; }
        /// <summary>
        /// 在线支付流水号（微信/支付宝）
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// 单据类型（收款单 / 代理收款，空为水单）
        /// </summary>
        public string FormNO { get; set; }
        public long? SaleerId { get; set; }
        public string CustomerName { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// BegDate and EndDate are separate from PaidDate and CreateDate; they are plain strings
        /// with no range check here.
        /// </summary>
        public string BegDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// 余额（资金流水为变动后余额）
        /// </summary>
        public decimal? Balance { get; set; }
        /// <summary>
        /// 所付运单
        /// </summary>
        public System.Collections.Generic.List<WaterListModel> WaterList { get; set; }
        /// <summary>
        /// 收款方式
        /// </summary>
        public string PayType { get; set; }
        public decimal? ExchangeRate { get; set; }
    }
}
