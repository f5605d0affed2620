/*
 * Full waybill as stored and edited: routing ids, goods and dimensions, many nullable charges with
 * receivable and paid totals, the consignee address, batch fields such as ids and VolumeIds, and
 * nested volume and express collections. Nullable fields let a request tell an omitted value apart
 * from zero.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单（T_SAL_WAYBILL）
    /// </summary>
    public class WayBillModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// CompanyId, CustomerId and CreaterId are nullable longs, so an unset owner stays null
        /// instead of becoming 0.
        /// </summary>
        public long? CompanyId { get; set; }
        public long? CustomerId { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 运输方式
        /// </summary>
        public long? ShippingMethodId { get; set; }
        /// <summary>
        /// 出货渠道
        /// </summary>
        public long? ShippingChannelId { get; set; }
        public long? GoodsNatureId { get; set; }
        public long? PortId { get; set; }
        public string GoodsName { get; set; }
        public int? QTY { get; set; }
        public decimal? Weight { get; set; }
        /// <summary>
        /// Length, Width and Height are stored separately from Volume. Nothing here keeps Volume
        /// equal to their product, so 0.5 × 0.4 × 0.3 does not set Volume to 0.06 by itself.
        /// </summary>
        public decimal? Volume { get; set; }
        /// <summary>
        /// 唛头
        /// </summary>
        public string Marks { get; set; }
        public string Remarks { get; set; }
        public string BillRemarks { get; set; }
        public string OrderType { get; set; }
        public string FormNO { get; set; }
        public long? FeeId { get; set; }
        public long? DeliveryCompanyId { get; set; }
        /// <summary>
        /// 计费公式
        /// </summary>
        public string CalculationFormula { get; set; }
        /// <summary>
        /// 计费重量（体积）
        /// </summary>
        public decimal? ChargeVolume { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? Freight { get; set; }
        /// <summary>
        /// CostFreight sits next to Freight so one record carries both the sale and the cost
        /// amount.
        /// </summary>
        public decimal? CostFreight { get; set; }
        /// <summary>
        /// Each charge is a nullable decimal, and C# lifted addition gives null if any term is
        /// null. For example, Freight 100 plus a null Tax yields null, so treat missing charges as
        /// zero before totalling.
        /// </summary>
        public decimal? Tax { get; set; }
        public decimal? ExtrasAmount { get; set; }
        public decimal? DeliveryCharge { get; set; }
        public decimal? PackingCharge { get; set; }
        public decimal? SpecialOperationFee { get; set; }
        public decimal? CustomsClearanceFee { get; set; }
        public decimal? FumigationCost { get; set; }
        public decimal? InsuranceCost { get; set; }
        public decimal? PreferentialAmount { get; set; }
        public decimal? Coupon { get; set; }
        /// <summary>
        /// 应收合计
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 实付金额
        /// </summary>
        public decimal? ActualPayment { get; set; }
        /// <summary>
        /// TotalDeclaredValue and ActualDeclaredValue are separate values; neither is derived from
        /// the other here.
        /// </summary>
        public decimal? TotalDeclaredValue { get; set; }
        public decimal? ActualDeclaredValue { get; set; }
        /// <summary>
        /// 快递单号
        /// </summary>
        public string ExpressNo { get; set; }
        /// <summary>
        /// 多个单号或 Id，逗号分隔
        /// </summary>
        public string ids { get; set; }
        /// <summary>
        /// 图片（base64）
        /// </summary>
        public string Img { get; set; }
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
        public string Consignees { get; set; }
        public string ReceveCompany { get; set; }
        public string Tel { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string Area { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        /// <summary>
        /// 拆出的箱（T_SAL_WAYBILL_V 的 FID，逗号分隔）
        /// </summary>
        public string VolumeIds { get; set; }
        /// <summary>
        /// 管易店铺代码
        /// </summary>
        public string ShopCode { get; set; }
        /// <summary>
        /// The range bounds are named BegDate and EndDate here, not StartDate and EndDate as in the
        /// view models, so mapping must match them by meaning.
        /// </summary>
        public string BegDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// 业务员
        /// </summary>
        public long? SalerId { get; set; }
        /// <summary>
        /// 品牌供应商（大贸）
        /// </summary>
        public long? QualityId { get; set; }
        /// <summary>
        /// PaymentMethod, IsUnpack and Status are text, so flags and states are compared as
        /// strings.
        /// </summary>
        public string PaymentMethod { get; set; }
        public string IsUnpack { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// STOCKID is a nullable long, unlike the plain int StockId in UserSession, so copying from
        /// the session needs a conversion.
        /// </summary>
        public long? STOCKID { get; set; }
        /// <summary>
        /// 成本渠道
        /// </summary>
        public long? ChannelSupplierId { get; set; }
        /// 销售渠道
        /// </summary>
        public long? SalesChannelId { get; set; }
        public long? ModifierId { get; set; }
        /// <summary>
        /// 修改时间（读出时的值，保存时用来判断他人是否已修改）
        /// </summary>
        public string ModifyDate { get; set; }
        /// <summary>
        /// 派送方式
        /// </summary>
        public long? EndDeliveryId { get; set; }
        /// <summary>
        /// 派送快递单号
        /// </summary>
        public string DELIVERYEXPRESSNO { get; set; }
        /// <summary>
        /// 货物（箱）
        /// </summary>
        public System.Collections.Generic.List<WayBillVolumeModel> VolumeCollection { get; set; }
        /// <summary>
        /// 打包的快递包裹
        /// </summary>
        public System.Collections.Generic.List<ExpressModel> ExpressCollection { get; set; }
        /// <summary>
        /// 转单号（承运商运单号）
        /// </summary>
        public string TrackNO { get; set; }
    }
}
