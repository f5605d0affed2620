/*
 * Checks the recycle bin for express parcels and waybills. Each helper inserts a live row, copies
 * that whole row as JSON into the matching bin table with deleter 7, and then deletes the
 * original. The two facts then list, restore and purge bin rows through the DeleteRecovery API,
 * and read the live tables with Sql to confirm each outcome. A GUID-based prefix keeps listings
 * down to this run's rows. The RemoveAll checks count the whole bin table, not just this prefix.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// The recycle bin: a deleted express parcel or waybill is its whole row moved into T_SAL_DELETERECOVERY*.
    /// </summary>
    public class DeleteRecoveryTests
    {
        /// <summary>
        /// A new row deleted into the recycle bin, as a delete does: the whole row moved, by 7.
        /// </summary>
        private static long Deleted(string table, string bin, string insert, params object[] args)
        {
            // Appending "returning FID" to the caller's insert puts the new key in the first cell.
            // The args fill @p0 onward in that insert.
            long id = Convert.ToInt64(Sql(insert + " returning FID", args).Rows[0][0]);
            // {0} is the live table and {1} the bin. to_jsonb(t) keeps every column, so a restore
            // can rebuild the row. Both statements use the same @p0 id, so the copy has to run
            // before the delete or there would be nothing left to copy.
            Sql(string.Format("insert into {1}(Id,DeleterId,Data) select FID,7,to_jsonb(t) from {0} t where FID=@p0; delete from {0} where FID=@p0", table, bin), id);
            return id;
        }

        private static long DeletedExpress(string expressNo)
        {
            // The 3 pieces set here are what the recovery check later reads back as FPCS.
            return Deleted("T_SAL_DELIVERYEXPRESS", "T_SAL_DELETERECOVERYEXPRESS", "insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FSTATUS,FPCS) values(@p0,'已入库',3)", expressNo);
        }

        private static long DeletedWaybill(string number)
        {
            long id = Deleted("T_SAL_WAYBILL", "T_SAL_DELETERECOVERYWAYBILL", "insert into T_SAL_WAYBILL(FNUMBER,FSTATUS,FGOODSNAME) values(@p0,'待出货','shoes')", number);
            // The fee row is added after the waybill has already moved to the bin, so its
            // FWAYBILLID points at an id that is absent from T_SAL_WAYBILL until a restore.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT) values(@p0,12.5)", id);
            return id;
        }

        private static JObject Call(string action, object body)
        {
            // Every call made through this helper must answer code 0. Calls that are expected to
            // fail use Post directly instead.
            JObject result = Post("/api/DeleteRecovery/" + action, body);
            Assert.Equal(0, (int)result["code"]);
            return result;
        }

        [Fact]
        public void DeletedExpressIsListedRecoveredAndRemoved()
        {
            // Ten GUID characters make a prefix that the ExpressNo filter matches for both the A
            // and B rows, which is why the count is 2.
            string no = "DE" + Guid.NewGuid().ToString("N").Substring(0, 10);
            long a = DeletedExpress(no + "A"), b = DeletedExpress(no + "B");
            // limit 1 keeps a single row in data while count still reports both matches. The row
            // shown is B, the later insert.
            JObject listed = Call("QueryDeleteExpress", new { Token = Token(), ExpressNo = no, page = 1, limit = 1 });
            Assert.Equal(2, (int)listed["count"]);
            Assert.Equal(b, (long)listed["data"].Single()["Id"]);
            Assert.Equal(no + "B", (string)listed["data"][0]["ExpressNo"]);
            Assert.Equal(7, (int)listed["data"][0]["DeleterId"]);

            // Restore brings the row back under its original FID, number, status and 3 pieces. A
            // second restore of the same id answers false because the bin row is already gone, and
            // the listing drops to 1.
            Assert.True((bool)Call("RecoveryDeleteExpress", new { Token = Token(), Id = a })["data"]);
            Assert.Equal(3, Sql("select FPCS from T_SAL_DELIVERYEXPRESS where FID=@p0 and FEXPRESSNO=@p1 and FSTATUS='已入库'", a, no + "A").Rows[0][0]);
            Assert.False((bool)Call("RecoveryDeleteExpress", new { Token = Token(), Id = a })["data"]);
            Assert.Equal(1, (int)Call("QueryDeleteExpress", new { Token = Token(), ExpressNo = no })["count"]);

            // After B is removed, RemoveAll empties the entire bin table, so the count over the
            // whole table must be 0.
            Assert.True((bool)Call("RemoveDeleteExpress", new { Token = Token(), Id = b })["data"]);
            Assert.Equal(0, (int)Call("QueryDeleteExpress", new { Token = Token(), ExpressNo = no })["count"]);
            DeletedExpress(no + "C");
            Assert.True((bool)Call("RemoveAllDeleteExpress", new { Token = Token() })["data"]);
            Assert.Equal(0L, Sql("select count(1) from T_SAL_DELETERECOVERYEXPRESS").Rows[0][0]);
            // An unknown token is answered with the login error message instead of code 0.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/DeleteRecovery/RemoveAllDeleteExpress", new { Token = "nonsense" })["msg"]);
        }

        [Fact]
        public void DeletedWaybillComesBackWithItsFeesOrGoesWithThem()
        {
            string no = "DW" + Guid.NewGuid().ToString("N").Substring(0, 10);
            long a = DeletedWaybill(no + "A"), b = DeletedWaybill(no + "B");
            // GoodsName is read from the JSON copy stored in the bin.
            JObject listed = Call("QueryDeleteWayBill", new { Token = Token(), Number = no });
            Assert.Equal(2, (int)listed["count"]);
            Assert.Equal("shoes", (string)listed["data"][0]["GoodsName"]);

            Assert.True((bool)Call("RecoveryDeleteWaybill", new { Token = Token(), Id = a })["data"]);
            // The join succeeds only if the restored waybill has its old FID, because the 12.5 fee
            // row still refers to that id.
            Assert.Equal(12.5m, Sql("select f.FTOTALAMOUNT from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID where w.FID=@p0 and w.FNUMBER=@p1", a, no + "A").Rows[0][0]);

            Assert.True((bool)Call("RemoveDeleteWaybill", new { Token = Token(), Id = b })["data"]);
            // Removing a waybill from the bin also deletes its fee rows.
            Assert.Equal(0L, Sql("select count(1) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", b).Rows[0][0]);
            long c = DeletedWaybill(no + "C");
            // RemoveAll empties the bin and deletes C's fee row. A's fee row survives because A
            // was restored before the purge.
            Assert.True((bool)Call("RemoveAllDeleteWaybill", new { Token = Token() })["data"]);
            Assert.Equal(0L, Sql("select count(1) from T_SAL_DELETERECOVERYWAYBILL").Rows[0][0]);
            Assert.Equal(0L, Sql("select count(1) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", c).Rows[0][0]);
            Assert.Equal(1L, Sql("select count(1) from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", a).Rows[0][0]);
        }
    }
}
