namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 操作日志类型
    /// </summary>
    public static class OperationLogType
    {
        /// <summary>
        /// 设置费用
        /// </summary>
        public const string SetFee = "SetFee";
    }
}
