namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 对账（核销）状态
    /// </summary>
    public static class WriteOffStatus
    {
        /// <summary>
        /// 待确认
        /// </summary>
        public const string ToBeVerified = "待确认";
        /// <summary>
        /// 已确认
        /// </summary>
        public const string Verified = "已确认";
        /// <summary>
        /// 已核销
        /// </summary>
        public const string Complete = "1";
    }
}
