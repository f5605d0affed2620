namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单货物（箱）（T_SAL_WAYBILL_V）
    /// </summary>
    public class WayBillVolumeModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// Id，逗号分隔（删除用）
        /// </summary>
        public string Ids { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 长、宽、高（厘米）
        /// </summary>
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
        /// <summary>
        /// 体积（立方米）= 长*宽*高/1000000*件数
        /// </summary>
        public decimal? Volume { get; set; }
        /// <summary>
        /// 重量（合计）
        /// </summary>
        public decimal? Weight { get; set; }
        /// <summary>
        /// 件数
        /// </summary>
        public int? QTY { get; set; }
        public string Remarks { get; set; }
        public string GoodsName { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 货物图片地址
        /// </summary>
        public string ImageUrl { get; set; }
        /// 托盘数
        /// </summary>
        public int? PCS { get; set; }
        /// <summary>
        /// 单件重量
        /// </summary>
        public decimal? UnitWeight { get; set; }
        /// <summary>
        /// 是否满体积
        /// </summary>
        public string IsFullVolume { get; set; }
    }
}
