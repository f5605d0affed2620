/*
 * Carries one delivery order between layers as a flat set of nullable properties, plus whatever
 * BaseModel adds. Nothing here validates or computes anything. The allowed Status texts and the
 * comma-separated ImgUrl format are left to the code that fills these fields.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 派送订单
    /// </summary>
    public class DeliveryOrderModel : BaseModel
    {
        /// <summary>
        /// 柜号
        /// </summary>
        public string InsideNO { get; set; }
        /// <summary>
        /// The keys (Id, WayBillId, CustomerId and the rest) are nullable, so an unset key reads as
        /// null rather than zero.
        /// </summary>
        public long? Id { get; set; }
        /// <summary>
        /// 派送单号
        /// </summary>
        public string Number { get; set; }
        public long? WayBillId { get; set; }
        public long? CustomerId { get; set; }
        public long? SalerId { get; set; }
        public string Consignee { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Marks { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 状态：待入仓、已入仓、已排线、派送中、已签收、已取货
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 自提点
        /// </summary>
        public string PickUpSite { get; set; }
        public long? LineId { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// BegDate and EndDate are strings, not DateTime, so the date format is up to the code that
        /// sets and reads them.
        /// </summary>
        public string BegDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// 运单图片地址，逗号分隔
        /// </summary>
        public string ImgUrl { get; set; }
    }
}
