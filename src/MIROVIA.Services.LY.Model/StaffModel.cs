using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 员工信息
    /// </summary>
    public class StaffModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 登录名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 密码（MD5）
        /// </summary>
        public string Pwd { get; set; }
        public string WeiXinNo { get; set; }
        /// <summary>
        /// 是否锁定：0 否，1 是
        /// </summary>
        public string IsLock { get; set; }
        /// <summary>
        /// 连续密码错误次数
        /// </summary>
        public int? ErrorCount { get; set; }
        public string LastLoginDate { get; set; }
        public string LoginType { get; set; }
        /// <summary>
        /// PDA版本号
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// 岗位名称（逗号分隔）
        /// </summary>
        public string PostName { get; set; }
        /// <summary>
        /// 查询条件：岗位编码
        /// </summary>
        public string PostNumber { get; set; }
        /// <summary>
        /// 岗位
        /// </summary>
        public List<StaffPostModel> Post { get; set; }
        /// <summary>
        /// 所属公司ID（逗号分隔）
        /// </summary>
        public string NCompany { get; set; }
        /// <summary>
        /// 所属公司名称（逗号分隔）
        /// </summary>
        public string CompanyName { get; set; }
        /// <summary>
        /// 所属国家ID（逗号分隔）
        /// </summary>
        public string Country { get; set; }
        /// <summary>
        /// 所属仓库ID
        /// </summary>
        public long? Company { get; set; }
        /// <summary>
        /// 所属仓库名称
        /// </summary>
        public string Stock { get; set; }
        public long? CreaterId { get; set; }
        public long? ModifierId { get; set; }
        public string ModifyDate { get; set; }
        /// <summary>
        /// SELF：修改本人
        /// </summary>
        public string FormNO { get; set; }
        /// <summary>
        /// My：查询本人
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 账户剩余天数
        /// </summary>
        public int RemainDate { get; set; }
        /// <summary>
        /// 批量删除的ID（逗号分隔）
        /// </summary>
        public string ids { get; set; }
    }

    /// <summary>
    /// 员工岗位
    /// </summary>
    public class StaffPostModel
    {
        public string PostNumber { get; set; }
        public string PostName { get; set; }
    }

    /// <summary>
    /// 员工登录客户小程序
    /// </summary>
    public class StaffWXForCustomerModel
    {
        public string Name { get; set; }
        public string Pwd { get; set; }
        public string WeiXinNo { get; set; }
        /// <summary>
        /// 要登录的客户ID
        /// </summary>
        public string CustomerID { get; set; }
    }

    /// <summary>
    /// 下拉选择条件（ID、名称）
    /// </summary>
    public class ConditonModel
    {
        public long? Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// 销售员所属公司
    /// </summary>
    public class StaffCompanyInfoModel : BaseModel
    {
        /// <summary>
        /// 销售员ID
        /// </summary>
        public long? StaffId { get; set; }
        public long? CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string ShortName { get; set; }
    }
}
