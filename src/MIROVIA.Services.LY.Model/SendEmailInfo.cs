namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 发送邮件
    /// </summary>
    public class SendEmailInfo : BaseModel
    {
        /// <summary>
        /// 运单号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 收件人邮箱
        /// </summary>
        public string Email { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
