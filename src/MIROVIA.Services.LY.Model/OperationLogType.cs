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
        /// <summary>
        /// 新增
        /// </summary>
        public const string Create = "Create";
        /// <summary>
        /// 修改
        /// </summary>
        public const string Modify = "Modify";
        /// <summary>
        /// 删除
        /// </summary>
        public const string Delete = "Delete";
    }
}
