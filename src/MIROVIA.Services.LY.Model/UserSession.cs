/*
 * Holds the identity and scope of a logged-in user: user, stock, one company and country, the
 * comma-joined lists of all of them, the tenant company, the remaining days and the language.
 * Nothing here parses those lists or checks that Company appears in AllCompany.
 */
using System;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 登录用户信息
    /// </summary>
    public class UserSession
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public DateTime LoginDate { get; set; }
        public string LoginType { get; set; }
        public int StockId { get; set; }
        public string Stock { get; set; }
        /// <summary>
        /// Company and Country are nullable, but UserId, StockId and RemainDate are plain ints, so
        /// a missing stock reads as 0 rather than null.
        /// </summary>
        public long? Company { get; set; }
        public string PostName { get; set; }
        public long? Country { get; set; }
        /// <summary>
        /// 所有公司（逗号分隔）
        /// </summary>
        public string AllCompany { get; set; }
        /// <summary>
        /// 所有国家（逗号分隔）
        /// </summary>
        public string AllCountry { get; set; }
        /// <summary>
        /// 登录的租户公司
        /// </summary>
        public string LoginCompany { get; set; }
        /// <summary>
        /// 剩余天数
        /// </summary>
        public int RemainDate { get; set; }
        public string LanguageNumber { get; set; }
    }
}
