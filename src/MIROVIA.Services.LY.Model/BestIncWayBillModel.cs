/*
 * Holds a waybill for this express provider with recipient, weight, quantity and tracking number,
 * plus fields for batch selection and a date range.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 百世快递运单
    /// </summary>
    public class BestIncWayBillModel : BaseModel
    {
        /// <summary>
        /// Id, Weight, Qty and SalerId are non-nullable, so when not supplied they read as 0 rather
        /// than null.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// 批量打单的运单Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
        public string CustomerName { get; set; }
        public string Consignees { get; set; }
        public string Tel { get; set; }
        public string Address { get; set; }
        public string Postcode { get; set; }
        public decimal Weight { get; set; }
        public int Qty { get; set; }
        public string TrackNo { get; set; }
        public string CreateDate { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public long SalerId { get; set; }
    }
}
