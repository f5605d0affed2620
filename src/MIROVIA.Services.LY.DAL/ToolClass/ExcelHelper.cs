/*
 * Reads worksheets into DataTables of display text and writes DataTables back out as .xlsx, using
 * NPOI. Both public readers go through ReadSheet, which opens the file at
 * fileoperate.LocalPath(filePath), takes one row as column names and copies each later non-blank
 * row. The five-argument reader then reopens the first sheet to add constant columns taken from
 * fixed cells and columns copied from existing ones. Export resolves its path the same way,
 * creates the folder and replaces any existing file.
 */
using System.Data;
using System.Linq;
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
            // columnCount -1 means no fixed width, so ReadSheet reads up to the header row's
            // LastCellNum.
            return ReadSheet(filePath, 0, rowIndex, columIndex, -1);
        }

        /// <summary>
        /// 读指定工作表的前 columnCount 列：headerRowIndex 行为表头
        /// </summary>
        public static DataTable ImportDataTableFromExcel(string filePath, int sheetIndex, int headerRowIndex, int columnCount)
        {
            // Columns always start at 0 here. Header cells missing within columnCount are named
            // Column plus their index.
            return ReadSheet(filePath, sheetIndex, headerRowIndex, 0, columnCount);
        }

        /// <summary>
        /// 工作表转表：列名取表头单元格的文字，单元格取显示的文字，跳过空行
        /// </summary>
        private static DataTable ReadSheet(string filePath, int sheetIndex, int headerRowIndex, int firstColumn, int columnCount)
        {
            DataTable dt = new DataTable();
            // DataFormatter yields the text as Excel displays it, so numbers and dates arrive as
            // formatted strings, and every column of the result is a string column.
            DataFormatter formatter = new DataFormatter();
            using (FileStream fs = new FileStream(fileoperate.LocalPath(filePath), FileMode.Open, FileAccess.Read))
            {
                ISheet sheet = WorkbookFactory.Create(fs).GetSheetAt(sheetIndex);
                IRow header = sheet.GetRow(headerRowIndex);
                if (header == null)
                {
                    // A missing header row yields an empty table with no columns rather than an
                    // error.
                    return dt;
                }
                // LastCellNum is one past the last cell, so it serves as an exclusive bound. For
                // example, firstColumn 2 with columnCount 3 reads columns 2, 3 and 4.
                int lastColumn = columnCount > 0 ? firstColumn + columnCount : header.LastCellNum;
                for (int c = firstColumn; c < lastColumn; c++)
                {
                    string name = formatter.FormatCellValue(header.GetCell(c)).Trim();
                    // DataTable names must be unique, so blank or repeated header text becomes
                    // "Column" plus the sheet column index. For example, two "Qty" headers at
                    // columns 3 and 5 give Qty and Column5.
                    dt.Columns.Add(name == "" || dt.Columns.Contains(name) ? "Column" + c : name);
                }
                // LastRowNum is inclusive, hence <=. Rows that NPOI never created come back null
                // and are skipped.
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
                        // The table index is the sheet column minus firstColumn, because the table
                        // starts at its own column 0.
                        dr[c - firstColumn] = value;
                        empty = empty && value == "";
                    }
                    // A row is kept only if at least one cell has text after Trim.
                    if (!empty)
                    {
                        dt.Rows.Add(dr);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// 读第一个工作表（同上），再加列：setFixedValue “列名,行,列&amp;…” 每行取表中该单元格的值；copyField “原列,新列&amp;…” 复制原列
        /// </summary>
        public static DataTable ReadExcelFileAll(string filePath, int rowIndex, int columIndex, string setFixedValue, string copyField)
        {
            // The base table is read first, so the added columns always follow the sheet columns.
            DataTable dt = ReadExcelFileAll(filePath, rowIndex, columIndex);
            DataFormatter formatter = new DataFormatter();
            ISheet sheet = null;
            foreach (string[] item in Items(setFixedValue, 3))
            {
                // The sheet is opened only on the first valid setFixedValue item and is then
                // reused, so the file is read a second time only when such an item exists.
                if (sheet == null)
                {
                    using (FileStream fs = new FileStream(fileoperate.LocalPath(filePath), FileMode.Open, FileAccess.Read)) { sheet = WorkbookFactory.Create(fs).GetSheetAt(0); }
                }
                // Row and column are zero-based indexes parsed with int.Parse, which throws on
                // non-numeric text. For example, "Dept,1,2" puts the displayed text of row 1,
                // column 2 into a new Dept column on every row.
                IRow row = sheet.GetRow(int.Parse(item[1]));
                string value = row == null ? "" : formatter.FormatCellValue(row.GetCell(int.Parse(item[2]))).Trim();
                // DefaultValue covers rows added later, and the loop fills the existing rows. A
                // name that already exists makes Add throw.
                dt.Columns.Add(item[0]).DefaultValue = value;
                foreach (DataRow dr in dt.Rows) dr[item[0]] = value;
            }
            foreach (string[] item in Items(copyField, 2))
            {
                dt.Columns.Add(item[1]);
                // The value is copied as it is now. The source column must exist, or the indexer
                // throws.
                foreach (DataRow dr in dt.Rows) dr[item[1]] = dr[item[0]];
            }
            return dt;
        }

        private static System.Collections.Generic.IEnumerable<string[]> Items(string text, int length)
        {
            // Splits on '&' and then on ',' and drops entries with the wrong number of parts. For
            // example, "A,1,2&B,3" with length 3 yields only {A,1,2}. Null text yields nothing.
            return (text ?? "").Split(new[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(',')).Where(p => p.Length == length);
        }

        /// <summary>
        /// 表导出为 .xlsx（表头一行，其后数据），工作表名 sheetName
        /// </summary>
        public static void Export(DataTable dt, string title, string filePath, string sheetName)
        {
            filePath = fileoperate.LocalPath(filePath);
            IWorkbook workbook = new NPOI.XSSF.UserModel.XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : sheetName);
            // first is the header row index: 0 without a title and 1 with one. Data rows follow
            // directly after the header.
            int first = 0;
            if (!string.IsNullOrWhiteSpace(title))
            {
                sheet.CreateRow(first++).CreateCell(0).SetCellValue(title);
            }
            IRow header = sheet.CreateRow(first);
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                header.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
            }
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                IRow row = sheet.CreateRow(first + 1 + r);
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    object value = dt.Rows[r][c];
                    // Only decimal, int, long and double are written as numbers. DateTime becomes
                    // text in a fixed format, other types use ToString, and DBNull becomes an
                    // empty string.
                    if (value is decimal || value is int || value is long || value is double) row.CreateCell(c).SetCellValue(System.Convert.ToDouble(value));
                    else row.CreateCell(c).SetCellValue(value is System.DateTime ? ((System.DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString());
                }
            }
            // Creates the target folder if needed. File.Create replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (FileStream stream = File.Create(filePath))
            {
                workbook.Write(stream);
            }
        }
    }
}
