/*
 * Turns a WeChat identity into a logged-in customer. Each entry point gets an openid either
 * straight from the request (the mini-program APPOPENID) or by exchanging an OAuth code through
 * OAuth. It then looks the customer up with Find, which sees only non-forbidden customers and
 * takes the lowest FID. Depending on the entry point it binds, registers or gives up. Every
 * successful path ends in Login, which stamps the login time and type and attaches an encrypted
 * session token to the returned customer.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 微信登录：按 openid/unionid 识别客户，未注册的注册为新客户
    /// </summary>
    public static class WxLoginDALHelper
    {
        /// <summary>
        /// Adds number, openid and unionid to the shared customer columns so Find also returns the
        /// WeChat identifiers.
        /// </summary>
        private const string Fields = CustomerDALHelper.CustomerFields + ",c.FNUMBER Number,c.FOPENID OpenId,c.FUNIONID UnionId";

        /// <summary>
        /// 小程序或公众号登录：小程序用 APPOPENID；公众号用网页授权码换 openid。找不到客户时绑定到传入的客户Id或注册新客户
        /// </summary>
        public static CustomerModel WxGzhLogin(WeiXinAccessTokenModel model, UserSession userSession)
        {
            // The type string decides which openid column is matched and written (FAPPOPENID for
            // the mini-program, FOPENID otherwise) and which login type is recorded.
            bool applet = model.type == "小程序";
            string column = applet ? "FAPPOPENID" : "FOPENID";
            string openId = model.APPOPENID;
            // For the official account, both ids come from the OAuth reply using the company's
            // account app id and key. model.unionid is overwritten here, even with null.
            if (!applet)
            {
                V_CompanyInfoModel company = CommonCache.GetCompanyInfo(model.Company);
                JObject auth = OAuth(model.Code, company.GzhAppid, company.GzhAppKey);
                openId = (string)auth["openid"];
                model.unionid = (string)auth["unionid"];
            }
            if (string.IsNullOrWhiteSpace(openId))
            {
                throw new Exception("未取得微信用户标识");
            }
            // Matching order is openid in the chosen column first, then unionid, but only when one
            // is known.
            CustomerModel customer = Find(string.Format("c.{0}=@Value", column), openId) ?? (string.IsNullOrWhiteSpace(model.unionid) ? null : Find("c.FUNIONID=@Value", model.unionid));
            // With no match, the caller-supplied CustomerId is tried as the customer to bind this
            // openid to.
            long id = customer != null ? customer.Id.Value : StringHelper.ToLong(model.CustomerId);
            // A customer is registered only when nothing matched and the supplied id is not
            // positive or names no active customer.
            if (customer == null && (id <= 0 || Find("c.FID=@Value", (int)id) == null))
            {
                // Blank inputs are turned into NULL so that coalesce fills defaults: the number
                // becomes WX plus the next customer sequence value, and the name becomes a generic
                // WeChat-user label. returning FID yields the new id.
                id = Convert.ToInt64(SqlHelper.Query(@"insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL,FCOMPANY,FSALERID,FCOUNTRY,FAVATARURL,FLOGINTYPE)
                    values(coalesce(@Number,'WX'||nextval('t_bd_customer_fid_seq')),coalesce(@Name,'微信用户'),@Tel,@Company,@SaleerId,@Country,@Avatar,'微信') returning FID",
                    BaseDataDALHelper.P("@Number", NullIfBlank(model.CustomerNumber)), BaseDataDALHelper.P("@Name", NullIfBlank(model.nickName)), BaseDataDALHelper.P("@Tel", NullIfBlank(model.Tel)),
                    BaseDataDALHelper.P("@Company", StringHelper.ToLong(model.Company) > 0 ? (object)StringHelper.ToLong(model.Company) : null),
                    BaseDataDALHelper.P("@SaleerId", StringHelper.ToLong(model.SaleerId) > 0 ? (object)(int)StringHelper.ToLong(model.SaleerId) : null),
                    BaseDataDALHelper.P("@Country", model.CountryId > 0 ? (object)model.CountryId : null), BaseDataDALHelper.P("@Avatar", NullIfBlank(model.avatarUrl))).Tables[0].Rows[0][0]);
            }
            // Whichever way the id was reached, the openid is written to it. The stored unionid is
            // replaced only when a non-blank one is known.
            SqlHelper.ExecuteSQL(string.Format("update T_BD_CUSTOMER set {0}=@OpenId,FUNIONID=coalesce(@UnionId,FUNIONID) where FID=@Id", column),
                BaseDataDALHelper.P("@OpenId", openId), BaseDataDALHelper.P("@UnionId", NullIfBlank(model.unionid)), BaseDataDALHelper.P("@Id", (int)id));
            // Re-reads the customer so the returned model carries the identifiers just written.
            return Login(Find("c.FID=@Value", (int)id), applet ? "小程序" : "公众号");
        }

        /// <summary>
        /// 网页授权登录：已绑定的客户返回客户信息，否则只返回 openid
        /// </summary>
        public static CustomerModel WxLogin(WeiXinAccessTokenModel model)
        {
            // App credentials come from WxHelper for the company, and nothing is written. An
            // unbound user gets back a model holding only OpenId and UnionId, with no Token.
            Tuple<string, string> app = WxHelper.GetWxAppIdByCompany(model.Company);
            JObject auth = OAuth(model.Code, app.Item1, app.Item2);
            CustomerModel customer = Find("c.FOPENID=@Value", (string)auth["openid"]);
            return customer == null ? new CustomerModel { OpenId = (string)auth["openid"], UnionId = (string)auth["unionid"] } : Login(customer, "公众号");
        }

        /// <summary>
        /// 账户（编码或电话）密码登录并绑定公众号 openid；账户或密码不对返回 null
        /// </summary>
        public static CustomerModel BindWxGzhLogin(WeiXinAccessTokenModel model, UserSession userSession)
        {
            // The Email field is matched against either the customer number or the phone. The
            // password is compared as its MD5 string, so FPWD must hold the same hash form.
            CustomerModel customer = Find("(c.FNUMBER=@Value or c.FTEL=@Value) and c.FPWD=@Pwd", model.Email, BaseDataDALHelper.P("@Pwd", EncryDecryHelper.MD5ToString(model.Pwd)));
            if (customer == null)
            {
                return null;
            }
            string openId = model.APPOPENID;
            // Without a mini-program openid, the code is exchanged using the company's official
            // account credentials.
            if (string.IsNullOrWhiteSpace(openId))
            {
                V_CompanyInfoModel company = CommonCache.GetCompanyInfo(model.Company);
                openId = (string)OAuth(model.Code, company.GzhAppid, company.GzhAppKey)["openid"];
            }
            // Overwrites any openid already bound to this customer. The in-memory model is updated
            // as well because it was read before this update.
            SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FOPENID=@OpenId where FID=@Id", BaseDataDALHelper.P("@OpenId", openId), BaseDataDALHelper.P("@Id", (int)customer.Id));
            customer.OpenId = openId;
            return Login(customer, "公众号");
        }

        /// <summary>
        /// 按客户Id查询（含 openid、公司）；没有时为空客户
        /// </summary>
        public static CustomerModel QueryCustomerbyId(WeiXinAccessTokenModel model)
        {
            // An id that matches no active customer gives an empty model rather than null.
            return Find("c.FID=@Value", (int)StringHelper.ToLong(model.CustomerId)) ?? new CustomerModel();
        }

        /// <summary>
        /// PC 网站扫码登录：按 unionid 或 openid 找到已绑定的客户，找不到返回 null
        /// </summary>
        public static CustomerModel WxPcLogin(WeiXinAccessTokenModel model)
        {
            // Caller-supplied app id and secret take precedence over the configured WxAppID and
            // WxSecret.
            JObject auth = OAuth(model.Code, model.Appid ?? ConfigHelper.GetConfigValue("WxAppID"), model.Secret ?? ConfigHelper.GetConfigValue("WxSecret"));
            // unionid is used first when the reply carries one; otherwise the lookup falls back to
            // openid.
            CustomerModel customer = (auth["unionid"] == null ? null : Find("c.FUNIONID=@Value", (string)auth["unionid"])) ?? Find("c.FOPENID=@Value", (string)auth["openid"]);
            return customer == null ? null : Login(customer, "网站");
        }

        private static JObject OAuth(string code, string appid, string secret)
        {
            // Builds the authorization_code exchange request. Each value is URL-escaped and null
            // becomes empty; the reply is returned as a JObject.
            return WxCode.Call(string.Format("sns/oauth2/access_token?appid={0}&secret={1}&code={2}&grant_type=authorization_code",
                Uri.EscapeDataString(appid ?? ""), Uri.EscapeDataString(secret ?? ""), Uri.EscapeDataString(code ?? "")));
        }

        private static CustomerModel Find(string where, object value, params SqlParameter[] more)
        {
            // The where text is spliced into the statement, while the looked-up value is always
            // bound as @Value. Extra parameters such as @Pwd come through more, and order by FID
            // with limit 1 makes the oldest match win.
            string sql = string.Format("select {0} from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where c.FFORBIDSTATUS=0 and {1} order by c.FID limit 1", Fields, where);
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, more.Concat(new[] { BaseDataDALHelper.P("@Value", value) }).ToArray()).Tables[0]).FirstOrDefault();
        }

        private static string NullIfBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// 记录登录并签发客户令牌
        /// </summary>
        private static CustomerModel Login(CustomerModel customer, string loginType)
        {
            // Records the login first. The session then takes UserId from the customer id and
            // Company as a number, with AllCompany set to "-1" when the customer has no company.
            SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FLASTLOGINDATE=now(),FLOGINTYPE=@LoginType where FID=@Id", BaseDataDALHelper.P("@LoginType", loginType), BaseDataDALHelper.P("@Id", (int)customer.Id));
            UserSession session = new UserSession
            {
                UserId = Convert.ToInt32(customer.Id),
                UserName = customer.Name,
                LoginDate = DateTime.Now,
                LoginType = loginType,
                Company = StringHelper.ToLong(customer.Company),
                AllCompany = string.IsNullOrWhiteSpace(customer.Company) ? "-1" : customer.Company
            };
            // The token is the session JSON DES-encrypted with the external key, so whatever reads
            // it must decrypt with that same key.
            customer.Token = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(session), LoginContextEncryKey.ExternalKey);
            return customer;
        }
    }
}
