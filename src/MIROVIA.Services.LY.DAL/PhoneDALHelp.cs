/*
 * Handles customer sign-in and sign-up for the mobile and PC clients: password login, token
 * reissue, registration, password and profile updates, and Facebook, Line and TikTok login. Every
 * successful path ends in LoginResult, which stamps the login on T_BD_CUSTOMER, builds a
 * UserSession and returns the customer with a DES-encrypted token and the password cleared.
 * Customer rows are read through QueryCustomer, which leaves out forbidden customers and binds a
 * caller-supplied condition to a single @Value parameter. Third-party logins fetch the platform
 * user over HTTP through Call, map its id to a customer through T_BD_CUSTOMERSSO, and create and
 * bind a new customer the first time an id is seen.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 手机端客户登录与注册
    /// </summary>
    public static class PhoneDALHelp
    {
        /// <summary>
        /// 手机号（或登录名）加密码登录
        /// </summary>
        public static HttpResponseModel PhoneLogin(CustomerModel model)
        {
            // The supplied password is hashed the same way as stored ones (see Md5), so the check
            // below compares two hash strings.
            string pwd = Md5(model.Pwd);
            // A non-blank phone number takes priority; the login name is used only when the phone
            // is missing, and a null name is searched as the empty string.
            bool byTel = !string.IsNullOrWhiteSpace(model.Tel);
            // The FISLOCK condition means locked customers are not found at all, so they fail
            // exactly like an unknown account.
            CustomerModel customer = QueryCustomer(byTel ? "c.FTEL=@Value" : "c.FNAME=@Value", byTel ? model.Tel : model.Name ?? "", " and c.FISLOCK='0'");
            // The comparison ignores case, so uppercase and lowercase hex forms of the same hash
            // match; a customer with no stored password, such as one created by third-party login,
            // can never pass here.
            if (customer == null || string.IsNullOrEmpty(customer.Pwd) || string.Compare(customer.Pwd, pwd, true) != 0)
            {
                // Unknown account, locked account and wrong password all get this same message.
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "账号或密码错误！" };
            }
            // The requested login type is recorded on the customer and put in the token.
            return LoginResult(customer, model.LoginType);
        }

        /// <summary>
        /// 已登录客户免密登录：重新签发令牌
        /// </summary>
        public static HttpResponseModel PasswordFreeLogin(CustomerModel model)
        {
            // A missing Id is sent as 0; locked and forbidden customers are not found, so no new
            // token is issued for them.
            CustomerModel customer = QueryCustomer("c.FID=@Value", model.Id ?? 0, " and c.FISLOCK='0'");
            if (customer == null)
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "客户不存在或已被锁住！" };
            }
            return LoginResult(customer, model.LoginType);
        }

        /// <summary>
        /// 手机号注册，注册后即登录
        /// </summary>
        public static HttpResponseModel PhoneRegister(CustomerModel model)
        {
            // The duplicate check runs on FTEL, so each phone number can register once.
            return Register(model, "FTEL", model.Tel, "该手机号已注册！");
        }

        /// <summary>
        /// PC端账号注册，注册后即登录
        /// </summary>
        public static HttpResponseModel PhoneRegister_JBPC(CustomerModel model)
        {
            // The duplicate check runs on FNAME, so each login name can register once.
            return Register(model, "FNAME", model.Name, "该账号已注册！");
        }

        /// <summary>
        /// Shared registration: rejects a blank key or password, rejects a key already present in
        /// keyColumn, inserts the customer and logs it in at once. keyColumn is formatted into the
        /// SQL text, so callers pass a column name, not user input.
        /// </summary>
        private static HttpResponseModel Register(CustomerModel model, string keyColumn, string key, string existsMsg)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(model.Pwd))
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "请输入账号和密码！" };
            }
            // This check has no FFORBIDSTATUS condition, so a forbidden customer still occupies
            // its phone number or name.
            if (SqlHelper.Query(string.Format("select 1 from T_BD_CUSTOMER where {0}=@Key", keyColumn), new SqlParameter("@Key", key)).Tables[0].Rows.Count > 0)
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = existsMsg };
            }
            // When no name is given, the phone number becomes the customer name; the password is
            // stored hashed.
            long id = InsertCustomer(model.Name ?? model.Tel, model.Tel, Md5(model.Pwd), model.LoginType);
            // The new row is reread by its FID without the FISLOCK condition that the login paths
            // use.
            return LoginResult(QueryCustomer("c.FID=@Value", id, ""), model.LoginType);
        }

        /// <summary>
        /// 按手机号重设密码
        /// </summary>
        public static HttpResponseModel PhoneUpDate(CustomerModel model)
        {
            // A blank phone or password yields 0 without touching the database; forbidden
            // customers are not updated, and every non-forbidden customer with that phone gets the
            // new password.
            int m = string.IsNullOrWhiteSpace(model.Tel) || string.IsNullOrWhiteSpace(model.Pwd) ? 0
                : SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FPWD=@Pwd where FTEL=@Tel and FFORBIDSTATUS=0", new SqlParameter("@Pwd", Md5(model.Pwd)), new SqlParameter("@Tel", model.Tel));
            // Zero updated rows is reported as an unknown phone number, which also covers blank
            // input and forbidden customers.
            return m > 0 ? new HttpResponseModel { code = HttpResponseCode.Success, msg = "密码修改成功！" }
                : new HttpResponseModel { code = HttpResponseCode.Fail, msg = "手机号不存在！" };
        }

        /// <summary>
        /// 修改客户资料（名称、手机号、微信号，给了的才改）
        /// </summary>
        public static HttpResponseModel PhoneUpDateInfo(CustomerModel model)
        {
            // coalesce keeps a column as it is when its parameter is null, so only fields the
            // client sent are changed; an empty string is not null and does overwrite the column.
            int m = SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FNAME=coalesce(@Name,FNAME),FTEL=coalesce(@Tel,FTEL),FWEIXINNO=coalesce(@WeiXinNo,FWEIXINNO) where FID=@Id",
                new SqlParameter("@Name", (object)model.Name ?? DBNull.Value) { DbType = DbType.String }, new SqlParameter("@Tel", (object)model.Tel ?? DBNull.Value) { DbType = DbType.String },
                new SqlParameter("@WeiXinNo", (object)model.WeiXinNo ?? DBNull.Value) { DbType = DbType.String }, new SqlParameter("@Id", model.Id ?? 0));
            // An unknown Id (null is sent as 0) updates nothing and is reported as a missing
            // customer.
            return m > 0 ? new HttpResponseModel { code = HttpResponseCode.Success, msg = "修改成功！" }
                : new HttpResponseModel { code = HttpResponseCode.Fail, msg = "客户不存在！" };
        }

        /// <summary>
        /// FaceBook登录：用客户端的令牌向 FaceBook 取用户
        /// </summary>
        public static HttpResponseModel PhoneFaceBookLogin(CustomerModel model)
        {
            // The Facebook user id becomes the OpenId and the name the customer name; the client's
            // LoginType is passed through.
            return ThirdPartyLogin("FaceBook", model.LoginType, () =>
            {
                // GET to the base URL configured under FaceBookApiUrl, with the access token
                // escaped into the query string.
                JObject me = Call("FaceBookApiUrl", "me?fields=id,name&access_token=" + Uri.EscapeDataString(model.AccessToken ?? ""), null, null);
                // Missing fields give null entries rather than an exception; a null id is then
                // rejected by ThirdPartyLogin.
                return new[] { (string)me["id"], (string)me["name"] };
            });
        }

        /// <summary>
        /// Line登录：用客户端的令牌向 Line 取用户资料
        /// </summary>
        public static HttpResponseModel PhoneLineLogin(LineModel line)
        {
            // No login type is passed, so "Line" itself is stored as the login type.
            return ThirdPartyLogin("Line", null, () =>
            {
                // GET with the access token sent as a Bearer header.
                JObject profile = Call("LineApiUrl", "v2/profile", null, line.access_token);
                return new[] { (string)profile["userId"], (string)profile["displayName"] };
            });
        }

        /// <summary>
        /// TikTok登录：用令牌和 open_id 向 TikTok 取用户
        /// </summary>
        public static HttpResponseModel PhoneTikTokLogin(TikTokModel tikTok)
        {
            return ThirdPartyLogin("TikTok", null, () =>
            {
                // A non-null body makes Call send a POST with this JSON; the model's openid is
                // sent as open_id.
                JObject info = Call("TikTokApiUrl", "user/info/", JsonConvert.SerializeObject(new { tikTok.access_token, open_id = tikTok.openid, fields = new[] { "open_id", "display_name" } }), null);
                // A missing error.code also counts as failure, because a null int? is not equal to
                // 0; the error message becomes the exception text reported by ThirdPartyLogin.
                if ((int?)info.SelectToken("error.code") != 0)
                {
                    throw new Exception((string)info.SelectToken("error.message"));
                }
                return new[] { (string)info.SelectToken("data.user.open_id"), (string)info.SelectToken("data.user.display_name") };
            });
        }

        /// <summary>
        /// 第三方平台登录应用信息
        /// </summary>
        public static HttpResponseModel QuerySsoAppInfo(ThridPartySsoAppInfo ssoAppInfo)
        {
            // A null Platform is searched as the empty string.
            DataTable dt = SqlHelper.Query("select Platform,Appid,RedirectUri from T_BD_THRIDPARTYSSOAPPINFO where Platform=@Platform",
                new SqlParameter("@Platform", ssoAppInfo.Platform ?? "")).Tables[0];
            // Only the first row configured for the platform is returned.
            ThridPartySsoAppInfo info = Transformation.DataTableToList<ThridPartySsoAppInfo>(dt).FirstOrDefault();
            return info == null ? new HttpResponseModel { code = HttpResponseCode.Fail, msg = "未配置该平台！" }
                : new HttpResponseModel { code = HttpResponseCode.Success, data = info };
        }

        /// <summary>
        /// 第三方登录：取得平台用户（ID、名称），找到绑定的客户，没有则新建并绑定，然后登录
        /// </summary>
        private static HttpResponseModel ThirdPartyLogin(string platform, string loginType, Func<string[]> getUser)
        {
            // getUser yields two entries: the platform user id first, then the display name.
            string[] user;
            try
            {
                // Any exception from the HTTP call, the JSON parsing or a platform error check
                // becomes a failed response carrying its message.
                user = getUser();
            }
            catch (Exception ex)
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = platform + "登录失败：" + ex.Message };
            }
            if (string.IsNullOrWhiteSpace(user[0]))
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = platform + "登录失败：未取得用户" };
            }
            // Bindings are keyed by platform and platform user id together, so the same id on two
            // platforms maps to separate customers.
            DataTable dt = SqlHelper.Query("select CustomerId from T_BD_CUSTOMERSSO where Platform=@Platform and OpenId=@OpenId",
                new SqlParameter("@Platform", platform), new SqlParameter("@OpenId", user[0])).Tables[0];
            long id;
            if (dt.Rows.Count > 0)
            {
                // When several binding rows exist, the first one returned decides the customer.
                id = Convert.ToInt64(dt.Rows[0][0]);
            }
            else
            {
                // A new customer gets the display name, or the platform id when there is no name,
                // and no phone or password; the login type defaults to the platform name.
                id = InsertCustomer(user[1] ?? user[0], null, null, loginType ?? platform);
                // The customer row and the binding are written by two separate statements.
                SqlHelper.ExecuteSQL("insert into T_BD_CUSTOMERSSO(CustomerId,Platform,OpenId) values(@CustomerId,@Platform,@OpenId)",
                    new SqlParameter("@CustomerId", id), new SqlParameter("@Platform", platform), new SqlParameter("@OpenId", user[0]));
            }
            // A bound customer that is locked or forbidden is refused even though the platform
            // accepted the token.
            CustomerModel customer = QueryCustomer("c.FID=@Value", id, " and c.FISLOCK='0'");
            return customer == null ? new HttpResponseModel { code = HttpResponseCode.Fail, msg = "客户不存在或已被锁住！" } : LoginResult(customer, loginType ?? platform);
        }

        /// <summary>
        /// 请求第三方平台（基地址取自配置），返回 JSON
        /// </summary>
        private static JObject Call(string configKey, string path, string jsonBody, string bearer)
        {
            // The configured base URL loses any trailing slash and one slash is added, so path
            // should not start with a slash.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigHelper.GetConfigValue(configKey).TrimEnd('/') + "/" + path);
            // The body decides the method: null means GET, anything else POST.
            request.Method = jsonBody == null ? "GET" : "POST";
            if (bearer != null)
            {
                request.Headers["Authorization"] = "Bearer " + bearer;
            }
            if (jsonBody != null)
            {
                byte[] bs = Encoding.UTF8.GetBytes(jsonBody);
                request.ContentType = "application/json;charset=utf-8";
                // The body has to be written before GetResponse sends the request.
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bs, 0, bs.Length);
                }
            }
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // A reply that is not a JSON object makes JObject.Parse throw, which the
                    // caller reports as a failed login.
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // For HTTP error statuses the platform's response body becomes the exception
                // message shown to the client; failures with no response, such as connection
                // errors, propagate unchanged.
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                {
                    throw new Exception(reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Returns null unchanged and any 32-character string as given, treating it as already
        /// hashed; every other string goes through MD5ToString.
        /// </summary>
        private static string Md5(string pwd)
        {
            return pwd == null || pwd.Length == 32 ? pwd : EncryDecryHelper.MD5ToString(pwd);
        }

        private static CustomerModel QueryCustomer(string where, object value, string more)
        {
            string sql = string.Format("select {0},c.FPWD Pwd from T_BD_CUSTOMER c left join T_BD_STAFF s on c.FSALERID=s.FID where c.FFORBIDSTATUS=0 and {1}{2}",
                CustomerDALHelper.CustomerFields, where, more);
            return Transformation.DataTableToList<CustomerModel>(SqlHelper.Query(sql, new SqlParameter("@Value", value)).Tables[0]).FirstOrDefault();
        }

        private static long InsertCustomer(string name, string tel, string pwd, string loginType)
        {
            // "returning FID" hands back the generated key from the same statement; tel and pwd
            // may be null, as third-party sign-up passes.
            return Convert.ToInt64(SqlHelper.Query("insert into T_BD_CUSTOMER(FNAME,FTEL,FPWD,FLOGINTYPE) values(@Name,@Tel,@Pwd,@LoginType) returning FID",
                new SqlParameter("@Name", name), new SqlParameter("@Tel", (object)tel ?? DBNull.Value) { DbType = DbType.String },
                new SqlParameter("@Pwd", (object)pwd ?? DBNull.Value) { DbType = DbType.String }, new SqlParameter("@LoginType", loginType)).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 登录成功：记录登录，签发客户令牌，返回客户信息（含令牌）
        /// </summary>
        private static HttpResponseModel LoginResult(CustomerModel customer, string loginType)
        {
            // Each successful login resets FERRORCOUNT and the last-login time; a null loginType
            // keeps the previous one.
            SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FLASTLOGINDATE=now(),FERRORCOUNT=0,FLOGINTYPE=coalesce(@LoginType,FLOGINTYPE) where FID=@Id",
                new SqlParameter("@LoginType", (object)loginType ?? DBNull.Value) { DbType = DbType.String }, new SqlParameter("@Id", customer.Id));
            // Company holds a numeric string; a blank value gives Company 0 and AllCompany "-1".
            long company = string.IsNullOrWhiteSpace(customer.Company) ? 0 : Convert.ToInt64(customer.Company);
            // The customer Id is narrowed to Int32 for the session.
            UserSession session = new UserSession
            {
                UserId = Convert.ToInt32(customer.Id),
                UserName = customer.Name,
                LoginDate = DateTime.Now,
                LoginType = loginType,
                Company = company,
                AllCompany = string.IsNullOrWhiteSpace(customer.Company) ? "-1" : customer.Company
            };
            // The hash is cleared before the model goes back to the client.
            customer.Pwd = null;
            // The token is the session serialized to JSON and DES-encrypted with the external key,
            // so reading it back needs that same key.
            customer.Token = EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(session), LoginContextEncryKey.ExternalKey);
            return new HttpResponseModel { code = HttpResponseCode.Success, msg = "登录成功！", data = customer };
        }
    }
}
