namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 上架/进仓
    /// </summary>
    public class OnShelfModel : BaseModel
    {
        /// <summary>
        /// 单号（运单号）
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 货架号
        /// </summary>
        public string ShelfNo { get; set; }
    }
}
