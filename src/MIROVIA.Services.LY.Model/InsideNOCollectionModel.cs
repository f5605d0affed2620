using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按柜号批量操作
    /// </summary>
    public class InsideNOCollectionModel : BaseModel
    {
        /// <summary>
        /// 柜号
        /// </summary>
        public List<string> InsideNOCollection { get; set; }
        /// <summary>
        /// 轨迹节点（T_BD_SUPPORTINFO）
        /// </summary>
        public long? TrackId { get; set; }
        /// <summary>
        /// 轨迹备注
        /// </summary>
        public string Remarks { get; set; }
    }
}
