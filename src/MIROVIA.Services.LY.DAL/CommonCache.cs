/*
 * Works out which tenant company a web request belongs to and points that request at the company's
 * database. It reads the host of the request URL, looks up appSettings "Company:<host>" and falls
 * back to "Company:Default". The connection string with the same name as the company is stored in
 * the request's HttpContext.Items under ConfigHelper.DBConnectionItemKey. The same host-to-company
 * lookup feeds GetSessionCompanyServer. The rest are single-query lookups on T_BD_SUPPORTINFO and
 * T_BD_COMPANY, plus a T_BD_COMPANYSERVER table that holds one test server URL per company.
 */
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
            // The host is lower-cased so the config key does not depend on how the host was typed.
            // A relative or unparsable URL gives an empty host, so the key becomes "Company:" and
            // normally falls through to the default.
            string host = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host.ToLower() : "";
            // The result is null only when neither the host key nor "Company:Default" is
            // configured.
            return ConfigHelper.GetConfigValue("Company:" + host) ?? ConfigHelper.GetConfigValue("Company:Default");
        }

        /// <summary>
        /// 为本次请求选择租户的数据库（connectionStrings 中与租户同名的连接，缺省 Default）
        /// </summary>
        public static string initCurrentLoginCompany(Uri uri)
        {
            string company = GetCompanyName(uri.ToString().ToLower());
            // A null company skips the lookup. An unknown name makes the ConnectionStrings indexer
            // return null, so conn can be null either way.
            ConnectionStringSettings conn = company == null ? null : ConfigurationManager.ConnectionStrings[company];
            // Outside a web request nothing is stored, but the company name is still returned.
            if (HttpContext.Current != null)
            {
                // A null is written on purpose, so any connection chosen earlier in the same
                // request is replaced rather than left in place.
                HttpContext.Current.Items[ConfigHelper.DBConnectionItemKey] = conn == null ? null : conn.ConnectionString;
            }
            return company;
        }

        /// <summary>
        /// 按编号取辅助资料
        /// </summary>
        public static SupportInfoModel GetSupportInfoBySupportInfoNumber(string number)
        {
            // Code is not selected, so it stays at its default. If no row matches this returns
            // null, while GetSupportInfoById returns an empty model instead.
            return ToolClass.Transformation.DataTableToList<SupportInfoModel>(ToolClass.SqlHelper.Query("select FID Id,FNUMBER Number,FNAME Name from T_BD_SUPPORTINFO where FNUMBER=@Number order by FID limit 1",
                new System.Data.SqlClient.SqlParameter("@Number", number)).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 当前请求的租户与域名
        /// </summary>
        public static CompanyServerModel GetSessionCompanyServer()
        {
            // This needs a live HttpContext, so it can only be called while a request is being
            // handled.
            Uri uri = System.Web.HttpContext.Current.Request.Url;
            // Company can be null if no company key is configured. ServerUrl is the bare host,
            // with no scheme or port.
            return new CompanyServerModel { Company = GetCompanyName(uri.ToString().ToLower()), ServerUrl = uri.Host };
        }

        /// <summary>
        /// 按公司Id、简称或名称取公司信息（含公众号配置）；没有时为空的公司信息
        /// </summary>
        public static V_CompanyInfoModel GetCompanyInfo(string company)
        {
            // The key is compared with the Id as text, the short name and the full name; if
            // several rows match, the lowest FID wins. A null company is searched as "". When
            // nothing matches, an empty model is returned so callers never get null.
            return ToolClass.Transformation.DataTableToList<V_CompanyInfoModel>(ToolClass.SqlHelper.Query(@"select FID Id,FNAME Name,FSHORTNAME ShortName,FGZHAPPID GzhAppid,FGZHAPPKEY GzhAppKey
                from T_BD_COMPANY where FID::varchar=@Key or FSHORTNAME=@Key or FNAME=@Key order by FID limit 1", new System.Data.SqlClient.SqlParameter("@Key", (object)company ?? "")).Tables[0]).FirstOrDefault()
                ?? new V_CompanyInfoModel();
        }

        /// <summary>
        /// 按 Id 取辅助资料（编号、名称、代码）
        /// </summary>
        public static SupportInfoModel GetSupportInfoById(long id)
        {
            // An unknown id gives an empty SupportInfoModel rather than null.
            return ToolClass.Transformation.DataTableToList<SupportInfoModel>(ToolClass.SqlHelper.Query("select FID Id,FNUMBER Number,FNAME Name,FCODE Code from T_BD_SUPPORTINFO where FID=@Id",
                new System.Data.SqlClient.SqlParameter("@Id", id)).Tables[0]).FirstOrDefault() ?? new SupportInfoModel();
        }

        /// <summary>
        /// 申报公司测试环境的服务器地址（同一公司覆盖），返回已申报的全部
        /// </summary>
        public static System.Collections.Generic.List<CompanyServerModel> DeclareTestEnvCompanyServer(CompanyServerModel companyAndUrl)
        {
            if (companyAndUrl == null || string.IsNullOrWhiteSpace(companyAndUrl.Company) || string.IsNullOrWhiteSpace(companyAndUrl.ServerUrl))
            {
                throw new Exception("公司与服务器地址不能为空");
            }
            // Deleting before inserting leaves exactly one row per trimmed company name, so
            // declaring a company again replaces its URL and ModifyDate.
            ToolClass.SqlHelper.ExecuteSQL(@"delete from T_BD_COMPANYSERVER where Company=@Company;
 insert into T_BD_COMPANYSERVER(Company,ServerUrl,ModifyDate) values(@Company,@ServerUrl,now());",
                new System.Data.SqlClient.SqlParameter("@Company", companyAndUrl.Company.Trim()), new System.Data.SqlClient.SqlParameter("@ServerUrl", companyAndUrl.ServerUrl.Trim()));
            // Every declared entry is returned, not just the one written, ordered by company, with
            // ModifyDate turned into a "YYYY-MM-DD HH24:MI:SS" string.
            return ToolClass.Transformation.DataTableToList<CompanyServerModel>(ToolClass.SqlHelper.Query("select Company,ServerUrl,to_char(ModifyDate,'YYYY-MM-DD HH24:MI:SS') ModifyDate from T_BD_COMPANYSERVER order by Company").Tables[0]);
        }
    }
}
