namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 唛头
    /// </summary>
    public class ShippingMarksModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 唛头
        /// </summary>
        public string Number { get; set; }
        public long? CustomerId { get; set; }
        public string CreateDate { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// 公司（按请求地址）
        /// </summary>
        public string Ticket { get; set; }
    }
}
