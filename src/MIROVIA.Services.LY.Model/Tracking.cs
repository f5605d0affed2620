namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 承运商轨迹
    /// </summary>
    public class Tracking
    {
        public string TrackNO { get; set; }
        /// <summary>
        /// 最新状态
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// 轨迹明细（时间、状态）
        /// </summary>
        public object Details { get; set; }
    }
}
