/*
 * Holds a waybill's recipient details. Inside ScreenAppModel it also defines the shape of
 * externally pushed container tracks: a batch wraps a list of tracks, and each track is keyed by
 * container number. ScreenAppModel has no members of its own and only groups the two nested types.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单收件信息
    /// </summary>
    public class RecipientInfo : BaseModel
    {
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// 大屏/外部对接模型
    /// </summary>
    public class ScreenAppModel
    {
        /// <summary>
        /// 外部柜子轨迹
        /// </summary>
        public class WAIHAITrack : BaseModel
        {
            /// <summary>
            /// 柜号（柜子的 FINSIDENO 或提单号 FLADINGNO）
            /// </summary>
            public string ContainerNo { get; set; }
            public string TrackName { get; set; }
            public string TrackEnName { get; set; }
            public string Location { get; set; }
            public string Remarks { get; set; }
            /// <summary>
            /// TrackDate is text, so its format depends on whoever pushes the track.
            /// </summary>
            public string TrackDate { get; set; }
        }

        /// <summary>
        /// 外部推送的柜子轨迹
        /// </summary>
        public class WaiHaiTracks : BaseModel
        {
            public List<WAIHAITrack> Tracks { get; set; }
        }
    }
}
