/*
 * Carries one waybill's identifiers, recipient contact and address, piece count, weight, declared
 * value, goods name, status and channel supplier name. Every date, CreateDate included, is a plain
 * string, so its format is whatever the writer puts in.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 骏川运单
    /// </summary>
    public class JunChuanWayBillModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// 打印的运单Id，逗号分隔（为空时取 Id）
        /// </summary>
        public string Ids { get; set; }
        public long? SalerId { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        /// <summary>
        /// 承运商跟踪号
        /// </summary>
        public string TrackNo { get; set; }
        public string CreateDate { get; set; }
        public string Postcode { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string GoodsName { get; set; }
        /// <summary>
        /// QTY is a separate property from Qty above, and both are int?, so each one is set and
        /// read on its own.
        /// </summary>
        public int? QTY { get; set; }
        public decimal? ActualDeclaredValue { get; set; }
        public string Status { get; set; }
        public string ChannelSupplierName { get; set; }
    }
}
