/*
 * Filter for a statement export. CustomerId is a string here rather than long?, and the date
 * bounds are strings too, so the reader must parse all of them.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 导出运单（对账单）的查询条件
    /// </summary>
    public class ExportWaybill : BaseModel
    {
        public string CustomerId { get; set; }
        /// <summary>
        /// 运单Id，逗号分隔
        /// </summary>
        public string ids { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
