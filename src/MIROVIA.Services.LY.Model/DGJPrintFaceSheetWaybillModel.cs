using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 同行（大管家）导出面单
    /// </summary>
    public class DGJPrintFaceSheetWaybillModel : BaseModel
    {
        /// <summary>
        /// 运单号（按快递单号导出时为快递单号）
        /// </summary>
        public List<string> WayBillNumbers { get; set; }
    }
}
