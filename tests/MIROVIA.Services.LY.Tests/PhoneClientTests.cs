/*
 * Exercises phone-client registration, login, password-free login and profile updates, then the
 * third-party login endpoints and the SSO app lookup. Login tokens here are decrypted with
 * LoginContextEncryKey.ExternalKey rather than the key used for peer logins. The third-party
 * checks rely on a repeat login with the same access token resolving to the same customer.
 */
using System;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class PhoneClientTests
    {
        [Fact]
        public void PhoneCustomersRegisterLogInAndUpdate()
        {
            // Builds the phone number from '1', the tick count from its ninth digit on, and three
            // random digits, so each run uses a fresh number.
            string tel = "1" + DateTime.Now.Ticks.ToString().Substring(8) + new Random().Next(100, 999);
            JObject reg = Post("/api/PhoneClient/PhoneRegister", new { Tel = tel, Pwd = "secret" });
            Assert.Equal(0, (int)reg["code"]);
            long id = (long)reg["data"]["Id"];
            // Phone registration sets the customer's FLOGINTYPE to 'MIROVIA'.
            Assert.Equal("MIROVIA", (string)Sql("select FLOGINTYPE from T_BD_CUSTOMER where FID=@p0", (int)id).Rows[0][0]);
            // A repeated Tel is refused here, and a repeated Name is refused on the PC
            // registration below.
            Assert.Equal("该手机号已注册！", (string)Post("/api/PhoneClient/PhoneRegister", new { Tel = tel, Pwd = "x" })["msg"]);
            Assert.Equal(0, (int)Post("/api/PhoneClient/PhoneRegister_JBPC", new { Name = "pc" + tel, Pwd = "secret" })["code"]);
            Assert.Equal("该账号已注册！", (string)Post("/api/PhoneClient/PhoneRegister_JBPC", new { Name = "pc" + tel, Pwd = "x" })["msg"]);

            // This login sends the MD5 string of the registered password. After PhoneUpDate the
            // new password is sent as given.
            JObject login = Post("/api/PhoneClient/PhoneLogin", new { Tel = tel, Pwd = EncryDecryHelper.MD5ToString("secret") });
            string token = (string)login["data"]["Token"];
            // The token's UserId is the id returned by registration.
            Assert.Equal((int)id, (int)JObject.Parse(EncryDecryHelper.DESDecrypt(token, LoginContextEncryKey.ExternalKey))["UserId"]);
            Assert.Equal("账号或密码错误！", (string)Post("/api/PhoneClient/PhoneLogin", new { Tel = tel, Pwd = "bad" })["msg"]);

            Assert.Equal(0, (int)Post("/api/PhoneClient/PasswordFreeLogin", new { Token = token, Id = id })["code"]);
            // The Id must match the token's user, so the next id up is refused.
            Assert.Equal("非法请求参数CustomerId！", (string)Post("/api/PhoneClient/PasswordFreeLogin", new { Token = token, Id = id + 1 })["msg"]);

            Assert.Equal(0, (int)Post("/api/PhoneClient/PhoneUpDate", new { Tel = tel, Pwd = "again" })["code"]);
            Assert.Equal(0, (int)Post("/api/PhoneClient/PhoneLogin", new { Tel = tel, Pwd = "again" })["code"]);
            // PhoneUpDateInfo renames the customer by Id without a token.
            Assert.Equal(0, (int)Post("/api/PhoneClient/PhoneUpDateInfo", new { Id = id, Name = "N" + tel })["code"]);
            Assert.Equal("N" + tel, (string)Sql("select FNAME from T_BD_CUSTOMER where FID=@p0", (int)id).Rows[0][0]);
        }

        [Fact]
        public void ThirdPartyLoginsFindOrMakeTheCustomer()
        {
            string token = "tok" + Guid.NewGuid().ToString("N");
            JObject fb = Post("/api/PhoneClient/PhoneFaceBookLogin", new { AccessToken = token });
            Assert.Equal(0, (int)fb["code"]);
            // A second login with the same access token returns the same customer id.
            Assert.Equal((long)fb["data"]["Id"], (long)Post("/api/PhoneClient/PhoneFaceBookLogin", new { AccessToken = token })["data"]["Id"]);
            // An access token prefixed with 'bad' is refused, with the reason following the
            // prefix.
            Assert.StartsWith("FaceBook登录失败：", (string)Post("/api/PhoneClient/PhoneFaceBookLogin", new { AccessToken = "bad" + token })["msg"]);

            JObject line = Post("/api/PhoneClient/PhoneLineLogin", new { access_token = token });
            Assert.StartsWith("LINE User", (string)line["data"]["Name"]);
            // The same token on the LINE endpoint yields a different customer from the Facebook
            // one.
            Assert.NotEqual((long)fb["data"]["Id"], (long)line["data"]["Id"]);

            // The accepted openid is 'tt' plus the first 16 hex digits of the token's MD5,
            // computed by the database. 'tt0' does not match and is refused.
            string openId = "tt" + (string)Sql("select substr(md5(@p0),1,16)", token).Rows[0][0];
            Assert.Equal(0, (int)Post("/api/PhoneClient/PhoneTikTokLogin", new { access_token = token, openid = openId })["code"]);
            Assert.Equal("TikTok登录失败：access_token or open_id is invalid", (string)Post("/api/PhoneClient/PhoneTikTokLogin", new { access_token = token, openid = "tt0" })["msg"]);

            string platform = "P" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // App info is seeded under a fresh platform name, so the lookup returns exactly this
            // Appid.
            Sql("insert into T_BD_THRIDPARTYSSOAPPINFO(Platform,Appid) values(@p0,'app-1')", platform);
            Assert.Equal("app-1", (string)Post("/api/PhoneClient/QuerySsoAppInfo", new { Platform = platform })["data"]["Appid"]);
        }
    }
}
