/*
 * Runs three independent read queries with no shared state: open group-buys with their
 * participants and member counts, enabled teachers, and a customer's official-account QR code. The
 * QR code is issued only after the customer id has been found in the database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 业务接口
    /// </summary>
    public static class WelmeViaDALHelper
    {
        /// <summary>
        /// 客户参与的未成团（开团中、未截团）拼团，及各团的参团客户数
        /// </summary>
        public static DataTable PingTu(string loginCompany)
        {
            // Returns one row per participant and group. MemberCount counts every participant of
            // that group and repeats on each of its rows. Only groups with status 0 whose cutoff
            // is empty or still in the future are included.
            return SqlHelper.Query(@"select g.FID GroupId,g.FGROUPNUMBER GroupNumber,c.FCUSTOMERID CustomerId,u.FNAME CustomerName,s.FNAME ShippingChannelName,
to_char(g.FCUTOFFTIME,'YYYY-MM-DD HH24:MI:SS') CutOffTime,(select count(1) from T_SAL_GROUPCUSTOMER x where x.FGROUPID=g.FID) MemberCount
from T_SAL_GROUPCUSTOMER c join T_SAL_GROUPBUYING g on g.FID=c.FGROUPID left join T_BD_CUSTOMER u on u.FID=c.FCUSTOMERID
left join T_BD_SHIPPINGCHANNELENTRY s on s.FID=g.FSHIPPINGCHANNELID
where g.FSTATUS=0 and (g.FCUTOFFTIME is null or g.FCUTOFFTIME>now()) order by g.FID,c.FID").Tables[0];
        }

        /// <summary>
        /// 老师列表（未禁用）
        /// </summary>
        public static DataTable QueryTeachs()
        {
            return SqlHelper.Query("select Id,Name,Tel,Remarks from T_BD_TEACH where ForbidStatus=0 order by Id").Tables[0];
        }

        /// <summary>
        /// 客户的公众号二维码（场景值为公司与客户）
        /// </summary>
        public static WxCodeModel GetWxQRCode(string customerId, string companyName)
        {
            // The id is compared as text, so the string matches without parsing. A null id becomes
            // "", finds nothing and throws.
            if (SqlHelper.Query("select 1 from T_BD_CUSTOMER where FID::varchar=@Id", new SqlParameter("@Id", customerId ?? "")).Tables[0].Rows.Count == 0)
            {
                throw new Exception("客户不存在");
            }
            V_CompanyInfoModel company = CommonCache.GetCompanyInfo(companyName);
            // Uses the cached company Id when present, otherwise the company name itself as the
            // scene's company part.
            return WxCode.CreateWxCode_GZH(new WxCodeModel { CompanyId = company.Id.HasValue ? company.Id.ToString() : companyName, CustomerId = customerId });
        }
    }
}
