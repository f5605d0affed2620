using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单集合（批量操作）
    /// </summary>
    public class WayBillModels : BaseModel
    {
        public List<WayBillModel> wayBills { get; set; }
        public List<V_WayBillModel> v_WayBills { get; set; }
    }
}
