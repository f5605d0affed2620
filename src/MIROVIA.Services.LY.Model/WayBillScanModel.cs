/*
 * Carries two request shapes. One is a batch address change: every waybill in WaybillIds takes the
 * receiver fields of the single WayBills object. The other is one agent expense line, tied to a
 * waybill by WayBillId.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 批量修改运单地址：WaybillIds 的运单改为 WayBills 中的收件信息
    /// </summary>
    public class BatchWaybillAddress : BaseModel
    {
        /// <summary>
        /// One WayBillModel serves every listed id, so a single batch cannot give different
        /// waybills different addresses.
        /// </summary>
        public List<long> WaybillIds { get; set; }
        /// <summary>
        /// 新的收件信息（收件人、电话、州省、城市、区、地址、邮编、收件公司）
        /// </summary>
        public WayBillModel WayBills { get; set; }
    }

    /// <summary>
    /// 运单费用明细（代理）（T_SAL_WAYBILLEXPENSEDETAILS）
    /// </summary>
    public class WayBillExpenseDetailsModel : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        /// <summary>
        /// 费用名称
        /// </summary>
        public string ExpenseName { get; set; }
        /// <summary>
        /// Amount is nullable, so a line with no amount stays null rather than zero.
        /// </summary>
        public decimal? Amount { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
    }
}
