namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单轨迹（T_SAL_WAYBILL_T 与轨迹节点）
    /// </summary>
    public class V_SupportTrackModel : BaseModel
    {
        /// <summary>
        /// 查询的单号（运单号、转单号）
        /// </summary>
        public string TrackKeywords { get; set; }
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public long? TrackId { get; set; }
        public string TrackCode { get; set; }
        public string TrackName { get; set; }
        public string TrackEnName { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
    }
}
