using System.Data;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// Excel 读取（导入用）
    /// </summary>
    public static class ExcelHeper
    {
        /// <summary>
        /// 读第一个工作表：首行为表头
        /// </summary>
        public static void ReadExcelFile(string filePath, ref DataTable dt)
        {
            dt = ExcelHelper.ReadExcelFileAll(filePath, 0);
        }
    }
}
