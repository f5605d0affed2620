/*
 * Defines a shelf record, a request to add either one shelf or a numbered run of shelves in an
 * area, a display view, and a batch delete request that takes ids as one string.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 货架
    /// </summary>
    public class ShelfModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 库区代码
        /// </summary>
        public string AreaCode { get; set; }
        /// <summary>
        /// 位置号
        /// </summary>
        public string Location { get; set; }
        public string Remarks { get; set; }
        public long? CreaterId { get; set; }
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 批量添加货架
    /// </summary>
    public class BatchShelfModel : BaseModel
    {
        /// <summary>
        /// AreaCode applies both to the single Location and to the StartNo to EndNo run. StartNo
        /// and EndNo are plain ints, so both read 0 when unset.
        /// </summary>
        public string AreaCode { get; set; }
        /// <summary>
        /// 单个添加的位置号
        /// </summary>
        public string Location { get; set; }
        /// <summary>
        /// 批量：起始序号
        /// </summary>
        public int StartNo { get; set; }
        /// <summary>
        /// 批量：结束序号
        /// </summary>
        public int EndNo { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// A batch carries only CreaterId; it has no modifier fields.
        /// </summary>
        public long? CreaterId { get; set; }
    }

    /// <summary>
    /// 货架视图
    /// </summary>
    public class V_ShelfModel : BaseModel
    {
        public long? Id { get; set; }
        public string AreaCode { get; set; }
        public string Location { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// The view replaces CreaterId with CreaterName and drops the modifier fields.
        /// </summary>
        public string CreaterName { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 批量删除货架
    /// </summary>
    public class BatchShelfDelete : BaseModel
    {
        /// <summary>
        /// Id，逗号分隔
        /// </summary>
        public string Ids { get; set; }
    }
}
