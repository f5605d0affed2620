/*
 * Forwards to WriteLabelPdf, as CarrierWritePdf does, and returns the path of the written PDF.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.DAL
{
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 承运商面单 PDF（每项一页）写入导出目录，返回文件路径
        /// </summary>
        internal static string WriteCarrierLabelPdf(string prefix, IEnumerable<string[]> labels)
        {
            return WriteLabelPdf(prefix, labels);
        }
    }
}
