/*
 * Describes menu entries with ParentId and Seq for placement. It also describes a post's shortcut
 * menu set, whose menu Ids are held in one string.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 菜单
    /// </summary>
    public class MenuModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// ParentId is nullable, so an entry can have no parent.
        /// </summary>
        public long? ParentId { get; set; }
        public int? Seq { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 岗位-菜单（快捷菜单）
    /// </summary>
    public class PostMenu : BaseModel
    {
        /// <summary>
        /// 岗位
        /// </summary>
        public long? PostId { get; set; }
        /// <summary>
        /// 菜单Id，逗号分隔
        /// </summary>
        public string MenuIds { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
    }
}
