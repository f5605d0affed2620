namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 公司信息
    /// </summary>
    public class V_CompanyInfoModel : BaseModel
    {
        public long? Id { get; set; }
        public string ShortName { get; set; }
        public string CompanyEnName { get; set; }
        /// <summary>
        /// 公司类型（总公司、分公司）
        /// </summary>
        public string CompanyType { get; set; }
    }
}
