/*
 * Gathers payment and WeChat data shapes: login parameters, payment parameters and results,
 * promotion codes, access-token and JS-SDK ticket replies, and Helipay order content with its
 * signed envelope. It also holds the payment-status labels, the mini-program phone reply, and the
 * WeChat Pay v3 notification with its decrypted transaction. Many lowercase and snake_case names
 * here, such as access_token, expires_in, out_trade_no and trade_state, spell the keys of the
 * WeChat payloads they mirror.
 */
using System.Collections.Generic;

namespace MIROVIA.Services.LY.Model
{
    /// <summary>
    /// 微信授权登录参数
    /// </summary>
    public class WeiXinAccessTokenModel : BaseModel
    {
        /// <summary>
        /// 授权码
        /// </summary>
        public string Code { get; set; }
        public string nickName { get; set; }
        public string avatarUrl { get; set; }
        public string access_token { get; set; }
        public string Appid { get; set; }
        public string Secret { get; set; }
        /// <summary>
        /// 登录类型：小程序/公众号
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// 小程序 openid
        /// </summary>
        public string APPOPENID { get; set; }
        public string unionid { get; set; }
        /// <summary>
        /// 登录公司
        /// </summary>
        public string Company { get; set; }
        public string CustomerId { get; set; }
        public string SaleerId { get; set; }
        /// <summary>
        /// CountryId is a plain long, so it reads as 0 when unset, while the string ids beside it
        /// read as null.
        /// </summary>
        public long CountryId { get; set; }
        public string Tel { get; set; }
        public string CustomerNumber { get; set; }
        /// <summary>
        /// 绑定账户（编码或电话）及密码
        /// </summary>
        public string Email { get; set; }
        public string Pwd { get; set; }
        /// <summary>
        /// 是否关注公众号（1 已关注）
        /// </summary>
        public string subscribe { get; set; }
    }

    /// <summary>
    /// 微信支付参数与结果
    /// </summary>
    public class WxPayModel : BaseModel
    {
        public string appId { get; set; }
        public string timeStamp { get; set; }
        public string nonceStr { get; set; }
        /// <summary>
        /// package holds the prepay value in the form WeChat's JSAPI payment expects,
        /// prepay_id=&lt;id&gt;.
        /// </summary>
        public string package { get; set; }
        public string signType { get; set; }
        /// <summary>
        /// paySign is the signature over the other payment parameters, so changing any of them
        /// after signing makes it invalid.
        /// </summary>
        public string paySign { get; set; }
        public string url { get; set; }
        public string FGROUPNUMBER { get; set; }
        public string TZ { get; set; }
        public string imgUrl { get; set; }
        public string trade_type { get; set; }
        /// <summary>
        /// 金额（元；WxPayment 中换算为分）
        /// </summary>
        public decimal total_fee { get; set; }
        public string product_id { get; set; }
        public string openId { get; set; }
        /// <summary>
        /// code_url is what a native, scan-to-pay order returns, while appId through paySign serve
        /// in-app JSAPI payment; trade_type says which kind the order is.
        /// </summary>
        public string code_url { get; set; }
        /// <summary>
        /// out_trade_no is the merchant's order number and transaction_id the one WeChat assigns;
        /// ResourceDec in the v3 notification carries the same two fields.
        /// </summary>
        public string out_trade_no { get; set; }
        public string transaction_id { get; set; }
        /// <summary>
        /// 付款客户、运单（无运单为充值）
        /// </summary>
        public long CustomerId { get; set; }
        /// <summary>
        /// Only WayBillId is nullable; CustomerId is a plain long and reads as 0 when unset.
        /// </summary>
        public long? WayBillId { get; set; }
    }

    /// <summary>
    /// 推广码
    /// </summary>
    public class WxCodeModel : BaseModel
    {
        public string CompanyId { get; set; }
        public string CustomerId { get; set; }
        public string UserId { get; set; }
        /// <summary>
        /// 推广码链接、票据
        /// </summary>
        public string Url { get; set; }
        public string Ticket { get; set; }
    }

