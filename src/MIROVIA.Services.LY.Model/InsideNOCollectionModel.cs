using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按柜号（多个）操作、打印
    /// 按柜号（或柜子 Id）批量操作
    /// 按柜号批量操作
    /// </summary>
    public class InsideNOCollectionModel : BaseModel
    {
        /// <summary>
        /// 柜号
        /// </summary>
        public List<string> InsideNOCollection { get; set; }
        public List<string> IdCollection { get; set; }
        /// <summary>
        /// 调用端类型（如“集运PC客户端”）
        /// </summary>
        public string type { get; set; }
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
