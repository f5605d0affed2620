namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 派送订单
    /// </summary>
    public class DeliveryOrderModel : BaseModel
    {
        /// <summary>
        /// 柜号
        /// </summary>
        public string InsideNO { get; set; }
    }
}
