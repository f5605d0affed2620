namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单状态（T_SAL_WAYBILL.FSTATUS）
    /// </summary>
    public static class WayBillStatus
    {
        /// <summary>
        /// 已签收
        /// </summary>
        public const string SignFor = "已签收";
    }
}
