/*
 * Extends the group-buying record for a joining waybill and defines the member-side view and an
 * export request. GroupBuyingModel keeps every GroupModel field and adds WaybillId as a
 * non-nullable long, so an omitted value is 0, not null. The export request carries both FID and
 * Id.
 */
using System;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 拼团（发起拼团、参团子运单）
    /// </summary>
    public class GroupBuyingModel : GroupModel
    {
        /// <summary>
        /// 子运单（参团客户的运单）FID
        /// </summary>
        public long WaybillId { get; set; }
    }

    /// <summary>
    /// 客户参与的拼团
    /// </summary>
    public class GroupBuyingInfo : BaseModel
    {
        public long? Id { get; set; }
        public string GroupNumber { get; set; }
        public long? WayBillId { get; set; }
        public string Status { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// CutOffTime is a DateTime? here, while most dates in these models are strings, so it
        /// binds as a real date value.
        /// </summary>
        public DateTime? CutOffTime { get; set; }
        public int? MemberCount { get; set; }
    }

    /// <summary>
    /// 团购订单货值统计表导出参数（拼团 FID）
    /// </summary>
    public class GroupBuyingGoodsValueExportModel : BaseModel
    {
        public long? FID { get; set; }
        public long? Id { get; set; }
    }
}
