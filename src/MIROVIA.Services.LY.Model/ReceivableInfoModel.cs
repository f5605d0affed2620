/*
 * Holds one receivable line for a waybill or a container. Customer, currency and expense type each
 * appear by id and by name, together with the amount, the written-off amount, the audit status and
 * the statement link.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 应收单（T_AR_RECEIVABLE）
    /// </summary>
    public class ReceivableInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// The waybill appears both as WayBillId and as the text WayBillNumber, alongside Number.
        /// </summary>
        public string WayBillNumber { get; set; }
        public long? ContainerId { get; set; }
        /// <summary>
        /// 柜号
        /// </summary>
        public string InsideNO { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? CurrencyId { get; set; }
        public string CurrencyName { get; set; }
        public string CurrencyNumber { get; set; }
        /// <summary>
        /// 费用类型
        /// </summary>
        public long? ExpenseTypeId { get; set; }
        public string ExpenseTypeName { get; set; }
        /// <summary>
        /// Amount and WriteOffAmount are nullable decimals, so Amount - WriteOffAmount is null when
        /// either one is missing. For example, 100 minus null gives null, not 100.
        /// </summary>
        public decimal? Amount { get; set; }
        /// <summary>
        /// 已核销金额
        /// </summary>
        public decimal? WriteOffAmount { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 对账单备注
        /// </summary>
        public string BillRemarks { get; set; }
        /// <summary>
        /// 审核状态：0 未审核，1 已审核
        /// </summary>
        public int? AuditStatus { get; set; }
        /// <summary>
        /// 所在对账单Id（未生成对账单为0）
        /// </summary>
        public long StatementId { get; set; }
        public string StatementNumber { get; set; }
    }
}
