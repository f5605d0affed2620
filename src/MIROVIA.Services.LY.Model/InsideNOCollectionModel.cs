using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按柜号批量操作
    /// </summary>
    public class InsideNOCollectionModel : BaseModel
    {
        /// <summary>
        /// 柜号集合
        /// </summary>
        public List<string> InsideNOCollection { get; set; }
        public List<string> IdCollection { get; set; }
        public string type { get; set; }
    }
}
