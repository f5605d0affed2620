using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 对账单的应收明细与收款账户
    /// </summary>
    public class WaybillReceivableDetails : BaseModel
    {
        public long? StatementId { get; set; }
        public List<ReceivableInfoModel> ReceivableList { get; set; }
        public List<BankAccountModel> BankAccountList { get; set; }
    }
}
