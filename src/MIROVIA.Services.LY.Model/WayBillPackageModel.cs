namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 客户接口录单
    /// </summary>
    public class WayBillModelApi : WayBillModel
    {
    }

    /// <summary>
    /// 大管家推送的运单
    /// </summary>
    public class DaGuanJiaWayBillPush : BaseModel
    {
        /// <summary>
        /// 大管家订单号
        /// </summary>
        public string OrderNo { get; set; }
        /// <summary>
        /// 快递单号
        /// </summary>
        public string ExpressNo { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverPhone { get; set; }
        public string ReceiverAddress { get; set; }
        public string GoodsName { get; set; }
        public int? Qty { get; set; }
        public decimal? Weight { get; set; }
    }

    /// <summary>
    /// 追加包裹、追加快递
    /// </summary>
    public class AdditionalPackageModel : BaseModel
    {
        /// <summary>
        /// 运单ID
        /// </summary>
        public long? WayBillId { get; set; }
        /// <summary>
        /// 快递单号
        /// </summary>
        public string ExpressNO { get; set; }
        public decimal? Weight { get; set; }
        /// <summary>
        /// 客户ID（客户自己追加时），0 为员工
        /// </summary>
        public long CustomerID { get; set; }
    }
}
