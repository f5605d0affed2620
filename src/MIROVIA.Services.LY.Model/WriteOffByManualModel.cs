using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 手工核销：核销的运单Id
    /// </summary>
    public class WriteOffByManualModel : BaseModel
    {
        /// <summary>
        /// 派送公司Id
        /// </summary>
        public long? DeliveryId { get; set; }
        public List<string> IdCollection { get; set; }
    }
}
