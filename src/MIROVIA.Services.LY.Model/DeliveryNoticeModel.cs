/*
 * Outbound delivery shapes. DeliveryNoticeModel is one shipment whose Status runs 0 waiting, 1
 * checked in and 2 checked out. DeliveryScanModel and BatchDeliveryNoticeModel act on several
 * shipments at once. ImportDeliveryNoticeModel reports one imported row and its outcome, and
 * SummaryDeliveryNotieModel holds counts. The remaining types cover delivery companies: assignment
 * totals, receipts, a balance of audited receipts less write-offs, and waybills pending write-off.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 出货（T_SAL_DELIVERYNOTICE）；Status：0 待入场，1 已入场，2 已出场
    /// </summary>
    public class DeliveryNoticeModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Consignee { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        /// <summary>
        /// Status holds the int code from the class summary (0, 1 or 2); no other value is named.
        /// </summary>
        public int? Status { get; set; }
        /// <summary>
        /// 司机（员工Id）
        /// </summary>
        public long? DriverId { get; set; }
        /// <summary>
        /// 派送公司
        /// </summary>
        public long? DeliveryCompanyId { get; set; }
        public string ShelfNo { get; set; }
        public string CheckInDate { get; set; }
        public string CheckOutDate { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 出货扫描（多个单号）
    /// </summary>
    public class DeliveryScanModel : BaseModel
    {
        public List<string> Numbers { get; set; }
    }

    /// <summary>
    /// 出货批量操作
    /// </summary>
    public class BatchDeliveryNoticeModel : BaseModel
    {
        /// <summary>
        /// A single Status, DriverId and DeliveryCompanyId accompany the whole IdCollection rather
        /// than one value per id.
        /// </summary>
        public List<string> IdCollection { get; set; }
        public int? Status { get; set; }
        public long? DriverId { get; set; }
        public long? DeliveryCompanyId { get; set; }
    }

    /// <summary>
    /// 出货导入结果（每行一条）
    /// </summary>
    public class ImportDeliveryNoticeModel
    {
        /// <summary>
        /// Row is a non-nullable int, so it is 0 until it is set; Result holds the outcome text for
        /// that row.
        /// </summary>
        public int Row { get; set; }
        public string Number { get; set; }
        public string Consignee { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public string Result { get; set; }
    }

    /// <summary>
    /// 出货统计
    /// </summary>
    public class SummaryDeliveryNotieModel
    {
        /// <summary>
        /// All counts are non-nullable ints, so any count that is never assigned stays 0.
        /// </summary>
        public int Total { get; set; }
        public int WaitCount { get; set; }
        public int CheckInCount { get; set; }
        public int CheckOutCount { get; set; }
        /// <summary>
        /// 当前司机的出货数
        /// </summary>
        public int MyCount { get; set; }
    }

    /// <summary>
    /// 派送公司分配统计
    /// </summary>
    public class DistributionDeliveryModel : BaseModel
    {
        public long? DeliveryCompanyId { get; set; }
        public int? Status { get; set; }
        public int? Count { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
    }

    /// <summary>
    /// 派送公司收款（T_AR_RECEIPTDELIVERY）
    /// </summary>
    public class ReceiptDeliveryModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? DeliveryId { get; set; }
        public decimal? Amount { get; set; }
        public string PaidDate { get; set; }
        /// <summary>
        /// AuditStatus and CancelStatus are separate int flags; DeliveryBalanceModel's summary
        /// counts only audited receipts.
        /// </summary>
        public int? AuditStatus { get; set; }
        public int? CancelStatus { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 派送公司余额：已审核收款减去核销
    /// </summary>
    public class DeliveryBalanceModel : BaseModel
    {
        /// <summary>
        /// 派送公司Id
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Per the class summary, BalanceAmount is ReceiptAmount minus WriteOffAmount; for example,
        /// 1,000 received and 350 written off gives 650. This class only stores the result and does
        /// not compute it.
        /// </summary>
        public decimal? ReceiptAmount { get; set; }
        public decimal? WriteOffAmount { get; set; }
        public decimal? BalanceAmount { get; set; }
    }

    /// <summary>
    /// 派送公司待核销运单（派送费）
    /// </summary>
    public class DeliveryWriteOffModel : BaseModel
    {
        public long? DeliveryId { get; set; }
        public long? Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Id and Number identify the waybill whose DeliveryCompanyFee awaits write-off for the
        /// company in DeliveryId.
        /// </summary>
        public decimal? DeliveryCompanyFee { get; set; }
        public string CreateDate { get; set; }
    }
}
