/*
 * Sends email and SMS through an HTTP message service. Its base URL comes from the
 * "MessagePushUrl" setting, with "email" or "sms" appended. Both public methods hand off to Send.
 * Send posts a JSON body of to, subject (model.Title) and content (model.Content), and maps a
 * reply code of 0 to Success.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 邮件、短信推送（MessagePushUrl 所指的消息服务）
    /// </summary>
    public static class LYPushDALHelper
    {
        /// <summary>
        /// 推送邮件
        /// </summary>
        public static HttpResponseModel EmailPush_LY(MerchandiseCatModel model, string email)
        {
            return Send("email", email, model, "邮箱为空", "推送邮件成功");
        }

        /// <summary>
        /// 推送短信
        /// </summary>
        public static HttpResponseModel TelPush_LY(MerchandiseCatModel model, string tel)
        {
            return Send("sms", tel, model, "电话为空", "推送短信成功");
        }

        private static HttpResponseModel Send(string kind, string to, MerchandiseCatModel model, string emptyMsg, string okMsg)
        {
            // Defaults to Fail, so every early or error exit reports failure.
            HttpResponseModel result = new HttpResponseModel { code = HttpResponseCode.Fail };
            // A blank recipient returns before any request is made.
            if (string.IsNullOrWhiteSpace(to))
            {
                result.msg = emptyMsg;
                return result;
            }
            try
            {
                // The kind is appended directly to the configured base URL with no separator
                // added.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigHelper.GetConfigValue("MessagePushUrl") + kind);
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { to = to, subject = model.Title, content = model.Content }));
                // The body must be written before GetResponse sends the request.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    JObject answer = JObject.Parse(reader.ReadToEnd());
                    // Reply code 0 means success; otherwise the service's own msg is passed back.
                    result.code = (int)answer["code"] == 0 ? HttpResponseCode.Success : HttpResponseCode.Fail;
                    result.msg = result.code == HttpResponseCode.Success ? okMsg : (string)answer["msg"];
                }
            }
            catch (WebException ex)
            {
                // An HTTP error that has a response returns that response's body as the message.
                // Errors without a response, such as connection failures, return the exception
                // text.
                result.msg = ex.Response == null ? ex.Message : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
            }
            catch (JsonReaderException ex)
            {
                // Raised when the reply is not valid JSON. Only these two exception types are
                // caught; any others reach the caller.
                result.msg = ex.Message;
            }
            return result;
        }
    }
}
