/*
 * Models one dashboard row of sailing date and warehouse capacity per department and channel. It
 * also defines two small display shapes, a colour block and a bullet chart. Capacity fields are
 * nullable decimals, while SailingDate, EarlyWarning and the audit dates are plain strings.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 看板数据（T_BD_LIVEDATA）：各渠道船期与仓容
    /// </summary>
    public class LiveDataModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 部门名称
        /// </summary>
        public string DepartmenName { get; set; }
        /// <summary>
        /// 渠道名称
        /// </summary>
        public string ChannelName { get; set; }
        /// <summary>
        /// 船期（yyyy-MM-dd）
        /// </summary>
        public string SailingDate { get; set; }
        /// <summary>
        /// 总仓容
        /// </summary>
        public decimal? TotalCapacity { get; set; }
        /// <summary>
        /// 已用仓容（到仓）
        /// </summary>
        public decimal? UsedCapacity { get; set; }
        /// <summary>
        /// 剩余仓容
        /// </summary>
        public decimal? ResidualCapacity { get; set; }
        /// <summary>
        /// 仓容预警（已用/总仓容）
        /// </summary>
        public string EarlyWarning { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 看板色块
    /// </summary>
    public class LiveDatacolorblock
    {
        /// <summary>
        /// Every field, value included, is a string, so a number must be turned into text before it
        /// is set here.
        /// </summary>
        public string backgroundColor { get; set; }
        public string prefixText { get; set; }
        public string value { get; set; }
        public string suffixText { get; set; }
    }

    /// <summary>
    /// 看板子弹图
    /// </summary>
    public class LiveDatabullet
    {
        /// <summary>
        /// measures, ranges and target are single strings rather than numeric lists, so the caller
        /// must encode a set of numbers into one string.
        /// </summary>
        public string measures { get; set; }
        public string ranges { get; set; }
        public string title { get; set; }
        public string target { get; set; }
    }
}
