namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 服务商推单/打印结果：Error 为 "0" 时成功
    /// </summary>
    public class PrintEntity
    {
        public string Error { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// 服务商单号
        /// </summary>
        public string TrackNO { get; set; }
        /// <summary>
        /// 面单文件地址
        /// </summary>
        public string Url { get; set; }
    }
}
