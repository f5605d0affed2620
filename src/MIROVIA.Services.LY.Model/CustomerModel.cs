namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 客户（同行）信息
    /// </summary>
    public class CustomerModel : BaseModel
    {
        public long? Id { get; set; }
        /// <summary>
        /// 客户ID
        /// </summary>
        public string CustomerId { get; set; }
        /// <summary>
        /// 客户编号
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 登录名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 密码（MD5）
        /// </summary>
        public string Pwd { get; set; }
        /// <summary>
        /// 手机号
        /// </summary>
        public string Tel { get; set; }
        public string WeiXinNo { get; set; }
        public string IsLock { get; set; }
        public int? ErrorCount { get; set; }
        public string LastLoginDate { get; set; }
        /// <summary>
        /// 登录方式；手机端为租户公司名
        /// </summary>
        public string LoginType { get; set; }
        /// <summary>
        /// 所属公司ID
        /// </summary>
        public string Company { get; set; }
        /// <summary>
        /// 所属公司ID（逗号分隔）
        /// </summary>
        public string NCompany { get; set; }
        public string CompanyName { get; set; }
        public long? Country { get; set; }
        /// <summary>
        /// 销售员
        /// </summary>
        public string SaleerName { get; set; }
        /// <summary>
        /// 会员卡名称
        /// </summary>
        public string MemberCardName { get; set; }
        /// <summary>
        /// 会员卡到期日
        /// </summary>
        public string MemberEndDate { get; set; }
        /// <summary>
        /// 第三方登录令牌（FaceBook）
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// 业务员Id
        /// </summary>
        public long? SaleerId { get; set; }
        /// 是否直发（是/否）
        /// </summary>
        public string IsDirectShip { get; set; }
        public decimal? MemberDiscount { get; set; }

        /// <summary>
        /// 校验码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 微信 openid、unionid
        /// </summary>
        public string OpenId { get; set; }
        public string UnionId { get; set; }
    }
}
