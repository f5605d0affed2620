namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 接口调用方信息
    /// </summary>
    public class InterfaceUserSession
    {
        public int UserId { get; set; }
        /// <summary>
        /// 允许调用的接口名
        /// </summary>
        public string APIName { get; set; }
    }
}
