/*
 * Holds the local-delivery order record and its track rows as plain nullable properties.
 * V_DiPaiOrderTrackModel also serves as a query input: TrackKeywords packs several order numbers
 * into one string, while its other members describe a single track entry.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 地派单（T_SAL_DIPAIORDER）
    /// </summary>
    public class DiPaiOrderModel : BaseModel
    {
        /// <summary>
        /// Compared with V_DiPaiOrderModel, this record lacks Volume, IsDeduction, the date-range
        /// fields and the nested lists, and it adds TrackNo.
        /// </summary>
        public long? Id { get; set; }
        /// <summary>
        /// 地派单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 订单类型（外部预报时为客户名称）
        /// </summary>
        public string OrderType { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public string Remarks { get; set; }
        public long? CustomerId { get; set; }
        public string Status { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public string InsideNO { get; set; }
        public string DeliveryMethod { get; set; }
        /// <summary>
        /// 递派跟踪号
        /// </summary>
        public string TrackNo { get; set; }
    }

    /// <summary>
    /// 地派单轨迹（T_SAL_DIPAIORDER_T）
    /// </summary>
    public class V_DiPaiOrderTrackModel : BaseModel
    {
        /// <summary>
        /// 查询的地派单号，逗号分隔
        /// </summary>
        public string TrackKeywords { get; set; }
        /// <summary>
        /// DiPaiOrderId and Number can both name the owning order. CreateDate is a string, so
        /// ordering tracks by time depends on its text format.
        /// </summary>
        public long? DiPaiOrderId { get; set; }
        public string Number { get; set; }
        public string TrackName { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
    }
}
