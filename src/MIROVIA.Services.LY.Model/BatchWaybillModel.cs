using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按运单Id批量操作
    /// </summary>
    public class BatchWaybillModel : BaseModel
    {
        public List<long> WaybillIds { get; set; }
        /// <summary>
        /// 银行账户Id，逗号分隔
        /// </summary>
        public string BankAccountIds { get; set; }
    }
}
