namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 到货快递
    /// </summary>
    public class ExpressModel : BaseModel
    {
        public long? Id { get; set; }
        public string ExpressNo { get; set; }
        public long? CustomerId { get; set; }
        public string Status { get; set; }
        public int? Pcs { get; set; }
        public decimal? Weight { get; set; }
        public string StorageDate { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 快递单号（接口传入）
        /// </summary>
        public string ExpressNO { get; set; }
        /// <summary>
        /// 客户编号
        /// </summary>
        public string CustomerNumber { get; set; }
        /// <summary>
        /// 快递的箱（体积为立方米）
        /// </summary>
        public System.Collections.Generic.List<ExpressVModel> VolumeCollection { get; set; }
    }
}
