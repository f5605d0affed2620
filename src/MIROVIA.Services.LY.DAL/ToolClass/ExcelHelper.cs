using System.Data;
using System.IO;
using MIROVIA.Services.LY.DAL.JYWMS;
using NPOI.SS.UserModel;

namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// Excel 读取（.xls、.xlsx，NPOI）
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// 读第一个工作表：rowIndex 行为表头，从 columIndex 列起，其后各行为数据
        /// </summary>
        public static DataTable ReadExcelFileAll(string filePath, int rowIndex, int columIndex = 0)
        {
            return ReadSheet(filePath, 0, rowIndex, columIndex, -1);
        }

        /// <summary>
        /// 读指定工作表的前 columnCount 列：headerRowIndex 行为表头
        /// </summary>
        public static DataTable ImportDataTableFromExcel(string filePath, int sheetIndex, int headerRowIndex, int columnCount)
        {
            return ReadSheet(filePath, sheetIndex, headerRowIndex, 0, columnCount);
        }

        /// <summary>
        /// 工作表转表：列名取表头单元格的文字，单元格取显示的文字，跳过空行
        /// </summary>
        private static DataTable ReadSheet(string filePath, int sheetIndex, int headerRowIndex, int firstColumn, int columnCount)
        {
            DataTable dt = new DataTable();
            DataFormatter formatter = new DataFormatter();
            using (FileStream fs = new FileStream(fileoperate.LocalPath(filePath), FileMode.Open, FileAccess.Read))
            {
                ISheet sheet = WorkbookFactory.Create(fs).GetSheetAt(sheetIndex);
                IRow header = sheet.GetRow(headerRowIndex);
                if (header == null)
                {
                    return dt;
                }
                int lastColumn = columnCount > 0 ? firstColumn + columnCount : header.LastCellNum;
                for (int c = firstColumn; c < lastColumn; c++)
                {
                    string name = formatter.FormatCellValue(header.GetCell(c)).Trim();
                    dt.Columns.Add(name == "" || dt.Columns.Contains(name) ? "Column" + c : name);
                }
                for (int r = headerRowIndex + 1; r <= sheet.LastRowNum; r++)
                {
                    IRow row = sheet.GetRow(r);
                    if (row == null)
                    {
                        continue;
                    }
                    DataRow dr = dt.NewRow();
                    bool empty = true;
                    for (int c = firstColumn; c < lastColumn; c++)
                    {
                        string value = formatter.FormatCellValue(row.GetCell(c)).Trim();
                        dr[c - firstColumn] = value;
                        empty = empty && value == "";
                    }
                    if (!empty)
                    {
                        dt.Rows.Add(dr);
                    }
                }
            }
            return dt;
        }
    }
}
