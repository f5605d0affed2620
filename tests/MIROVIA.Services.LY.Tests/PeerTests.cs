/*
 * Covers customer login for peers and checks that each peer query is limited to the logged-in
 * customer. The first test seeds one customer with a bill, fees, costs, a shipping mark and a
 * parcel, plus a second customer with one of each. It then logs in, decrypts the returned token to
 * check the session, and expects every query to return only the first customer's rows. The second
 * test checks the wrong-password countdown and the lock that follows it.
 */
using System;
using System.Linq;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class PeerTests
    {
        [Fact]
        public void CustomerLogsInAndQueriesOnlyItsOwnBillsMarksAndParcels()
        {
            // The stored password is the MD5 string of the name, and the same string is sent at
            // login.
            string name = "peer" + Guid.NewGuid().ToString("N").Substring(0, 8), pwd = EncryDecryHelper.MD5ToString(name);
            int me = (int)Sql("insert into T_BD_CUSTOMER(FNAME,FPWD,FCOMPANY) values(@p0,@p1,7) returning FID", name, pwd).Rows[0][0];
            int other = (int)Sql("insert into T_BD_CUSTOMER(FNAME) values(@p0) returning FID", name + "o").Rows[0][0];
            int bill = (int)Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS,FQTY) values(@p0,@p1,'待打包',3) returning FID", "W" + name, me).Rows[0][0];
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID) values(@p0,@p1)", "W" + name + "o", other);
            // The fees total 100 + 20 = 120 and the T_SAL_WAYBILL_C row is 45, so the expected
            // profit is 120 − 45 = 75.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT) values(@p0,100),(@p0,20)", bill);
            Sql("insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT) values(@p0,45)", bill);
            Sql("insert into T_BD_SHIPPINGMARKS(FNUMBER,FCUSTOMERID) values(@p0,@p1),(@p2,@p3)", "M" + name, me, "M" + name + "o", other);
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTATUS,FSTORAGEDATE) values(@p0,@p1,'已入库',now()),(@p2,@p3,'已入库',now())", "E" + name, me, "E" + name + "o", other);

            JObject login = Post("/api/Peer/CustomerLogin", new { Name = name, Pwd = pwd, LoginType = "网页" });
            Assert.Equal(0, (int)login["code"]);
            string token = (string)login["data"];
            // The token is the session JSON, DES-encrypted with LoginContextEncryKey.Key, so
            // decrypting it exposes UserId and Company.
            JObject session = JObject.Parse(EncryDecryHelper.DESDecrypt(token, LoginContextEncryKey.Key));
            Assert.Equal(me, (int)session["UserId"]);
            Assert.Equal(7, (long)session["Company"]);

            // Passing the other customer's id still returns only this customer's bill, so the
            // token's user takes precedence over CustomerId.
            JToken wb = ((JArray)Post("/api/Peer/QueryWayBill", new { Token = token, CustomerId = other.ToString() })["data"]).Single();
            Assert.Equal("W" + name, (string)wb["Number"]);
            JToken profit = ((JArray)Post("/api/Peer/QueryWayBillProfit", new { Token = token })["data"]).Single();
            Assert.Equal(75m, (decimal)profit["Profit"]);
            Assert.Equal("M" + name, (string)((JArray)Post("/api/Peer/QueryShippingMarks", new { Token = token })["data"]).Single()["Number"]);
            Assert.Equal("E" + name, (string)((JArray)Post("/api/Peer/QueryExpress", new { Token = token })["data"]).Single()["ExpressNo"]);

            // The bill and the parcel were both seeded today, so today's counts are 1 each.
            JToken today = ((JArray)Post("/api/Peer/QueryStatisticsToday", new { Token = token })["data"]).Single();
            Assert.Equal(1, (int)today["ExpressCount"]);
            Assert.Equal(1, (int)today["WayBillCount"]);
            JArray week = (JArray)Post("/api/Peer/QueryDataStatistics", new { Token = token })["data"];
            // The week has seven entries. The bill made today counts in the last one, and the
            // first is zero.
            Assert.Equal(7, week.Count);
            Assert.Equal(1, (int)week.Last()["WayBillCount"]);
            Assert.Equal(0, (int)week.First()["WayBillCount"]);
        }

        [Fact]
        public void CustomerWrongPasswordsCountDownAndLock()
        {
            string name = "peer" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql("insert into T_BD_CUSTOMER(FNAME,FPWD) values(@p0,'right')", name);
            // Five wrong tries count the remaining chances down 4, 3, 2, 1, 0. After that even the
            // right password gets the locked message.
            for (int left = 4; left >= 0; left--)
            {
                Assert.Equal(string.Format("密码不对，您还有{0}次机会，否则账号将被锁住！", left), (string)Post("/api/Peer/CustomerLogin", new { Name = name, Pwd = "wrong" })["msg"]);
            }
            Assert.Equal("该用户名不存在或已被锁住，请联系管理员！", (string)Post("/api/Peer/CustomerLogin", new { Name = name, Pwd = "right" })["msg"]);
        }
    }
}
