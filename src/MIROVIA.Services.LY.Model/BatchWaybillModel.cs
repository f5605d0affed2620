/*
 * Carries waybill ids as strings for a batch action, with a form number, bank account ids and a
 * customer service id.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按运单Id批量操作
    /// </summary>
    public class BatchWaybillModel : BaseModel
    {
        public List<string> WaybillIds { get; set; }
        public string FormNO { get; set; }
        public string BankAccountIds { get; set; }
        public long? CustServiceId { get; set; }
    }
}
