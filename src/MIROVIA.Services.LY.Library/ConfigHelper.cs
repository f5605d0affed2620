/*
 * Reads appSettings values and picks the database connection string for the current request.
 */
using System.Configuration;
using System.Web;

namespace MIROVIA.Services.LY.Library
{
    /// <summary>
    /// 配置读取
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// 当前请求所用数据库连接在 HttpContext.Items 中的键
        /// </summary>
        public const string DBConnectionItemKey = "DBConnection";

        /// <summary>
        /// 读取 appSettings 配置
        /// </summary>
        public static string GetConfigValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 当前租户的数据库连接字符串（未选租户时为默认连接）
        /// </summary>
        public static string GetDBConnectionValue()
        {
            // The per-request value must be a string stored under DBConnectionItemKey. Outside a
            // web request, or when none is stored, the connection string named Default is used,
            // and it must exist.
            string conn = HttpContext.Current == null ? null : HttpContext.Current.Items[DBConnectionItemKey] as string;
            return conn ?? ConfigurationManager.ConnectionStrings["Default"].ConnectionString;
        }
    }
}
