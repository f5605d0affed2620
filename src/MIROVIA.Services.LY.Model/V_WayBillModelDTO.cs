/*
 * Outbound shape for an API waybill lookup: summary fields plus Tracks, a list of
 * WayBillTrackModel entries that each hold a date string, a name and a description.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 接口查询的运单及其轨迹
    /// </summary>
    public class V_WayBillModelDTO
    {
        public string Number { get; set; }
        public string Status { get; set; }
        public string GoodsName { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Volume { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// No internal Id appears in this shape. The waybill is identified to callers by Number and
        /// TrackNo only.
        /// </summary>
        public string TrackNo { get; set; }
        public List<WayBillTrackModel> Tracks { get; set; }
    }

    /// <summary>
    /// 运单轨迹
    /// </summary>
    public class WayBillTrackModel
    {
        public string CreateDate { get; set; }
        public string TrackName { get; set; }
        public string Description { get; set; }
    }
}
