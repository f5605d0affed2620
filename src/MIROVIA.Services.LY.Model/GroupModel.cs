using System;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 拼团（T_SAL_GROUPBUYING）：团长客户开团，生成拼团主运单，参团客户的运单并入主运单
    /// </summary>
    public class GroupModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 拼团单号（空则自动生成）
        /// </summary>
        public string GroupNumber { get; set; }
        /// <summary>
        /// 团长（客户）；查询时为团长或参团客户
        /// </summary>
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// 拼团主运单
        /// </summary>
        public long? WayBillId { get; set; }
        public long? ShippingChannelId { get; set; }
        public string ShippingChannelName { get; set; }
        /// <summary>
        /// 目的地
        /// </summary>
        public long? PortId { get; set; }
        public DateTime? OpeningTime { get; set; }
        /// <summary>
        /// 截团时间
        /// </summary>
        public DateTime? CutOffTime { get; set; }
        public string Contact { get; set; }
        public string Addr { get; set; }
        public string Tel { get; set; }
        public string Postcode { get; set; }
        /// <summary>
        /// 状态：0 开团中，1 已截团
        /// </summary>
        public int? Status { get; set; }
        /// <summary>
        /// 业务员（团长客户的业务员）
        /// </summary>
        public long? SalerId { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 参团客户数
        /// </summary>
        public int? MemberCount { get; set; }
        /// <summary>
        /// 参团/退拼的运单
        /// </summary>
        public long? JoinWayBillId { get; set; }
        /// <summary>
        /// 1 退拼，否则参团
        /// </summary>
        public int? IsQuit { get; set; }
    }
}
