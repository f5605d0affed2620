namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单（T_SAL_WAYBILL）
    /// </summary>
    public class WayBillModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// 快递单号
        /// </summary>
        public string ExpressNo { get; set; }
        /// <summary>
        /// 多个单号或 Id，逗号分隔
        /// </summary>
        public string ids { get; set; }
        /// <summary>
        /// 图片（base64）
        /// </summary>
        public string Img { get; set; }
        public decimal? Weight { get; set; }
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
    }
}
