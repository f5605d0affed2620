using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 按柜号（多个）操作、打印
    /// </summary>
    public class InsideNOCollectionModel : BaseModel
    {
        /// <summary>
        /// 柜号
        /// </summary>
        public List<string> InsideNOCollection { get; set; }
        public List<string> IdCollection { get; set; }
        public string type { get; set; }
    }
}
