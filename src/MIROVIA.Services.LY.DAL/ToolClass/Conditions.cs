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
        /// 提交的数组
        /// </summary>
        public object tjdsz0提交的数组0 { get; set; }
    }
}
