namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 请求模型基类
    /// </summary>
    public class BaseModel
    {
        /// <summary>
        /// 登录令牌
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// 页码
        /// </summary>
        public int page { get; set; }
        /// <summary>
        /// 每页条数
        /// </summary>
        public int limit { get; set; }
        /// <summary>
        /// 语言编码
        /// </summary>
        public string LanguageNumber { get; set; }
        /// <summary>
        /// 关键字
        /// </summary>
        public string Keywords { get; set; }
    }
}
