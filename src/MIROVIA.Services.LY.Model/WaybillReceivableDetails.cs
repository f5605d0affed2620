/*
 * Groups one statement's header fields with two child lists, its receivable lines and its payment
 * bank accounts. A single object therefore carries the whole statement view.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 对账单及其应收明细、收款账户
    /// </summary>
    public class WaybillReceivableDetails : BaseModel
    {
        public long? StatementId { get; set; }
        public string StatementNumber { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        /// <summary>
        /// 对账单状态（WriteOffStatus）
        /// </summary>
        public string Status { get; set; }
        public decimal? TotalAmount { get; set; }
        public string Remarks { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 应收明细
        /// </summary>
        public List<ReceivableInfoModel> ReceivableList { get; set; }
        /// <summary>
        /// Neither list has an initializer, so both stay null until they are assigned.
        /// </summary>
        public List<BankAccountModel> BankAccountList { get; set; }
    }
}
