/*
 * Defines a delivery spending record and its list view, which swaps the creator id for a name and
 * adds a date range for queries.
 */
namespace MIROVIA.Services.LY.Model.BD
{
    /// <summary>
    /// 派送支出
    /// </summary>
    public class DeliverySpendingModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 支出日期
        /// </summary>
        public string SpendingDate { get; set; }
        /// <summary>
        /// 司机
        /// </summary>
        public string DriverName { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public decimal? Amount { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// Dates, like SpendingDate, are strings rather than DateTime values.
        /// </summary>
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 派送支出视图
    /// </summary>
    public class V_DeliverySpendingModel : BaseModel
    {
        /// <summary>
        /// Mirrors DeliverySpendingModel but leaves out the modifier fields.
        /// </summary>
        public long? Id { get; set; }
        public string SpendingDate { get; set; }
        public string DriverName { get; set; }
        /// <summary>
        /// Stays decimal? as in the stored record, so a missing amount is null, not 0.
        /// </summary>
        public decimal? Amount { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// Name in place of the CreaterId held by DeliverySpendingModel.
        /// </summary>
        public string CreaterName { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 查询：开始日期
        /// </summary>
        public string StartDate { get; set; }
        /// <summary>
        /// 查询：结束日期
        /// </summary>
        public string EndDate { get; set; }
    }
}
