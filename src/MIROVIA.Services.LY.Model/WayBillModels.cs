/*
 * Wrapper for batch requests: plain wayBills or view rows in v_WayBills, a cost SubmitStatus, a
 * MethodTypeName for print output, and one list per carrier-specific waybill type. Each list is a
 * separate reference that stays null unless a request fills it.
 */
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
        /// <summary>
        /// 骏川运单（对接推送）
        /// </summary>
        public List<JunChuanWayBillModel> JunChuanWayBills { get; set; }
        /// 百世快递批量下单的运单
        /// </summary>
        public List<BestIncWayBillModel> BestIncWayBills { get; set; }
        public List<BsdexpWayBillModel> BsdexpWayBills { get; set; }
        public List<BadatongWayBillModel> BadatongWayBills { get; set; }
        public List<ComoneWayBillModel> ComoneWayBills { get; set; }
        public List<ItdidaWayBillModel> ItdidaWayBills { get; set; }
        public List<K5WayBillModel> K5WayBills { get; set; }
        /// <summary>
        /// Two lists take element types from a nested scope (TdbomsModel) or a sub-namespace
        /// (Params), so those types are not at this namespace's top level.
        /// </summary>
        public List<TdbomsModel.TdbomsWayBillModel> tdbomsWayBills { get; set; }
        public List<YTOExpressWayBillModel> YTOExpressWayBills { get; set; }
        public List<YellowDuckWayBillModel> yellowDuckWayBills { get; set; }
        public List<Params.AlfredWayBillModel> AlfredWayBills { get; set; }
        /// <summary>
        /// 打单方式：single 每票一个文件
        /// </summary>
        public string MethodTypeName { get; set; }
        /// <summary>
        /// This is another carrier-specific list like those above; MethodTypeName between them does
        /// not apply to it alone.
        /// </summary>
        public List<JygjexpWayBillModel> JygjexpWayBills { get; set; }
    }
}
