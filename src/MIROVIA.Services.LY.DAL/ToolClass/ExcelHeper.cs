using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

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

        /// <summary>
        /// 导出对账单（.xlsx）：首行标题，其次表头、明细，末行数值列合计，其后附加行（如收款账户）
        /// </summary>
        public static void ExportAccountStatement(string filePath, string title, DataTable dt, List<string> footers)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(title);
            sheet.CreateRow(0).CreateCell(0).SetCellValue(title);
            IRow header = sheet.CreateRow(1), total = sheet.CreateRow(dt.Rows.Count + 2);
            total.CreateCell(0).SetCellValue("合计");
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                header.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
                bool numeric = dt.Columns[c].DataType == typeof(decimal) || dt.Columns[c].DataType == typeof(int) || dt.Columns[c].DataType == typeof(long);
                decimal sum = 0;
                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    IRow row = sheet.GetRow(r + 2) ?? sheet.CreateRow(r + 2);
                    object value = dt.Rows[r][c];
                    if (numeric && !(value is DBNull))
                    {
                        row.CreateCell(c).SetCellValue(Convert.ToDouble(value));
                        sum += Convert.ToDecimal(value);
                    }
                    else
                    {
                        row.CreateCell(c).SetCellValue(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString());
                    }
                }
                if (numeric && c > 0)
                {
                    total.CreateCell(c).SetCellValue(Convert.ToDouble(sum));
                }
            }
            for (int i = 0; i < footers.Count; i++)
            {
                sheet.CreateRow(dt.Rows.Count + 4 + i).CreateCell(0).SetCellValue(footers[i]);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (FileStream stream = File.Create(filePath))
            {
                workbook.Write(stream);
            }
        }
    }
}
