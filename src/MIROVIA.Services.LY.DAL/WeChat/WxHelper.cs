/*
 * Answers WeChat official-account messages and builds the account menu. ResponseMsg parses the
 * pushed XML through a single element reader. A follow or scan event whose scene key holds an
 * underscore binds the sender's openid to the customer id after the underscore. A text message is
 * looked up as a waybill number. Each of these cases writes one plain-text reply; any other
 * message writes nothing. CreateWxMenu turns the company's menu service links into view buttons
 * and posts them with an access token, using credentials from GetWxAppIdByCompany.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 公众号：消息回复、菜单
    /// </summary>
    public static class WxHelper
    {
        /// <summary>
        /// 回复公众号消息：扫推广码关注（场景值“公司_客户Id”）时绑定客户 openid；文本为运单号时回复运单状态
        /// </summary>
        public static void ResponseMsg(string content, HttpResponse response, UserSession userSession)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(content);
            // A missing element yields "" rather than null, so the comparisons, Replace and Trim
            // below never see null.
            Func<string, string> node = name => doc.DocumentElement[name] == null ? "" : doc.DocumentElement[name].InnerText;
            // openId is the sender; the reply later swaps roles, addressing openId and signing
            // with the account's own ToUserName.
            string openId = node("FromUserName"), reply;
            if (node("MsgType") == "event" && (node("Event") == "subscribe" || node("Event") == "SCAN"))
            {
                // Removing the "qrscene_" prefix makes prefixed and unprefixed event keys parse
                // the same way.
                string scene = node("EventKey").Replace("qrscene_", "");
                // Only the second underscore-separated part is used: "3_125" gives 125. A key
                // without an underscore gives 0, so no binding is tried.
                long customerId = scene.Contains("_") ? StringHelper.ToLong(scene.Split('_')[1]) : 0;
                // The id is narrowed to int for the parameter. bound is the number of updated
                // customer rows, and it chooses between the two welcome texts.
                int bound = customerId <= 0 ? 0 : SqlHelper.ExecuteSQL("update T_BD_CUSTOMER set FOPENID=@OpenId where FID=@Id", BaseDataDALHelper.P("@OpenId", openId), BaseDataDALHelper.P("@Id", (int)customerId));
                reply = bound > 0 ? "欢迎关注，已绑定您的账户！" : "欢迎关注！";
            }
            else if (node("MsgType") == "text")
            {
                // The trimmed message text must equal a waybill number exactly; the first matching
                // row supplies the number and status.
                DataTable dt = SqlHelper.Query("select FNUMBER,FSTATUS from T_SAL_WAYBILL where FNUMBER=@Number", BaseDataDALHelper.P("@Number", node("Content").Trim())).Tables[0];
                reply = dt.Rows.Count == 0 ? "未查到运单：" + node("Content").Trim() : string.Format("运单{0}：{1}", dt.Rows[0]["FNUMBER"], dt.Rows[0]["FSTATUS"]);
            }
            else
            {
                // Other message types and other events get no response body at all.
                return;
            }
            response.ContentType = "text/xml";
            response.Write(string.Format("<xml><ToUserName><![CDATA[{0}]]></ToUserName><FromUserName><![CDATA[{1}]]></FromUserName><CreateTime>{2}</CreateTime><MsgType><![CDATA[text]]></MsgType><Content><![CDATA[{3}]]></Content></xml>",
                openId, node("ToUserName"), WxPayApi.GenerateTimeStamp(), reply));
            response.Flush();
        }

        /// <summary>
        /// 创建公众号菜单：登录公司的“公众号菜单”服务链接（活动）各为一个链接按钮，返回微信的应答
        /// </summary>
        public static string CreateWxMenu(UserSession userSession)
        {
            List<ActivityModel> links = ActivityDALHelper.QueryServiceLinksByType(new ServiceLinkQueryCondition { ServiceLinkType = "公众号菜单" }, userSession);
            if (links.Count == 0)
            {
                throw new Exception("没有公众号菜单链接");
            }
            Tuple<string, string> app = GetWxAppIdByCompany(userSession.LoginCompany);
            string menu = JsonConvert.SerializeObject(new { button = links.Take(3).Select(l => new { type = "view", name = l.Title, url = l.LinkUrl }) });
            // Only the first three links become buttons. The menu is serialized and parsed back,
            // so the call receives a JSON object, and the answer is returned as compact JSON.
            return WxCode.Call("cgi-bin/menu/create?access_token=" + WxCode.GetAccessToken(app.Item1, app.Item2), JsonConvert.DeserializeObject(menu)).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// 公司的公众号 AppId、AppSecret（公司未设置时取 WxGzhAppID/WxGzhSecret）
        /// </summary>
        public static Tuple<string, string> GetWxAppIdByCompany(string company)
        {
            V_CompanyInfoModel info = CommonCache.GetCompanyInfo(company);
            // A blank company AppId falls back to the configured pair; otherwise the company's
            // GzhAppKey is returned as the secret.
            return string.IsNullOrWhiteSpace(info.GzhAppid)
                ? Tuple.Create(ConfigHelper.GetConfigValue("WxGzhAppID"), ConfigHelper.GetConfigValue("WxGzhSecret"))
                : Tuple.Create(info.GzhAppid, info.GzhAppKey);
        }
    }
}
