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
        public long? CustomerId { get; set; }
        /// <summary>
        /// 唛头
        /// </summary>
        public string Marks { get; set; }
        /// <summary>
        /// 收件人
        /// </summary>
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public long? PortId { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string Area { get; set; }
        public string Postcode { get; set; }
        public string Address { get; set; }
        public string Remarks { get; set; }
        public long? ShippingMethodId { get; set; }
        public long? GoodsNatureId { get; set; }
        public long? ShippingChannelId { get; set; }
        public string GoodsName { get; set; }
        public string PaymentMethod { get; set; }
        public string IsUnpack { get; set; }
        public string Status { get; set; }
        public long? STOCKID { get; set; }
    }
}
