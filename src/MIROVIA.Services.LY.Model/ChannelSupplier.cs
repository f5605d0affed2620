/*
 * Defines a cost channel with its supplier, transport type, company and audit fields, plus a slim
 * Id, Number and Name shape for drop-down lists.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 成本渠道
    /// </summary>
    public class ChannelSupplier : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 供应商
        /// </summary>
        public string SupplierName { get; set; }
        /// <summary>
        /// 运输方式
        /// </summary>
        public string TransportType { get; set; }
        public long? CompanyId { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 成本渠道下拉
    /// </summary>
    public class ChannelSupplierDropDown
    {
        /// <summary>
        /// Does not derive from BaseModel, unlike ChannelSupplier.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
    }
}
