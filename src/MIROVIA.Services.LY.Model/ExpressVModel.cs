/*
 * One box of a parcel, with its count, dimensions, weight and stored volume. IsFullVolume and
 * Token are free strings whose values are set by other code.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 快递的箱（长宽高、重量、体积）
    /// </summary>
    public class ExpressVModel
    {
        public int? QTY { get; set; }
        public decimal? Length { get; set; }
        public decimal? Width { get; set; }
        public decimal? Height { get; set; }
        public decimal? Weight { get; set; }
        /// <summary>
        /// 体积（立方米）
        /// </summary>
        public decimal? Volume { get; set; }
        public string IsFullVolume { get; set; }
        public string Token { get; set; }
        public long? Id { get; set; }
        public long? ExpressId { get; set; }
    }
}
