namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class HttpResponseModel
    {
        /// <summary>
        /// 返回码（HttpResponseCode）
        /// </summary>
        public int code { get; set; }
        /// <summary>
        /// 返回信息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// 返回数据
        /// </summary>
        public object data { get; set; }
        /// <summary>
        /// 总记录数
        /// </summary>
        public int count { get; set; }
    }

    /// <summary>
    /// 接口返回码
    /// </summary>
    public static class HttpResponseCode
    {
        /// <summary>
        /// 成功
        /// </summary>
        public const int Success = 0;
        /// <summary>
        /// 失败
        /// </summary>
        public const int Fail = 1;
    }
}
