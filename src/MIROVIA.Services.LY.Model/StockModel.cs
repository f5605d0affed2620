/*
 * Holds a warehouse address with contact, phone, company, country and postcode. Unlike the other
 * ids, SaleerId is a string, so it can hold any text rather than a single number.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 仓库地址
    /// </summary>
    public class StockModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
        public long? CompanyId { get; set; }
        /// <summary>
        /// 所属业务员/客户
        /// </summary>
        public string SaleerId { get; set; }
        /// <summary>
        /// ForbidStatus is a nullable int, so an unset row reads null rather than 0.
        /// </summary>
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 国家
        /// </summary>
        public long? CountryId { get; set; }
        /// <summary>
        /// 邮编
        /// </summary>
        public string PostCode { get; set; }
    }
}
