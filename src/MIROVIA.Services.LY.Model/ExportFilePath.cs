/*
 * Collects fixed relative paths for exports: an export folder name, four statement workbook
 * templates under a Template folder, and a label folder name. These are const, so their values are
 * compiled into every caller, and a change only takes effect once those callers are rebuilt.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 导出目录（ExportFilePath 下）及账单模板
    /// </summary>
    public static class ExportFilePath
    {
        public const string ExportPath = "Export";
        public const string dAccountStatementTemplate = @"Template\dAccountStatementTemplate.xlsx";
        public const string dAccountStatementTemplate_fs = @"Template\dAccountStatementTemplate_fs.xlsx";
        public const string dAccountStatementTemplate_yc = @"Template\dAccountStatementTemplate_yc.xlsx";
        public const string dAccountStatementTemplate_ZTZG = @"Template\dAccountStatementTemplate_ZTZG.xlsx";
        public const string ShippingLabelPath = "ShippingLabel";
    }
}
