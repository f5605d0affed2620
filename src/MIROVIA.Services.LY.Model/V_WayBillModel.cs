/*
 * Broad waybill view for lists, reports and batch actions. It mixes waybill fields and money
 * totals with filter inputs (StartDate, EndDate, BillId) and batch-action inputs (SalerId,
 * ChannelSupplierId, TrackNo, VolumeIds). It also nests volume, declaration, receivable, express
 * and group-member collections. Which fields are filled depends on the action using it.
 */
using System.Collections.Generic;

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
        /// <summary>
        /// CustomerId is a string in this view, while WayBillModel uses long?, so copying between
        /// the two needs a conversion.
        /// </summary>
        public string CustomerId { get; set; }
        public string Status { get; set; }
        public string GoodsName { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        /// <summary>
        /// Dates in this view, such as CreateDate, ModifyDate and PaymentDate, are strings and are
        /// not parsed here. Compare them only after converting.
        /// </summary>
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
        /// <summary>
        /// 业务员、成本渠道、物流单号（批量绑定供应商、物流单挂运单）
        /// </summary>
        public long? SalerId { get; set; }
        /// <summary>
        /// ChannelSupplierId and ChannelSupplierName travel together. Setting the id alone leaves
        /// the displayed name unchanged.
        /// </summary>
        public long? ChannelSupplierId { get; set; }
        public string ChannelSupplierName { get; set; }
        public string TrackNo { get; set; }
        /// 对账单Id
        /// </summary>
        public long StatementId { get; set; }
        /// <summary>
        /// 客服（客户的客服）
        /// </summary>
        public int? CustServiceId { get; set; }
        /// <summary>
        /// 商户（租户）名称
        /// </summary>
        public string CompanyName { get; set; }
        /// <summary>
        /// FormNO is free text here; the batch freight request compares a form number against the
        /// FCL value to decide how freight is spread.
        /// </summary>
        public string FormNO { get; set; }
        public string Marks { get; set; }
        public string Postcode { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// ConfirmVolume and ConfirmWeight are kept apart from Volume and Weight. Nothing here
        /// copies one pair into the other.
        /// </summary>
        public decimal? ConfirmVolume { get; set; }
        public decimal? ConfirmWeight { get; set; }
        public decimal? Freight { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? ChargeVolume { get; set; }
        /// <summary>
        /// 代理费用明细合计
        /// </summary>
        public decimal? ExpenseAmount { get; set; }
        /// <summary>
        /// 拼团号
        /// </summary>
        public string GroupNumber { get; set; }
        /// <summary>
        /// 货物（箱）明细
        /// </summary>
        public List<WayBillVolumeModel> Volumes { get; set; }
        /// <summary>
        /// 申报明细
        /// </summary>
        public List<WayBillDeclareModel> Declares { get; set; }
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
        /// <summary>
        /// BankAccountIds is a single string that can name several accounts in one value.
        /// </summary>
        public string BankAccountIds { get; set; }
        public long? ContainerId { get; set; }
        /// <summary>
        /// 拼团的参团运单、货物（箱）
        /// </summary>
        public System.Collections.Generic.List<V_WayBillModel> GroupWayBills { get; set; }
        public string WaybillAdress { get; set; }
        public string ReceveCompany { get; set; }
        public string PaymentDate { get; set; }
        public string Remarks { get; set; }
        public string BillRemarks { get; set; }
        /// <summary>
        /// IsSingleCabinet is a text flag, not a bool. Compare it against the stored text.
        /// </summary>
        public string IsSingleCabinet { get; set; }
        public string EstimatedArrivalDate { get; set; }
        public string StorageDate { get; set; }
        /// <summary>拆分次数</summary>
        public int SplitTimes { get; set; }
        public string PortName { get; set; }
        public string STOCKNAME { get; set; }
        public string ShippingChannelName { get; set; }
        public string LoadingDate { get; set; }
        public string LadingNo { get; set; }
        public string ShipmentName { get; set; }
        public string InsideNO { get; set; }
        public string CMHC { get; set; }
        public string CabinetTypeName { get; set; }
        public string ExternalNO { get; set; }
        public int? QTY { get; set; }
        public List<ReceivableInfoModel> ReceivableList { get; set; }
        /// <summary>
        /// CompanyId and CompanyName both describe the tenant; only the name comes with a
        /// descriptive comment, and neither is filled from the other here.
        /// </summary>
        public long? CompanyId { get; set; }
        /// <summary>
        /// 是否可查看：1 是
        /// </summary>
        public string IsShow { get; set; }
        /// <summary>
        /// 录单人
        /// </summary>
        public string CreaterId { get; set; }
        /// <summary>
        /// 运单的快递
        /// </summary>
        public System.Collections.Generic.List<WayBillExpressModel> ExpressCollection { get; set; }
        /// 晋丰者世纪打印的运单号，逗号分隔
        /// </summary>
        public string CustNumer { get; set; }
    }
}
