/*
 * Data shapes for company records. CompanyInfoModel holds the editable company fields with audit
 * ids and dates. V_CompanyInfoModel is the read view, which adds a FormNO query switch and the
 * official-account pair. V_CompanyDropDownInfoModel trims a company to its id and names. The two
 * extend models hold a logo, introduction and website keyed by CompanyId. Every type derives from
 * BaseModel, and every scalar is either nullable or a string, so a value that is never set stays
 * null rather than taking a default.
 */
namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 公司信息
    /// </summary>
    public class CompanyInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string CompanyEnName { get; set; }
        /// <summary>
        /// 总公司/分公司
        /// </summary>
        public string CompanyType { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public int? ForbidStatus { get; set; }
        public long? CreaterId { get; set; }
        /// <summary>
        /// Dates are carried as strings, so their format is whatever the producer writes; nothing
        /// in these types parses or checks it.
        /// </summary>
        public string CreateDate { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
    }

    /// <summary>
    /// 公司信息视图
    /// </summary>
    public class V_CompanyInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string CompanyEnName { get; set; }
        public string CompanyType { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public int? ForbidStatus { get; set; }
        /// <summary>
        /// All：查询全部
        /// </summary>
        public string FormNO { get; set; }
        public string CreateDate { get; set; }
        /// <summary>
        /// 公众号 AppId、AppSecret
        /// </summary>
        public string GzhAppid { get; set; }
        public string GzhAppKey { get; set; }
    }

    /// <summary>
    /// 公司下拉
    /// </summary>
    public class V_CompanyDropDownInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
    }

    /// <summary>
    /// 公司资料
    /// </summary>
    public class CompanyExtendModel : BaseModel
    {
        /// <summary>
        /// CompanyId is the only key this type carries; unlike the info models, it has no Id
        /// property of its own.
        /// </summary>
        public long? CompanyId { get; set; }
        public string Logo { get; set; }
        public string Introduction { get; set; }
        public string Website { get; set; }
    }

    /// <summary>
    /// 公司资料视图
    /// </summary>
    public class V_CompanyExtendModel : BaseModel
    {
        public long? CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string Logo { get; set; }
        public string Introduction { get; set; }
        public string Website { get; set; }
        public string ModifyDate { get; set; }
    }
}
