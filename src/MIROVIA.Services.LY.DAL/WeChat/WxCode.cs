/*
 * Wraps calls to the WeChat API base URL in config: access tokens, JS-SDK tickets, exchanging a
 * code for a phone number, mini program code images and official account QR codes. Call is the
 * shared path. It sends a GET when there is no body and a JSON POST otherwise, and turns a nonzero
 * errcode into an exception. WeiXinAuthorize also goes through Call. Each helper asks for a new
 * access token on every call; nothing is cached in this file. CreateWxCode makes its own request
 * because a successful reply is image bytes, not JSON.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Result;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 微信接口（WxApiUrl）：凭据、票据、手机号、推广码
    /// </summary>
    public static class WxCode
    {
        /// <summary>
        /// Read from config on every access.
        /// </summary>
        private static string WxAppID { get { return ConfigHelper.GetConfigValue("WxAppID"); } }
        private static string WxSecret { get { return ConfigHelper.GetConfigValue("WxSecret"); } }

        /// <summary>
        /// 调用微信接口，errcode 非 0 时报错
        /// </summary>
        internal static JObject Call(string path, object body = null)
        {
            string url = ConfigHelper.GetConfigValue("WxApiUrl") + path;
            JObject result = JObject.Parse(body == null ? CommonFun.HttpGet(url) : CommonFun.HttpPostData(url, JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // A reply with no errcode, or with errcode 0, is returned as is.
            if (result["errcode"] != null && (int)result["errcode"] != 0)
            {
                throw new Exception("微信接口错误：" + (string)result["errmsg"]);
            }
            return result;
        }

        /// <summary>
        /// 接口调用凭据
        /// </summary>
        public static string GetAccessToken(string appid, string secret)
        {
            // appid and secret are URL-escaped, with null sent as empty. Returns the access_token
            // field, or null if the reply lacks it.
            return (string)Call(string.Format("cgi-bin/token?grant_type=client_credential&appid={0}&secret={1}", Uri.EscapeDataString(appid ?? ""), Uri.EscapeDataString(secret ?? "")))["access_token"];
        }

        /// <summary>
        /// 公众号接口调用凭据
        /// </summary>
        public static WxAccessTokenModel GetGzhAccessToken(string appid, string appKey)
        {
            // Expires_in is fixed at 7200 rather than read from the reply.
            return new WxAccessTokenModel { Access_token = GetAccessToken(appid, appKey), Expires_in = 7200 };
        }

        /// <summary>
        /// JS-SDK 票据
        /// </summary>
        public static WxTicketModel GetTicket(string accessToken, string type)
        {
            return Call(string.Format("cgi-bin/ticket/getticket?access_token={0}&type={1}", accessToken, type)).ToObject<WxTicketModel>();
        }

        /// <summary>
        /// SHA1（小写十六进制）
        /// </summary>
        public static string Sha1(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // BitConverter gives pairs joined by hyphens such as "AB-CD". Removing the hyphens
                // and lowering the case gives 40 lowercase hex characters.
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// 小程序：用手机号授权码换手机号
        /// </summary>
        public static phoneEntity XiaoChengXvGetPhone(string code)
        {
            // Gets a new token from the app-level credentials and posts the code in a JSON body.
            JObject result = Call("wxa/business/getuserphonenumber?access_token=" + GetAccessToken(WxAppID, WxSecret), new { code = code });
            return result["phone_info"].ToObject<phoneEntity>();
        }

        /// <summary>
        /// 小程序推广码：场景值为客户Id，图片存入对象存储，返回访问链接
        /// </summary>
        public static WxCodeModel CreateWxCode(WxCodeModel model)
        {
            // Built by hand because a successful reply is a binary image that Call could not
            // parse.
            string url = ConfigHelper.GetConfigValue("WxApiUrl") + "wxa/getwxacodeunlimit?access_token=" + GetAccessToken(WxAppID, WxSecret);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            // The scene is "CustomerId_UserId", for example "15_7", and the page is fixed.
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { scene = model.CustomerId + "_" + model.UserId, page = "pages/index/index" }));
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream image = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(image);
                // The whole body is read first. A JSON content type marks an error reply, and its
                // text goes into the exception.
                if (response.ContentType.Contains("json"))
                {
                    throw new Exception("微信接口错误：" + Encoding.UTF8.GetString(image.ToArray()));
                }
                // The same company, customer and user always give the same key, for example
                // WxCode_3_15_7.png.
                string key = string.Format("WxCode_{0}_{1}_{2}.png", model.CompanyId, model.CustomerId, model.UserId);
                // The image is written to the local export folder, since PutObject is given a file
                // path, and the file is deleted after the upload call returns.
                string localFile = JYWMS.fileoperate.LocalPath(ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "\\" + key);
                Directory.CreateDirectory(Path.GetDirectoryName(localFile));
                File.WriteAllBytes(localFile, image.ToArray());
                bool stored = OSSHelper.PutObject(key, localFile);
                JYWMS.fileoperate.DeleteFile(localFile);
                // A failed upload returns null instead of throwing, so callers must check for
                // null.
                if (!stored)
                {
                    return null;
                }
                // The link is the configured file address base followed by the key.
                model.Url = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + key;
            }
            return model;
        }

        /// <summary>
        /// 公众号推广二维码：场景值为公司与客户，返回二维码链接和票据
        /// </summary>
        public static WxCodeModel CreateWxCode_GZH(WxCodeModel model)
        {
            V_CompanyInfoModel company = CommonCache.GetCompanyInfo(model.CompanyId);
            // The company's own official account credentials are used when GzhAppid is set;
            // otherwise the app-level ones are used.
            string token = string.IsNullOrWhiteSpace(company.GzhAppid) ? GetAccessToken(WxAppID, WxSecret) : GetAccessToken(company.GzhAppid, company.GzhAppKey);
            JObject result = Call("cgi-bin/qrcode/create?access_token=" + token,
                new { action_name = "QR_LIMIT_STR_SCENE", action_info = new { scene = new { scene_str = model.CompanyId + "_" + model.CustomerId } } });
            model.Ticket = (string)result["ticket"];
            model.Url = (string)result["url"];
            return model;
        }
    }

    /// <summary>
    /// 小程序登录：用登录码换 openid、unionid
    /// </summary>
    public class WeiXinAuthorize
    {
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string openId { get; private set; }
        public string unionid { get; private set; }

        public WeiXinAuthorize(string code, string state, string appid, string secret, string accessToken)
        {
            // Goes through Call, so an errcode reply throws from the constructor. unionid stays
            // null when the reply has none.
            JObject result = WxCode.Call(string.Format("sns/jscode2session?appid={0}&secret={1}&js_code={2}&grant_type=authorization_code",
                Uri.EscapeDataString(appid ?? ""), Uri.EscapeDataString(secret ?? ""), Uri.EscapeDataString(code ?? "")));
            openId = (string)result["openid"];
            unionid = (string)result["unionid"];
        }
    }
}
