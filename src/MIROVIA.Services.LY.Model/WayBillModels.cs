using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 运单集合（批量操作）
    /// </summary>
    public class WayBillModels : BaseModel
    {
        public List<WayBillModel> wayBills { get; set; }
        /// <summary>
        /// 成本提交方式：0 按成本价目核算，1 无需核算录入
        /// </summary>
        public string SubmitStatus { get; set; }
        public List<V_WayBillModel> v_WayBills { get; set; }
        public List<JunChuanWayBillModel> JunChuanWayBills { get; set; }
        public List<JygjexpWayBillModel> JygjexpWayBills { get; set; }
    }
}
