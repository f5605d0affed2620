using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 同行导出面单：运单号列表
    /// </summary>
    public class DGJPrintFaceSheetWaybillModel : BaseModel
    {
        public List<string> WayBillNumbers { get; set; }
    }
}
