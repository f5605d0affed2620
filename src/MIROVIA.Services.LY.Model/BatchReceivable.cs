using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 所选应收生成对账单
    /// </summary>
    public class BatchReceivable : BaseModel
    {
        /// <summary>
        /// 应收单Id
        /// </summary>
        public List<long> ReceivableIds { get; set; }
        /// <summary>
        /// 收款银行账户
        /// </summary>
        public long? BankAccountId { get; set; }
        public string Remarks { get; set; }
    }
}
