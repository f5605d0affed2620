/*
 * Creates payment orders, either on the gateway at HLBApiUrl or on the WeChat Pay v3 JSAPI
 * endpoint, and records each accepted order as an unaudited receipt in T_AR_RECEIPT. Every order
 * follows the same path. First, Order sets the amount and builds the order number. Then the
 * gateway is called. AddReceipt runs only after the gateway accepts, so a rejected or failed order
 * leaves no receipt. When WayBillId is set, the amount is the open balance from the waybill fee
 * row; otherwise total_fee is taken as a top-up. The file also holds AES/ECB helpers for HLB
 * message content, and WxSign_DGJHelper decrypts v3 notification payloads with AES-GCM.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 合利宝（HLBApiUrl）与微信原生（WxPayApiUrl v3）下单：运单付款或充值（订单号“运单Id_时间”或“CZ时间”），下单后记一张待审核的充值水单（流水号），由支付回调审核
    /// </summary>
    public static class HLBwxpayDALHelper
    {
        /// <summary>
        /// 合利宝公众号支付
        /// </summary>
        public static object WxPayAppPayPublic(WxPayModel model)
        {
            // The four HLB entry points differ only in product code and in the config key that
            // names the signing secret. The product code is also the URL suffix after "trade/".
            return HLBOrder(model, "WXPAYOA", ConfigKey.signKeyPublic);
        }

        /// <summary>
        /// 合利宝微信扫码支付
        /// </summary>
        public static object WxPayScan(WxPayModel model)
        {
            return HLBOrder(model, "WXPAYSCAN", ConfigKey.signKeyScan);
        }

        /// <summary>
        /// 合利宝支付宝扫码支付
        /// </summary>
        public static object AliPayScan(WxPayModel model)
        {
            return HLBOrder(model, "ALIPAYSCAN", ConfigKey.signKeyScanAliPay);
        }

        /// <summary>
        /// 合利宝小程序支付
        /// </summary>
        public static object AppletPay(WxPayModel model)
        {
            return HLBOrder(model, "WXAPPLET", "hlbAppletSignKey");
        }

        /// <summary>
        /// 微信原生（v3 JSAPI）小程序支付：流水号即商户订单号
        /// </summary>
        public static object AppletPay_WxYs(WxPayModel model)
        {
            string orderNo;
            // Order runs before any network call, so an unpaid-balance or amount error throws
            // without contacting WeChat.
            decimal amount = Order(model, out orderNo);
            // The amount in yuan is sent as whole fen, so 12.34 becomes 1234. The payer is the
            // caller's openId.
            JObject answer = JObject.Parse(CommonFun.HttpPostData(ConfigHelper.GetConfigValue("WxPayApiUrl") + "v3/pay/transactions/jsapi", JsonConvert.SerializeObject(new
            {
                appid = WxPayConfig.GetConfig().GetAppID_X(),
                mchid = WxPayConfig.GetConfig().GetMchID(),
                description = "运费",
                out_trade_no = orderNo,
                notify_url = ConfigHelper.GetConfigValue("WxPayNotifyUrl"),
                amount = new { total = Convert.ToInt32(amount * 100), currency = "CNY" },
                payer = new { openid = model.openId }
            }), Encoding.UTF8, "application/json"));
            // Any reply without prepay_id counts as a failure, and the reply's message field goes
            // into the exception.
            if (answer["prepay_id"] == null)
            {
                throw new Exception("微信下单失败：" + (string)answer["message"]);
            }
            // The order number is stored both as the receipt number and as its serial number.
            AddReceipt(model, orderNo, orderNo, amount, "微信原生支付");
            // Builds the values the mini program passes to its payment call.
            WxPayData pay = new WxPayData();
            pay.SetValue("appId", WxPayConfig.GetConfig().GetAppID_X());
            pay.SetValue("timeStamp", WxPayApi.GenerateTimeStamp());
            pay.SetValue("nonceStr", WxPayApi.GenerateNonceStr());
            pay.SetValue("package", "prepay_id=" + (string)answer["prepay_id"]);
            pay.SetValue("signType", "MD5");
            // paySign is computed before out_trade_no and orderAmount are set, so those two values
            // cannot be part of the signature.
            pay.SetValue("paySign", pay.MakeSign());
            pay.SetValue("out_trade_no", orderNo);
            pay.SetValue("orderAmount", amount);
            return pay.GetValues();
        }

        private static object HLBOrder(WxPayModel model, string productCode, string signKey)
        {
            string orderNo;
            decimal amount = Order(model, out orderNo);
            // content is serialized once, and that same string is both sent and signed. The sign
            // is the MD5 of content followed by the configured secret.
            string content = JsonConvert.SerializeObject(new { productCode = productCode, orderNo = orderNo, orderAmount = amount, openId = model.openId, appId = model.appId, goodsName = "运费" });
            JObject answer = JObject.Parse(CommonFun.HttpPostData(ConfigHelper.GetConfigValue("HLBApiUrl") + "trade/" + productCode, JsonConvert.SerializeObject(new
            {
                customerNumber = ConfigHelper.GetConfigValue(ConfigKey.hlbNumber),
                content = content,
                sign = EncryDecryHelper.MD5ToString(content + ConfigHelper.GetConfigValue(signKey))
            }), Encoding.UTF8, "application/json"));
            // Any retCode other than "0000" throws with retMsg, before a receipt is written.
            if ((string)answer["retCode"] != "0000")
            {
                throw new Exception("合利宝下单失败：" + (string)answer["retMsg"]);
            }
            // The gateway's serialNumber becomes the receipt serial, and the order number becomes
            // the receipt number.
            AddReceipt(model, orderNo, (string)answer["serialNumber"], amount, "合利宝" + productCode);
            // The amount is added to the gateway reply before it is returned to the caller.
            answer["orderAmount"] = amount;
            return answer;
        }

        /// <summary>
        /// 订单号与金额：运单为未核销的实付（或应收），充值为传入金额
        /// </summary>
        private static decimal Order(WxPayModel model, out string orderNo)
        {
            // A positive WayBillId means a waybill payment; anything else is treated as a top-up.
            if (model.WayBillId > 0)
            {
                // Due amount = FACTUALPAYMENT, or FTOTALAMOUNT when that is null, minus
                // FWRITEOFFAMOUNT (null counts as 0). For example, actual null, total 100 and
                // write-off 30 give 70.
                DataTable fee = SqlHelper.Query("select isnull(FACTUALPAYMENT,FTOTALAMOUNT)-isnull(FWRITEOFFAMOUNT,0) Amount,FCUSTOMERID from T_SAL_WAYBILL_FEE where FWAYBILLID=@Id",
                    BaseDataDALHelper.P("@Id", (int)model.WayBillId)).Tables[0];
                if (fee.Rows.Count == 0)
                {
                    throw new Exception("运单未设置应收");
                }
                decimal amount = fee.Rows[0]["Amount"].ToDecimal();
                // Zero or less means nothing is left to pay, so the order is refused.
                if (amount <= 0)
                {
                    throw new Exception("运单已付款");
                }
                // When the caller gave no customer, the waybill's customer is written back into
                // the model, and AddReceipt later reads it from there.
                if (model.CustomerId <= 0)
                {
                    model.CustomerId = StringHelper.ToLong(fee.Rows[0]["FCUSTOMERID"]);
                }
                // The order number is the waybill Id, an underscore and the local time to the
                // millisecond, so Id 123 gives "123_" followed by 17 digits.
                orderNo = model.WayBillId + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                return amount;
            }
            if (model.total_fee <= 0)
            {
                throw new Exception("充值金额必须大于0");
            }
            // A top-up order number is "CZ", the customer Id, an underscore and the same
            // timestamp. total_fee is used unchanged.
            orderNo = "CZ" + model.CustomerId + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
            return model.total_fee;
        }

        private static void AddReceipt(WxPayModel model, string orderNo, string serialNumber, decimal amount, string remarks)
        {
            // The receipt starts with audit status 0 and the current time as paid date. The
            // customer Id is also stored as its creator.
            SqlHelper.ExecuteSQL(@"insert into T_AR_RECEIPT(FNUMBER,FCUSTOMERID,FAMOUNT,FPAIDDATE,FAUDITSTATUS,FSERIALNUMBER,FREMARKS,FCREATERID)
                values(@Number,@CustomerId,@Amount,now(),0,@SerialNumber,@Remarks,@CustomerId)", BaseDataDALHelper.P("@Number", orderNo),
                BaseDataDALHelper.P("@CustomerId", model.CustomerId), BaseDataDALHelper.P("@Amount", amount), BaseDataDALHelper.P("@SerialNumber", serialNumber),
                BaseDataDALHelper.P("@Remarks", remarks));
        }

        /// <summary>
        /// 合利宝报文：内容 AES 加密，MD5 签名
        /// </summary>
        public static HLBDto ProcessContent(string hlbNumber, string aesKey, string signKey, HLBResponseContent content)
        {
            // The JSON is serialized once. The AES content is built from it, and the MD5 sign is
            // taken over that plain JSON plus signKey.
            string json = JsonConvert.SerializeObject(content);
            return new HLBDto { customerNumber = hlbNumber, productCode = content.productCode, content = EncryptByAES(json, aesKey), sign = EncryDecryHelper.MD5ToString(json + signKey) };
        }

        /// <summary>
        /// AES/ECB/PKCS7 解密（base64）
        /// </summary>
        public static string DecryptByAES(string content, string key)
        {
            // The content must be base64. Bad base64, a wrong key or bad padding throw instead of
            // returning a value.
            using (ICryptoTransform decryptor = Aes(key).CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(content);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static string EncryptByAES(string content, string key)
        {
            using (ICryptoTransform encryptor = Aes(key).CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(content);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static SymmetricAlgorithm Aes(string key)
        {
            // The key is the UTF-8 bytes of the string, so it must come to 16, 24 or 32 bytes. ECB
            // mode uses no IV.
            return new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
        }
    }

    /// <summary>
    /// 微信支付 v3 回调报文解密
    /// </summary>
    public static class WxSign_DGJHelper
    {
        /// <summary>
        /// AEAD_AES_256_GCM 解密（密文 base64，末 16 字节为认证标签）；解不开返回 null
        /// </summary>
        public static string DecryptAES256GCM(string ciphertext, string associatedData, string nonce, string key)
        {
            try
            {
                // The tag length is 128 bits. The key, nonce and associated data are each used as
                // their UTF-8 bytes, and a null associated data counts as empty.
                Org.BouncyCastle.Crypto.Modes.GcmBlockCipher cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
                cipher.Init(false, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(Encoding.UTF8.GetBytes(key)), 128,
                    Encoding.UTF8.GetBytes(nonce), Encoding.UTF8.GetBytes(associatedData ?? "")));
                byte[] data = Convert.FromBase64String(ciphertext);
                // The ciphertext ends with the 16-byte tag, so on decryption GetOutputSize leaves
                // room only for the plain text.
                byte[] plain = new byte[cipher.GetOutputSize(data.Length)];
                int length = cipher.ProcessBytes(data, 0, data.Length, plain, 0);
                // DoFinal checks the tag and throws on a mismatch, which the catch turns into
                // null.
                length += cipher.DoFinal(plain, length);
                return Encoding.UTF8.GetString(plain, 0, length);
            }
            catch (Exception)
            {
                // Any failure returns null: bad base64, a bad key size or a wrong tag. Callers
                // must check for null.
                return null;
            }
        }
    }
}
