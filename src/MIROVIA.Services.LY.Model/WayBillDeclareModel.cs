namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单申报（发票）明细（T_SAL_WAYBILLDECLARE）
    /// </summary>
    public class WayBillDeclareModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 中文品名、英文品名
        /// </summary>
        public string GoodsName { get; set; }
        public string EName { get; set; }
        /// <summary>
        /// 海关编码
        /// </summary>
        public string HsCode { get; set; }
        public int? Qty { get; set; }
        public decimal? UnitPrice { get; set; }
        /// <summary>
        /// 金额 = 数量*单价
        /// </summary>
        public decimal? Amount { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 货架号（上架）
        /// </summary>
        public string ShelfNo { get; set; }
    }
}
