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
        /// 客户
        /// </summary>
        public long? CustomerId { get; set; }
        /// <summary>
        /// 业务员
        /// </summary>
        public long? SalerId { get; set; }
        /// <summary>
        /// 品牌供应商（大贸）
        /// </summary>
        public long? QualityId { get; set; }
        public long? ShippingChannelId { get; set; }
        /// <summary>
        /// 目的地
        /// </summary>
        public long? PortId { get; set; }
    }
}
