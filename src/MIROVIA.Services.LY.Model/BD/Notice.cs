/*
 * Defines an announcement with title, contents, a forbid status and creator and modifier fields,
 * with dates kept as strings.
 */
namespace MIROVIA.Services.LY.Model.BD
{
    /// <summary>
    /// 公告
    /// </summary>
    public class Notice : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 内容
        /// </summary>
        public string Contents { get; set; }
        /// <summary>
        /// Nullable int, so an unset status is null.
        /// </summary>
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }
}
