namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 通用条件（令牌 + Id）
    /// </summary>
    public class Conditions
    {
        public string Token { get; set; }
        public string ids { get; set; }
        /// <summary>
        /// 提交的数组（JSON 数组）
        /// </summary>
        public object tjdsz提交的数组 { get; set; }
        public object tjdsz0提交的数组0 { get; set; }
        public object tjdsz1提交的数组1 { get; set; }
        /// <summary>
        /// 前台提交值（查询条件）
        /// </summary>
        public object qttjz前台提交值 { get; set; }
        /// <summary>
        /// 操作类型（拆包、分包…）
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// 页码
        /// </summary>
        public int page { get; set; }
        /// <summary>
        /// 每页条数
        /// </summary>
        public int limit { get; set; }
    }
}
