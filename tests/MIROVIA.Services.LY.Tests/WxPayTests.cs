/*
 * Covers WeChat sign-in and account binding, QR codes, JS-SDK signatures, payment orders, and the
 * payment callbacks that settle a waybill's fee. Tests seed customers, waybills and fees with Sql
 * and call the API with Post or Send. They then check both the response and the rows the endpoints
 * write: T_AR_RECEIPT for receipts, T_SAL_WAYBILL_FEE for payment state and T_AR_WRITEOFFRECORDS
 * for write-offs. CustomerToken builds a customer session token, while Program's Token() is used
 * for staff calls, and some endpoints accept only one of the two. Outside services answer from the
 * address in Stubs, where one call marks an order paid. Gcm encrypts a notification so the native
 * callback can decrypt it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WxPayTests
    {
        /// <summary>
        /// The port comes from TEST_STUBS_PORT or falls back to 18090. The trailing slash lets
        /// paths be appended directly.
        /// </summary>
        private static readonly string Stubs = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("TEST_STUBS_PORT") ?? "18090") + "/";

        /// <summary>
        /// Returns the prefix plus the first 10 hex characters of a new GUID in lower case, so
        /// codes and numbers differ between runs.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private static string CustomerToken(long id)
        {
            // Serializes a session for the customer id (cast to int) to JSON and DES-encrypts it
            // with the external key. This is the same encryption whose decrypted UserId the first
            // test reads from the sign-in token.
            return EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)id, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);
        }

        /// <summary>
        /// A customer and a waybill whose fee is due.
        /// </summary>
        private static Tuple<int, int> WayBill(decimal amount)
        {
            int customer = Convert.ToInt32(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'Pay customer') returning FID", Unique("PC")).Rows[0][0]);
            int waybill = Convert.ToInt32(Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID) values(@p0,@p1) returning FID", Unique("PW"), customer).Rows[0][0]);
            // Both the total and the actual payment are set to amount, so the fee due equals it.
            // Item1 of the result is the customer id and Item2 the waybill id.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FTOTALAMOUNT,FACTUALPAYMENT) values(@p0,@p1,@p2,@p2)", waybill, customer, amount);
            return Tuple.Create(customer, waybill);
        }

        private static decimal Balance(int customer)
        {
            // Subtracts the active write-offs (FDISABLESTATUS=0) from the audited receipts
            // (FAUDITSTATUS=1). Each sum is wrapped in coalesce, so a customer with no rows gets 0
            // - 0 = 0, and a 40 receipt written off in full also gives 0.
            return Convert.ToDecimal(Sql(@"select (select coalesce(sum(FAMOUNT),0) from T_AR_RECEIPT where FCUSTOMERID=@p0 and FAUDITSTATUS=1)
                -(select coalesce(sum(FWRITEOFFAMOUNT),0) from T_AR_WRITEOFFRECORDS where FCUSTOMERID=@p0 and FDISABLESTATUS=0)", customer).Rows[0][0]);
        }

        [Fact]
        public void WeChatUsersSignInAndAreKnownAgain()
        {
            string code = Unique("code");
            // The login array carries the code, company and profile. The reply has code 0, a
            // customer Id, a UnionId starting with "u" and a Token.
            JObject first = Post("/api/WxPay/WxXiaoChengXvLogin", new { tjdsz提交的数组 = new[] { new { Code = code, Company = "1", userName = "Ann", avatarUrl = "http://a/x.png", Tel = "13900000001" } } });
            Assert.Equal(0, (int)first["code"]);
            long id = (long)first["data"]["Id"];
            Assert.StartsWith("u", (string)first["data"]["UnionId"]);
            // Signing in again with the same code returns the same Id, so a returning WeChat user
            // is matched instead of created again.
            Assert.Equal(id, (long)Post("/api/WxPay/WxXiaoChengXvLogin", new { tjdsz提交的数组 = new[] { new { Code = code, Company = "1" } } })["data"]["Id"]);
            Assert.Equal(id, (int)JObject.Parse(EncryDecryHelper.DESDecrypt((string)first["data"]["Token"], LoginContextEncryKey.ExternalKey))["UserId"]);
            // A code the WeChat service rejects comes back with its error text in msg.
            Assert.Contains("invalid code", (string)Post("/api/WxPay/WxXiaoChengXvLogin", new { tjdsz提交的数组 = new[] { new { Code = "bad1", Company = "1" } } })["msg"]);
            // GetCode returns the phone number the service gives for the code, which is 138
            // followed by eight digits, not the Tel sent at sign-in.
            Assert.Matches("^138[0-9]{8}$", (string)Post("/api/WxPay/GetCode", new { Code = code })["purePhoneNumber"]);

            // Creates a company with its own official-account app id and key. Its FID is read back
            // as a string and passed as Company and to Token(company:).
            string company = Convert.ToString(Sql("insert into T_BD_COMPANY(FNAME,FSHORTNAME,FGZHAPPID,FGZHAPPKEY) values(@p0,@p0,'wxgzhtest','gzhkey') returning FID", Unique("CO")).Rows[0][0]);
            string gzhCode = Unique("gzh");
            // Official-account sign-in with CustomerId returns that same customer. WxPcLogin with
            // the same code then finds the customer again, while an unknown code gives code 1.
            JObject gzh = Post("/api/WxPay/WxGzhLogin", new { Code = gzhCode, Company = company, CustomerId = id.ToString() });
            Assert.Equal(id, (long)gzh["data"]["Id"]);
            Assert.Equal("1", (string)Post("/api/WxPay/CheckIsFollow", new { Token = Token(company: long.Parse(company)), CustomerId = id.ToString() })["data"]["subscribe"]);
            // CustomerId "0" is reported as not following the account.
            Assert.Equal("未关注公众号!", (string)Post("/api/WxPay/CheckIsFollow", new { Token = Token(), CustomerId = "0" })["msg"]);
            Assert.Equal(id, (long)Post("/api/WxPay/WxPcLogin", new { Code = gzhCode })["data"]["Id"]);
            Assert.Equal(1, (int)Post("/api/WxPay/WxPcLogin", new { Code = Unique("nobody") })["code"]);

            string number = Unique("BW");
            // The password is stored as its MD5 text. Binding with a wrong password gives code 1,
            // and the right one returns the bound customer's Id.
            int bound = Convert.ToInt32(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FPWD) values(@p0,'Bound',@p1) returning FID", number, EncryDecryHelper.MD5ToString("pw1")).Rows[0][0]);
            Assert.Equal(1, (int)Post("/api/WxPay/BindWxGzhLogin", new { Email = number, Pwd = "wrong", Code = Unique("b"), Company = company })["code"]);
            string bindCode = Unique("bind");
            Assert.Equal(bound, (int)Post("/api/WxPay/BindWxGzhLogin", new { Email = number, Pwd = "pw1", Code = bindCode, Company = company })["data"]["Id"]);

            string webCode = Unique("web");
            // The check value is the MD5 of the code, the nick name and a fixed suffix joined
            // together. Any other access_token is refused as an illegal request.
            string check = EncryDecryHelper.GetMd5FromString(webCode + "Bo" + "SALT_PLACEHOLDER");
            Assert.Equal("非法请求！", (string)Post("/api/WxPay/WxLogin", new { Code = webCode, nickName = "Bo", access_token = "x" })["msg"]);
            JObject web = Post("/api/WxPay/WxLogin", new { Code = webCode, nickName = "Bo", access_token = check });
            Assert.Equal(0, (int)web["code"]);
            // Web sign-in succeeds with code 0 but returns a null Id.
            Assert.True(web["data"]["Id"].Type == JTokenType.Null);
        }

        [Fact]
        public void QrCodesAndJsSdkSignaturesAreMade()
        {
            string png = (string)Post("/api/WxPay/GetAppletCode", new { Token = Token(), type = "获取H5二维码", tjdsz提交的数组 = new[] { new { url = "https://example.com/invite?u=1" } } })["data"];
            // The H5 code comes back as base64, and its first four bytes must be the PNG file
            // signature.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(png).Take(4).ToArray());

            JObject code = Post("/api/WxPay/CreateWxCode", new { CompanyId = "1", CustomerId = "77", UserId = "5" });
            byte[] image = new HttpClient().GetByteArrayAsync((string)code["data"]["Url"]).Result;
            // The fetched image, read as text after its first 8 bytes, must be "77_5", which is
            // the customer id and the user id joined by an underscore.
            Assert.Equal("77_5", Encoding.UTF8.GetString(image, 8, image.Length - 8));
            JObject gzh = Post("/api/WxPay/CreateWxCode_GZH", new { CompanyId = "1", CustomerId = "77" });
            // The official-account variant returns a WeChat QR link instead of an image.
            Assert.StartsWith("http://weixin.qq.com/q/", (string)gzh["data"]["Url"]);
            Assert.Equal("21", (string)JObject.Parse(Send(HttpMethod.Get, "/api/WxPay/test", null).Content.ReadAsStringAsync().Result)["CompanyId"]);

            string company = Convert.ToString(Sql("insert into T_BD_COMPANY(FNAME,FGZHAPPID,FGZHAPPKEY) values(@p0,'wxjs','jskey') returning FID", Unique("JS")).Rows[0][0]);
            // The company's app id "wxjs" is echoed as appId. paySign must be 40 lower-case hex
            // characters, the length of a SHA-1 digest.
            JToken info = Post("/api/WxPay/GetWXInfo", new { Token = Token(), tjdsz提交的数组 = new[] { new { Company = company, url = "https://m.example.com/g", FGROUPNUMBER = "G1", TZ = "t", imgUrl = "i" } } })["data"];
            Assert.Equal("wxjs", (string)info["appId"]);
            Assert.Matches("^[0-9a-f]{40}$", (string)info["paySign"]);
        }

        [Fact]
        public void WeChatPayOrdersStayUnpaidUntilPaid()
        {
            // An order for 12.5 against product 88 returns a prepay package, and product_id holds
            // the trade number used to query the order.
            JObject pay = Post("/api/WxPay/WxPayment", new { total_fee = 12.5, product_id = "88", openId = "oX" });
            Assert.Equal(0, (int)pay["code"]);
            Assert.StartsWith("prepay_id=wx", (string)pay["data"]["package"]);
            string tradeNo = ((string)pay["data"]["product_id"]);
            JObject unpaid = Post("/api/WxPay/getPayResult", new { out_trade_no = tradeNo });
            // The order reads NOTPAY until the setpaid call on Stubs marks it paid, and then reads
            // SUCCESS. An unknown trade number gives code 1.
            Assert.Equal("NOTPAY", (string)unpaid["data"]["Values"]["trade_state"]);
            new HttpClient().PostAsync(Stubs + "wxpay/test/setpaid?out_trade_no=" + tradeNo, new StringContent("")).Wait();
            Assert.Equal("SUCCESS", (string)Post("/api/WxPay/getPayResult", new { out_trade_no = tradeNo })["data"]["Values"]["trade_state"]);
            Assert.Equal(1, (int)Post("/api/WxPay/getPayResult", new { out_trade_no = "none" })["code"]);

            // The GET answer is a bizpayurl link that carries the app id and the product id.
            string url = Send(HttpMethod.Get, "/api/WxPay/GetPrePayUrl?productId=P9", null).Content.ReadAsStringAsync().Result;
            Assert.Contains("weixin://wxpay/bizpayurl?appid=", url);
            Assert.Contains("product_id=P9", url);
        }

        [Fact]
        public void HlbOrdersAreTakenForWaybillsAndRecharges()
        {
            Tuple<int, int> bill = WayBill(66m);
            // Paying a waybill with a fee of 66 by scan creates an order for the full amount,
            // numbered by the waybill id and an underscore. It also writes an unaudited receipt of
            // 66.00 with the order's serial number.
            JObject scan = Post("/api/WxPay/WxPayScan", new { Token = Token(), WayBillId = bill.Item2 });
            Assert.Equal(0, (int)scan["code"]);
            Assert.Equal(66m, (decimal)scan["data"]["orderAmount"]);
            Assert.StartsWith(bill.Item2 + "_", (string)scan["data"]["orderNo"]);
            Assert.Equal("0:66.00:" + (string)scan["data"]["serialNumber"], string.Join(":", Sql("select FAUDITSTATUS,FAMOUNT,FSERIALNUMBER from T_AR_RECEIPT where FCUSTOMERID=@p0", bill.Item1).Rows[0].ItemArray));
            Assert.Equal(0, (int)Post("/api/WxPay/AliPayScan", new { Token = CustomerToken(bill.Item1), total_fee = 30 })["code"]);
            Assert.Equal("充值金额必须大于0", (string)Post("/api/WxPay/AppletPay", new { Token = CustomerToken(bill.Item1) })["msg"]);
            Assert.Equal(0, (int)Post("/api/WxPay/AppletPay", new { Token = CustomerToken(bill.Item1), WayBillId = bill.Item2, openId = "o1" })["code"]);
            Assert.Equal(0, (int)Post("/api/WxPay/WxPayAppPayPublic", new { Token = CustomerToken(bill.Item1), total_fee = 5 })["code"]);
            // WxPayAppPayPublic refuses a staff Token and needs the customer's token.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WxPay/WxPayAppPayPublic", new { Token = Token(), total_fee = 5 })["msg"]);
            Assert.StartsWith("prepay_id=wx", (string)Post("/api/WxPay/AppletPay_WxYs", new { Token = CustomerToken(bill.Item1), WayBillId = bill.Item2, openId = "o1" })["data"]["package"]);
            // The scan order, recharge, waybill applet order, public recharge and native applet
            // order each write an unaudited receipt, giving five rows. The refused calls add none.
            Assert.Equal(5, Sql("select 1 from T_AR_RECEIPT where FCUSTOMERID=@p0 and FAUDITSTATUS=0", bill.Item1).Rows.Count);
            // No receipt is audited, so the balance stays 0.
            Assert.Equal(0m, Balance(bill.Item1));
        }

        [Fact]
        public void HlbCallbackPaysTheWaybillAndCreditsTheReceipt()
        {
            Tuple<int, int> bill = WayBill(40m);
            JToken order = Post("/api/WxPay/WxPayScan", new { Token = Token(), WayBillId = bill.Item2 })["data"];
            // A customer token is refused. With a staff token, the endpoint returns the encrypted
            // callback body for the fields it is given.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WxPay/requestEncryptByAES?token=" + CustomerToken(bill.Item1), new { productCode = "WXPAYSCAN" })["msg"]);
            // dto builds that body for the scan order with a chosen status, so the same order can
            // be reported failed first and paid afterwards.
            Func<string, JToken> dto = status => Post("/api/WxPay/requestEncryptByAES?token=" + Token(), new { productCode = "WXPAYSCAN", orderNo = (string)order["orderNo"], serialNumber = (string)order["serialNumber"], orderStatus = status, orderAmount = 40, finishDate = "2026-12-01 10:00:00" })["data"];
            // A FAIL callback answers "Fail", leaves the fee unpaid and records the failed
            // recharge in the receipt remarks.
            Assert.Equal("Fail", Send(HttpMethod.Post, "/api/WxPay/WxPayCallback", dto("FAIL").ToString()).Content.ReadAsStringAsync().Result);
            Assert.Equal("待付款", (string)Sql("select FPAYMENTSTATUS from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", bill.Item2).Rows[0][0]);
            Assert.Contains("充值结果：失败", (string)Sql("select FREMARKS from T_AR_RECEIPT where FSERIALNUMBER=@p0", (string)order["serialNumber"]).Rows[0][0]);

            // A SUCCESS callback answers "SUCCESS", marks the fee paid and written off at 40.00
            // with write-off status 1, audits the receipt and adds one T_SAL_WAYBILL_R row.
            Assert.Equal("SUCCESS", Send(HttpMethod.Post, "/api/WxPay/WxPayCallback", dto("SUCCESS").ToString()).Content.ReadAsStringAsync().Result);
            Assert.Equal("已付款:1:40.00", string.Join(":", Sql("select FPAYMENTSTATUS,FWRITEOFFSTATUS,FWRITEOFFAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", bill.Item2).Rows[0].ItemArray));
            Assert.Equal(1, Convert.ToInt32(Sql("select FAUDITSTATUS from T_AR_RECEIPT where FSERIALNUMBER=@p0", (string)order["serialNumber"]).Rows[0][0]));
            Assert.Equal(1, Sql("select 1 from T_SAL_WAYBILL_R where FWAYBILLID=@p0", bill.Item2).Rows.Count);
            // The audited 40 receipt is matched by a 40 write-off, so the balance is 40 - 40 = 0.
            Assert.Equal(0m, Balance(bill.Item1));
        }

        [Fact]
        public void WeChatNativeCallbackIsDecryptedAndPaysTheWaybill()
        {
            Tuple<int, int> bill = WayBill(25m);
            // The native applet order returns its out_trade_no, which the notification must carry.
            string tradeNo = (string)Post("/api/WxPay/AppletPay_WxYs", new { Token = CustomerToken(bill.Item1), WayBillId = bill.Item2, openId = "o2" })["data"]["out_trade_no"];
            // Amounts in the notification are in fen, so total 2500 is 25.00.
            string plain = JsonConvert.SerializeObject(new { transaction_id = "4200" + bill.Item2, out_trade_no = tradeNo, trade_state = "SUCCESS", success_time = "2026-12-01T10:00:00+08:00", amount = new { total = 2500, payer_total = 2500 } });
            // notify puts the GCM-encrypted payload inside the notification envelope, so only the
            // key changes between the two posts.
            Func<string, string> notify = key => JsonConvert.SerializeObject(new { id = "n1", event_type = "TRANSACTION.SUCCESS", resource = new { algorithm = "AEAD_AES_256_GCM", ciphertext = Gcm(plain, key, "nonce0000001", "transaction"), nonce = "nonce0000001", associated_data = "transaction" } });
            // With the key ending in 2 the endpoint answers "Decryption failed", and the fee stays
            // unpaid because coalesce reads a null status as unpaid.
            HttpResponseMessage bad = Send(HttpMethod.Post, "/api/WxPay/WxPayCallback_WxYs", notify("apiv3key000000000000000000000002"));
            Assert.Contains("Decryption failed", bad.Content.ReadAsStringAsync().Result);
            Assert.Equal("待付款", Sql("select coalesce(FPAYMENTSTATUS,'待付款') from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", bill.Item2).Rows[0][0]);
            // With the other key the fee is paid, with a 25.00 write-off and the transaction id as
            // payment serial, and the receipt found by the trade number is audited.
            Assert.Contains("SUCCESS", Send(HttpMethod.Post, "/api/WxPay/WxPayCallback_WxYs", notify("apiv3key000000000000000000000001")).Content.ReadAsStringAsync().Result);
            Assert.Equal("已付款:25.00:4200" + bill.Item2, string.Join(":", Sql("select FPAYMENTSTATUS,FWRITEOFFAMOUNT,FPAYMENTSERIALNO from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", bill.Item2).Rows[0].ItemArray));
            Assert.Equal(1, Convert.ToInt32(Sql("select FAUDITSTATUS from T_AR_RECEIPT where FSERIALNUMBER=@p0", tradeNo).Rows[0][0]));
        }

        /// <summary>
        /// Encrypts plain with AES-GCM from BouncyCastle. The key, nonce and associated data are
        /// taken as UTF-8 bytes, and the tag is 128 bits. A 32-character key gives a 256-bit key,
        /// and the 12-character nonce gives a 96-bit IV.
        /// </summary>
        private static string Gcm(string plain, string key, string nonce, string aad)
        {
            var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            cipher.Init(true, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(Encoding.UTF8.GetBytes(key)), 128, Encoding.UTF8.GetBytes(nonce), Encoding.UTF8.GetBytes(aad)));
            byte[] data = Encoding.UTF8.GetBytes(plain), output = new byte[cipher.GetOutputSize(data.Length)];
            // ProcessBytes returns how many bytes it wrote, and DoFinal writes the remaining bytes
            // and the tag after them. The base64 result is the ciphertext followed by the tag.
            cipher.DoFinal(output, cipher.ProcessBytes(data, 0, data.Length, output, 0));
            return Convert.ToBase64String(output);
        }

        [Fact]
        public void TheOfficialAccountEchoesRepliesAndBuildsItsMenu()
        {
            // A GET with signature, timestamp, nonce and echostr answers with echostr. It also
            // logs the echostr in T_BD_OPERATIONLOG with the prefix checked on the next line.
            Assert.StartsWith("echo123", Send(HttpMethod.Get, "/api/WxPay/WxAction?signature=2471246d6e24be4ef5ff710913113002ddd11cac&timestamp=1&nonce=2&echostr=echo123", null).Content.ReadAsStringAsync().Result);
            Assert.Equal(1, Sql("select 1 from T_BD_OPERATIONLOG where OperateType='echostr' and Contents='========echo123'").Rows.Count);
            int customer = Convert.ToInt32(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'Fan') returning FID", Unique("FA")).Rows[0][0]);
            string openId = Unique("ofan");
            // A subscribe event whose key is "qrscene_1_" plus the customer id binds the sender's
            // open id to that customer, and the reply confirms the binding.
            string subscribe = "<xml><ToUserName>gh_1</ToUserName><FromUserName>" + openId + "</FromUserName><MsgType>event</MsgType><Event>subscribe</Event><EventKey>qrscene_1_" + customer + "</EventKey></xml>";
            Assert.Contains("已绑定您的账户", Send(HttpMethod.Post, "/api/WxPay/WxAction?signature=2471246d6e24be4ef5ff710913113002ddd11cac&timestamp=1&nonce=2", subscribe).Content.ReadAsStringAsync().Result);
            Assert.Equal(openId, Sql("select FOPENID from T_BD_CUSTOMER where FID=@p0", customer).Rows[0][0]);
            string number = Unique("WB");
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FSTATUS) values(@p0,'已签收')", number);
            // A text message holding a waybill number is answered with that waybill's status.
            Assert.Contains("运单" + number + "：已签收", Send(HttpMethod.Post, "/api/WxPay/WxAction?signature=2471246d6e24be4ef5ff710913113002ddd11cac&timestamp=1&nonce=2", "<xml><ToUserName>gh_1</ToUserName><FromUserName>" + openId + "</FromUserName><MsgType>text</MsgType><Content>" + number + "</Content></xml>").Content.ReadAsStringAsync().Result);

            Sql("delete from T_BD_ACTIVITY where ServiceLinkType='公众号菜单'");
            // With no menu links the call reports that none exist. After two links are inserted,
            // the reply reports two buttons.
            Assert.Equal("没有公众号菜单链接", (string)Post("/api/WxPay/CreateWxMenu", new { })["msg"]);
            Sql("insert into T_BD_ACTIVITY(Title,LinkUrl,ServiceLinkType) values('查件','https://m.example.com/track','公众号菜单'),('下单','https://m.example.com/order','公众号菜单')");
            Assert.Contains("\"buttons\":2", (string)Post("/api/WxPay/CreateWxMenu", new { })["msg"]);
        }
    }
}
