/*
 * Tests the waybill lookup, H5 customer, group and group write-off actions by seeding rows with
 * Sql and posting to /api/WayBill through Call. WayBill inserts a waybill with 2 pieces, weight 5
 * and volume 0.5 plus a fee row, and joins it to a group by writing the main waybill's FID into
 * FCOMBINENO. Id and WayBill are internal, so they are visible to other classes in the test
 * assembly. Numbers carry the suffix u, so each run's rows are distinct.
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
    public class WayBillQueryTests
    {
        /// <summary>
        /// Eight hex digits of a GUID, fixed per class load and appended to the numbers this class
        /// creates.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Appends " returning FID" to an insert and returns the new FID, so callers must not add
        /// it themselves.
        /// </summary>
        internal static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        /// <summary>
        /// customerId and main may be null; main is stored as text in FCOMBINENO, making the
        /// waybill a member of that group. Consignee and address are Rc and Addr plus the number.
        /// </summary>
        internal static long WayBill(string number, object customerId = null, decimal total = 0, object main = null)
        {
            long id = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FQTY,FWEIGHT,FVOLUME,FCOMBINENO,FConsignees,FAddress) values(@p0,@p1,2,5,0.5,@p2,'Rc'||@p0,'Addr'||@p0)",
                number, customerId, main?.ToString());
            // total goes into both FTOTALAMOUNT and FFREIGHT.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FTOTALAMOUNT,FFREIGHT) values(@p0,@p1,@p2,@p2)", (int)id, customerId, total);
            return id;
        }

        private static JObject Call(string action, object body, string host = null) => Post("/api/WayBill/" + action, body, host);

        /// <summary>
        /// Builds a customer login token: a UserSession for that customer serialized to JSON and
        /// DES-encrypted with the external key.
        /// </summary>
        private static string CustomerToken(long customerId) =>
            EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)customerId, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);

        [Fact]
        public void WayBillIsFoundByIdAndNumberWithItsExpressesAndDeclarations()
        {
            long w = WayBill("Q" + u);
            // Express with FPCS 3, linked to the waybill along with one declaration line and one
            // box of length 30.
            long e = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FPCS) values(@p0,3)", "E" + u);
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1); insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,Qty) values(@p0,'Shoes',4); insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH) values(@p0,30)", w, e);

            JToken express = Call("QueryWayBillExpressById", new { Token = Token(), Id = w })["data"].Single();
            Assert.Equal("E" + u, (string)express["ExpressNO"]);
            Assert.Equal(3, (int)express["Pcs"]);
            JToken declare = Call("QueryWayBillDeclareById", new { Token = Token(), Id = w })["data"].Single();
            Assert.Equal("Shoes", (string)declare["GoodsName"]);
            Assert.Equal("Q" + u, (string)declare["Number"]);
            JToken detail = Call("QueryWayBillDetailByNumber", new { Token = Token(), Number = "Q" + u })["data"];
            Assert.Equal(w, (long)detail["Id"]);
            Assert.Equal(30m, (decimal)detail["Volumes"].Single()["Length"]);
            // An unknown number returns null data rather than an error.
            Assert.Equal(JTokenType.Null, Call("QueryWayBillDetailByNumber", new { Token = Token(), Number = "none" + u })["data"].Type);
            Assert.Equal("身份识别错误，请重新登录！", (string)Call("QueryWayBillDeclareById", new { Token = "x", Id = w })["msg"]);
        }

        [Fact]
        public void H5QueriesPageTheCustomersWayBillsAndGroups()
        {
            long c = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "C" + u);
            long main = WayBill("H" + u + "M", c);
            // The main waybill is flagged FISCOMBINE with no FCOMBINENO; the two members point at
            // it.
            Sql("update T_SAL_WAYBILL set FISCOMBINE=1,FCOMBINENO=null where FID=@p0", main);
            long[] ids = { WayBill("H" + u + "1", c, 0, main), WayBill("H" + u + "2", c, 0, main) };
            Sql("update T_SAL_WAYBILL set FISPAYMENT_D=1,FDELIVERYCOMPANYFEE=66 where FID=@p0", ids[1]);

            // Uses the customer's own token; the customer has three waybills, and page 1 at two
            // per page holds the members in descending FID order.
            JObject page = Call("QueryWayBillbyH5", new { Token = CustomerToken(c), CustomerId = c.ToString(), page = 1, limit = 2 });
            Assert.Equal(3, (int)page["count"]);
            Assert.Equal(new[] { ids[1], ids[0] }, page["data"].Select(w => (long)w["Id"]));
            // A CustomerId other than the token's user is refused.
            Assert.Equal("非法请求参数CustomerId！", (string)Call("QueryWayBillbyH5", new { Token = CustomerToken(c), CustomerId = (c + 1).ToString() })["msg"]);

            // Only the member with FISPAYMENT_D = 1 is listed, with its delivery company fee of
            // 66.
            JToken payment = Call("QueryWayBillPayment", new { Token = Token(), CustomerId = c.ToString() })["data"].Single();
            Assert.Equal(66m, (decimal)payment["DeliveryCompanyFee"]);

            // Only the main waybill is listed as a group; Qty 4 is the members' 2 + 2.
            JToken group = Call("QueryGroupWayBillbyH5", new { Token = Token(), CustomerId = c.ToString() })["data"].Single();
            Assert.Equal(main, (long)group["Id"]);
            Assert.Equal(4, (int)group["Qty"]);
        }

        [Fact]
        public void GroupDetailListsItsWayBillsAndRebuildsTheMainVolumes()
        {
            long main = WayBill("G" + u), a = WayBill("G" + u + "a", null, 0, main), b = WayBill("G" + u + "b", null, 0, main);
            // Box rows: two on a, one on b, and a 9/9/9 box on main that the rebuild must drop.
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FQTY,FWEIGHT,FVOLUME) values(@p0,1,2,0.1),(@p0,2,3,0.2),(@p1,4,5,0.3),(@p2,9,9,9)", a, b, main);

            JToken detail = Call("QueryGroupWayBillDetailById", new { Token = Token(), Id = main })["data"];
            Assert.Equal(new[] { a, b }, detail["GroupWayBills"].Select(w => (long)w["Id"]));
            Assert.Equal(3, Call("QueryGroupWayBillDetailById_dy", new { Token = Token(), Id = main })["data"]["Volumes"].Count());

            // Rebuilds main's totals and box rows from its members.
            Assert.Equal(0, (int)Call("AddWayBillVolumeByMainId", new { Token = Token(), Id = main })["code"]);
            var row = Sql("select FQTY,FWEIGHT,FVOLUME,(select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0) n from T_SAL_WAYBILL where FID=@p0", main).Rows[0];
            // Qty 1+2+4 = 7, weight 2+3+5 = 10, volume 0.1+0.2+0.3 = 0.6, and three box rows, so
            // main's 9/9/9 box is gone; the ItemArray types follow the columns (int, decimal,
            // decimal, bigint).
            Assert.Equal(new object[] { 7, 10m, 0.6m, 3L }, row.ItemArray);
            // a is not a main waybill, so the call fails with code 1 and a keeps its two boxes.
            Assert.Equal(1, (int)Call("AddWayBillVolumeByMainId", new { Token = Token(), Id = a })["code"]);
            Assert.Equal(2L, Sql("select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0", a).Rows[0][0]);
        }

        [Fact]
        public void GroupReceiptWritesOffTheGroupInOrderAndIsCancelledOnce()
        {
            // Fee totals: main 100, a 50, b 30.
            long main = WayBill("R" + u, null, 100), a = WayBill("R" + u + "a", null, 50, main), b = WayBill("R" + u + "b", null, 30, main);
            // Raises b's total from 30 to 40.
            Assert.Equal(0, (int)Call("UpdateWayBillFeeGroupInfo", new { Token = Token(), WayBillId = b, TotalAmount = 40 })["code"]);

            // 120 is spread over the group in order: main takes its 100, a the remaining 20, b
            // nothing.
            JObject r = Call("AddReceiptAndWriteOffForGroup", new { Token = Token(), WayBillId = main, Amount = 120, Number = "SK" + u });
            Assert.Equal("核销成功！", (string)r["msg"]);
            JArray rows = (JArray)Call("QueryGroupWayBillDetailForWriteOffById", new { Token = Token(), Id = main })["data"];
            Assert.Equal(new[] { 100m, 20m, 0m }, rows.Select(x => (decimal)x["WriteOffAmount"]));
            Assert.Equal(new[] { 0m, 30m, 40m }, rows.Select(x => (decimal)x["UnWriteOffAmount"]));
            // Only two write-off records, for the two waybills that received an amount.
            Assert.Equal(2, (long)Sql("select count(1) from T_AR_WRITEOFFRECORDS where FRECEIPTID=@p0", (long)r["data"]).Rows[0][0]);

            // A token for user 900001 with role 仓管 lacks audit rights, so no receipt is made.
            Assert.Equal("新增收款记录失败：您没有审核的权限！！！！", (string)Call("AddReceiptAndWriteOffForGroup", new { Token = Token(900001, "仓管"), WayBillId = main })["msg"]);
            Assert.Equal("反核销成功！", (string)Call("CancelReceiptAndWriteOffForGroup", new { Token = Token(), Id = (long)r["data"] })["msg"]);
            // Cancelling returns every write-off amount in the group to 0.
            Assert.Equal(0m, (decimal)Sql("select sum(FWRITEOFFAMOUNT) from T_SAL_WAYBILL_FEE where FWAYBILLID in (@p0,@p1,@p2)", (int)main, (int)a, (int)b).Rows[0][0]);
            Assert.Equal("该水单已反核销！", (string)Call("CancelReceiptAndWriteOffForGroup", new { Token = Token(), Id = (long)r["data"] })["msg"]);
            // A waybill id that matches nothing leaves nothing to write off.
            Assert.Equal("没有需要核销的运单！", (string)Call("AddReceiptAndWriteOffForGroup", new { Token = Token(), WayBillId = -1 })["msg"]);
        }
    }
}
