/*
 * Three courier waybill types reuse JunChuanWayBillModel unchanged, a batch wraps DiPai orders,
 * and a second namespace holds a small waybill type.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// K5 运单
    /// </summary>
    public class K5WayBillModel : JunChuanWayBillModel
    {
    }

    /// <summary>
    /// 圆通运单
    /// </summary>
    public class YTOExpressWayBillModel : JunChuanWayBillModel
    {
    }

    /// <summary>
    /// 小黄鸭（及天汇、泰祺、福咔乐、三色、远峰）运单
    /// </summary>
    public class YellowDuckWayBillModel : JunChuanWayBillModel
    {
    }

    /// <summary>
    /// 递派批量下单
    /// </summary>
    public class BatchDiPaiOrderModel : BaseModel
    {
        /// <summary>
        /// Has no initializer, so it stays null when not set.
        /// </summary>
        public List<DiPaiOrderModel> TeexpressOrders { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.TdbomsModel
{
    /// <summary>
    /// 晋丰者世纪推单的运单
    /// </summary>
    public class TdbomsWayBillModel : BaseModel
    {
        /// <summary>
        /// Both are nullable or reference types and may be absent.
        /// </summary>
        public long? Id { get; set; }
        public string Number { get; set; }
    }
}
