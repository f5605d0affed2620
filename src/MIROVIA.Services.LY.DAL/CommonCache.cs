using System;
using System.Configuration;
using System.Web;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 租户（登录公司）缓存
    /// </summary>
    public static class CommonCache
    {
        /// <summary>
        /// 由请求地址的主机名取租户公司名（appSettings "Company:主机名"，缺省 "Company:Default"）
        /// </summary>
        public static string GetCompanyName(string url)
        {
            Uri uri;
            string host = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host.ToLower() : "";
            return ConfigHelper.GetConfigValue("Company:" + host) ?? ConfigHelper.GetConfigValue("Company:Default");
        }

        /// <summary>
        /// 为本次请求选择租户的数据库（connectionStrings 中与租户同名的连接，缺省 Default）
        /// </summary>
        public static string initCurrentLoginCompany(Uri uri)
        {
            string company = GetCompanyName(uri.ToString().ToLower());
            ConnectionStringSettings conn = company == null ? null : ConfigurationManager.ConnectionStrings[company];
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Items[ConfigHelper.DBConnectionItemKey] = conn == null ? null : conn.ConnectionString;
            }
            return company;
        }
    }
}
