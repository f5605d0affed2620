namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按Id（逗号分隔）批量查询、操作
    /// </summary>
    public class BatchSearchById : BaseModel
    {
        /// <summary>
        /// Id，多个以逗号分隔
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 快递单号
        /// </summary>
        public string ExpressNO { get; set; }
        /// <summary>
        /// 单据来源（写入登录类型）
        /// </summary>
        public string FormNO { get; set; }
        /// 运单箱Id，多个以逗号分隔
        /// </summary>
        public string VolumeId { get; set; }
        /// <summary>
        /// 客户Id，多个以逗号分隔
        /// </summary>
        public string CustomerIds { get; set; }
    }
}
