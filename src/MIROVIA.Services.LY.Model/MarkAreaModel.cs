/*
 * Links shipping marks to a warehouse area code, one row at a time. MarkAreaQueryCondition instead
 * pairs a list of row Ids with one area code.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 唛头库区关联
    /// </summary>
    public class MarkAreaModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 唛头（批量添加时逗号或换行分隔）
        /// </summary>
        public string ShippingMark { get; set; }
        /// <summary>
        /// 库区代码
        /// </summary>
        public string AreaCode { get; set; }
        public string CreateDate { get; set; }
    }

    /// <summary>
    /// 唛头库区关联批量条件
    /// </summary>
    public class MarkAreaQueryCondition : BaseModel
    {
        public List<long> Ids { get; set; }
        public string AreaCode { get; set; }
    }
}
