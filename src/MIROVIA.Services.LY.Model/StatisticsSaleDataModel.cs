/*
 * Carries a start date and an end date, as text, for sales statistics.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 销售数据统计条件
    /// </summary>
    public class StatisticsSaleDataModel : BaseModel
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
