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
        /// <summary>唛头（客户简称）</summary>
        public string Marks { get; set; }
        public string WaybillAdress { get; set; }
        public string ReceveCompany { get; set; }
        public string PaymentDate { get; set; }
        public string Remarks { get; set; }
        public string BillRemarks { get; set; }
        public string IsSingleCabinet { get; set; }
        public string EstimatedArrivalDate { get; set; }
        public string CompanyName { get; set; }
        public string BankAccountIds { get; set; }
        public string StorageDate { get; set; }
        /// <summary>拆分次数</summary>
        public int SplitTimes { get; set; }
        public string FormNO { get; set; }
        public string PortName { get; set; }
        public string STOCKNAME { get; set; }
        public string ShippingChannelName { get; set; }
        public string LoadingDate { get; set; }
        public long StatementId { get; set; }
        public string LadingNo { get; set; }
        public string ShipmentName { get; set; }
        public string InsideNO { get; set; }
        public string CMHC { get; set; }
        public string CabinetTypeName { get; set; }
        public string ExternalNO { get; set; }
        public int? QTY { get; set; }
        public List<ReceivableInfoModel> ReceivableList { get; set; }
    }
}
