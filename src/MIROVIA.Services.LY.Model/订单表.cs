namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 代购订单（订单表）
    /// </summary>
    public class 订单表 : BaseModel
    {
        public string FID { get; set; }
        public string FGUID { get; set; }
        public string 订单号 { get; set; }
        /// <summary>
        /// 状态（待审核、待付款、采购中、采购完成、已完成、已取消；查询时“全部”）
        /// </summary>
        public string 状态 { get; set; }
        /// <summary>
        /// 下单客户
        /// </summary>
        public string 客户Id { get; set; }
    }
}
