/*
 * Holds a shipping mark with its owning customer by id, number and name, and its pick-up and
 * forbid flags. Ticket and SaleerId sit beside the stored fields.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 唛头
    /// </summary>
    public class ShippingMarksModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 唛头
        /// </summary>
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CreateDate { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 公司（按请求地址）
        /// </summary>
        public string Ticket { get; set; }
        /// <summary>
        /// 销售员（只查其客户的唛头）
        /// </summary>
        public long? SaleerId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// Customer number and name travel with CustomerId, but each of the three is set
        /// independently.
        /// </summary>
        public string CustomerNumber { get; set; }
        public string CustomerName { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// 是否提货唛头（1 是）
        /// </summary>
        public int? IsPickUp { get; set; }
    }
}
