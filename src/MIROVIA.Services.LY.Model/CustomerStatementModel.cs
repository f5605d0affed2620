/*
 * Customer statement record with amount, bank account, status and audit fields, plus StartDate and
 * EndDate that bound the creation date when querying.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 客户对账单（T_AR_STATEMENT）
    /// </summary>
    public class CustomerStatementModel : BaseModel
    {
        public long? Id { get; set; }
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerName { get; set; }
        public long? BankAccountId { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>
        /// 状态：待确认/已确认
        /// </summary>
        public string Status { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// CreaterId and ModifierId are ids only; this type carries no user names.
        /// </summary>
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// 创建日期起止
        /// </summary>
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
