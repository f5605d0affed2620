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
        public int page { get; set; }
        public int limit { get; set; }
        public string withTable { get; set; }
        /// <summary>
        /// 要查询的表列（JSON 对象：列名→值）
        /// </summary>
        public string ycxbl要查询的表列 { get; set; }
    }
}
