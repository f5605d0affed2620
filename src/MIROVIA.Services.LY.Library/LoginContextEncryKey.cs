namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 登录令牌加密密钥
    /// </summary>
    public static class LoginContextEncryKey
    {
        /// <summary>
        /// 员工、同行登录令牌密钥
        /// </summary>
        public const string Key = "MIROVIALYLOGIN";
        /// <summary>
        /// 外部（客户）登录令牌密钥
        /// </summary>
        public const string ExternalKey = "MIROVIALYEXTERNAL";
    }
}
