/*
 * Builds the .xlsx statements and bills that the service exports, and renders sheets as PDF. The
 * ExportAccountStatementDetails variants differ only in the header, detail rows and bank accounts
 * they pass. The header comes from a waybill and an optional customer. The detail rows are either
 * fee columns read by FeeRows or receivables shaped by ReceivableRows. Every variant ends in
 * WriteStatement, which appends to the first sheet of a template or of a new workbook.
 * ExportAccountStatement is a separate writer with per-column totals, used by ExportRoadMapENT.
 * The PDF methods read a sheet back and draw its text row by row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.Model;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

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
            // Replaces whatever table the caller passed in. Row 0 is the header and reading starts
            // at column 0.
            dt = ExcelHelper.ReadExcelFileAll(filePath, 0);
        }

        /// <summary>
        /// 导出对账单（.xlsx）：首行标题，其次表头、明细，末行数值列合计（率不相加），其后附加行（如收款账户）
        /// </summary>
        public static void ExportAccountStatement(string filePath, string title, DataTable dt, List<string> footers)
        {
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(title);
            sheet.CreateRow(0).CreateCell(0).SetCellValue(title);
            // The totals row index is fixed before any data is written. The title is row 0, the
            // header row 1, data rows 2 to Count+1 and totals Count+2, so 3 data rows put the
            // totals on row 5.
            IRow header = sheet.CreateRow(1), total = sheet.CreateRow(dt.Rows.Count + 2);
            total.CreateCell(0).SetCellValue("合计");
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                header.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
                // Only decimal, int and long columns are treated as numeric. Double columns are
                // written as text and not summed.
                bool numeric = dt.Columns[c].DataType == typeof(decimal) || dt.Columns[c].DataType == typeof(int) || dt.Columns[c].DataType == typeof(long);
                decimal sum = 0;
                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    // Columns are the outer loop, so each data row is created by column 0 and
                    // reused by the later columns.
                    IRow row = sheet.GetRow(r + 2) ?? sheet.CreateRow(r + 2);
                    object value = dt.Rows[r][c];
                    // A DBNull in a numeric column is written as empty text and adds nothing to
                    // the sum.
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
                // Column 0 holds the 合计 label, and columns whose name contains 率 are never summed.
                if (numeric && c > 0 && !dt.Columns[c].ColumnName.Contains("率"))
                {
                    total.CreateCell(c).SetCellValue(Convert.ToDouble(sum));
                }
            }
            for (int i = 0; i < footers.Count; i++)
            {
                // Footers start two rows below the totals, leaving one blank row. With 3 data rows
                // the first footer lands on row 7.
                sheet.CreateRow(dt.Rows.Count + 4 + i).CreateCell(0).SetCellValue(footers[i]);
            }
            // Unlike the other writers, this method uses filePath exactly as given.
            // ExportRoadMapENT resolves the path before calling it.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (FileStream stream = File.Create(filePath))
            {
                workbook.Write(stream);
            }
        }

        #region 账单导出
        /// <summary>
        /// 明细列：单号、费用项目、币别、金额、备注
        /// </summary>
        private static readonly string[] DetailColumns = { "单号", "费用项目", "币别", "金额", "备注" };

        /// <summary>
        /// 运单费用项目（T_SAL_WAYBILL_FEE 中不为零的各项，优惠为负数）
        /// </summary>
        private static readonly string[][] FeeItems = {
            new[] { "FFREIGHT", "运费" }, new[] { "FTAX", "税费" }, new[] { "FEXTRASAMOUNT", "杂费" }, new[] { "FDELIVERYCHARGE", "派送费" }, new[] { "FPACKINGCHARGE", "包装费" },
            new[] { "FSPECIALOPERATIONFEE", "特殊操作费" }, new[] { "FCUSTOMSCLEARANCEFEE", "清关费" }, new[] { "FFUMIGATIONCOST", "熏蒸费" }, new[] { "FINSURANCECOST", "保险费" },
            new[] { "FEXTRALONGFEE", "超长费" }, new[] { "FSURCHARGE", "附加费" }, new[] { "-FCOUPON", "优惠券" }, new[] { "-FPREFERENTIALAMOUNT", "优惠金额" } };

        /// <summary>
        /// 文件名中不能出现的字符换成 replacement
        /// </summary>
        public static string RemoveSpecialCharacter(string text, string replacement)
        {
            char[] special = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|', ' ' }).ToArray();
            // Replaces each character that is invalid in a file name, and each space, with
            // replacement. For example, ("A/B 1", "_") gives "A_B_1". Null text gives "".
            return string.Join("", (text ?? "").Select(c => special.Contains(c) ? replacement : c.ToString()));
        }

        /// <summary>
        /// 所选运单的费用明细行
        /// </summary>
        public static List<object[]> FeeRows(IEnumerable<string> wayBillIds)
        {
            // Each id is kept only if it parses as a long, and it is rewritten from that number.
            // For example, {"12", "x", "007"} gives "12,7".
            string ids = string.Join(",", (wayBillIds ?? new string[0]).Select(i => { long v; return long.TryParse(i, out v) ? v.ToString() : null; }).Where(i => i != null));
            // An empty list becomes "in (null)", which matches no row, so the method returns an
            // empty list. Rows are ordered by waybill FID.
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FNUMBER,f.* from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID where w.FID in ({0}) order by w.FID", ids == "" ? "null" : ids)).Tables[0];
            List<object[]> rows = new List<object[]>();
            foreach (DataRow row in dt.Rows)
            {
                foreach (string[] item in FeeItems)
                {
                    // A leading '-' in a FeeItems key means the column is read without the '-' and
                    // the amount is negated. For example, FCOUPON 20 becomes -20 under 优惠券.
                    decimal amount = row[item[0].TrimStart('-')].ToDecimal() * (item[0][0] == '-' ? -1 : 1);
                    // Each nonzero fee column of each fee record becomes one line. Zero amounts
                    // produce none.
                    if (amount != 0)
                    {
                        // Currency is always "CNY". The layout follows DetailColumns, and index 3
                        // is a decimal, which WriteStatement sums.
                        rows.Add(new object[] { row["FNUMBER"].ToString(), item[1], "CNY", amount, row["FREMARKS"].ToString() });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// 应收明细行（有柜号时单号为柜号）
        /// </summary>
        public static List<object[]> ReceivableRows(IEnumerable<ReceivableInfoModel> receivables)
        {
            // When InsideNO is set, it replaces the waybill number in the first column. Amount
            // goes to index 3, and WriteStatement casts that slot to decimal for the total.
            return (receivables ?? new ReceivableInfoModel[0]).Select(r => new object[] { string.IsNullOrEmpty(r.InsideNO) ? r.WayBillNumber : r.InsideNO, r.ExpenseTypeName, r.CurrencyName, r.Amount, r.Remarks }).ToList();
        }

        /// <summary>
        /// 账单表头：运单与客户的信息（空值不列）
        /// </summary>
        private static List<string[]> Header(V_WayBillModel w, V_CustomerModel customer)
        {
            // When a customer is given, its Name replaces the waybill's CustomerName. The company
            // prefers the waybill's CompanyName and falls back to the customer's CorporateName.
            List<string[]> header = new List<string[]> {
                new[] { "客户", customer == null ? w.CustomerName : customer.Name }, new[] { "客户公司", w.CompanyName ?? (customer == null ? null : customer.CorporateName) },
                new[] { "唛头", w.Marks }, new[] { "运单号", w.Number }, new[] { "收件公司", w.ReceveCompany }, new[] { "收货地址", w.WaybillAdress },
                new[] { "提货地/交货地", w.Address }, new[] { "联系人", w.Consignees }, new[] { "电话", w.Tel }, new[] { "入库时间", w.StorageDate }, new[] { "装柜日期", w.LoadingDate },
                new[] { "柜号", w.InsideNO }, new[] { "提单号", w.LadingNo }, new[] { "开船日期", w.StartDate }, new[] { "预计到港", w.EstimatedArrivalDate }, new[] { "目的港", w.PortName },
                new[] { "支付日期", w.PaymentDate }, new[] { "账单备注", w.BillRemarks }, new[] { "备注", w.Remarks } };
            // Pairs with blank values are dropped, so the number of header lines varies per
            // waybill.
            return header.Where(h => !string.IsNullOrWhiteSpace(h[1])).ToList();
        }

        /// <summary>
        /// 导出账务明细表（单票运单的费用）
        /// </summary>
        public static bool ExportAccountStatementDetails(UserSession userSession, string template, string path, V_WayBillModel wayBill)
        {
            // With a null customer, the header uses only the waybill's own fields. No bank account
            // lines are written.
            return WriteStatement(template, path, "账务明细表", Header(wayBill, null), FeeRows(new[] { wayBill.Id.ToString() }), null);
        }

        /// <summary>
        /// 导出账务明细表（扬城模板）
        /// </summary>
        public static bool ExportAccountStatementDetails_YC(UserSession userSession, string template, string path, V_WayBillModel wayBill, V_CustomerModel customer)
        {
            return WriteStatement(template, path, "账务明细表", Header(wayBill, customer), FeeRows(new[] { wayBill.Id.ToString() }), null);
        }

        /// <summary>
        /// 导出账务明细表（hxl 模板）
        /// </summary>
        public static bool ExportAccountStatementDetails_hxl(UserSession userSession, string template, string path, V_WayBillModel wayBill)
        {
            return ExportAccountStatementDetails(userSession, template, path, wayBill);
        }

        /// <summary>
        /// 导出账务明细表（志通整柜：含收款账户）
        /// </summary>
        public static bool ExportAccountStatementDetails_ZTZG(UserSession userSession, string template, string path, V_WayBillModel wayBill, V_CustomerModel customer, List<BankAccountModel> bankAccounts)
        {
            return WriteStatement(template, path, "账务明细表", Header(wayBill, customer), FeeRows(new[] { wayBill.Id.ToString() }), bankAccounts);
        }

        /// <summary>
        /// 导出账务明细表（志通散货：多票运单，含收款账户）
        /// </summary>
        public static bool ExportAccountStatementDetails_ZT(UserSession userSession, string template, string path, List<V_WayBillModel> wayBills, V_CustomerModel customer, List<BankAccountModel> bankAccounts)
        {
            // The header comes from the first waybill, so wayBills must not be empty. Fee lines
            // cover every listed waybill.
            return WriteStatement(template, path, "账务明细表", Header(wayBills[0], customer), FeeRows(wayBills.Select(w => w.Id.ToString())), bankAccounts);
        }

        /// <summary>
        /// 导出对账单（散柜：运单抬头 + 应收明细 + 收款账户）
        /// </summary>
        public static bool ExportAccountStatementDetails_V2(UserSession userSession, string template, string path, List<V_WayBillModel> wayBills, V_CustomerModel customer, List<BankAccountModel> bankAccounts, List<ReceivableInfoModel> receivables)
        {
            return WriteStatement(template, path, "对账单", Header(wayBills[0], customer), ReceivableRows(receivables), bankAccounts);
        }

        /// <summary>
        /// 导出对账单（整柜）
        /// </summary>
        public static bool ExportAccountStatementDetails_ZG_V2(UserSession userSession, string template, string path, V_WayBillModel wayBill, V_CustomerModel customer, List<BankAccountModel> bankAccounts, List<ReceivableInfoModel> receivables)
        {
            return WriteStatement(template, path, "整柜对账单", Header(wayBill, customer), ReceivableRows(receivables), bankAccounts);
        }

        /// <summary>
        /// 导出对账单（威达整柜：各柜按对账单和柜号归集的应收）
        /// </summary>
        public static bool ExportAccountStatementDetails_ZG_WD(UserSession userSession, string template, string path, List<V_WayBillModel> wayBills, V_CustomerModel customer, List<BankAccountModel> bankAccounts, List<ReceivableInfoModel> receivables)
        {
            // Receivables attached to the waybills take priority. The receivables argument is used
            // only when none of the waybills carries any.
            List<ReceivableInfoModel> rows = wayBills.SelectMany(w => w.ReceivableList ?? new List<ReceivableInfoModel>()).ToList();
            return WriteStatement(template, path, "整柜对账单", Header(wayBills[0], customer), ReceivableRows(rows.Count > 0 ? rows : receivables), bankAccounts);
        }

        /// <summary>
        /// 写账单：有模板时在模板第一个工作表末尾续写，否则新建；标题、表头、明细、合计、收款账户
        /// </summary>
        public static bool WriteStatement(string template, string path, string title, List<string[]> header, List<object[]> rows, List<BankAccountModel> bankAccounts)
        {
            // If the resolved template is not an existing file, a new workbook with one sheet
            // named 对账单 is used. The template is only read, and the result is written to path.
            string source = fileoperate.LocalPath(template ?? "");
            IWorkbook workbook;
            if (File.Exists(source))
            {
                using (FileStream fs = new FileStream(source, FileMode.Open, FileAccess.Read)) workbook = WorkbookFactory.Create(fs);
            }
            else
            {
                workbook = new XSSFWorkbook();
                workbook.CreateSheet("对账单");
            }
            ISheet sheet = workbook.GetSheetAt(0);
            // An empty sheet is written from row 0. Otherwise writing starts one row below the
            // template's last row, so the template content stays above the statement.
            int r = sheet.PhysicalNumberOfRows == 0 ? 0 : sheet.LastRowNum + 1;
            // line writes one row at r and advances r. A decimal becomes a numeric cell, any other
            // value becomes text, and null becomes an empty string.
            Action<object[]> line = values =>
            {
                IRow row = sheet.CreateRow(r++);
                for (int c = 0; c < values.Length; c++)
                {
                    if (values[c] is decimal) row.CreateCell(c).SetCellValue((double)(decimal)values[c]);
                    else row.CreateCell(c).SetCellValue(values[c] == null ? "" : values[c].ToString());
                }
            };
            line(new object[] { title });
            header.ForEach(h => line(h));
            // The empty array produces a blank spacer row.
            line(new object[0]);
            line(DetailColumns);
            rows.ForEach(line);
            // Every row's index 3 must be a boxed decimal, or the cast throws. An empty rows list
            // totals 0.
            line(new object[] { "合计", "", "", rows.Sum(x => (decimal)x[3]), "" });
            foreach (BankAccountModel bank in bankAccounts ?? new List<BankAccountModel>())
            {
                line(new object[] { "收款账户", bank.AccountName, bank.BankName, bank.Account, bank.SwiftCode });
            }
            string target = fileoperate.LocalPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // FileMode.Create replaces an existing file. The method returns true whenever no
            // exception escaped.
            using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write)) workbook.Write(fs);
            return true;
        }
        #endregion

        #region Excel 转 PDF
        /// <summary>
        /// Excel 转 PDF（A4 纵向，第一个工作表各行按显示文字绘出），返回 PDF 路径
        /// </summary>
        public static string TranferExcelToPDF(string excelPath)
        {
            return DrawExcelToPdf(excelPath, false);
        }

        /// <summary>
        /// Excel 转 PDF（A4 横向，列宽按页宽均分，适合列多的账单），返回 PDF 路径
        /// </summary>
        public static string TranferExcelToPDFFitPage(string excelPath)
        {
            return DrawExcelToPdf(excelPath, true);
        }

        private static string DrawExcelToPdf(string excelPath, bool fitPage)
        {
            // The PDF path is the Excel path with its extension swapped. A path without '.' makes
            // Substring throw.
            string pdfPath = excelPath.Substring(0, excelPath.LastIndexOf('.')) + ".pdf";
            DataFormatter formatter = new DataFormatter();
            ISheet sheet;
            using (FileStream fs = new FileStream(fileoperate.LocalPath(excelPath), FileMode.Open, FileAccess.Read)) sheet = WorkbookFactory.Create(fs).GetSheetAt(0);
            PdfDocument document = new PdfDocument();
            // The font family is WayBillDALHelper.PdfFont, at 8pt in landscape and 9pt in
            // portrait.
            XFont font = new XFont(WayBillDALHelper.PdfFont, fitPage ? 8 : 9);
            // All rows share one grid as wide as the widest row's LastCellNum, with a minimum of
            // 1. For example, rows of 3 and 5 cells give 5 equal columns.
            int columns = Math.Max(1, Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i)).Where(x => x != null).Select(x => (int)x.LastCellNum).DefaultIfEmpty(1).Max());
            XGraphics graphics = null;
            double y = 0, width = 0, height = 0;
            for (int i = 0; i <= sheet.LastRowNum; i++)
            {
                // A new page starts before the first row and whenever y comes within 40pt of the
                // bottom. Each page begins drawing 40pt from the top.
                if (graphics == null || y > height - 40)
                {
                    if (graphics != null) graphics.Dispose();
                    PdfPage page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    page.Orientation = fitPage ? PdfSharpCore.PageOrientation.Landscape : PdfSharpCore.PageOrientation.Portrait;
                    graphics = XGraphics.FromPdfPage(page);
                    width = page.Width.Point;
                    height = page.Height.Point;
                    y = 40;
                }
                IRow row = sheet.GetRow(i);
                // The page width minus 30pt margins on each side is split evenly. An A4 portrait
                // page is about 595pt wide, so 5 columns get about 107pt each.
                double cell = (width - 60) / columns;
                for (int c = 0; row != null && c < row.LastCellNum; c++)
                {
                    string text = formatter.FormatCellValue(row.GetCell(c));
                    // A row with a single cell spans the whole text width, as a title line does.
                    // Other cells get their slot minus a 4pt gap, 14pt high.
                    graphics.DrawString(text, font, XBrushes.Black, new XRect(30 + c * cell, y, row.LastCellNum == 1 ? width - 60 : cell - 4, 14), XStringFormats.TopLeft);
                }
                // Every row index advances 16pt, including missing rows, so blank rows stay as
                // vertical space.
                y += 16;
            }
            if (graphics != null) graphics.Dispose();
            string target = fileoperate.LocalPath(pdfPath);
            document.Save(target);
            // Returns the unresolved pdfPath, although the file was saved at its LocalPath form.
            return pdfPath;
        }
        #endregion

        /// <summary>
        /// 路单导出（ENT）：线路、司机与各派送单，写入导出目录，返回文件路径
        /// </summary>
        public static string ExportRoadMapENT(DataTable dt)
        {
            // A millisecond timestamp makes the file name unique per call. The returned url is
            // unresolved and is mapped only for writing.
            string url = MIROVIA.Services.LY.Library.ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + ExportFilePath.ExportPath + "/RoadMap_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xlsx";
            // Keeps, in this order, only the listed columns that exist in dt. Passing false to
            // ToTable keeps duplicate rows.
            DataTable table = dt.DefaultView.ToTable(false, new[] { "XL", "FAREA", "SJMC", "SJDH", "FDONO", "CTN", "CBM", "WEIGHTA", "ADDRESS", "STATE", "POSTCODE", "PHONE", "FSTATUS" }.Where(dt.Columns.Contains).ToArray());
            ExportAccountStatement(fileoperate.LocalPath(url), "Road Map", table, new List<string>());
            return url;
        }

        /// <summary>
        /// 按模板（有则用其首个工作表，首行起为模板表头）写出表数据：表头写在第一行，数据自第二行起
        /// </summary>
        public static void PrintPC_WD(string templatePath, string filePath, DataTable dt)
        {
            templatePath = fileoperate.LocalPath(templatePath);
            filePath = fileoperate.LocalPath(filePath);
            IWorkbook workbook;
            if (File.Exists(templatePath))
            {
                using (FileStream fs = File.OpenRead(templatePath)) { workbook = new XSSFWorkbook(fs); }
            }
            else
            {
                workbook = new XSSFWorkbook();
                workbook.CreateSheet("Sheet1");
            }
            ISheet sheet = workbook.GetSheetAt(0);
            // Reuses template row 0 if it exists. CreateCell replaces only the cells at dt's
            // indexes, so template cells and rows beyond the data remain.
            IRow header = sheet.GetRow(0) ?? sheet.CreateRow(0);
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                header.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
            }
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                IRow row = sheet.GetRow(r + 1) ?? sheet.CreateRow(r + 1);
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    // Every value is written as text via ToString, so numbers and dates lose their
                    // type. DBNull becomes empty.
                    row.CreateCell(c).SetCellValue(dt.Rows[r][c].ToString());
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (FileStream stream = File.Create(filePath))
            {
                workbook.Write(stream);
            }
        }
    }
}
