/*
 * Exposes mobile-client login and registration endpoints. Most actions hand the posted model
 * straight to PhoneDALHelp and return its result as JSON. Several first set LoginType to the
 * company name resolved from the lowercased request URL. TikTok login has two stages:
 * PhoneTikTokLogin sends the authorization code through RequestHKAgent to an agent's
 * TikTokTokenRPC endpoint, which exchanges it with TikTok's OAuth token API. The returned access
 * token and open id are then copied onto the model before PhoneDALHelp.PhoneTikTokLogin runs.
 * TikTokTokenRPC reports an HTTP failure as a response whose message is "error", the value
 * RequestHKAgent checks for.
 */
using log4net;
using Newtonsoft.Json;
using static MIROVIA.Services.LY.WebApi.SwaggerConfig;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class PhoneClientController : ApiController
    {
        /// <summary>
        /// A log4net logger named "logger", used by the TikTok flow for request, response and error
        /// entries.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");
        #region 登录&注册

        [HiddenApi]
        [HttpPost, Route("HideApi")]
        public IHttpActionResult PhoneLogin(CustomerModel Customer)
        {
            // LoginType is filled from the request URL before the DAL call, replacing any value
            // the client sent.
            Customer.LoginType = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            return Json(PhoneDALHelp.PhoneLogin(Customer));
        }

        [HiddenApi]
        [HttpPost, Route("HideApi")]
        public IHttpActionResult PasswordFreeLogin(CustomerModel Customer)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            // Accepts a token that passes either check. ValidSession is tried first; if it fails,
            // ExternalValidSession's out value becomes session.
            if (!CommonFunctionHelper.ValidSession(Customer.Token, out session) && !CommonFunctionHelper.ExternalValidSession(Customer.Token, out session))
            {
                responseModel.msg = string.Format("身份识别错误，请重新登录！");
                return Json(responseModel);
            }

            // A token that the external check also accepts must match its own identity: the posted
            // Customer.Id, converted by StringHelper.ToLong, must equal session.UserId.
            // new_session only serves to run the check; the comparison uses session.
            if (CommonFunctionHelper.ExternalValidSession(Customer.Token, out UserSession new_session))
            {
                if (StringHelper.ToLong(Customer.Id) != session.UserId)
                {
                    responseModel.msg = string.Format("非法请求参数CustomerId！");
                    return Json(responseModel);
                }
            }

            Customer.LoginType = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            return Json(PhoneDALHelp.PasswordFreeLogin(Customer));
        }

        [HiddenApi]
        [HttpPost, Route("HideApi")]
        public IHttpActionResult PhoneRegister_JBPC(CustomerModel Customer)
        {
            // Unlike PhoneRegister, this action does not set LoginType, so the client's value
            // reaches the DAL.
            return Json(PhoneDALHelp.PhoneRegister_JBPC(Customer));
        }


        [HiddenApi]
        [HttpPost, Route("HideApi")]
        public IHttpActionResult PhoneRegister(CustomerModel Customer)
        {
            Customer.LoginType = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            return Json(PhoneDALHelp.PhoneRegister(Customer));
        }

        [HttpPost]
        public IHttpActionResult PhoneUpDate(CustomerModel Customer)
        {
            // The model is forwarded as posted; this action neither checks a session nor sets
            // LoginType.
            return Json(PhoneDALHelp.PhoneUpDate(Customer));
        }

        [HttpPost]
        public IHttpActionResult PhoneUpDateInfo(CustomerModel Customer)
        {

            return Json(PhoneDALHelp.PhoneUpDateInfo(Customer));
        }

        /// <summary>
        /// FaceBook登录
        /// </summary>
        /// <param name="Customer"></param>
        /// <returns></returns>
        public IHttpActionResult PhoneFaceBookLogin(CustomerModel Customer)
        {
            return Json(PhoneDALHelp.PhoneFaceBookLogin(Customer));
        }

        /// <summary>
        /// Line登录
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public IHttpActionResult PhoneLineLogin(LineModel line)
        {
            return Json(PhoneDALHelp.PhoneLineLogin(line));
        }

        //<summary>
        //TikTok登录
        //</summary>
        //<param name="tikTok"></param>
        //<returns></returns>
        public IHttpActionResult PhoneTikTokLogin(TikTokModel tikTok)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;

            try
            {
                // Only a non-empty code triggers the token exchange; without one, the model goes
                // to the DAL as received.
                if (StringUtils.HasText(tikTok.Code))
                {
                    logger.Info("TikTok Auth Code not null , request token and user's info ,request appid :" + tikTok.Appid);
                    // The model is replaced by the agent's result. If the agent answers with a
                    // non-OK status this is null, and that null is what the DAL receives.
                    tikTok = RequestHKAgent(tikTok);
                }
                // On success the DAL's response replaces the local one entirely, including its
                // code.
                responseModel = PhoneDALHelp.PhoneTikTokLogin(tikTok);
            }
            catch (Exception ex)
            {
                // Exceptions from the agent call, such as an "error" message from the token
                // endpoint, end here with the code still Fail.
                logger.Error("TikTok登录异常：" + ex.Message, ex);
                responseModel.msg = "TikTok登录异常：" + ex.Message;
            }

            return Json(responseModel);
        }

        //<summary>
        //第三方平台 sso
        //</summary>
        //<param name="ssoAppInfo"></param>
        //<returns></returns>
        public IHttpActionResult QuerySsoAppInfo(ThridPartySsoAppInfo ssoAppInfo)
        {
            return Json(PhoneDALHelp.QuerySsoAppInfo(ssoAppInfo));
        }


        /// <summary>
        /// Posts the TikTok model as UTF-8 JSON to the agent's TikTokTokenRPC route and turns the
        /// reply into a model carrying access_token and openid, or throws.
        /// </summary>
        private TikTokModel RequestHKAgent(TikTokModel tikTok)
        {
            string retString = "";
            string ipl = "https://tiktok-agent.example/api/";
            string url = ipl + "/PhoneClient/TikTokTokenRPC";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";

            string param = StringUtils.JsonToString(tikTok);
            byte[] bs = Encoding.GetEncoding("utf-8").GetBytes(param);
            // ContentLength must be the byte count, not the string length, because multi-byte
            // UTF-8 characters make the two differ.
            request.ContentLength = bs.Length;
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bs, 0, bs.Length);
            }
            logger.Info("请求TikTok Agent，发送报文：" + StringUtils.JsonToString(request));

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            using (Stream stream = response.GetResponseStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
                retString = reader.ReadToEnd();
            }
            HttpStatusCode statusCode = response.StatusCode;
            logger.Info("请求TikTok Agent，响应结果：" + StringUtils.JsonToString(retString));
            // The status is checked after the body has been read, so the raw body is logged even
            // for a non-OK status.
            if (statusCode != HttpStatusCode.OK)
            {
                logger.Error("请求TikTok Token，错误响应：" + StringUtils.JsonToString(statusCode));
                return null;
            }

            TikTokAccessTokenResponse resultToken = StringUtils.ToObj<TikTokAccessTokenResponse>(retString);
            TikTokAccessToken retToken = resultToken.data;
            // For "error", the reason is in data.description, which TikTokTokenRPC fills when
            // TikTok's own call fails. "success" copies the token and open id onto the incoming
            // model, and any other message also throws.
            if (resultToken.message.Equals("error"))
                throw new Exception("Error appear : " + retToken.description);
            if (resultToken.message.Equals("success"))
            {
                tikTok.access_token = retToken.access_token;
                tikTok.openid = retToken.open_id;
            }
            else
            {
                throw new Exception("Error appear : " + resultToken.message);
            }
            return tikTok;
        }

        //<summary>
        //TikTok登录
        //</summary>
        //<returns></returns>

        [HttpPost]
        public TikTokAccessTokenResponse TikTokTokenRPC(TikTokModel tikTok)
        {
            string retString = "";
            // App key, secret, authorization code and grant_type=authorization_code all go in the
            // query string, and the POST carries no body.
            string url = "https://open-api.tiktok.com/oauth/access_token/";
            url += "?client_key=" + tikTok.Appid;
            url += "&client_secret=" + tikTok.Secret;
            url += "&code=" + tikTok.Code;
            url += "&grant_type=authorization_code";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // Only the method and client key are logged here; the secret and code are left out.
            logger.Info("请求TikTok Token，发送报文：" + request.Method + " client_key=" + tikTok.Appid);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            using (Stream stream = response.GetResponseStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.GetEncoding("utf-8"));
                retString = reader.ReadToEnd();
            }
            HttpStatusCode statusCode = response.StatusCode;

            logger.Info("请求TikTok Token，响应结果：" + StringUtils.JsonToString(retString));
            // A non-OK status is wrapped in the same response shape with message "error" and the
            // status in data.description, so RequestHKAgent throws with that text.
            if (statusCode != HttpStatusCode.OK)
            {
                logger.Error("请求TikTok Token，错误响应：" + StringUtils.JsonToString(statusCode));
                TikTokAccessTokenResponse tikTokAccessToken = new TikTokAccessTokenResponse();
                tikTokAccessToken.message = "error";
                TikTokAccessToken bodyToken = new TikTokAccessToken();
                bodyToken.description = "Call TikTok Token error, httpcode:" + statusCode.ToString();
                tikTokAccessToken.data = bodyToken;
                return tikTokAccessToken;
            }
            // On OK, TikTok's JSON is deserialized as-is, so its own message field decides success
            // or failure in RequestHKAgent.
            return StringUtils.ToObj<TikTokAccessTokenResponse>(retString);
        }
        #endregion
    }
}
