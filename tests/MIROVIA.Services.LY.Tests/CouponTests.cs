/*
 * Integration tests for the coupon API. They create customers, waybills and fee rows directly with
 * SQL and drive the CouponInfo endpoints over HTTP through the shared Post, Sql and Token helpers.
 * Each test then checks both the JSON answers and the rows left in the database. A coupon moves
 * through add, audit, receive by a customer and bind to a waybill, and each test uses fresh random
 * names and numbers so that runs do not collide.
 */
using System;
using System.Linq;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class CouponTests
    {
        /// <summary>
        /// Inserts a customer with a random 'CP'-prefixed number and returns the FID generated for
        /// it.
        /// </summary>
        private static int Customer()
        {
            return Convert.ToInt32(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTEL) values(@p0,'Coupon customer','13800000000') returning FID", "CP" + Guid.NewGuid().ToString("N").Substring(0, 10)).Rows[0][0]);
        }

        /// <summary>
        /// Builds the token a customer sends: a UserSession for that id, serialized to JSON and
        /// DES-encrypted with the external key. Staff calls use Token() instead.
        /// </summary>
        private static string CustomerToken(int id)
        {
            return EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = id, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);
        }

        /// <summary>
        /// Adds a coupon worth 20 off a 100 minimum, with a quantity of 1 and validity of five
        /// days, then finds it by its unique name to get the id. Properties in extra are merged
        /// over these defaults and replace any with the same name.
        /// </summary>
        private static long NewCoupon(string name, object extra = null)
        {
            JObject body = JObject.FromObject(new { Token = Token(), Name = name, Amount = 20, MinAmount = 100, Quantity = 1, EndDate = DateTime.Now.AddDays(5).ToString("yyyy-MM-dd") });
            if (extra != null) body.Merge(JObject.FromObject(extra));
            Assert.Equal(0, (int)Post("/api/CouponInfo/AddCoupon", body)["code"]);
            return (long)((JArray)Post("/api/CouponInfo/QueryCoupon", new { Token = Token(), Name = name })["data"]).Single()["Id"];
        }

        [Fact]
        public void CouponsAreAddedModifiedAuditedAndDeleted()
        {
            string name = "CA" + Guid.NewGuid().ToString("N");
            long id = NewCoupon(name);
            // The modify call sends only Amount, which is why the later query sees Amount 30 while
            // MinAmount is still 100.
            Assert.Equal(0, (int)Post("/api/CouponInfo/ModifyCoupon", new { Token = Token(), Id = id, Amount = 30 })["code"]);
            Assert.Equal(0, (int)Post("/api/CouponInfo/AppendSpecifyCustomer", new { Token = Token(), Id = id, ApplyType = "指定客户", SpecifyCustomer = "1,2" })["code"]);
            // The later query filters on AuditStatus 1, so finding the coupon there shows that the
            // audit took effect.
            Assert.Equal(0, (int)Post("/api/CouponInfo/AuditCoupon", new { Token = Token(), Ids = id.ToString(), AuditStatus = 1 })["code"]);
            JToken coupon = ((JArray)Post("/api/CouponInfo/QueryCoupon", new { Token = Token(), Id = id, AuditStatus = 1 })["data"]).Single();
            Assert.Equal(30m, (decimal)coupon["Amount"]);
            Assert.Equal(100m, (decimal)coupon["MinAmount"]);
            Assert.Equal("1,2", (string)coupon["SpecifyCustomer"]);
            Assert.Equal(0, (int)Post("/api/CouponInfo/DeleteCoupon", new { Token = Token(), Ids = id.ToString() })["code"]);
            Assert.Empty((JArray)Post("/api/CouponInfo/QueryCoupon", new { Token = Token(), Id = id })["data"]);
        }

        [Fact]
        public void OnlyAdministratorsManageCoupons()
        {
            // The role '销售' may not add coupons and the role '代理管理员' may not audit them; each
            // refusal comes back with code 1 and a permission message.
            JObject answer = Post("/api/CouponInfo/AddCoupon", new { Token = Token(900001, "销售"), Name = "x" });
            Assert.Equal(1, (int)answer["code"]);
            Assert.Contains("没有新增优惠券的权限", (string)answer["msg"]);
            Assert.Contains("没有审核优惠券的权限", (string)Post("/api/CouponInfo/AuditCoupon", new { Token = Token(900001, "代理管理员"), Ids = "1", AuditStatus = 1 })["msg"]);
        }

        [Fact]
        public void ACustomerReceivesACouponByCodeAndBindsItToAWaybill()
        {
            int customer = Customer();
            string code = "EX" + Guid.NewGuid().ToString("N").Substring(0, 8);
            long id = NewCoupon("CR" + code, new { ClaimantLimit = "Exchange", CouponCode = code });
            // Receiving is refused before audit. After audit, a CustomerId that differs from the
            // token's customer is rejected, the claim by code succeeds, and a second claim by id
            // is refused as a duplicate.
            JObject unaudited = Post("/api/CouponInfo/ReceiveCoupon", new { Token = CustomerToken(customer), CustomerId = customer, CouponCode = code });
            Assert.Equal("优惠券未审核", (string)unaudited["msg"]);
            Post("/api/CouponInfo/AuditCoupon", new { Token = Token(), Ids = id.ToString(), AuditStatus = 1 });
            Assert.Equal("非法请求参数CustomerId！", (string)Post("/api/CouponInfo/ReceiveCoupon", new { Token = CustomerToken(customer), CustomerId = customer + 1, CouponId = id })["msg"]);
            Assert.Equal(0, (int)Post("/api/CouponInfo/ReceiveCoupon", new { Token = CustomerToken(customer), CustomerId = customer, CouponCode = code })["code"]);
            Assert.Equal("您已领取过该优惠券", (string)Post("/api/CouponInfo/ReceiveCoupon", new { Token = CustomerToken(customer), CustomerId = customer, CouponId = id })["msg"]);

            JToken mine = ((JArray)Post("/api/CouponInfo/QueryCouponbyCustomer", new { Token = CustomerToken(customer), CustomerId = customer, UnUsed = true })["data"]).Single();
            Assert.Equal(20m, (decimal)mine["Amount"]);
            // Each waybill gets a fee row with a total of 150, and the third waybill belongs to
            // another customer.
            Func<int, int> ownWayBill = owner => Convert.ToInt32(Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID) values(@p0,@p1) returning FID", "CW" + Guid.NewGuid().ToString("N").Substring(0, 8), owner).Rows[0][0]);
            int waybill = ownWayBill(customer), second = ownWayBill(customer), others = ownWayBill(Customer());
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT) values(@p0,150),(@p1,150),(@p2,150)", waybill, second, others);
            Func<int, string> bind = w => JsonConvert.SerializeObject(new { Token = Token(), tjdsz提交的数组 = new[] { new { FCOUPON = 20, FWAYBILLID = w, CustomerCouponID = id, FCUSTOMERID = customer } } });
            // Binding the coupon to another customer's waybill returns code 1 and leaves that
            // waybill's FCOUPON null.
            Assert.Equal(1, (int)Post("/api/CouponInfo/setWaybillCoupon", bind(others))["code"]);
            Assert.Equal(DBNull.Value, Sql("select FCOUPON from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", others).Rows[0][0]);
            // Binding to the customer's own waybill succeeds and sets the actual payment to 150 -
            // 20 = 130. The coupon is then used up, so binding it to a second waybill fails and
            // the unused list becomes empty.
            Assert.Equal(0, (int)Post("/api/CouponInfo/setWaybillCoupon", bind(waybill))["code"]);
            Assert.Equal(130m, (decimal)Sql("select FACTUALPAYMENT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", waybill).Rows[0][0]);
            Assert.Equal(1, (int)Post("/api/CouponInfo/setWaybillCoupon", bind(second))["code"]);
            Assert.Empty((JArray)Post("/api/CouponInfo/QueryCouponbyCustomer", new { Token = CustomerToken(customer), CustomerId = customer, UnUsed = true })["data"]);
            JToken received = ((JArray)Post("/api/CouponInfo/QueryReceivedCoupon", new { Token = Token(), CouponId = id })["data"]).Single();
            Assert.Equal(waybill, (int)received["WaybillId"]);
            // A coupon already bound to a waybill cannot be cancelled, and the call returns code
            // 1.
            Assert.Equal(1, (int)Post("/api/CouponInfo/CancelCustomerCoupon", new { Token = Token(), Ids = received["Id"].ToString(), ForbidStatus = 1 })["code"]);
        }

        [Fact]
        public void AnUnusedCouponCanBeCancelledAndLimitedCouponsRunOut()
        {
            // The quantity defaults to 1, so the first claim exhausts the coupon and the second
            // customer gets '优惠券已领完'. The claimed but unused coupon can still be cancelled, after
            // which it leaves the unused list.
            long id = NewCoupon("CL" + Guid.NewGuid().ToString("N"));
            Post("/api/CouponInfo/AuditCoupon", new { Token = Token(), Ids = id.ToString(), AuditStatus = 1 });
            int first = Customer(), second = Customer();
            Assert.Equal(0, (int)Post("/api/CouponInfo/ReceiveCoupon", new { Token = Token(), CustomerId = first, CouponId = id })["code"]);
            Assert.Equal("优惠券已领完", (string)Post("/api/CouponInfo/ReceiveCoupon", new { Token = Token(), CustomerId = second, CouponId = id })["msg"]);
            JToken received = ((JArray)Post("/api/CouponInfo/QueryReceivedCoupon", new { Token = Token(), CouponId = id })["data"]).Single();
            Assert.Equal(0, (int)Post("/api/CouponInfo/CancelCustomerCoupon", new { Token = Token(), Ids = received["Id"].ToString(), ForbidStatus = 1 })["code"]);
            Assert.Empty((JArray)Post("/api/CouponInfo/QueryCouponbyCustomer", new { Token = Token(), CustomerId = first, UnUsed = true })["data"]);
        }
    }
}
