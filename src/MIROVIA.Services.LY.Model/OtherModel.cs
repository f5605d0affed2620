/*
 * Holds one staff member's column layout for a list screen, keyed by StaffId and TableNumber. It
 * also holds a company-to-server URL entry.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 员工列表的自定义列显示（T_BD_STAFFCOLUMNINDEX）
    /// </summary>
    public class StaffColumnIndex : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// StaffId is a plain int, so an unset value reads 0.
        /// </summary>
        public int StaffId { get; set; }
        /// <summary>
        /// 列表编号
        /// </summary>
        public string TableNumber { get; set; }
        /// <summary>
        /// 显示的列（前台的列设置）
        /// </summary>
        public string ColumnIndex { get; set; }
    }

    /// <summary>
    /// 公司测试环境的服务器地址（T_BD_COMPANYSERVER）
    /// </summary>
    public class CompanyServerModel
    {
        public string Company { get; set; }
        public string ServerUrl { get; set; }
        public string ModifyDate { get; set; }
    }
}
