/*
 * Provides two shapes for track data. V_SupportTrackModel inherits BaseModel and serves both as a
 * track row for a waybill or container and as the query input (keywords, customer-only flag,
 * source platform). V_SupportTrackModelApi is the reduced five-field shape for outside callers.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单/柜子轨迹查询
    /// </summary>
    public class V_SupportTrackModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// Both WayBillId and ContainerId exist because one row can describe either a waybill or a
        /// container. Expect only the matching id to be set.
        /// </summary>
        public long? ContainerId { get; set; }
        /// <summary>
        /// 运单号或柜号
        /// </summary>
        public string Number { get; set; }
        public long? TrackId { get; set; }
        /// <summary>
        /// 轨迹节点编码
        /// </summary>
        public string TrackCode { get; set; }
        public string TrackName { get; set; }
        public string TrackEnName { get; set; }
        /// <summary>
        /// 轨迹阶段（如 尾程）
        /// </summary>
        public string Code { get; set; }
        public string Location { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
        public int? QTY { get; set; }
        public string Marks { get; set; }
        /// <summary>
        /// 查询的单号，多个以换行或逗号分隔
        /// </summary>
        public string TrackKeywords { get; set; }
        /// <summary>
        /// 1：只查当前客户的运单
        /// </summary>
        public int IsCustomerSelect { get; set; }
        /// <summary>
        /// 来源平台地址
        /// </summary>
        public string platform { get; set; }
    }

    /// <summary>
    /// 运单轨迹（对外接口）
    /// </summary>
    public class V_SupportTrackModelApi
    {
        /// <summary>
        /// Keeps only the number, code, both names and the date. Location, remarks, quantity and
        /// marks are not carried through this shape.
        /// </summary>
        public string Number { get; set; }
        public string TrackCode { get; set; }
        public string TrackName { get; set; }
        public string TrackEnName { get; set; }
        public string CreateDate { get; set; }
    }
}
