/*
 * Holds the request parameters that callers bind into one object: token and id text, submitted
 * arrays and query values as untyped objects, paging settings, the parts of a generic table query,
 * import settings and the user session. It has no behaviour. Every member is a plain
 * auto-property, so a value the caller leaves unset stays null, zero or false, and the code that
 * reads these properties must handle those defaults.
 */
namespace MIROVIA.Services.LY.DAL.ToolClass
{
    /// <summary>
    /// 通用条件（令牌 + Id）
    /// </summary>
    public class Conditions
    {
        public string Token { get; set; }
        public string ids { get; set; }
        /// <summary>
        /// 提交的数组（JSON 数组）
        /// </summary>
        public object tjdsz提交的数组 { get; set; }
        /// <summary>
        /// These arrays are typed only as object, so the reader has to cast or deserialize them.
        /// Nothing here checks their shape.
        /// </summary>
        public object tjdsz0提交的数组0 { get; set; }
        public object tjdsz1提交的数组1 { get; set; }
        /// <summary>
        /// 前台提交值（查询条件）
        /// </summary>
        public object qttjz前台提交值 { get; set; }
        /// <summary>
        /// 操作类型（拆包、分包…）
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// 分页查询：表名、查询字段、条件、排序、页码与每页行数、查询前的语句
        /// </summary>
        public string bm表名 { get; set; }
        public string SelectField { get; set; }
        public string fhdtj返回的条件 { get; set; }
        public string sidx { get; set; }
        /// <summary>
        /// page and limit are not validated here; a request that omits them leaves both at zero.
        /// </summary>
        public int page { get; set; }
        public int limit { get; set; }
        /// <summary>
        /// 通用表接口：识别参数、表名、字段、条件、排序、分组、WITH 语句
        /// </summary>
        public string sbcs识别参数 { get; set; }
        public string ExportSelectField { get; set; }
        public string GrouByField { get; set; }
        public string withTable { get; set; }
        public string IsHaveGuid { get; set; }
        /// <summary>
        /// copyField and setFixedValue, and rowIndex and columIndex below, share their names with
        /// the parameters of the five-argument ExcelHelper.ReadExcelFileAll.
        /// </summary>
        public string copyField { get; set; }
        public string setFixedValue { get; set; }
        public string qtyj其它语句 { get; set; }
        public string xxzd消息字段 { get; set; }
        public string ycxbm要查询的表名 { get; set; }
        public string ycxbl要查询的表列 { get; set; }
        public int rowIndex { get; set; }
        public int columIndex { get; set; }
        public int schs删除行数 { get; set; }
        public bool IsClient { get; set; }
        public bool IsServer { get; set; }
        public MIROVIA.Services.LY.Model.UserSession userSession { get; set; }
        /// <summary>
        /// 导入：表头、表列字段、查重字段、重复报错字段（字段&amp;名称）；允许操作的字段
        /// </summary>
        public string[] drbt导入表头 { get; set; }
        /// <summary>
        /// Nothing here keeps the import arrays the same length or non-null.
        /// </summary>
        public string[] drblzd导入表列字段 { get; set; }
        public string[] cczd查重字段 { get; set; }
        public string[] cfbc重复报错字段 { get; set; }
        public string[] yxczdzd允许操作的字段 { get; set; }
        /// <summary>
        /// 单个参数字段
        /// </summary>
        public string dgcszd单个参数字段 { get; set; }
    }
}
