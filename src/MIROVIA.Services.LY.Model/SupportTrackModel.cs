namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 轨迹（柜子、运单）
    /// </summary>
    public class SupportTrackModel : BaseModel
    {
        /// <summary>
        /// 柜子Id，逗号分隔
        /// </summary>
        public string ContainerIds { get; set; }
        /// <summary>
        /// 轨迹节点（T_BD_SUPPORTINFO）
        /// </summary>
        public long? TrackId { get; set; }
        public string TrackDate { get; set; }
        public string Location { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
    }
}
