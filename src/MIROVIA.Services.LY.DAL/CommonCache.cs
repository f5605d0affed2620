using System;
using System.Configuration;
using System.Linq;
using System.Web;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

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

        /// <summary>
        /// 按编号取辅助资料
        /// </summary>
        public static SupportInfoModel GetSupportInfoBySupportInfoNumber(string number)
        {
            return ToolClass.Transformation.DataTableToList<SupportInfoModel>(ToolClass.SqlHelper.Query("select FID Id,FNUMBER Number,FNAME Name from T_BD_SUPPORTINFO where FNUMBER=@Number order by FID limit 1",
                new System.Data.SqlClient.SqlParameter("@Number", number)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 当前请求的租户与域名
        /// </summary>
        public static CompanyServerModel GetSessionCompanyServer()
        {
            Uri uri = System.Web.HttpContext.Current.Request.Url;
            return new CompanyServerModel { CompanyName = GetCompanyName(uri.ToString().ToLower()), Domain = uri.Host };
        }

        /// <summary>
        /// 按公司 FID 取公司信息
        /// </summary>
        public static V_CompanyInfoModel GetCompanyInfo(string companyId)
        {
            return ToolClass.Transformation.DataTableToList<V_CompanyInfoModel>(ToolClass.SqlHelper.Query("select FID Id,FNAME Name,FSHORTNAME ShortName from T_BD_COMPANY where FID=@Id",
                new System.Data.SqlClient.SqlParameter("@Id", companyId.ToLong())).Tables[0]).FirstOrDefault() ?? new V_CompanyInfoModel();
        }
    }
}
