/*
 * Defines the finance data passed between layers. It covers stored records for receipt lines,
 * receivables, customer credit, spending and bank statement rows; views that add names and derived
 * amounts to them; and request shapes for audit, write-off and agent collection. Derived amounts
 * chain together: a balance of 200 plus a valid credit of 500 gives an available amount of 700.
 * Batch requests take their Ids as lists of strings.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 水单明细：水单所付的运单或应收单及金额（T_SAL_WAYBILL_R）
    /// </summary>
    public class WaterListModel
    {
        public long? Id { get; set; }
        public long? ReceiptId { get; set; }
        /// <summary>
        /// 水单号
        /// </summary>
        public string Number { get; set; }
        public long? WayBillId { get; set; }
        public string WayBillNumber { get; set; }
        public long? ReceivableId { get; set; }
        public long? CustomerId { get; set; }
        /// <summary>
        /// Balance is stored, not computed here. For a receipt of 1000 with 300 validly written
        /// off, it would read 700.
        /// </summary>
        public decimal? Amount { get; set; }
        /// <summary>
        /// 水单余额（金额减有效核销）
        /// </summary>
        public decimal? Balance { get; set; }
        public string PaidDate { get; set; }
    }

    /// <summary>
    /// 批量审核/反审核收款
    /// </summary>
    public class AuditReceiptModel : BaseModel
    {
        public List<string> IdCollection { get; set; }
        public string FormNO { get; set; }
        /// <summary>
        /// AuditStatus is a plain int, so a request that omits it leaves it at 0. Which number
        /// means audit and which means unaudit is decided by the code that reads it.
        /// </summary>
        public int AuditStatus { get; set; }
    }

    /// <summary>
    /// 客户余额：已审核未作废水单减有效核销
    /// </summary>
    public class V_CustomerBalanceModel : BaseModel
    {
        /// <summary>
        /// Id is a string in this view, unlike the long? Ids of the stored records, so comparing it
        /// with CustomerId needs a conversion.
        /// </summary>
        public string Id { get; set; }
        public long? CurrencyId { get; set; }
        public string CustomerName { get; set; }
        public decimal? ReceiptAmount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        /// <summary>
        /// The view supplies BalanceAmount. For example, 1500 received and 400 written off gives
        /// 1100.
        /// </summary>
        public decimal? BalanceAmount { get; set; }
        /// <summary>
        /// 有效授信额度
        /// </summary>
        public decimal? CreditAmount { get; set; }
    }

    /// <summary>
    /// 应收单（T_AR_RECEIVABLE）
    /// </summary>
    public class ReceivableModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        public long? ContainerId { get; set; }
        public long? CustomerId { get; set; }
        public long? CurrencyId { get; set; }
        public long? ExpenseTypeId { get; set; }
        public decimal? Amount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// AuditStatus is int? on the record but int in AuditReceiptModel, so a stored row can be
        /// null while a request always carries a number.
        /// </summary>
        public int? AuditStatus { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 应收单列表（含运单号、客户名、未核销金额）
    /// </summary>
    public class V_ReceivableModel : ReceivableModel
    {
        public string WayBillNumber { get; set; }
        public string CustomerName { get; set; }
        public decimal? UnWriteOffAmount { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 客户授信额度（T_AR_CUSTOMERCREDIT）
    /// </summary>
    public class CustomerCredit : BaseModel
    {
        public long? Id { get; set; }
        public long? CustomerId { get; set; }
        public long? CurrencyId { get; set; }
        /// <summary>
        /// When CancelStatus is 1 the row is voided, so its Amount is no longer part of the valid
        /// credit shown as V_CustomerBalanceModel.CreditAmount.
        /// </summary>
        public decimal? Amount { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 作废状态（1 已作废）
        /// </summary>
        public int? CancelStatus { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 客户授信额度列表（含客户余额与可用额度）
    /// </summary>
    public class V_CustomerCredit : CustomerCredit
    {
        public string CustomerName { get; set; }
        public long? SaleerId { get; set; }
        public decimal? BalanceAmount { get; set; }
        /// <summary>
        /// 可用额度：余额加授信
        /// </summary>
        public decimal? AvailableAmount { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 待核销运单
    /// </summary>
    public class V_WriteOffModel : BaseModel
    {
        public long? CustomerId { get; set; }
        public string FormNO { get; set; }
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// The query supplies TotalAmount, ActualPayment, WriteOffAmount and UnWriteOffAmount, and
        /// nothing in this type ties them together.
        /// </summary>
        public decimal? TotalAmount { get; set; }
        public decimal? ActualPayment { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public decimal? UnWriteOffAmount { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 手工核销、优惠券核销
    /// </summary>
    public class WriteOffByManualModel : BaseModel
    {
        public long? CustomerId { get; set; }
        public long? CurrencyId { get; set; }
        /// <summary>
        /// 指定核销的水单（为空按客户余额）
        /// </summary>
        public long? ReceiptId { get; set; }
        /// <summary>
        /// There is both a list of waybill Ids as strings and a single WayBillId, so the same
        /// request can name one waybill or many.
        /// </summary>
        public List<string> WayBillIds { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 客户优惠券（T_BD_CUSTOMER_COUPON.FID）
        /// </summary>
        public long? CouponId { get; set; }
        /// <summary>
        /// 派送公司（派送公司核销）
        /// </summary>
        public long? DeliveryId { get; set; }
        public List<string> IdCollection { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 核销记录（T_AR_WRITEOFFRECORDS）
    /// </summary>
    public class V_WriteOffRecordsModel : BaseModel
    {
        public long? Id { get; set; }
        public long? SrcId { get; set; }
        public string SrcType { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? ReceiptId { get; set; }
        public string ReceiptNumber { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public string WriteOffType { get; set; }
        public int? DisableStatus { get; set; }
        public string CreateDate { get; set; }
        public long? SaleerId { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 客户交易记录（充值与核销）
    /// </summary>
    public class TransactionRecordsModel : BaseModel
    {
        /// <summary>
        /// Recharge and write-off rows share this shape, so only Type tells them apart.
        /// </summary>
        public long? CustomerId { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// 充值 / 核销类型
        /// </summary>
        public string Type { get; set; }
        public decimal? Amount { get; set; }
        public string CreateDate { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 支出记录（T_AR_EXPENDITURE）
    /// </summary>
    public class ExpenditureModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public decimal? Amount { get; set; }
        public long? CurrencyId { get; set; }
        public long? AccountId { get; set; }
        public string ExpendDate { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 核销状态（1 已核销）
        /// </summary>
        public int? WriteOffStatus { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 代理收款：代理向运单客户收取运费
    /// </summary>
    public class WaybillAgencyCollectionModel : BaseModel
    {
        /// <summary>
        /// The waybill Ids are strings, so each must parse as a long before it can match a
        /// WayBillId elsewhere.
        /// </summary>
        public List<string> WayBillIds { get; set; }
        /// <summary>
        /// 代收的代理（客户Id）
        /// </summary>
        public long? AgentId { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 银行账户流水（T_BD_BANKACCOUNTSTATEMENT）
    /// </summary>
    public class BankAccountStatementModel : BaseModel
    {
        public long? Id { get; set; }
        public long? AccountId { get; set; }
        public string BankName { get; set; }
        public string TradeDate { get; set; }
        /// <summary>
        /// ReceiptId and ReconciliationStatus are separate fields, so nothing in this type keeps
        /// them in step when a line is matched.
        /// </summary>
        public decimal? Amount { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// 对上的水单
        /// </summary>
        public long? ReceiptId { get; set; }
        /// <summary>
        /// 对账状态（1 已对账）
        /// </summary>
        public int? ReconciliationStatus { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        public string BegDate { get; set; }
        public string EndDate { get; set; }
    }
}
