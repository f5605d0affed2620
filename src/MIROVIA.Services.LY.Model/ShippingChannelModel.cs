/*
 * Defines a shipping channel with its list of supplier entries and a query view. It also defines a
 * flat view that joins a channel to one supplier, together with country, customer, method and
 * goods-nature ids. In the flat view, ShippingChannelId has no storage of its own; it reads and
 * writes ChannelId.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 出货渠道
    /// </summary>
    public class ShippingChannelModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 运输方式（海运/空运…）
        /// </summary>
        public string TransportType { get; set; }
        public int? Seq { get; set; }
        public long? CompanyId { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 渠道供应商明细
        /// </summary>
        public List<ShippingChannelEntityModel> Entry { get; set; }
    }

    /// <summary>
    /// 出货渠道明细（成本渠道供应商）
    /// </summary>
    public class ShippingChannelEntityModel
    {
        public long? Id { get; set; }
        public long? ChannelId { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        /// <summary>
        /// IsDefault is a nullable int, so an entry can be marked, unmarked or left unset.
        /// </summary>
        public int? IsDefault { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// 出货渠道查询
    /// </summary>
    public class V_ShippingChannelModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string TransportType { get; set; }
        public int? Seq { get; set; }
        public long? CompanyId { get; set; }
        public string Remarks { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// The query view carries CreaterName instead of CreaterId, and it adds CompanyIds as text
        /// next to the single CompanyId.
        /// </summary>
        public string CreaterName { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 公司Id，逗号分隔
        /// </summary>
        public string CompanyIds { get; set; }
    }

    /// <summary>
    /// 出货渠道及其供应商
    /// </summary>
    public class V_AllShippingChannelModel : BaseModel
    {
        /// <summary>
        /// ChannelId is the only storage behind ShippingChannelId. Assigning ShippingChannelId = 5
        /// makes ChannelId read 5, and assigning ChannelId = 7 makes ShippingChannelId read 7.
        /// </summary>
        public long? ChannelId { get; set; }
        public string ChannelNumber { get; set; }
        public string ChannelName { get; set; }
        public string TransportType { get; set; }
        public long? CompanyId { get; set; }
        /// <summary>
        /// Each flat row has room for exactly one supplier.
        /// </summary>
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public int? IsDefault { get; set; }
        /// <summary>
        /// 公司Id，逗号分隔
        /// </summary>
        public string CompanyIds { get; set; }
        /// <summary>
        /// 目的国家
        /// </summary>
        public long? CountryId { get; set; }
        /// <summary>
        /// CustomerId, ShippingMethodId and GoodsNatureId sit on the flat row next to CountryId,
        /// and all of them are nullable.
        /// </summary>
        public long? CustomerId { get; set; }
        public long? ShippingMethodId { get; set; }
        public long? GoodsNatureId { get; set; }
        /// <summary>
        /// 出货渠道（即 ChannelId）
        /// </summary>
        public long? ShippingChannelId { get { return ChannelId; } set { ChannelId = value; } }
    }
}
