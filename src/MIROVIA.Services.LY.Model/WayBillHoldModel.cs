/*
 * Holds three BaseModel shapes: a cost row that doubles as its own date-range filter, an import
 * that carries one customer with the WayBillModel rows read from a statement, and a set of export
 * filters.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单成本查询
    /// </summary>
    public class V_WayBillModelCost : BaseModel
    {
        public long? Id { get; set; }
        public long? WayBillId { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? SalerId { get; set; }
        public long? ShippingChannelId { get; set; }
        public string ShippingChannelName { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? ChargeVolume { get; set; }
        /// <summary>
        /// 成本合计
        /// </summary>
        public decimal? TotalAmount { get; set; }
        /// <summary>
        /// SubmitStatus is text while AuditStatus is a nullable int, so each must be compared in
        /// its own type.
        /// </summary>
        public string SubmitStatus { get; set; }
        public int? AuditStatus { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// StartDate and EndDate are string filter bounds kept beside the row's own CreateDate;
        /// nothing here checks that start precedes end.
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }

    /// <summary>
    /// 导入对账单（批量新增运单）
    /// </summary>
    public class AccountStatementModel : BaseModel
    {
        public long? CustomerId { get; set; }
        /// <summary>
        /// 对账单的运单行
        /// </summary>
        public List<WayBillModel> Data { get; set; }
    }

    /// <summary>
    /// 运单查询（导出用）参数
    /// </summary>
    public class WayBillExportModel : BaseModel
    {
        public long? SalerId { get; set; }
        public long? CustomerId { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
