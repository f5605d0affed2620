/*
 * Serves the Web API endpoints for WeChat login, mini-program and official-account codes, JS-SDK
 * configuration, payment order creation and payment callbacks, plus the WeChat server message
 * endpoint. Most actions read a bound model or a URL-encoded JSON body, check the session token
 * through CommonFunctionHelper, and delegate to DAL helpers such as WxCode, WxLoginDALHelper and
 * HLBwxpayDALHelper. Results go back in an HttpResponseModel that starts as Fail and is set to
 * Success only on the happy path. Both payment callbacks decode the notice, settle the matching
 * receipt in processPayCompletedEvent, and then update the waybill fee derived from the order
 * number. The static appsettings values and Token are shared by every request, and Token feeds the
 * signature check used by both WxAction handlers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Xml;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Result;
using MIROVIA.Services.LY.Model.WxYsCallback;
using Npgsql;
using static MIROVIA.Services.LY.DAL.WxSign_DGJHelper;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 微信支付
    /// </summary>
    public class WxPayController : ApiController
    {
        #region 参数
        /// <summary>
        /// logger traces requests and errors. loggerWeChat receives a second copy of callback
        /// results and the AES request payloads.
        /// </summary>
        private log4net.ILog logger = log4net.LogManager.GetLogger("logger");
        private log4net.ILog loggerWeChat = log4net.LogManager.GetLogger("loggerWeChat");

        /// <summary>
        /// Read once when the class is first used. A missing appsetting becomes an empty string
        /// rather than null. These credentials are used for mini-program tokens in login, QR codes
        /// and WxLogin.
        /// </summary>
        private static string WxAppID = ConfigurationManager.AppSettings["WxAppID"] == null ? "" : ConfigurationManager.AppSettings["WxAppID"].ToString();
        private static string WxSecret = ConfigurationManager.AppSettings["WxSecret"] == null ? "" : ConfigurationManager.AppSettings["WxSecret"].ToString();

        /// <summary>
        /// Shared secret that CheckWxSignature mixes into the hash. It must equal the token
        /// configured for the server URL on the WeChat side, or every signature check fails.
        /// </summary>
        private static string Token = "111";

        /// <summary>
        /// Top-level property names that MaskSecrets blanks. JObject lookup is case-sensitive, so
        /// both spellings of the access token are listed.
        /// </summary>
        private static readonly string[] SensitiveLogFields = { "Secret", "access_token", "Access_token", "Pwd", "Token" };
        #endregion

        /// <summary>
        /// 序列化日志对象并隐藏敏感字段
        /// </summary>
        private static string MaskSecrets(object model)
        {
            // Converts the model to a JObject and replaces only top-level properties named in
            // SensitiveLogFields with ***. Nested objects are left unchanged. A null model logs as
            // the literal text null.
            if (model == null) return "null";
            var json = Newtonsoft.Json.Linq.JObject.FromObject(model);
            foreach (var field in SensitiveLogFields)
            {
                // Only keys already present are overwritten, so a model without a Pwd property
                // gains no Pwd entry.
                if (json[field] != null) json[field] = "***";
            }
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 校验微信服务器签名
        /// </summary>
        private static bool CheckWxSignature(HttpRequest request)
        {
            // Performs the WeChat server check. The token, timestamp and nonce are sorted
            // ordinally, concatenated, hashed with SHA-1, and the hex digest is compared with the
            // signature parameter ignoring case. A missing timestamp or nonce becomes an empty
            // string, so the hash is still computed and simply fails to match.
            var parts = new[] { Token, request["timestamp"] ?? "", request["nonce"] ?? "" };
            // Ordinal sorting compares raw character codes. A culture-aware sort could order these
            // values differently and produce a different hash.
            Array.Sort(parts, StringComparer.Ordinal);
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(parts)));
                // BitConverter yields text such as AB-01-..., and removing the dashes leaves the
                // 40-character hex form that is compared with the signature.
                var sign = BitConverter.ToString(hash).Replace("-", "");
                return string.Equals(sign, request["signature"], StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Exchanges the mini-program code for the user's phone data through WxCode. The result is
        /// returned directly, without a session check or an HttpResponseModel envelope.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetCode(WeiXinAccessTokenModel wxAccessTokenModel) {
          phoneEntity wxAccessTokenModel1=  WxCode.XiaoChengXvGetPhone(wxAccessTokenModel.Code);
            return Json(wxAccessTokenModel1);
        }
        /// <summary>
        /// 获取小程序二维码
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetAppletCode()
        {
            // Returns a base64 image. For type 获取H5二维码 it is a locally drawn QR code of the
            // supplied url; otherwise it is an unlimited mini-program code fetched from WeChat,
            // whose scene identifies the customer. The caller must hold a valid internal or
            // external session.
            var httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            // The body is read synchronously through .Result and URL-decoded before Transformation
            // parses it into Conditions.
            var dataPost = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var Cons = Transformation.ToObject<MIROVIA.Services.LY.DAL.ToolClass.Conditions>(dataPost);
            // UrlDecode turns an encoded plus in the token into a space. Both the space and any
            // literal plus are rewritten as %2B, so the token reaches the session lookup in that
            // form.
            Cons.Token = Cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
            // The external-session check runs only when the internal one fails; a success on
            // either fills user.
            if (!CommonFunctionHelper.ValidSession(Cons.Token, ref user))
            {
                if (!CommonFunctionHelper.ExternalValidSession(Cons.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
            }
            // tjdsz提交的数组 is turned into JSON and then into a DataTable, and only its first row is
            // used. An empty array has no row 0, so the line below throws.
            var dt = Transformation.ToTable(Transformation.ToJson1(Cons.tjdsz提交的数组));
            var dr = dt.Rows[0];
            var payModel = new WxPayModel();
            payModel.timeStamp = WxPayApi.GenerateTimeStamp();
            payModel.nonceStr = WxPayApi.GenerateNonceStr();
            //根据客户公司获取公众号appid
            var Company = new V_CompanyInfoModel();
            string CustomerId = "";
            Company = CommonCache.GetCompanyInfo(user.Company.ToString());
            // Chooses the scene value. An explicit CustomerId column wins; otherwise type index
            // yields userid plus the session user id, so user 42 gives userid42. With neither, the
            // scene is empty.
            if (dt.Columns.Contains("CustomerId"))
                CustomerId = dr["CustomerId"].ToString();
            else if (dt.Columns.Contains("type") && dr["type"].ToString() == "index")
                CustomerId = "userid" + user.UserId.ToString();
            string base64 = "";
            //生成邀请码
            if (Cons.type == "获取H5二维码")
            {
                // This path builds the QR code locally from the row's url column, so no WeChat
                // call or access token is involved.
                var qrCodeImage = QRCodeHelper.CreateQRCode(dt.Rows[0]["url"].ToString(), 800, 5);
                base64 = Flow.ImgToBase64String(qrCodeImage);
            }
            else
            {
                payModel.appId = Company.GzhAppid;
                // The access token comes from the appsettings AppID and secret, not from the
                // company's official-account settings.
                string atoken = WxCode.GetAccessToken(WxAppID, WxSecret);
                string url = "https://api.weixin.qq.com/wxa/getwxacodeunlimit?access_token=" + atoken;

                HttpWebRequest request = HttpWebRequest.Create(url) as HttpWebRequest;

                request.Method = "POST";
                request.ContentType = "application/json;charset=UTF-8";
                // The JSON body is built by string concatenation. scene carries CustomerId and
                // page is fixed to pages/index/index, so scanning the code opens the home page
                // with that scene.
                string options = "{\"scene\":\"" + CustomerId + "\",\"page\":\"pages/index/index\"}";
                logger.Info("获取邀请码options===" + options);
                byte[] payload = System.Text.Encoding.UTF8.GetBytes(options);
                // ContentLength must be the UTF-8 byte count rather than the character count, or
                // the request body would be cut off or padded.
                request.ContentLength = payload.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(payload, 0, payload.Length);
                requestStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                List<byte> bytes = new List<byte>();

                // Reads the response one byte at a time until ReadByte returns -1. The whole image
                // is held in memory before base64 encoding.
                int temp = stream.ReadByte();
                while (temp != -1)
                {
                    bytes.Add((byte)temp);
                    temp = stream.ReadByte();
                }

                byte[] buffer = bytes.ToArray();
                base64 = Convert.ToBase64String(buffer);
            }

            httpResponse.code = HttpResponseCode.Success;
            httpResponse.data = base64;
            return Json(httpResponse);
        }
        /// <summary>
        /// 微信小程序登录
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WxXiaoChengXvLogin()
        {
            // Handles mini-program login or registration. It resolves the openid and unionid for
            // the posted code through WeiXinAuthorize and copies optional profile and referral
            // fields from the first row. It then passes the model to WxLoginDALHelper.WxGzhLogin
            // and returns that customer with the unionid attached. Any exception becomes a Fail
            // response carrying the message, plus an error-log entry.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                var dataPost = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                var Cons = Transformation.ToObject<MIROVIA.Services.LY.DAL.ToolClass.Conditions>(dataPost);
                WeiXinAccessTokenModel weiXinAccessTokenModel = new WeiXinAccessTokenModel();
                // As in GetAppletCode, the parameters come from the first row of the submitted
                // array, and an empty array throws into the catch block.
                var dt = Transformation.ToTable(Transformation.ToJson1(Cons.tjdsz提交的数组));
                var dr = dt.Rows[0];
                logger.Info("接收参数" + StringUtils.JsonToString(dr));
                weiXinAccessTokenModel.Appid = WxAppID;
                weiXinAccessTokenModel.Secret = WxSecret;
                // A fresh access token is fetched on every call and passed into WeiXinAuthorize
                // together with the code.
                weiXinAccessTokenModel.access_token = WxCode.GetAccessToken(WxAppID, WxSecret);
                var wxAuth = new WeiXinAuthorize(dr["Code"].ToString(), "", weiXinAccessTokenModel.Appid,
                        weiXinAccessTokenModel.Secret, weiXinAccessTokenModel.access_token);
                // The login company is derived from the lowercase request URL through CommonCache.
                // Company below comes from the posted row, and both reach WxGzhLogin.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                weiXinAccessTokenModel.type = "小程序";
                weiXinAccessTokenModel.APPOPENID = wxAuth.openId;
                weiXinAccessTokenModel.Company = dr["Company"].ToString();
                weiXinAccessTokenModel.unionid = wxAuth.unionid;

                // avatarUrl and userName travel together. When avatarUrl is present, userName is
                // read too, and a row without a userName column throws into the catch block.
                if (dt.Columns.Contains("avatarUrl"))
                {
                    weiXinAccessTokenModel.avatarUrl = dr["avatarUrl"].ToString();
                    weiXinAccessTokenModel.nickName = dr["userName"].ToString();
                }
                if (dt.Columns.Contains("CustomerId"))
                {
                    // A DBNull cell yields an empty string. The trimmed text is accepted only when
                    // it is non-empty and all digits: " 1024 " is kept as 1024, while "12a" or ""
                    // leave CustomerId unset. char.IsDigit also accepts other Unicode decimal
                    // digits, such as full-width ones.
                    var cusIdRaw = dr["CustomerId"]?.ToString()?.Trim();

                    // 校验：必须是纯数字（且非空）
                    if (!string.IsNullOrEmpty(cusIdRaw) && cusIdRaw.All(char.IsDigit))
                    {
                        weiXinAccessTokenModel.CustomerId = cusIdRaw;
                    }
                }
                if (dt.Columns.Contains("SaleerId"))
                    weiXinAccessTokenModel.SaleerId = dr["SaleerId"].ToString();
                if (dt.Columns.Contains("CountryId"))
                    weiXinAccessTokenModel.CountryId = StringHelper.ToLong(dr["CountryId"]);
                if (dt.Columns.Contains("Tel"))
                    weiXinAccessTokenModel.Tel = dr["Tel"].ToString();
                if (dt.Columns.Contains("CustomerNumber"))
                    weiXinAccessTokenModel.CustomerNumber = dr["CustomerNumber"].ToString();
                if (dt.Columns.Contains("Email"))
                    weiXinAccessTokenModel.Email = dr["Email"].ToString();

                // Logged through MaskSecrets, so Secret and access_token appear as ***.
                logger.Info("参数" + MaskSecrets(weiXinAccessTokenModel));
                CustomerModel customer = WxLoginDALHelper.WxGzhLogin(weiXinAccessTokenModel, user);
                // UnionId is set from the authorization result after the DAL call, replacing
                // whatever value the returned customer held.
                customer.UnionId = wxAuth.unionid;
                httpResponse.data = customer;
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.msg = "操作成功！";
            }
            catch (Exception ex)
            {
                logger.Info("微信登录/注册失败：" + ex.Message);
                httpResponse.msg = string.Format("操作失败：{0}！", ex.Message);
                // The failure is recorded under ErrorLogType.AddShoppingCart with the full
                // exception text from GetExceptionMessage.
                CommonController.WriteErroLog(user, ErrorLogType.AddShoppingCart, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 测试
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult test()
        {
            // Uses a fixed sample request, company 21 and customer 15277, and returns the raw
            // result of WxCode.CreateWxCode_GZH without an envelope.
            WxCodeModel wxCodeModel = new WxCodeModel();
            wxCodeModel.CompanyId = "21";
            wxCodeModel.CustomerId = "15277";
            return Json(WxCode.CreateWxCode_GZH(wxCodeModel));
        }
        #region 微信登录
        /// <summary>
        /// 微信登录
        /// user：页面完成微信授权，返后回微信用户基本信息，通过该方法进行订单夸平台客户识别
        /// </summary>
        /// <param name="weiXinAccessTokenModel"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("HideApi")]
        [SwaggerConfig.HiddenApi]
        public IHttpActionResult WxLogin(WeiXinAccessTokenModel weiXinAccessTokenModel)
        {
            // Accepts the request only when access_token equals the MD5 of Code, nickName and a
            // fixed suffix. That field is then replaced with a real WeChat access token before
            // WxLoginDALHelper.WxLogin runs. Success requires the returned customer to carry an
            // OpenId; otherwise the envelope stays Fail, with a message only on a hash mismatch.
            CustomerModel customer = new CustomerModel();
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            // A null Code or nickName concatenates as an empty string, so the hash is still
            // computed.
            String token = weiXinAccessTokenModel.Code + weiXinAccessTokenModel.nickName + "SALT_PLACEHOLDER";
            var checkToken = EncryDecryHelper.GetMd5FromString(token);
            if (checkToken != weiXinAccessTokenModel.access_token)
            {
                httpResponse.msg = "非法请求！";
                logger.Error(Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse));
            }
            else
            {
                // From here on, access_token no longer holds the client's check value; the DAL
                // call receives the server token instead.
                weiXinAccessTokenModel.access_token = WxCode.GetAccessToken(WxAppID, WxSecret);
                customer = WxLoginDALHelper.WxLogin(weiXinAccessTokenModel);
                if (!string.IsNullOrWhiteSpace(customer.OpenId))
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "登录授权成功！";
                    httpResponse.data = customer;
                    logger.Error(MaskSecrets(weiXinAccessTokenModel) + Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse));
                }
            }
            // Runs for every outcome, logging the masked model at Error level.
            logger.Error(MaskSecrets(weiXinAccessTokenModel));
            return Json(httpResponse);
        }
        #endregion
        /// <summary>
        /// 生成小程序推广码
        /// </summary>
        /// <param name="wxCodeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CreateWxCode(WxCodeModel wxCodeModel)
        {
            // Delegates to WxCode.CreateWxCode. A null result maps to a Fail message, and an
            // exception maps to a Fail message that includes its text.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            try
            {
                WxCodeModel wxCode = WxCode.CreateWxCode(wxCodeModel);
                string uid = wxCodeModel.UserId;
                if (wxCode != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "小程序链接生成成功！";
                    httpResponse.data = wxCode;
                }
                else
                {
                    httpResponse.msg = "小程序链接生成失败！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("生成小程序推广码失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }
        /// <summary>
        /// 生成公众号推广二维码
        /// </summary>
        /// <param name="wxCodeModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CreateWxCode_GZH(WxCodeModel wxCodeModel)
        {
            // Same flow as CreateWxCode, but through WxCode.CreateWxCode_GZH for an
            // official-account code.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            try
            {
                WxCodeModel wxCode = WxCode.CreateWxCode_GZH(wxCodeModel);
                string uid = wxCodeModel.UserId;
                if (wxCode != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "公众号链接生成成功！";
                    httpResponse.data = wxCode;
                }
                else
                {
                    httpResponse.msg = "公众号链接生成失败！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("生成公众号二维码失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }
        /// <summary>
        /// 微信公众号支付
        /// </summary>
        /// <param name="wxPayModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WxPayment(WxPayModel wxPayModel)
        {
            // Handles official-account payment. It forces trade_type to JSAPI, scales total_fee by
            // Coefficient and passes the model to GetPayUrl. Exceptions from GetPayUrl, such as a
            // rejected unified order, are not caught here.
            int Coefficient = 100;
            object mch_id = "";//商户号
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            wxPayModel.trade_type = "JSAPI";

            // Multiplying by Coefficient expresses the amount in hundredths for the unified order,
            // so an amount of 12 becomes 1200.
            wxPayModel.total_fee = Convert.ToInt32(wxPayModel.total_fee * Coefficient);


            WxPayModel payUrl = GetPayUrl(wxPayModel);
            if (payUrl != null)
            {
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.msg = "付款链接生成成功！";
                httpResponse.data = payUrl;
            }
            else
            {
                httpResponse.msg = "付款链接生成失败！";
            }
            return Json(httpResponse);
        }
        #region 获取预支付链接
        /// <summary>
        /// 获取预支付链接(这里是静态接口)
        /// </summary>
        public string GetPrePayUrl(string productId)
        {
            WxPayData data = new WxPayData();
            data.SetValue("appid", WxPayConfig.GetConfig().GetAppID());//公众账号ID
            data.SetValue("mch_id", WxPayConfig.GetConfig().GetMchID());//商户号
            data.SetValue("time_stamp", WxPayApi.GenerateTimeStamp());//时间戳
            data.SetValue("nonce_str", WxPayApi.GenerateNonceStr());//随机字符串
            data.SetValue("product_id", productId);//商品ID
            // sign is set last because MakeSign covers only the values present when it runs.
            data.SetValue("sign", data.MakeSign());//签名

            string str = ToUrlParams(data.GetValues());
            string url = "weixin://wxpay/bizpayurl?" + str;
            return url;
        }
        /// <summary>
        /// 拼接带参数的URL
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        private string ToUrlParams(SortedDictionary<string, object> map)
        {
            // SortedDictionary enumerates keys in ascending order, so {appid:a, sign:s} gives
            // appid=a&sign=s. Values are appended without URL encoding.
            string buff = "";
            foreach (KeyValuePair<string, object> pair in map)
            {
                buff += pair.Key + "=" + pair.Value + "&";
            }
            // Trim removes the trailing separator left by the loop. An empty map yields an empty
            // string.
            buff = buff.Trim('&');
            return buff;
        }
        #endregion
        #region 获取支付链接（开发过程中使用新生成的支付链接）
        /// <summary>
        /// 获取支付链接（开发过程中使用新生成的支付链接）
        /// </summary>
        /// <returns></returns>
        public WxPayModel GetPayUrl(WxPayModel wxPayModel)
        {
            // Creates a unified order through WxPayApi and shapes the reply. NATIVE orders get
            // code_url and out_trade_no; JSAPI orders get the prepay package plus a second MD5
            // signature for the front-end payment call. A return_code other than SUCCESS throws
            // with return_msg.
            WxPayModel result = new WxPayModel();
            // The yyyyMMddHHmmss suffix makes each call a new out_trade_no, so product 123 becomes
            // 123 followed by 14 digits. Two calls for the same product within one second produce
            // the same number.
            result.product_id = wxPayModel.product_id.ToString() + DateTime.Now.ToString("yyyyMMddHHmmss"); //订单ID 必须唯一（如果订单唯一可以使用运单ID）
            WxPayData data = new WxPayData();
            data.SetValue("body", "示例货运");//商品简述
            data.SetValue("attach", "示例货运");//附加数据
            data.SetValue("out_trade_no", result.product_id);//商户订单号
            data.SetValue("total_fee", wxPayModel.total_fee.ToString());//金额
            data.SetValue("time_start", DateTime.Now.ToString("yyyyMMddHHmmss"));//交易起始时间
            // The order expires ten minutes after creation.
            data.SetValue("time_expire", DateTime.Now.AddMinutes(10).ToString("yyyyMMddHHmmss"));//交易结束时间
            data.SetValue("goods_tag", "示例货运");//商品标记
            data.SetValue("trade_type", wxPayModel.trade_type);//交易类型
            // A null openId is sent as an empty string.
            data.SetValue("openid", wxPayModel.openId != null ? wxPayModel.openId : "");//由网站生成 经跳转回来
            data.SetValue("product_id", result.product_id);

            var orderResult = WxPayApi.UnifiedOrder(data, 6);
            if (orderResult.GetValue("return_code").ToString() == "SUCCESS")
            {
                if (data.GetValue("trade_type").ToString() == "NATIVE")
                {
                    result.code_url = orderResult.GetValue("code_url").ToString();//获取URL成功
                    result.out_trade_no = data.GetValue("out_trade_no").ToString();
                }
                if (data.GetValue("trade_type").ToString() == "JSAPI")
                {
                    result.package = "prepay_id=" + orderResult.GetValue("prepay_id").ToString();
                    result.signType = "MD5";
                    // The client signature gets its own new timestamp and nonce, separate from
                    // those of the order request.
                    result.timeStamp = WxPayApi.GenerateTimeStamp();
                    result.nonceStr = WxPayApi.GenerateNonceStr();
                    WxPayData data_ = new WxPayData();
                    // The client-side signature uses GetAppID_X, and its keys use the camel-case
                    // names appId, nonceStr, package, signType and timeStamp for the front-end
                    // payment call.
                    data_.SetValue("appId", WxPayConfig.GetConfig().GetAppID_X());
                    data_.SetValue("nonceStr", result.nonceStr);
                    data_.SetValue("package", result.package);
                    data_.SetValue("signType", result.signType);
                    data_.SetValue("timeStamp", result.timeStamp);
                    result.paySign = data_.MakeSign();
                }
            }
            else
            {
                throw new Exception(orderResult.GetValue("return_msg").ToString());
            }
            return result;
        }
        #endregion

        #region 支付API接口
        /// <summary>
        /// 获取公众号配置信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetWXInfo()
        {
            // Produces the JS-SDK configuration for an official-account page. It fetches the
            // company's access token and jsapi ticket, then signs the ticket, nonce, timestamp and
            // page url with SHA-1 into paySign. Session handling mirrors GetAppletCode.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            var dataPost = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var Cons = Transformation.ToObject<MIROVIA.Services.LY.DAL.ToolClass.Conditions>(dataPost);
            Cons.Token = Cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(Cons.Token, ref user))
            {
                if (!CommonFunctionHelper.ExternalValidSession(Cons.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
            }
            var dt = Transformation.ToTable(Transformation.ToJson1(Cons.tjdsz提交的数组));
            var dr = dt.Rows[0];
            WxPayModel payModel = new WxPayModel();
            payModel.timeStamp = WxPayApi.GenerateTimeStamp();
            payModel.nonceStr = WxPayApi.GenerateNonceStr();

            // The company here comes from the posted row, not from the session user.
            var Company = CommonCache.GetCompanyInfo(dr["Company"].ToString());
            payModel.appId = Company.GzhAppid;
            payModel.url = dr["url"].ToString();
            payModel.FGROUPNUMBER = dr["FGROUPNUMBER"].ToString();
            payModel.TZ = dr["TZ"].ToString();
            payModel.imgUrl = dr["imgUrl"].ToString();
            var atoken = WxCode.GetGzhAccessToken(payModel.appId, Company.GzhAppKey);
            var ticket = WxCode.GetTicket(atoken.Access_token, "jsapi");
            // Field names must stay lowercase and in this order, and url must be the exact page
            // address the browser is on, or the front end rejects the signature.
            var sha1Str = "jsapi_ticket=" + ticket.ticket + "&noncestr=" + payModel.nonceStr + "&timestamp=" + payModel.timeStamp + "&url=" + dr["url"].ToString();
            var sha1 = WxCode.Sha1(sha1Str);
            payModel.paySign = sha1;
            // The access-token object is masked; the ticket and the signing string are logged in
            // full.
            logger.Info(MaskSecrets(atoken) + "||ticket:" + Newtonsoft.Json.JsonConvert.SerializeObject(ticket) + "||sha1Str:" + sha1Str + "||wxpay:" + Newtonsoft.Json.JsonConvert.SerializeObject(payModel));
            httpResponse.code = HttpResponseCode.Success;
            httpResponse.data = payModel;
            return Json(httpResponse);
        }
        /// <summary>
        /// 获取支付结果
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult getPayResult(WxPayModel wxpaymodel)
        {
            // Queries WeChat for an order by transaction_id when one is given, otherwise by
            // out_trade_no. Success is reported only when result_code is SUCCESS, and the whole
            // WxPayData result is then returned as data.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            WxPayData data = new WxPayData();
            if (!string.IsNullOrEmpty(wxpaymodel.transaction_id))
            {
                data.SetValue("transaction_id", wxpaymodel.transaction_id);//微信订单号
            }
            else
            {
                data.SetValue("out_trade_no", wxpaymodel.out_trade_no);//商户订单号
            }
            WxPayData result = WxPayApi.OrderQuery(data, 6);
            string resultcode = result.GetValue("result_code").ToString();

            if (resultcode == "SUCCESS")
            {
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = result;
            }

            return Json(httpResponse);
        }
        #endregion

        [HttpPost]
        public IHttpActionResult WxPayAppPayPublic(WxPayModel wxPayModel)
        {
            // Creates an HLB official-account payment order. Only the external session is
            // accepted, and CustomerId is replaced with the session's UserId before
            // HLBwxpayDALHelper.WxPayAppPayPublic runs.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                wxPayModel.CustomerId = user.UserId;
                var name = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var model = HLBwxpayDALHelper.WxPayAppPayPublic(wxPayModel);
                if (model != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = model;
                    httpResponse.msg = "合利宝公众号支付订单生成成功！";
                }
                else
                {
                    httpResponse.msg = "合利宝公众号支付订单生成失败！";
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(user, ErrorLogType.WxPayAPPLET, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponse.msg = ex.Message;
            }
            return Json(httpResponse);
        }
        [HttpPost]
        public IHttpActionResult WxPayScan(WxPayModel wxPayModel) {

            // Creates a scan-to-pay order through HLBwxpayDALHelper.WxPayScan. Either session type
            // is accepted; the external check runs first and short-circuits, so ValidSession is
            // consulted only when it fails.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user) && !CommonFunctionHelper.ValidSession(wxPayModel.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The external check is repeated to decide where CustomerId comes from. An
                // internal session keeps the posted CustomerId, while an external one is replaced
                // by the session's UserId.
                if (CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user))
                    wxPayModel.CustomerId = user.UserId;
                var model = HLBwxpayDALHelper.WxPayScan(wxPayModel);
                if (model != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = model;
                    httpResponse.msg = "合利宝微信扫码支付订单生成成功！";
                }
                else
                {
                    httpResponse.msg = "合利宝微信扫码支付订单生成失败！";
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(user, ErrorLogType.WxPayAPPLET, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponse.msg = ex.Message;
            }
            return Json(httpResponse);
        }

        [HttpPost]
        public IHttpActionResult AliPayScan(WxPayModel wxPayModel)
        {

            // Same flow as WxPayScan, but through HLBwxpayDALHelper.AliPayScan, with failures
            // logged under ErrorLogType.AliPayScan.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user) && !CommonFunctionHelper.ValidSession(wxPayModel.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                if (CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user))
                    wxPayModel.CustomerId = user.UserId;
                var model = HLBwxpayDALHelper.AliPayScan(wxPayModel);
                if (model != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = model;
                    httpResponse.msg = "合利宝-AliPay支付订单生成成功！";
                }
                else
                {
                    httpResponse.msg = "合利宝-AliPay支付订单生成失败！";
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(user, ErrorLogType.AliPayScan, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponse.code = HttpResponseCode.Fail;

                httpResponse.msg = ex.Message;
            }
            return Json(httpResponse);
        }

        [HttpPost]
        public IHttpActionResult AppletPay(WxPayModel wxPayModel)
        {
            // Handles mini-program payment through HLBwxpayDALHelper.AppletPay, using the same
            // session and CustomerId rules as WxPayScan. The model is logged after CustomerId is
            // settled.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user) && !CommonFunctionHelper.ValidSession(wxPayModel.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                if (CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user))
                    wxPayModel.CustomerId = user.UserId;
                logger.Info("AppletPay,传入参数：" + StringUtils.JsonToString(wxPayModel));
                var model = HLBwxpayDALHelper.AppletPay(wxPayModel);
                if (model != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = model;
                    httpResponse.msg = "合利宝微信调起成功！";
                }
                else
                {
                    httpResponse.msg = "合利宝微信调起失败！";
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(user, ErrorLogType.WxPayAPPLET, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponse.msg = ex.Message;
            }
            return Json(httpResponse);
        }
        /// <summary>
        /// 微信原生支付
        /// </summary>
        /// <param name="wxPayModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AppletPay_WxYs(WxPayModel wxPayModel)
        {
            // Handles direct WeChat payment for the mini-program through
            // HLBwxpayDALHelper.AppletPay_WxYs. Session and CustomerId handling match WxPayScan,
            // and errors are logged as WxPayAPPLET_WX.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user) && !CommonFunctionHelper.ValidSession(wxPayModel.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                if (CommonFunctionHelper.ExternalValidSession(wxPayModel.Token, ref user))
                    wxPayModel.CustomerId = user.UserId;
                var model = HLBwxpayDALHelper.AppletPay_WxYs(wxPayModel);
                if (model != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.data = model;
                    httpResponse.msg = "微信原生支付调起成功！";
                }
                else
                {
                    httpResponse.msg = "微信原生支付调起失败！";
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(user, ErrorLogType.WxPayAPPLET_WX, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponse.msg = ex.Message;
            }
            return Json(httpResponse);
        }
        /// <summary>
        /// 微信原生支付回调
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage WxPayCallback_WxYs(WxPayNotifyModel wxPayNotifyModel)
        {
            // Handles WeChat Pay APIv3 notices. The raw body is parsed, resource is decrypted with
            // AES-256-GCM using the APIv3Key_WxYs setting, and a SUCCESS trade state triggers
            // processPayCompletedEvent and a waybill fee update. A malformed body, another
            // algorithm or a failed decryption returns 400; everything else, including unpaid
            // states, returns 200 with code SUCCESS.
            var response = new HttpResponseMessage();
            string str = "";
            string requestBody;
            // Resetting the position to 0 makes the body be read from its start, even if something
            // earlier in the pipeline already read it.
            HttpContext.Current.Request.InputStream.Position = 0;
            using (StreamReader reader = new StreamReader(HttpContext.Current.Request.InputStream))
            {
                requestBody = reader.ReadToEnd();
            }
            logger.Info("微信原生支付回调1,传入参数requestBody：" + requestBody);

            // 1. 解析通知体
            var notification = Newtonsoft.Json.JsonConvert.DeserializeObject<WxPayNotifyModel>(requestBody);
            if (notification == null || notification.resource == null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, new { code = "FAIL", message = "Invalid notification" });
            }

            logger.Info("微信原生支付回调1,传入参数notification：" + StringUtils.JsonToString(notification));
            string key = ConfigHelper.GetConfigValue("APIv3Key_WxYs");

            var resource = notification.resource;
            string algorithm = resource.algorithm;
            string ciphertext = resource.ciphertext;
            string nonce = resource.nonce;
            string associatedData = resource.associated_data;

            // Only AEAD_AES_256_GCM is accepted. The notice's associated data and nonce are passed
            // with the ciphertext to DecryptAES256GCM.
            if (algorithm != "AEAD_AES_256_GCM")
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, new { code = "FAIL", message = "Unsupported algorithm" });
            }

            // 2. 解密
            string decryptedJson = WxSign_DGJHelper.DecryptAES256GCM(
                ciphertext,
                associatedData,
                nonce,
                key
            );

            // A null result from DecryptAES256GCM is treated as a decryption failure.
            if (decryptedJson == null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, new { code = "FAIL", message = "Decryption failed" });
            }

            // 3. 解析解密后的数据
            var transaction = Newtonsoft.Json.JsonConvert.DeserializeObject<ResourceDec>(decryptedJson);

            string transactionId = transaction.transaction_id;
            string outTradeNo = transaction.out_trade_no;
            string tradeState = transaction.trade_state;

            // 4. 业务处理
            if (tradeState == "SUCCESS")
            {
                logger.Info("微信原生支付回调1,支付成功");
                string Resultcode = transaction.trade_state;
                logger.Info("微信原生支付回调,传入参数：" + StringUtils.JsonToString(notification.resource) + "解析后：" + transaction);
                HLBResponseContent outData = new HLBResponseContent();
                outData.orderNo = transaction.out_trade_no;
                outData.finishDate = transaction.success_time;
                outData.orderStatus = transaction.trade_state;
                decimal decout = 0.00M;
                try
                {
                    // payer_total is in hundredths, so 1250 becomes 12.50. A conversion failure
                    // leaves orderAmount at 0.
                    decout = Convert.ToDecimal(transaction.amount.payer_total) / 100;
                }
                catch (Exception ex) { }
                outData.orderAmount = decout;


                // Derives the waybill id from out_trade_no. Recharge orders starting with CZ map
                // to 000000, which skips the waybill update; other orders keep the text before the
                // first underscore, so 10086_2 gives 10086.
                string outTradeNo1 = "";
                if (!string.IsNullOrWhiteSpace(transaction.out_trade_no))
                {
                    var OutTradeNo = transaction.out_trade_no;
                    if (OutTradeNo.StartsWith("CZ"))
                        outTradeNo1 = "000000";
                    else
                        outTradeNo1 = OutTradeNo.Split('_')[0];
                }
                // The full out_trade_no is the serial number used to find the receipt in
                // processPayCompletedEvent, which runs before the waybill update.
                string serialNumber = transaction.out_trade_no;
                logger.Info("微信原生支付回调,serialNumber = " + serialNumber + ";hlbContent = " + StringUtils.JsonToString(outData));
                //根据支付结果，完成业务操作
                processPayCompletedEvent(serialNumber, outData);

                logger.Info("充值结果：4" + StringUtils.JsonToString(serialNumber));
                string state="";
                if (Resultcode == "SUCCESS")
                {
                    WayBillFeeDetailsModel WayBillFee = new WayBillFeeDetailsModel();
                    // An empty or non-numeric prefix makes Convert.ToInt32 throw. 000000 converts
                    // to 0 and is excluded below.
                    WayBillFee.WayBillId = Convert.ToInt32(outTradeNo1);
                    WayBillFee.WriteOffAmount = outData.orderAmount;
                    WayBillFee.PaymentSerialNO = transaction.transaction_id;
                    WayBillFee.OutTradeNo = transaction.out_trade_no;
                    WayBillFee.PaymentStatus = PaymentStatus.Paid;
                    WayBillFee.WriteOffStatus = WriteOffStatus.Complete;
                    // success_time is parsed and rewritten as yyyy-MM-dd HH:mm:ss:fff.
                    // DateTime.Parse converts a text that carries an offset into server local
                    // time.
                    WayBillFee.PaymentDate = DateTime.Parse(transaction.success_time).ToString("yyyy-MM-dd HH:mm:ss:fff");
                    WayBillFee.Remarks = string.Format("订单{0}支付成功,支付订单为{1}", outTradeNo1, transaction.out_trade_no);
                    if (outTradeNo1 != "000000")
                    {
                        bool updateFlag = WayBillDALHelper.ModifyWayBillFee(WayBillFee);
                    }
                    logger.Info("微信支付回调,传入参数：" + StringUtils.JsonToString(notification.resource) + "解析后：" + transaction);
                    loggerWeChat.Info("微信支付回调,传入参数：" + StringUtils.JsonToString(notification.resource) + "解析后：" + transaction);
                    str = "SUCCESS";
                }
                else
                {
                    WayBillFeeDetailsModel WayBillFee = new WayBillFeeDetailsModel();
                    WayBillFee.WayBillId = Convert.ToInt32(outTradeNo1);
                    WayBillFee.PaymentStatus = PaymentStatus.TobePaid;
                    WayBillFee.WriteOffStatus = "";
                    WayBillFee.Remarks = string.Format("订单{0}支付失败,支付订单为{1}", outTradeNo1, transaction.out_trade_no);
                    if (outTradeNo1 != "000000")
                    {
                        bool updateFlag = WayBillDALHelper.ModifyWayBillFee(WayBillFee);
                    }

                    logger.Info("微信支付回调,传入参数：" + StringUtils.JsonToString(notification.resource) + "解析后：" + transaction);
                    loggerWeChat.Info("微信支付回调,传入参数：" + StringUtils.JsonToString(notification.resource) + "解析后：" + transaction);
                    str = "Fail";
                }
            }

            // WeChat receives this 200 acknowledgement for every notice that passed decryption.
            return Request.CreateResponse(HttpStatusCode.OK, new { code = "SUCCESS", message = "OK" });
        }
        /// <summary>
        /// 合利宝支付回调Api
        /// </summary>
        /// <param name="hLBDto"></param>
        /// <returns></returns>
        [HttpPost]
        public HttpResponseMessage WxPayCallback(HLBDto hLBDto)
        {
            // Handles HLB gateway callbacks. It picks the AES key by productCode, decrypts content
            // into JSON, runs processPayCompletedEvent with serialNumber and then updates the
            // waybill fee. The plain-text reply follows orderStatus, and an unknown productCode
            // throws before anything is processed.
            string str = "";
            logger.Info("合利宝回调,传入参数：" + StringUtils.JsonToString(hLBDto));
            string strContent1 = hLBDto.content;
            // Form decoding can turn the plus signs of base64 ciphertext into spaces, so they are
            // restored before DecryptByAES.
            string retCont = strContent1.Replace(" ", "+");
            var content = "";
            //解密
            if (hLBDto.productCode.Equals("ALIPAYSCAN"))
            {
                content = HLBwxpayDALHelper.DecryptByAES(retCont, ConfigHelper.GetConfigValue(ConfigKey.aesKeyScanAliPay));
            }
            else if (hLBDto.productCode.Equals("WXPAYOA"))
            {
                content = HLBwxpayDALHelper.DecryptByAES(retCont, ConfigHelper.GetConfigValue(ConfigKey.aesKeyPublic));
            }
            else if (hLBDto.productCode.Equals("WXPAYSCAN"))
            {
                content = HLBwxpayDALHelper.DecryptByAES(retCont, ConfigHelper.GetConfigValue(ConfigKey.aesKeyScan));
            }
            else if (hLBDto.productCode.Equals("WXAPPLET_WxYs")
               )
            {
                // WXAPPLET_WxYs shares the WXPAYSCAN key, while WXAPPLET below reads the
                // hlbAppletKey setting by name.
                content = HLBwxpayDALHelper.DecryptByAES(retCont, ConfigHelper.GetConfigValue(ConfigKey.aesKeyScan));
            }
            else if (hLBDto.productCode.Equals("WXAPPLET"))
            {
                logger.Info("进入小程序：" + retCont);
                content = HLBwxpayDALHelper.DecryptByAES(retCont, ConfigHelper.GetConfigValue("hlbAppletKey"));
                logger.Info("解密：" + content);
            }
            else
            {
                throw new Exception("未定义的支付类型：" + hLBDto.productCode);
            }
            Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(content);
            var Resultcode = json.Value<string>("orderStatus");
            logger.Info("合利宝回调,传入参数：" + StringUtils.JsonToString(hLBDto) + "解析后：" + content);
            HLBResponseContent outData = new HLBResponseContent();
            outData.orderNo = json.Value<string>("orderNo");
            outData.finishDate = json.Value<string>("finishDate");
            outData.orderStatus = json.Value<string>("orderStatus");
            decimal decout = 0.00M;
            try
            {
                // A missing or unparsable orderAmount leaves 0 in outData. The success branch
                // reads orderAmount again on its own.
                decout = json.Value<decimal>("orderAmount");
            }
            catch (Exception ex) { }
            outData.orderAmount = decout;


            // Uses the same order-number mapping as the WeChat callback. A CZ prefix gives 000000
            // and skips the waybill update; otherwise the text before the first underscore is the
            // waybill id.
            string outTradeNo = "";
            if (!string.IsNullOrWhiteSpace(json.Value<string>("orderNo")))
            {
                var OutTradeNo = json.Value<string>("orderNo");
                if (OutTradeNo.StartsWith("CZ"))
                    outTradeNo = "000000";
                else
                    outTradeNo = OutTradeNo.Split('_')[0];
            }
            // GetValue returns null for an absent serialNumber, so a callback without one throws
            // here, before any receipt or waybill is touched.
            string serialNumber = json.GetValue("serialNumber").ToString();
            //根据支付结果，完成业务操作
            processPayCompletedEvent(serialNumber, outData);
            logger.Info("充值结果：4" + StringUtils.JsonToString(serialNumber));
            string state="";
            // orderStatus SUCCESS marks the fee paid and written off. Any other status resets it
            // to TobePaid with an empty write-off status.
            if (Resultcode == "SUCCESS")
            {
                WayBillFeeDetailsModel WayBillFee = new WayBillFeeDetailsModel();
                WayBillFee.WayBillId = Convert.ToInt32(outTradeNo);
                WayBillFee.WriteOffAmount = Convert.ToDecimal(json.GetValue("orderAmount").ToString());
                WayBillFee.PaymentSerialNO = json.GetValue("serialNumber").ToString();
                WayBillFee.OutTradeNo = json.GetValue("orderNo").ToString();
                WayBillFee.PaymentStatus = PaymentStatus.Paid;
                WayBillFee.WriteOffStatus = WriteOffStatus.Complete;
                WayBillFee.PaymentDate = json.GetValue("finishDate").ToString();
                WayBillFee.Remarks = string.Format("订单{0}支付成功,支付订单为{1}", outTradeNo, json.GetValue("orderNo").ToString());
                if (outTradeNo != "000000")
                {
                    bool updateFlag = WayBillDALHelper.ModifyWayBillFee(WayBillFee);
                }


                logger.Info("合利宝回调,传入参数：" + StringUtils.JsonToString(hLBDto) + "解析后：" + StringUtils.JsonToString(outData));
                loggerWeChat.Info("合利宝回调,传入参数：" + StringUtils.JsonToString(hLBDto) + "解析后：" + StringUtils.JsonToString(WayBillFee));
                str = "SUCCESS";
            }
            else
            {
                WayBillFeeDetailsModel WayBillFee = new WayBillFeeDetailsModel();
                WayBillFee.WayBillId = Convert.ToInt32(outTradeNo);
                WayBillFee.PaymentStatus = PaymentStatus.TobePaid;
                WayBillFee.WriteOffStatus = "";
                WayBillFee.Remarks = string.Format("订单{0}支付失败,支付订单为{1}", outTradeNo, json.GetValue("orderNo").ToString());
                if (outTradeNo != "000000")
                {
                    bool updateFlag = WayBillDALHelper.ModifyWayBillFee(WayBillFee);
                }

                logger.Info("合利宝回调,传入参数：" + StringUtils.JsonToString(hLBDto) + "解析后：" + StringUtils.JsonToString(outData));
                loggerWeChat.Info("合利宝回调,传入参数：" + StringUtils.JsonToString(hLBDto) + "解析后：" + StringUtils.JsonToString(WayBillFee));
                str = "Fail";
            }
            // The reply body is the bare text SUCCESS or Fail.
            var newResult = new HttpResponseMessage
            {
                Content = new StringContent(str, Encoding.UTF8, "text/plain")
            };

            return newResult;
        }

        #region 微信登录
        /// <summary>
        /// 微信登录
        /// </summary>
        /// <param name="weiXinAccessTokenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WxGzhLogin(WeiXinAccessTokenModel weiXinAccessTokenModel)
        {
            // Handles official-account login. It requires Company, sets the login company from the
            // request URL and returns the customer from WxLoginDALHelper.WxGzhLogin, where null
            // means authorization failed.
            CustomerModel customer = new CustomerModel();
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            if (string.IsNullOrWhiteSpace(weiXinAccessTokenModel.Company))
            {
                httpResponse.code = HttpResponseCode.Fail;
                httpResponse.msg = "请传入登录的公司！";
                return Json(httpResponse);
            }

            try
            {
                UserSession user = new UserSession();
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                customer = WxLoginDALHelper.WxGzhLogin(weiXinAccessTokenModel, user);
                if (customer != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "登录授权成功！";
                    httpResponse.data = customer;
                    logger.Info(Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse) + "登录参数：" + MaskSecrets(weiXinAccessTokenModel));


                }
                else
                {
                    httpResponse.code = HttpResponseCode.Fail;
                    httpResponse.msg = "登录授权失败！";
                    httpResponse.data = customer;
                    logger.Info(Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse));
                    logger.Error(Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse) + "登录参数：" + MaskSecrets(weiXinAccessTokenModel));

                }
            }
            catch (Exception ex)
            {
                logger.Error(Newtonsoft.Json.JsonConvert.SerializeObject(ex) + "登录参数：" + MaskSecrets(weiXinAccessTokenModel));
                httpResponse.msg = string.Format("登录失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 微信登录绑定账户密码
        /// </summary>
        /// <param name="weiXinAccessTokenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BindWxGzhLogin(WeiXinAccessTokenModel weiXinAccessTokenModel)
        {
            // Binds a WeChat identity to an email and password account. The DAL is called only
            // when both Email and Pwd are non-blank; otherwise customer stays null and the
            // response is Fail.
            CustomerModel customer = null;
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            try
            {
                UserSession user = new UserSession();
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                if (!string.IsNullOrWhiteSpace(weiXinAccessTokenModel.Email) && !string.IsNullOrWhiteSpace(weiXinAccessTokenModel.Pwd))
                {
                    customer = WxLoginDALHelper.BindWxGzhLogin(weiXinAccessTokenModel, user);
                }

                if (customer != null)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "登录授权成功！";
                    httpResponse.data = customer;
                    // MaskSecrets hides Pwd and the tokens in both the success and the failure
                    // logs.
                    logger.Info(Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse) + "登录参数：" + MaskSecrets(weiXinAccessTokenModel));


                }
                else
                {
                    httpResponse.code = HttpResponseCode.Fail;
                    httpResponse.msg = "登录授权失败！";
                    httpResponse.data = customer;
                    logger.Error(Newtonsoft.Json.JsonConvert.SerializeObject(httpResponse) + "登录参数：" + MaskSecrets(weiXinAccessTokenModel));

                }
            }
            catch (Exception ex)
            {
                logger.Error(Newtonsoft.Json.JsonConvert.SerializeObject(ex) + "登录参数：" + MaskSecrets(weiXinAccessTokenModel));
                httpResponse.msg = string.Format("登录失败：{0}！", ex.Message);
            }
            return Json(httpResponse);
        }
        /// <summary>
        /// 检测是否关注公众号
        /// </summary>
        /// <param name="weiXinAccessTokenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckIsFollow(WeiXinAccessTokenModel weiXinAccessTokenModel)
        {
            // Reports whether the session user follows the official account. It loads the customer
            // through QueryCustomerbyId using the company's official-account credentials and
            // treats a stored OpenId as subscribed.
            logger.Info("传入参数：" + MaskSecrets(weiXinAccessTokenModel));
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            if (!CommonFunctionHelper.ValidSession(weiXinAccessTokenModel.Token, ref user))
            {
                if (!CommonFunctionHelper.ExternalValidSession(weiXinAccessTokenModel.Token, ref user))//身份过期
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
            }
            var Company = new V_CompanyInfoModel();

            Company = CommonCache.GetCompanyInfo(user.Company.ToString());
            weiXinAccessTokenModel.Appid = Company.GzhAppid;
            weiXinAccessTokenModel.Secret = Company.GzhAppKey;
            CustomerModel customer = WxLoginDALHelper.QueryCustomerbyId(weiXinAccessTokenModel);
            // customer is dereferenced directly, so QueryCustomerbyId has to return an object even
            // when nothing matches.
            if (!string.IsNullOrWhiteSpace(customer.OpenId))
                weiXinAccessTokenModel.subscribe = "1";

            // && binds tighter than ||. Success therefore means OpenId and Company are both set,
            // or type is 小程序 regardless of the customer record.
            if (!string.IsNullOrWhiteSpace(customer.OpenId) && !string.IsNullOrWhiteSpace(customer.Company) || weiXinAccessTokenModel.type == "小程序")
            {
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.msg = "登录授权成功！";
                httpResponse.data = weiXinAccessTokenModel;
            }
            else
            {
                httpResponse.code = HttpResponseCode.Fail;
                httpResponse.msg = "未关注公众号!";
                httpResponse.data = weiXinAccessTokenModel;
            }
            return Json(httpResponse);
        }
        #endregion

        #region 微信PC网站登录
        /// <summary>
        /// 微信PC网站登录
        /// </summary>
        /// <param name="weiXinAccessTokenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WxPcLogin(WeiXinAccessTokenModel weiXinAccessTokenModel)
        {
            // Handles PC website login. It forwards the model to WxLoginDALHelper.WxPcLogin and
            // reports success when a customer comes back.
            CustomerModel customer = new CustomerModel();
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            customer = WxLoginDALHelper.WxPcLogin(weiXinAccessTokenModel);
            if (customer != null)
            {
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.msg = "登录授权成功！";
                httpResponse.data = customer;
            }
            else
            {
                httpResponse.code = HttpResponseCode.Fail;
                httpResponse.msg = "登录授权失败！";
                httpResponse.data = customer;
            }
            return Json(httpResponse);
        }
        #endregion

        /// <summary>
        /// 支付成功后执行的事件
        /// </summary>
        /// <param name="serialNumber">充值流水号</param>
        /// <param name="hlbContent">合利宝支付返回内容</param>
        /// <returns></returns>
        private bool processPayCompletedEvent(string serialNumber, HLBResponseContent hlbContent)
        {
            // Settles the recharge receipt found by serialNumber. On SUCCESS, when the receipt's
            // AuditStatus is set and is not 1, non-CZ orders first attach the waybill as a
            // water-list line with any amount-mismatch note, and then AuditReceipt marks the
            // receipt audited. On any other status the receipt gets a failure remark. Returns the
            // DAL result, or false when nothing applies.
            try
            {
                if (!string.IsNullOrWhiteSpace(serialNumber))
                {

                    var wIndensity = ReceiptDALHelper.QueryReceipt(null, new ReceiptModel() { SerialNumber = serialNumber });
                    ReceiptModel receiptModel = wIndensity.FirstOrDefault();

                    if (hlbContent.orderStatus.Equals("SUCCESS"))
                    {
                        // Requiring an AuditStatus other than 1 makes repeated callbacks for the
                        // same serial number do nothing once the receipt is audited.
                        if (receiptModel != null && receiptModel.AuditStatus != null && !receiptModel.AuditStatus.Equals("1"))
                        {
                            string remark = "";
                            string error = "";
                            if (!hlbContent.orderNo.StartsWith("CZ"))
                            {

                                //根据返回数据 拆分订单号
                                var orderNo = hlbContent.orderNo.Split('_')[0]; //取运单号
                                V_WayBillModel v_WayBillModel = null;
                                // waybillId stays -1 when the prefix is not a number, and such a
                                // waybill is not added to the water list. The detail lookup below
                                // still uses the text prefix.
                                long waybillId = -1;
                                if (orderNo != null && orderNo.Length > 0)
                                {
                                    try
                                    {
                                        waybillId = Convert.ToInt64(orderNo);
                                    }
                                    catch (Exception ex)
                                    {

                                    }
                                    v_WayBillModel = WayBillDALHelper.QueryWayBillDetailById(orderNo);
                                }

                                List<WaterListModel> WaterLists = new List<WaterListModel>();
                                WaterListModel waterList = new WaterListModel();
                                waterList.WayBillId = waybillId;
                                if (v_WayBillModel != null)
                                {
                                    waterList.Amount = v_WayBillModel.ActualPayment;
                                    // Compares the receipt amount with the waybill's
                                    // ActualPayment: a receipt of 100 against 80 records
                                    // 充值金额100大于运单费用. The mismatch is only noted; the audit still
                                    // proceeds.
                                    if (receiptModel.Amount > v_WayBillModel.ActualPayment)
                                    {
                                        error = "充值金额" + (receiptModel.Amount) + "大于运单费用";
                                    }
                                    else if (receiptModel.Amount < v_WayBillModel.ActualPayment)
                                    {
                                        error = "充值金额" + (receiptModel.Amount) + "小于运单费用";
                                    }
                                }
                                if (waybillId > 0)
                                {
                                    WaterLists.Add(waterList);
                                } //添加订单金额和运单ID

                                if (WaterLists.Count() > 0 && !remark.Contains(orderNo))
                                {
                                    remark = "(追加水单：" + orderNo + " 运费：" + v_WayBillModel?.ActualPayment + "," + error + ") ";
                                    logger.Info(remark);
                                }
                                else if (remark.Contains("追加水单"))
                                {
                                    remark = "(追加水单失败，Callback.orderNo:" + hlbContent.orderNo + "," + error + ") ";
                                    logger.Info(remark);
                                }
                                // This first ModifyReceipt writes the water list and remark. The
                                // audit below is a separate DAL call.
                                ReceiptModel mrecetDetail1 = new ReceiptModel();
                                mrecetDetail1.Id = receiptModel.Id;
                                mrecetDetail1.Remarks = remark;
                                mrecetDetail1.WaterList = WaterLists;
                                logger.Info("充值结果：1" + StringUtils.JsonToString(mrecetDetail1));
                                ReceiptDALHelper.ModifyReceipt(mrecetDetail1);
                            }
                            //设置用户
                            UserSession mUserSession = new UserSession();
                            // An empty UserSession is passed to AuditReceipt, so the audit is not
                            // tied to a logged-in user.
                            ReceiptModel mrecetDetail = new ReceiptModel();
                            mrecetDetail.Id = receiptModel.Id;
                            mrecetDetail.AuditStatus = "1";
                            mrecetDetail.CustomerId = receiptModel.CustomerId;
                            mrecetDetail.CurrencyId = receiptModel.CurrencyId;
                            string remark1 = "(充值结果：成功,完成时间 " + hlbContent.finishDate + ",系统审核) ";
                            mrecetDetail.Remarks = remark1 + remark;
                            logger.Info("充值结果：2" + StringUtils.JsonToString(mrecetDetail));
                            mrecetDetail.FormNO = "";
                            //更新充值申请
                            return WriteOffDALHelper.AuditReceipt(mUserSession, mrecetDetail);
                        }
                    }

                    if (receiptModel != null)
                    {
                        // The failure path puts a note with the platform status before the
                        // receipt's existing remarks and leaves AuditStatus unchanged.
                        if (!((hlbContent.orderStatus.Equals("SUCCESS"))))
                        {
                            UserSession mUserSession = new UserSession();
                            ReceiptModel mrecetDetail = new ReceiptModel();
                            mrecetDetail.Id = receiptModel.Id;
                            mrecetDetail.CustomerId = receiptModel.CustomerId;
                            string remark = "(充值结果：失败,完成时间" + hlbContent.finishDate + ",平台状态码 " + hlbContent.orderStatus + ") ";
                            mrecetDetail.Remarks = remark + receiptModel.Remarks;
                            logger.Info("充值结果：3" + StringUtils.JsonToString(mrecetDetail));

                            return ReceiptDALHelper.ModifyReceipt(mrecetDetail);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so the callback actions calling this method do
                // not reach their waybill update or reply.
                logger.Info("充值结果：错误5" + StringUtils.JsonToString(ex));
                throw ex;
            }
            return false;
        }
        [HttpPost]
        public IHttpActionResult requestEncryptByAES(HLBResponseContent hlbContent, string token = null)
        {
            // Prepares an encrypted, signed HLB request. It requires an internal session, selects
            // the AES and sign keys by productCode (ALIPAYSCAN, WXPAYOA or WXPAYSCAN), and returns
            // the HLBDto built by ProcessContent with the hlbNumber setting. Unknown product codes
            // throw, and httpResponse.code is left at its default.
            string str = "";

            HttpResponseModel httpResponse = new HttpResponseModel();
            UserSession user = new UserSession();
            if (!CommonFunctionHelper.ValidSession(token, ref user))
            {
                httpResponse.code = HttpResponseCode.Fail;
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }
            string aesKey = "";
            string signKey = "";
            if (hlbContent.productCode.Equals("ALIPAYSCAN"))
            {
                aesKey = ConfigHelper.GetConfigValue(ConfigKey.aesKeyScanAliPay);
                signKey = ConfigHelper.GetConfigValue(ConfigKey.signKeyScanAliPay);
            }
            else if (hlbContent.productCode.Equals("WXPAYOA"))
            {
                aesKey = ConfigHelper.GetConfigValue(ConfigKey.aesKeyPublic);
                signKey = ConfigHelper.GetConfigValue(ConfigKey.signKeyPublic);
            }
            else if (hlbContent.productCode.Equals("WXPAYSCAN"))
            {
                aesKey = ConfigHelper.GetConfigValue(ConfigKey.aesKeyScan);
                signKey = ConfigHelper.GetConfigValue(ConfigKey.signKeyScan);
            }
            else
            {
                throw new Exception("未定义的支付类型：" + hlbContent.productCode);
            }
            string hlbNumber = ConfigHelper.GetConfigValue(ConfigKey.hlbNumber);

            HLBDto dto = HLBwxpayDALHelper.ProcessContent(hlbNumber, aesKey, signKey, hlbContent);

            httpResponse.data = dto;
            // loggerWeChat receives the resulting dto at Debug level.
            loggerWeChat.Debug("loggerWeChat:" + StringUtils.JsonToString(httpResponse.data));
            loggerWeChat.Debug("loggerWeChat:Exception Object" + StringUtils.JsonToString(new Exception("未定义的支付类型：" + hlbContent.productCode)));
            return Json(httpResponse);
        }

        [HttpGet]
        [ActionName("WxAction")]
        public void WxAction()
        {
            // Answers the WeChat server-URL verification GET. signature, timestamp, nonce and
            // echostr are first written to the operation log. echostr is echoed back only when
            // CheckWxSignature passes, so a failed check sends an empty body.
            HttpRequest Request = System.Web.HttpContext.Current.Request;
            HttpResponse Response = HttpContext.Current.Response;
            List<OperationLogModel> operationLogs = new List<OperationLogModel>();
            operationLogs.Add(new OperationLogModel()
            {
                UserId = 99999,
                BillId = 123,
                TableName = DBTableName.Deliver,
                OperateDate = DateTime.Now.ToString(),
                OperateType = "signature",
                Contents = "========" + Request.Params["signature"],
                JsonData = "123",
                Remarks = "123"
            });
            operationLogs.Add(new OperationLogModel()
            {
                UserId = 99999,
                BillId = 123,
                TableName = DBTableName.Deliver,
                OperateDate = DateTime.Now.ToString(),
                OperateType = "timestamp",
                Contents = "========" + Request.Params["timestamp"],
                JsonData = "123",
                Remarks = "123"
            });
            operationLogs.Add(new OperationLogModel()
            {
                UserId = 99999,
                BillId = 123,
                TableName = DBTableName.Deliver,
                OperateDate = DateTime.Now.ToString(),
                OperateType = "nonce",
                Contents = "========" + Request.Params["nonce"],
                JsonData = "123",
                Remarks = "123"
            });
            operationLogs.Add(new OperationLogModel()
            {
                UserId = 99999,
                BillId = 123,
                TableName = DBTableName.Deliver,
                OperateDate = DateTime.Now.ToString(),
                OperateType = "echostr",
                Contents = "========" + Request["echostr"],
                JsonData = "123",
                Remarks = "123"
            });
            // The log rows are written through a new Npgsql connection before the signature is
            // checked.
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigHelper.GetDBConnectionValue()))
            {
                CommonDALHelper.WriteOperateLog_D(operationLogs, conn);
            }


            var dictionary = new Dictionary<string, string>();
            dictionary.Add("timestamp", Request["timestamp"]);
            dictionary.Add("nonce", Request["nonce"]);
            dictionary.Add("Token", Token);
            dictionary = dictionary.Where(item => !String.IsNullOrEmpty(item.Value)).OrderBy(item => item.Value).ToDictionary(item => item.Key, item => item.Value);

            StringBuilder strBuilder = new StringBuilder();
            foreach (var element in dictionary)
            {
                strBuilder.Append(element.Value);
            }

            string str = Request["echostr"];
            if (CheckWxSignature(Request))
            {
                Response.Write(str);
            }
            // Response.End finishes the response here, so nothing is appended after the echoed
            // text.
            Response.End();
        }

        [HttpPost]
        [ActionName("WxAction")]
        /// <summary>
        /// Request.InputStream读取的数据只能使用一
        /// 次。也就是不能同时使用ContentType和Input
        /// </summary>
        public void WxAction1()
        {
            // Receives messages and events pushed to the server URL. After the signature check,
            // the whole body is decoded as UTF-8 and passed to WxHelper.ResponseMsg with the
            // company resolved from the URL. A request that fails the check returns without
            // writing anything, and exceptions are written to the operation log.
            UserSession user = new UserSession();
            user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            try
            {
                HttpRequest Request = System.Web.HttpContext.Current.Request;
                HttpResponse Response = HttpContext.Current.Response;
                if (!CheckWxSignature(Request))
                {
                    return;
                }
                Stream stream = HttpContext.Current.Request.InputStream;
                // The buffer is sized from stream.Length and filled by a single Read call.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, (int)stream.Length);
                string content = System.Text.Encoding.UTF8.GetString(bytes);
                logger.Info("测试一下" + content);
                // An empty body skips the reply handler but still ends the response.
                if (!string.IsNullOrEmpty(content))
                {
                    WxHelper.ResponseMsg(content, Response, user);
                }
                Response.End();
            }
            catch (Exception ex)
            {
                // The logged text joins the exception message and, when present, the inner
                // exception message on the next line.
                var result = ex.Message + "\n";
                result += (ex.InnerException?.Message);
                using (NpgsqlConnection conn = new NpgsqlConnection(ConfigHelper.GetDBConnectionValue()))
                {
                    CommonDALHelper.WriteOperateLog_D(new List<OperationLogModel>() {  new OperationLogModel()
                    {
                        UserId = 99999,
                        BillId = 123,
                        TableName = DBTableName.Deliver,
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = "异常信息",
                        Contents =result,
                        JsonData = "123",
                        Remarks = "123"
                    }}, conn);
                }
            }

        }
        #region 微信菜单管理
        [HttpPost]
        public IHttpActionResult CreateWxMenu()
        {
            // Publishes the official-account menu for the company resolved from the request URL
            // through WxHelper.CreateWxMenu. code stays Success even when an exception occurs. The
            // result or the error message goes into msg and is also written to the operation log.
            UserSession user = new UserSession();
            user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Success;
            try
            {
                string result = WxHelper.CreateWxMenu(user);
                httpResponse.msg = result;
                using (NpgsqlConnection conn = new NpgsqlConnection(ConfigHelper.GetDBConnectionValue()))
                {
                    CommonDALHelper.WriteOperateLog_D(new List<OperationLogModel>() {  new OperationLogModel()
                    {
                        UserId = 99999,
                        BillId = 123,
                        TableName = DBTableName.Deliver,
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = "创建菜单返回参数",
                        Contents = "创建菜单",
                        JsonData = result,
                        Remarks = "123"
                    }}, conn);
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = ex.Message;
                using (NpgsqlConnection conn = new NpgsqlConnection(ConfigHelper.GetDBConnectionValue()))
                {
                    CommonDALHelper.WriteOperateLog_D(new List<OperationLogModel>() {  new OperationLogModel()
                    {
                        UserId = 99999,
                        BillId = 123,
                        TableName = DBTableName.Deliver,
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = "创建菜单异常",
                        Contents = ex.Message,
                        JsonData = "123",
                        Remarks = "123"
                    }}, conn);
                }
            }

            return Json(httpResponse);
        }
        #endregion

        /// <summary>
        /// 抓取素材
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult mytest()
        {
            // Fetches the company's published articles and its image materials from WeChat, eight
            // pages of 20 for each list. The raw responses are concatenated into msg, with %%%%%%
            // between the two lists.
            HttpResponseModel msg = new HttpResponseModel();

            string Company = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

            var appIdAndSecret = WxHelper.GetWxAppIdByCompany(Company);
            string appid = appIdAndSecret.Item1;
            string secret = appIdAndSecret.Item2;

            string atoken = WxCode.GetAccessToken(appid, secret);
            string result = "";
            for (int i = 0; i < 8; i++)
            {
                Offset off = new Offset();
                // Offsets run 0, 20, ..., 140, covering at most 160 items per list; anything
                // beyond that is not requested.
                off.offset = i * 20;
                off.count = 20;
                // Serializes to a body such as {"offset":20,"count":20}.
                var content = Newtonsoft.Json.JsonConvert.SerializeObject(off, new Newtonsoft.Json.JsonSerializerSettings()
                {                  //忽略为null的字段
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });

                var result1 = CommonFun.HttpPostData("https://api.weixin.qq.com/cgi-bin/freepublish/batchget?access_token=" + atoken, content, Encoding.UTF8, "application/json");
                result += (result1);

            }
            string result2 = "";
            for (int i = 0; i < 8; i++)
            {
                Offset2 off = new Offset2();
                off.offset = i * 20;
                off.count = 20;
                // type image limits batchget_material to image materials, giving a body such as
                // {"offset":0,"count":20,"type":"image"}.
                off.type = "image";
                var content = Newtonsoft.Json.JsonConvert.SerializeObject(off, new Newtonsoft.Json.JsonSerializerSettings()
                {                  //忽略为null的字段
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });

                var result1 = CommonFun.HttpPostData("https://api.weixin.qq.com/cgi-bin/material/batchget_material?access_token=" + atoken, content, Encoding.UTF8, "application/json");
                result2 += (result1);
            }
            msg.msg = result + "%%%%%%" + result2;


            return Json(msg);

        }
        /// <summary>
        /// Request body for freepublish/batchget. The lowercase property names are serialized as
        /// they stand and become the JSON field names.
        /// </summary>
        public class Offset
        {
            public int offset
            {
                set;
                get;
            }
            public int count
            {
                set;
                get;
            }
        }

        /// <summary>
        /// Request body for batchget_material; it adds the material type to offset and count.
        /// </summary>
        public class Offset2
        {
            public int offset
            {
                set;
                get;
            }
            public int count
            {
                set;
                get;
            }
            public string type
            {
                set;
                get;
            }
        }
    }
}
