namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 骏川运单
    /// </summary>
    public class JunChuanWayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string TrackNo { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string GoodsName { get; set; }
        public int? QTY { get; set; }
        public decimal? Weight { get; set; }
        public decimal? ActualDeclaredValue { get; set; }
        public string Status { get; set; }
        public long? SalerId { get; set; }
        public System.DateTime? CreateDate { get; set; }
        public string ChannelSupplierName { get; set; }
    }
}
