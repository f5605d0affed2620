/*
 * Carries one channel's row from a freight trial calculation: the channel, an open group on that
 * channel if there is one, and the priced figures. Every field is nullable or a string, so a
 * channel with no open group can leave the group fields as null.
 */
using System;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 试算结果（按渠道）
    /// </summary>
    public class TryFreightResultModel
    {
        public long? ShippingChannelId { get; set; }
        public string ShippingChannelName { get; set; }
        /// <summary>
        /// 该渠道开团中的拼团
        /// </summary>
        public long? GroupId { get; set; }
        public string GroupNumber { get; set; }
        public DateTime? CutOffTime { get; set; }
        /// <summary>
        /// 已参团客户数
        /// </summary>
        public int? MemberCount { get; set; }
        public decimal? ChargeVolume { get; set; }
        /// <summary>
        /// UnitPrice, ChargeVolume, Freight and TotalAmount sit side by side, but nothing here
        /// computes one from another. Whoever fills the row sets how they relate.
        /// </summary>
        public decimal? UnitPrice { get; set; }
        public decimal? Freight { get; set; }
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// 是否线上（小程序）可选渠道：1 是
        /// </summary>
        public string IsOnLine { get; set; }
    }
}