    /// <summary>
    /// 公众号接口调用凭据
    /// </summary>
    public class WxAccessTokenModel
    {
        public string Access_token { get; set; }
        /// <summary>
        /// Expires_in is a lifetime in seconds counted from issue, not an absolute time.
        /// </summary>
        public int Expires_in { get; set; }
    }

    /// <summary>
    /// JS-SDK 票据
    /// </summary>
    public class WxTicketModel
    {
        public string ticket { get; set; }
        /// <summary>
        /// As with the access token, expires_in is a lifetime in seconds.
        /// </summary>
        public int expires_in { get; set; }
    }

    /// <summary>
    /// 合利宝订单内容（回调解密后，或待加密的内容）
    /// </summary>
    public class HLBResponseContent
    {
        public string productCode { get; set; }
        public string orderNo { get; set; }
        public string serialNumber { get; set; }
        public string orderStatus { get; set; }
        /// <summary>
        /// orderAmount is a decimal, unlike the whole-fen integers in ResourceAmount.
        /// </summary>
        public decimal orderAmount { get; set; }
        public string finishDate { get; set; }
    }

    /// <summary>
    /// 合利宝报文：加密内容与签名
    /// </summary>
    public class HLBDto
    {
        public string customerNumber { get; set; }
        public string productCode { get; set; }
        public string content { get; set; }
        public string sign { get; set; }
    }


    /// <summary>
    /// 付款状态
    /// </summary>
    public static class PaymentStatus
    {
        /// <summary>
        /// Being const, these strings are copied into calling assemblies at compile time, so
        /// changing one needs every user rebuilt.
        /// </summary>
        public const string Paid = "已付款";
        public const string TobePaid = "待付款";
    }
}

namespace MIROVIA.Services.LY.Model.Result
{
    /// <summary>
    /// 小程序用户手机号
    /// </summary>
    public class phoneEntity
    {
        /// <summary>
        /// phoneNumber keeps the area code for numbers outside mainland China, while
        /// purePhoneNumber omits it and countryCode holds it separately.
        /// </summary>
        public string phoneNumber { get; set; }
        public string purePhoneNumber { get; set; }
        public string countryCode { get; set; }
        /// <summary>
        /// errmsg lets an error reply bind to the same type, with the phone fields left null.
        /// </summary>
        public string errmsg { get; set; }
    }
}

namespace MIROVIA.Services.LY.Model.WxYsCallback
{
    /// <summary>
    /// 微信支付 v3 回调通知
    /// </summary>
    public class WxPayNotifyModel
    {
        public string id { get; set; }
        public string create_time { get; set; }
        public string event_type { get; set; }
        public string resource_type { get; set; }
        /// <summary>
        /// resource arrives encrypted; its ciphertext decrypts into ResourceDec.
        /// </summary>
        public NotifyResource resource { get; set; }
    }

    public class NotifyResource
    {
        /// <summary>
        /// For WeChat Pay v3 the algorithm is AEAD_AES_256_GCM. nonce and associated_data are the
        /// other inputs besides the APIv3 key, and ciphertext is base64 with the authentication tag
        /// at its end.
        /// </summary>
        public string algorithm { get; set; }
        public string ciphertext { get; set; }
        public string nonce { get; set; }
        public string associated_data { get; set; }
        public string original_type { get; set; }
    }

    /// <summary>
    /// 解密后的交易
    /// </summary>
    public class ResourceDec
    {
        public string transaction_id { get; set; }
        public string out_trade_no { get; set; }
        /// <summary>
        /// trade_state is a code such as SUCCESS or NOTPAY, and only SUCCESS means the payment went
        /// through.
        /// </summary>
        public string trade_state { get; set; }
        /// <summary>
        /// success_time is an RFC 3339 timestamp kept as text.
        /// </summary>
        public string success_time { get; set; }
        public ResourceAmount amount { get; set; }
    }

    public class ResourceAmount
    {
        /// <summary>
        /// Amounts are whole fen, so 12.34 yuan arrives as total = 1234. payer_total is what the
        /// payer actually paid and can be lower than total when a discount applies.
        /// </summary>
        public int total { get; set; }
        public int payer_total { get; set; }
    }
}
