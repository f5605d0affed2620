/*
 * Builds and sends WeChat Pay v2 requests. WxPayData keeps parameters in ordinal key order, which
 * the MD5 signature relies on, and converts them to and from the flat XML the API uses.
 * WxPayConfig reads merchant settings from configuration on every call. WxPayApi sets the app id
 * (plus notify_url for orders), and Request then adds mch_id, a fresh nonce and finally the sign
 * before posting and parsing the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 微信支付参数（按参数名排序），MD5 签名，XML 报文
    /// </summary>
    public class WxPayData
    {
        /// <summary>
        /// The ordinal comparer sorts names by character code regardless of culture, e.g. appid
        /// before mch_id before nonce_str.
        /// </summary>
        private readonly SortedDictionary<string, object> m_values = new SortedDictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// 全部参数
        /// </summary>
        public SortedDictionary<string, object> Values { get { return m_values; } }

        public void SetValue(string key, object value)
        {
            // Setting an existing key replaces its value.
            m_values[key] = value;
        }

        public object GetValue(string key)
        {
            object value;
            // A missing key yields null rather than an exception.
            return m_values.TryGetValue(key, out value) ? value : null;
        }

        public SortedDictionary<string, object> GetValues()
        {
            return m_values;
        }

        /// <summary>
        /// 签名：非空参数（不含 sign）按名排序拼接，加 key=商户密钥，MD5 大写
        /// </summary>
        public string MakeSign()
        {
            // For example, {appid=a, body="", sign=X, total_fee=1} gives "appid=a&total_fee=1".
            // Empty values and any previous sign are left out, so signing again gives the same
            // result.
            string text = string.Join("&", m_values.Where(p => p.Key != "sign" && p.Value != null && p.Value.ToString() != "").Select(p => p.Key + "=" + p.Value));
            // The merchant key is appended as &key=..., and the hex MD5 is upper-cased.
            return EncryDecryHelper.MD5ToString(text + "&key=" + WxPayConfig.GetConfig().GetKey()).ToUpper();
        }

        public string ToXml()
        {
            StringBuilder xml = new StringBuilder("<xml>");
            // Null values are skipped, but unlike MakeSign, empty strings are still emitted. Keys
            // become element names and values are wrapped in CDATA.
            foreach (KeyValuePair<string, object> pair in m_values.Where(p => p.Value != null))
            {
                xml.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", pair.Key, pair.Value);
            }
            return xml.Append("</xml>").ToString();
        }

        public static WxPayData FromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            WxPayData data = new WxPayData();
            // Reads the children of the document's first node, and every value is stored as its
            // InnerText string.
            foreach (XmlNode node in doc.FirstChild.ChildNodes)
            {
                data.SetValue(node.Name, node.InnerText);
            }
            return data;
        }
    }

    /// <summary>
    /// 微信支付商户配置（Web.config）
    /// </summary>
    public class WxPayConfig
    {
        /// <summary>
        /// The single shared instance holds no state; each getter reads configuration afresh.
        /// </summary>
        private static readonly WxPayConfig config = new WxPayConfig();

        public static WxPayConfig GetConfig()
        {
            return config;
        }

        /// <summary>
        /// 公众号 AppId
        /// </summary>
        public string GetAppID() { return ConfigHelper.GetConfigValue("WxGzhAppID"); }
        /// <summary>
        /// 小程序 AppId
        /// </summary>
        public string GetAppID_X() { return ConfigHelper.GetConfigValue("WxAppID"); }
        public string GetMchID() { return ConfigHelper.GetConfigValue("WxMchID"); }
        public string GetKey() { return ConfigHelper.GetConfigValue("WxPayKey"); }
    }

    /// <summary>
    /// 微信支付 v2 接口（WxPayApiUrl）
    /// </summary>
    public static class WxPayApi
    {
        /// <summary>
        /// 统一下单
        /// </summary>
        public static WxPayData UnifiedOrder(WxPayData data, int timeOut)
        {
            // trade_type must be set before this call: JSAPI orders use the mini-program app id,
            // and all others use the official account id.
            data.SetValue("appid", data.GetValue("trade_type") as string == "JSAPI" ? WxPayConfig.GetConfig().GetAppID_X() : WxPayConfig.GetConfig().GetAppID());
            data.SetValue("notify_url", ConfigHelper.GetConfigValue("WxPayNotifyUrl"));
            return Request("pay/unifiedorder", data);
        }

        /// <summary>
        /// 查询订单
        /// </summary>
        public static WxPayData OrderQuery(WxPayData data, int timeOut)
        {
            // Order queries always use the mini-program app id.
            data.SetValue("appid", WxPayConfig.GetConfig().GetAppID_X());
            return Request("pay/orderquery", data);
        }

        private static WxPayData Request(string path, WxPayData data)
        {
            // sign must be computed last because mch_id and nonce_str are part of the signed
            // string.
            data.SetValue("mch_id", WxPayConfig.GetConfig().GetMchID());
            data.SetValue("nonce_str", GenerateNonceStr());
            data.SetValue("sign", data.MakeSign());
            return WxPayData.FromXml(CommonFun.HttpPostData(ConfigHelper.GetConfigValue("WxPayApiUrl") + path, data.ToXml(), Encoding.UTF8, "text/xml"));
        }

        /// <summary>
        /// 时间戳（秒）
        /// </summary>
        public static string GenerateTimeStamp()
        {
            // Seconds since the Unix epoch in UTC, rounded to the nearest whole second by
            // Convert.ToInt64.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
        }

        /// <summary>
        /// 随机字符串
        /// </summary>
        public static string GenerateNonceStr()
        {
            // 32 hex characters with no hyphens.
            return Guid.NewGuid().ToString("N");
        }
    }
}
