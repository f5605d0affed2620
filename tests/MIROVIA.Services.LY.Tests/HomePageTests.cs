/*
 * Seeds one fresh customer straight through SQL with coupons, parcels, a waybill with an unpaid
 * fee and two group-buying memberships, then checks that each home-page count endpoint returns
 * exactly the numbers those rows imply. The second test seeds a staff member with a post, a
 * customer of theirs, two waybills with a fee and a cost, and a parcel. It then reads the
 * dashboard endpoints with a token built for that staff member. Rows are tied to freshly returned
 * FIDs or GUID-suffixed names, so rows left by other tests do not shift the expected counts.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class HomePageTests
    {
        [Fact]
        public void BadgesAreCountedForTheCustomer()
        {
            // The GUID suffix keeps the name unique. The returned FID is the key every later
            // insert and query uses, so each count below covers this customer alone.
            int customer = (int)Sql("insert into T_BD_CUSTOMER(FNAME) values(@p0) returning FID", "home" + Guid.NewGuid().ToString("N")).Rows[0][0];
            // Two of the three coupons have a null waybill and the third points at waybill 99; the
            // coupon count expected below is 2, matching only the two with no waybill.
            Sql("insert into T_BD_CUSTOMER_COUPON(FCUSTOMERID,FCOUPONID,FWAYBILLID) values(@p0,-1,null),(@p0,-2,null),(@p0,-3,99)", customer);
            // One parcel has status '待入库' and two have '已入库'; these give the expected
            // ToBeStoredCount of 1 and StoredCount of 2.
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTATUS) values('a',@p0,'待入库'),('b',@p0,'已入库'),('c',@p0,'已入库')", customer);
            // A single waybill in status '待打包' backs the to-be-packed count of 1, and its fee row
            // below backs UnPaidCount 1.
            int bill = (int)Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSTATUS) values('h1',@p0,'待打包') returning FID", customer).Rows[0][0];
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT,FPAYMENTSTATUS) values(@p0,10,'未付款')", bill);
            // One group's cutoff is a day ahead and the other's a day behind. The customer joins
            // both, yet the expected group count is 1, so only the group still open is counted.
            int open = (int)Sql("insert into T_SAL_GROUPBUYING(FCUTOFFTIME) values(now()+interval '1 day') returning FID").Rows[0][0];
            int closed = (int)Sql("insert into T_SAL_GROUPBUYING(FCUTOFFTIME) values(now()-interval '1 day') returning FID").Rows[0][0];
            // The three parameters are open, closed and customer, so @p2 is the customer in both
            // rows.
            Sql("insert into T_SAL_GROUPCUSTOMER(FGROUPID,FCUSTOMERID) values(@p0,@p2),(@p1,@p2)", open, closed, customer);

            Assert.Equal(2, (int)Post("/api/HomePage/QueryConponCount", new { Token = Token(), Id = customer })["data"]);
            // QueryHomepageCount answers with an array of one row holding several counts; Single
            // fails the test if the array holds zero rows or more than one.
            JToken counts = ((JArray)Post("/api/HomePage/QueryHomepageCount", new { Token = Token(), Id = customer })["data"]).Single();
            Assert.Equal(1, (int)counts["ToBeStoredCount"]);
            Assert.Equal(2, (int)counts["StoredCount"]);
            Assert.Equal(1, (int)counts["UnPaidCount"]);
            Assert.Equal(1, (int)Post("/api/HomePage/QueryHomepageToBePackCount", new { Token = Token(), Id = customer })["data"]);
            Assert.Equal(1, (int)Post("/api/HomePage/QueryHomepageGroupCount", new { Token = Token(), Id = customer })["data"]);
        }

        [Fact]
        public void DashboardFiguresCountTheSalesmansBills()
        {
            // The staff FID becomes the salesman on the customer and waybills, and the post name
            // inserted next is the same one passed to Token below.
            int saler = (int)Sql("insert into T_BD_STAFF(FNAME) values(@p0) returning FID", "sale" + Guid.NewGuid().ToString("N")).Rows[0][0];
            Sql("insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNUMBER,FPOSTNAME) values(@p0,'XS','销售经理')", saler);
            int customer = (int)Sql("insert into T_BD_CUSTOMER(FNAME,FSALERID) values('c',@p0) returning FID", saler).Rows[0][0];
            // Bill d1 has a delivery date of now and bill d2 below has none, so WayBillCount
            // expects 2 and DeliveryCount expects 1.
            int bill = (int)Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSALERID,FDELIVERYDATE,FWEIGHT) values('d1',@p0,@p1,now(),2.5) returning FID", customer, saler).Rows[0][0];
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSALERID) values('d2',@p0,@p1)", customer, saler);
            // The fee total of 300 and the T_SAL_WAYBILL_C total of 100 on the same bill give the
            // expected Profit of 300 − 100 = 200.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT) values(@p0,300)", bill);
            Sql("insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT) values(@p0,100)", bill);
            // The parcel's storage date of now backs ExpressCount 1.
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTORAGEDATE) values('x',@p0,now())", customer);
            string token = Token(saler, "销售经理");

            JToken today = ((JArray)Post("/api/HomePage/QueryStatisticsToday", new { Token = token })["data"]).Single();
            Assert.Equal(1, (int)today["ExpressCount"]);
            Assert.Equal(2, (int)today["WayBillCount"]);
            Assert.Equal(1, (int)today["DeliveryCount"]);

            // With LanguageNumber "en", the last element is expected to be today, named by its
            // invariant three-letter day name. Its count is only required to be at least 2, so
            // bills outside this test may also be included.
            JArray week = (JArray)Post("/api/HomePage/QueryDataStatistics", new { Token = token, LanguageNumber = "en" })["data"];
            Assert.Equal(DateTime.Today.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture), (string)week.Last()["Week"]);
            Assert.True((int)week.Last()["WayBillCount"] >= 2);

            JArray report = (JArray)Post("/api/HomePage/QueryStatisticalReport", new { Token = token })["data"];
            // The report is expected to hold 12 entries, the last being the current month
            // formatted as yyyy-MM.
            Assert.Equal(12, report.Count);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM"), (string)report.Last()["Month"]);

            // The sales rows can include other salesmen, so the row is picked by this salesman's
            // id; Single fails if the id is absent or appears twice.
            JToken sale = ((JArray)Post("/api/HomePage/QueryStatisticsSaleData", new { Token = token })["data"]).Single(r => (int)r["SalerId"] == saler);
            Assert.Equal(2, (int)sale["WayBillCount"]);
            Assert.Equal(200m, (decimal)sale["Profit"]);
        }
    }
}
