/*
 * Carries a track event for either a waybill or a container, given as one id or as many ids joined
 * in a string. It includes the track node, stage, location and time.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单/柜子轨迹（新增、删除）
    /// </summary>
    public class SupportTrackModel : BaseModel
    {
        /// <summary>
        /// 轨迹Id（删除用）
        /// </summary>
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单Id，逗号分隔（批量添加用）
        /// </summary>
        public string WayBillIds { get; set; }
        public long? ContainerId { get; set; }
        /// <summary>
        /// 柜子Id，逗号分隔
        /// </summary>
        public string ContainerIds { get; set; }
        /// <summary>
        /// 轨迹节点（辅助资料Id）
        /// </summary>
        public long? TrackId { get; set; }
        /// <summary>
        /// Track names in both languages sit beside TrackId.
        /// </summary>
        public string TrackName { get; set; }
        public string TrackEnName { get; set; }
        public string Stage { get; set; }
        public string Location { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 轨迹时间，空则为当前时间
        /// </summary>
        public string CreateDate { get; set; }
        /// <summary>
        /// TrackDate is a separate string from CreateDate and is not tied to it here.
        /// </summary>
        public string TrackDate { get; set; }
        public long? CreaterId { get; set; }
    }
}
