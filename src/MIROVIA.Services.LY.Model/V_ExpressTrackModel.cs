/*
 * Answers an outside lookup of an express number with the parcel's status, the waybill it belongs
 * to and a list of ExpressTrack nodes.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 快递及其所在运单的轨迹（外部查询）
    /// </summary>
    public class V_ExpressTrackModel
    {
        public string ExpressNo { get; set; }
        public string Status { get; set; }
        public long? WaybillId { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string WabyillNumber { get; set; }
        /// <summary>
        /// TrackInfo stays null until it is assigned, so check it before iterating.
        /// </summary>
        public List<ExpressTrack> TrackInfo { get; set; }
    }

    /// <summary>
    /// 快递轨迹节点
    /// </summary>
    public class ExpressTrack
    {
        public long? TrackId { get; set; }
        public string TrackName { get; set; }
        public string TrackEnName { get; set; }
        /// <summary>
        /// CreateDate is a plain string; nothing here parses or orders the nodes by it.
        /// </summary>
        public string CreateDate { get; set; }
    }
}
