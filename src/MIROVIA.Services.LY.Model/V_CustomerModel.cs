/*
 * Result row for a customer query: key, number and name, contact and delivery details, company
 * names, salesperson, direct-ship flag, email, currency and owning company.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 客户（查询结果）
    /// </summary>
    public class V_CustomerModel
    {
        /// <summary>
        /// A null Id means the row carries no key, so check it before using the row to look up or
        /// update a customer.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Tel { get; set; }
        /// <summary>
        /// 提货地/交货地
        /// </summary>
        public string Address { get; set; }
        public string Consignees { get; set; }
        /// <summary>
        /// 公司简称
        /// </summary>
        public string ShortCompanyName { get; set; }
        /// <summary>
        /// 客户公司名称
        /// </summary>
        public string CorporateName { get; set; }
        public string SaleerName { get; set; }
        /// <summary>
        /// 是否直发（是/否）
        /// </summary>
        public string IsDirectShip { get; set; }
        /// <summary>
        /// 邮箱
        /// </summary>
        public string Email { get; set; }
        public long? CurrencyId { get; set; }
        /// <summary>
        /// Company is text here, unlike the numeric company ids in the waybill models, so compare
        /// it as a string.
        /// </summary>
        public string Company { get; set; }
    }
}
