/*
 * Defines the payables side for service providers. It covers provider master data with payable
 * summary counts, payable lines per waybill or container, batch edit and statement requests,
 * container cost sharing, payment receipts with write-off, provider balances, and profit, volume
 * and commission report shapes. Money fields are nullable decimals, lines carry their own
 * CurrencyId and ExchangeRate, and all dates are strings. Batch and write-off requests pass Ids as
 * List<string>. LCLProfitDetailsModel extends ProfitDetailsModel with container fields and
 * ShareAmount.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model.Payment
{
    /// <summary>
    /// 服务商
    /// </summary>
    public class ServersModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Contact { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Remarks { get; set; }
        public long? CompanyId { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 应付运单票数、已审核票数、未审核票数、应付合计
        /// </summary>
        public int? WayBillCount { get; set; }
        /// <summary>
        /// AuditedCount and UnAuditedCount sit next to WayBillCount as separate values, and nothing
        /// in the type keeps their sum equal to it.
        /// </summary>
        public int? AuditedCount { get; set; }
        public int? UnAuditedCount { get; set; }
        public decimal? TotalAmount { get; set; }
    }

    /// <summary>
    /// 服务商柜子应付票数
    /// </summary>
    public class ServersFeightCount
    {
        /// <summary>
        /// Carries the same summary counts as ServersModel, but per container through
        /// ContainerCount, and does not derive from BaseModel.
        /// </summary>
        public long? ServersId { get; set; }
        public string ServersName { get; set; }
        public int? ContainerCount { get; set; }
        public int? AuditedCount { get; set; }
        public int? UnAuditedCount { get; set; }
        public decimal? TotalAmount { get; set; }
    }

    /// <summary>
    /// 应付明细
    /// </summary>
    public class PaymentInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// A line can name a WayBillId, a ContainerId or both. Both are nullable, so the type
        /// forces neither.
        /// </summary>
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public long? ServersId { get; set; }
        public string ServersName { get; set; }
        public long? ExpenseTypeId { get; set; }
        public string ExpenseTypeName { get; set; }
        public long? CurrencyId { get; set; }
        public string CurrencyName { get; set; }
        /// <summary>
        /// ExchangeRate is stored per line beside CurrencyId and Amount, and the type does no
        /// conversion itself.
        /// </summary>
        public decimal? ExchangeRate { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>
        /// ReturnAmount and WriteOffAmount are separate from Amount, and this type derives none of
        /// the three from the others.
        /// </summary>
        public decimal? ReturnAmount { get; set; }
        /// <summary>
        /// UnitPrice and ChargeVolume are kept alongside Amount, but Amount is not computed from
        /// them here.
        /// </summary>
        public decimal? UnitPrice { get; set; }
        public decimal? ChargeVolume { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public int? AuditStatus { get; set; }
        /// <summary>
        /// StatementId is nullable and StatementNumber is a string, so a line can exist with no
        /// statement set.
        /// </summary>
        public long? StatementId { get; set; }
        public string StatementNumber { get; set; }
        /// <summary>
        /// 分摊来源（柜子应付Id）
        /// </summary>
        public long? SourceId { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 批量修改应付明细
    /// </summary>
    public class BatchPayments : BaseModel
    {
        /// <summary>
        /// Carries whole PaymentInfoModel lines, so each edited line brings its own Id and fields;
        /// an unset list is null.
        /// </summary>
        public List<PaymentInfoModel> PaymentCollection { get; set; }
    }

    /// <summary>
    /// 生成对账单：所选应付明细
    /// </summary>
    public class BatchPayment : BaseModel
    {
        /// <summary>
        /// PaymentIds are strings, not longs, so numeric Ids arrive as text such as "15".
        /// </summary>
        public List<string> PaymentIds { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 批量修改应付汇率
    /// </summary>
    public class BatchReceivableExchangeRate : BaseModel
    {
        /// <summary>
        /// Ids are strings as in BatchPayment. CurrencyId and ExchangeRate are both nullable, so
        /// the type lets either be left out.
        /// </summary>
        public List<string> Ids { get; set; }
        public long? CurrencyId { get; set; }
        public decimal? ExchangeRate { get; set; }
    }

    /// <summary>
    /// 运单（柜子）应付、应付对账单
    /// </summary>
    public class WaybillPaymentModel : BaseModel
    {
        /// <summary>
        /// StartDate and EndDate sit beside the per-row fields as a date range. PaymentStatus is a
        /// string that is separate from the numeric AuditStatus.
        /// </summary>
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? SalerId { get; set; }
        /// <summary>
        /// CustServiceId is an int, while the other Ids in this class are longs.
        /// </summary>
        public int? CustServiceId { get; set; }
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public long? ServersId { get; set; }
        public string ServersName { get; set; }
        public long? StatementId { get; set; }
        public string StatementNumber { get; set; }
        public string Status { get; set; }
        public string PaymentStatus { get; set; }
        public int? AuditStatus { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        /// <summary>
        /// UnWriteOffAmount is its own field and is not derived as TotalAmount minus
        /// WriteOffAmount, so the three can differ if set separately.
        /// </summary>
        public decimal? TotalAmount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public decimal? UnWriteOffAmount { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 运单应付明细、对账单明细
    /// </summary>
    public class WaybillPaymentDetails : BaseModel
    {
        /// <summary>
        /// Groups PaymentInfoModel lines with header fields. TotalAmount is a field, not a sum over
        /// PaymentCollection.
        /// </summary>
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public long? StatementId { get; set; }
        public string StatementNumber { get; set; }
        public string Status { get; set; }
        public decimal? TotalAmount { get; set; }
        public List<PaymentInfoModel> PaymentCollection { get; set; }
    }

    /// <summary>
    /// 柜子费用分摊详情
    /// </summary>
    public class ContainerCostShareInfo
    {
        /// <summary>
        /// Holds a container's total amount, weight and volume with its waybills. The type has no
        /// rule tying these totals to WayBillCollection and computes no per-waybill share.
        /// </summary>
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? TotalWeight { get; set; }
        public decimal? TotalVolume { get; set; }
        public List<WaybillPaymentModel> WayBillCollection { get; set; }
    }

    /// <summary>
    /// 柜子业务费
    /// </summary>
    public class ContainerExpenseV2Model : BaseModel
    {
        /// <summary>
        /// One fee line on a container. It has the same ServersId, ExpenseTypeId, CurrencyId,
        /// ExchangeRate and Amount fields as PaymentInfoModel, with Ids only and no names.
        /// </summary>
        public long? Id { get; set; }
        public long? ContainerId { get; set; }
        public long? ServersId { get; set; }
        public long? ExpenseTypeId { get; set; }
        public long? CurrencyId { get; set; }
        public decimal? ExchangeRate { get; set; }
        public decimal? Amount { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
    }

    /// <summary>
    /// 付款记录
    /// </summary>
    public class PaymentReceiptModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? ServersId { get; set; }
        public string ServersName { get; set; }
        public long? CurrencyId { get; set; }
        public decimal? ExchangeRate { get; set; }
        public decimal? Amount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        /// <summary>
        /// Balance is stored here and is not computed from Amount and WriteOffAmount in this type.
        /// </summary>
        public decimal? Balance { get; set; }
        public string PaidDate { get; set; }
        /// <summary>
        /// 来源：运单、柜子
        /// </summary>
        public string FormNO { get; set; }
        /// <summary>
        /// AuditStatus is a string here, while PaymentInfoModel and WaybillPaymentModel use int?
        /// for the same name.
        /// </summary>
        public string AuditStatus { get; set; }
        public int? CancelStatus { get; set; }
        public string ImageUrl { get; set; }
        public string Remarks { get; set; }
        public long? CompanyId { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        public long? SaleerId { get; set; }
        /// <summary>
        /// StartDate and EndDate give a date range as strings next to the receipt fields.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// 核销的应付明细Id
        /// </summary>
        public List<string> PaymentIds { get; set; }
        /// <summary>
        /// 流水：收入、支出
        /// </summary>
        public decimal? InAmount { get; set; }
        public decimal? OutAmount { get; set; }
    }


    /// <summary>
    /// 服务商余额
    /// </summary>
    public class V_ServersBalanceModel : BaseModel
    {
        /// <summary>
        /// Id is a string here, unlike the long Ids elsewhere in this file. The four amounts are
        /// separate nullable decimals, and Balance is not derived from the others in this type.
        /// </summary>
        public string Id { get; set; }
        public string ServersName { get; set; }
        public decimal? PaidAmount { get; set; }
        public decimal? PayableAmount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public decimal? Balance { get; set; }
    }

    /// <summary>
    /// 利润、业绩查询条件
    /// </summary>
    public class ProfitAnalysisCondition : BaseModel
    {
        /// <summary>
        /// Every field is optional, and the date range is two strings.
        /// </summary>
        public long? SaleerId { get; set; }
        public long? CustomerId { get; set; }
        public string Marks { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 利润分析、业绩表（按业务员）
    /// </summary>
    public class ProfitAnalysisModel : BaseModel
    {
        /// <summary>
        /// Profit, CommissionRate and Commission are stored fields. Nothing here computes Profit
        /// from ReceivableAmount and PaymentAmount, or Commission from the rate.
        /// </summary>
        public long? SalerId { get; set; }
        public string SalerName { get; set; }
        public int? WayBillCount { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public decimal? ReceivableAmount { get; set; }
        public decimal? PaymentAmount { get; set; }
        public decimal? Profit { get; set; }
        /// <summary>
        /// 提点（%）及提成
        /// </summary>
        public decimal? CommissionRate { get; set; }
        public decimal? Commission { get; set; }
    }

    /// <summary>
    /// 货量统计（按客户）
    /// </summary>
    public class CargoVolumeStatisticsModel
    {
        /// <summary>
        /// Per-customer totals that do not derive from BaseModel; Qty is an int, and Weight and
        /// Volume are decimals, all nullable.
        /// </summary>
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public int? WayBillCount { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
    }

    /// <summary>
    /// 成本利润（按唛头）
    /// </summary>
    public class ReportProfitByMarksModel
    {
        /// <summary>
        /// Rows are keyed by the Marks string rather than by an Id.
        /// </summary>
        public string Marks { get; set; }
        public int? WayBillCount { get; set; }
        public decimal? Volume { get; set; }
        public decimal? ReceivableAmount { get; set; }
        public decimal? PaymentAmount { get; set; }
        public decimal? Profit { get; set; }
    }

    /// <summary>
    /// 运单费用明细
    /// </summary>
    public class WayBillReceivableDetailsModel
    {
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// Type is a free string beside ExpenseTypeName, and nothing here limits its values.
        /// </summary>
        public string Type { get; set; }
        public string ExpenseTypeName { get; set; }
        public string CurrencyName { get; set; }
        public decimal? Amount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 单票利润
    /// </summary>
    public class ProfitDetailsModel
    {
        /// <summary>
        /// LCLProfitDetailsModel inherits this class, so changing a property here changes both
        /// shapes.
        /// </summary>
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public string CustomerName { get; set; }
        public string SalerName { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public decimal? ReceivableAmount { get; set; }
        public decimal? PaymentAmount { get; set; }
        public decimal? Profit { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 拼柜利润（柜内运单）
    /// </summary>
    public class LCLProfitDetailsModel : ProfitDetailsModel
    {
        /// <summary>
        /// ShareAmount is carried next to the inherited amounts, and this type does not add it into
        /// PaymentAmount or Profit.
        /// </summary>
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public decimal? ShareAmount { get; set; }
    }

    /// <summary>
    /// 整柜利润（柜子）
    /// </summary>
    public class FCLProfitDetailsModel
    {
        /// <summary>
        /// This per-container row does not inherit ProfitDetailsModel, so it has no waybill or
        /// customer fields and adds LoadingDate and WayBillCount.
        /// </summary>
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public string LoadingDate { get; set; }
        public int? WayBillCount { get; set; }
        public decimal? ReceivableAmount { get; set; }
        public decimal? PaymentAmount { get; set; }
        public decimal? Profit { get; set; }
    }

    /// <summary>
    /// 利润分析报表（单票、柜子、业绩），FormNO：ZG 整柜，其它拼柜
    /// </summary>
    public class ProfitAnalysisReportModel : BaseModel
    {
        /// <summary>
        /// Merges salesperson, customer, waybill and container fields into one shape, with a date
        /// range held as two strings.
        /// </summary>
        public string FormNO { get; set; }
        public long? SalerId { get; set; }
        public string SalerName { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public int? WayBillCount { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public decimal? ReceivableAmount { get; set; }
        public decimal? PaymentAmount { get; set; }
        public decimal? Profit { get; set; }
        /// <summary>
        /// ProfitRate and Commission are stored fields and are not computed from Profit or
        /// ReceivableAmount here.
        /// </summary>
        public decimal? ProfitRate { get; set; }
        public decimal? Commission { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 整柜扩展信息
    /// </summary>
    public class ContainerZGExtendModel : BaseModel
    {
        /// <summary>
        /// Extra whole-container details keyed by ContainerId, with InsideNO repeated beside it.
        /// </summary>
        public long? Id { get; set; }
        public long? ContainerId { get; set; }
        public string InsideNO { get; set; }
        public int? GoodsQty { get; set; }
        public string GoodsName { get; set; }
        public string ContainerLoadingAddress { get; set; }
        public string ConsigneeAddress { get; set; }
    }
}
