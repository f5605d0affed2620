/*
 * Carries the fields of a mini-program subscription message, with every value, including
 * OperationDate, held as a string.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 小程序订阅消息
    /// </summary>
    public class AppletMessageModel : BaseModel
    {
        /// <summary>
        /// 单号（运单号）
        /// </summary>
        public string OrderId { get; set; }
        public string Status { get; set; }
        public string Marks { get; set; }
        public string templateId { get; set; }
        public string OperationDate { get; set; }
        public string CompanyName { get; set; }
    }
}
