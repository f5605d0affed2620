/*
 * Follows receivables from generation through audit, statements, write-off views and Excel export,
 * plus the sales-channel link, by posting to /api/WayBill and checking the tables. The helpers
 * build a customer, a waybill with one fee row, audited receivables and a statement over given
 * receivables. Statements accept only audited receivables of one customer, so tests call Audited
 * before Statement. Exports are read back as the first sheet of the returned .xlsx through NPOI.
 */
using System;
using System.IO;
using System.Linq;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillReceivableTests
    {
        /// <summary>
        /// Suffix fixed per class load, put into statement remarks.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Appends " returning FID" to an insert and returns the new FID.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        /// <summary>
        /// New customer whose random RC number is also its name; salerId, when given, is stored as
        /// its FSALERID.
        /// </summary>
        private static long Customer(object salerId = null)
        {
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FSALERID) values(@p0,@p0,@p1)", "RC" + Guid.NewGuid().ToString("N").Substring(0, 8), salerId);
        }

        /// <summary>A waybill of the customer with a fee of the given total; its id.</summary>
        private static long WayBill(long customerId, decimal total, object salerId = null)
        {
            // Goods 书 with 3 pieces; the 3 shows up again in the zhitong export.
            long w = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FSALERID,FGOODSNAME,FQTY) values(@p0,@p1,@p2,'书',3)", "RW" + Guid.NewGuid().ToString("N").Substring(0, 8), customerId, salerId);
            // total goes into both FFREIGHT and FTOTALAMOUNT.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FFREIGHT,FTOTALAMOUNT) values(@p0,@p1,@p2,@p2)", w, customerId, total);
            return w;
        }

        /// <summary>Generated and audited receivables of the waybills; their ids.</summary>
        private static long[] Audited(params long[] wayBills)
        {
            // Generation and audit must each return code 0 before the ids are read.
            Assert.Equal(0, (int)Post("/api/WayBill/GenerateReceivableInfo", new { Token = Token(), WaybillIds = wayBills })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBill/BatchAuditReceivable", new { Token = Token(), WaybillIds = wayBills })["code"]);
            // Each waybill has exactly one receivable at this point, the one just generated.
            return wayBills.Select(w => Convert.ToInt64(Sql("select FID from T_AR_RECEIVABLE where FWAYBILLID=@p0", w).Rows[0][0])).ToArray();
        }

        private static long Statement(params long[] receivables)
        {
            // The remark carries u so each run's statements differ.
            Assert.Equal("生成成功", (string)Post("/api/WayBill/GenerateStatementInfo", new { Token = Token(), ReceivableIds = receivables, Remarks = "R" + u })["msg"]);
            // The new statement's id is found through the link row of the first receivable.
            return Convert.ToInt64(Sql("select FSTATEMENTID from T_AR_STATEMENTRECEIVABLE where FRECEIVABLEID=@p0", receivables[0]).Rows[0][0]);
        }

        private static ISheet Sheet(string path)
        {
            // Returned paths may use backslashes; these become forward slashes and the path is
            // resolved under AppRoot.
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, path.Replace('\\', '/'))))
            {
                return new XSSFWorkbook(stream).GetSheetAt(0);
            }
        }

        [Fact]
        public void WaybillReceivablesAreGeneratedEditedDeletedAndAudited()
        {
            long c = Customer(), w = WayBill(c, 120m);
            JObject freight = Post("/api/WayBill/QueryWayBillFreight", new { Token = Token(), CustomerId = c });
            // Before generation the freight shows as 未生成.
            Assert.Equal("未生成", (string)freight["data"][0]["ReceivableStatus"]);

            Assert.Equal("生成成功", (string)Post("/api/WayBill/GenerateReceivableInfo", new { Token = Token(), WaybillIds = new[] { w } })["msg"]);
            Assert.Equal("已生成", (string)Post("/api/WayBill/QueryWayBillFreight", new { Token = Token(), CustomerId = c })["data"][0]["ReceivableStatus"]);
            // Generating again is refused because the receivable already exists.
            Assert.Contains("已生成应收", (string)Post("/api/WayBill/GenerateReceivableInfo", new { Token = Token(), WaybillIds = new[] { w } })["msg"]);

            // Without an Id the call adds an extra receivable of 30 besides the freight.
            Assert.Equal("保存成功", (string)Post("/api/WayBill/SaveReceivableInfo", new { Token = Token(), WayBillId = w, Amount = 30, Remarks = "派送费" })["msg"]);
            JArray list = (JArray)Post("/api/WayBill/QueryWayBillReceivableById", new { Token = Token(), Id = w })["data"];
            // Freight 120 is listed first, the extra 30 second.
            Assert.Equal(new[] { 120m, 30m }, list.Select(r => (decimal)r["Amount"]));
            Assert.Equal("运费", (string)list[0]["ExpenseTypeName"]);
            long extra = (long)list[1]["Id"];
            // Passing Id edits that receivable instead of adding one.
            Assert.Equal(0, (int)Post("/api/WayBill/SaveReceivableInfo", new { Token = Token(), Id = extra, Amount = 35, Remarks = "改" })["code"]);
            Assert.Equal(35m, Convert.ToDecimal(Sql("select FAMOUNT from T_AR_RECEIVABLE where FID=@p0", extra).Rows[0][0]));
            Assert.Equal("删除成功", (string)Post("/api/WayBill/DeleteReceivableInfo", new { Token = Token(), Id = extra })["msg"]);

            // After audit, editing or deleting the freight receivable is refused and its amount
            // stays 120.
            Assert.Equal("审核成功", (string)Post("/api/WayBill/BatchAuditReceivable", new { Token = Token(), WaybillIds = new[] { w } })["msg"]);
            // The Id read before the audit still names the freight receivable.
            long id = (long)list[0]["Id"];
            Assert.Contains("已审核", (string)Post("/api/WayBill/SaveReceivableInfo", new { Token = Token(), Id = id, Amount = 1 })["msg"]);
            Assert.Contains("已审核", (string)Post("/api/WayBill/DeleteReceivableInfo", new { Token = Token(), Id = id })["msg"]);
            Assert.Equal(120m, Convert.ToDecimal(Sql("select FAMOUNT from T_AR_RECEIVABLE where FID=@p0", id).Rows[0][0]));
        }

        [Fact]
        public void StatementsAreGeneratedVerifiedAndWithdrawn()
        {
            long c = Customer(), w1 = WayBill(c, 100m), w2 = WayBill(c, 50m);
            long[] r = Audited(w1, w2);
            // Two audited waybills not yet in a statement, totalling 100 + 50 = 150.
            JObject counts = Post("/api/WayBill/QueryCustoemrFreightCount", new { Token = Token(), Id = c });
            Assert.Equal(2, (int)counts["data"][0]["WayBillCount"]);
            Assert.Equal(150m, (decimal)counts["data"][0]["TotalAmount"]);

            long s = Statement(r);
            // Receivables in a statement drop out of the freight count.
            Assert.Empty(Post("/api/WayBill/QueryCustoemrFreightCount", new { Token = Token(), Id = c })["data"]);
            JObject statements = Post("/api/WayBill/QueryWayBillStatement", new { Token = Token(), CustomerId = c, page = 1, limit = 10 });
            Assert.Equal(1, (int)statements["count"]);
            Assert.Equal(150m, (decimal)statements["data"][0]["TotalAmount"]);
            Assert.Equal(WriteOffStatus.ToBeVerified, (string)statements["data"][0]["Status"]);
            JObject details = Post("/api/WayBill/QueryWayBillStatementById", new { Token = Token(), StatementId = s });
            Assert.Equal(2, ((JArray)details["data"]["ReceivableList"]).Count);

            Assert.Equal("对账单确认成功", (string)Post("/api/WayBill/VerifyStatement", new { Token = Token(), StatementId = s, Status = WriteOffStatus.Verified })["msg"]);
            // A verified statement cannot be withdrawn; it has to be set back to ToBeVerified
            // first.
            Assert.Contains("已确认", (string)Post("/api/WayBill/WithdrawStatement", new { Token = Token(), StatementId = s })["msg"]);
            Assert.Equal("对账单退回待确认成功", (string)Post("/api/WayBill/VerifyStatement", new { Token = Token(), StatementId = s, Status = WriteOffStatus.ToBeVerified })["msg"]);
            Assert.Equal("撤回对账单成功", (string)Post("/api/WayBill/WithdrawStatement", new { Token = Token(), StatementId = s })["msg"]);
            // Withdrawing removes the statement's receivable links, so both waybills count again.
            Assert.Equal(0, Sql("select 1 from T_AR_STATEMENTRECEIVABLE where FSTATEMENTID=@p0", s).Rows.Count);
            Assert.Equal(2, (int)Post("/api/WayBill/QueryCustoemrFreightCount", new { Token = Token(), Id = c })["data"][0]["WayBillCount"]);
        }

        [Fact]
        public void StatementsTakeOnlyAuditedFreeReceivablesOfOneCustomer()
        {
            // c1 owns w1 and w3, c2 owns w2.
            long c1 = Customer(), c2 = Customer(), w1 = WayBill(c1, 10m), w2 = WayBill(c2, 20m), w3 = WayBill(c1, 30m);
            long[] r = Audited(w1, w2);
            Assert.Equal(0, (int)Post("/api/WayBill/GenerateReceivableInfo", new { Token = Token(), WaybillIds = new[] { w3 } })["code"]);
            long r3 = Convert.ToInt64(Sql("select FID from T_AR_RECEIVABLE where FWAYBILLID=@p0", w3).Rows[0][0]);
            // r3 is generated but not audited.
            Assert.Contains("应收未审核", (string)Post("/api/WayBill/GenerateStatementInfo", new { Token = Token(), ReceivableIds = new[] { r[0], r3 } })["msg"]);
            // r mixes c1's and c2's receivables.
            Assert.Contains("不属于同一客户", (string)Post("/api/WayBill/GenerateStatementInfo", new { Token = Token(), ReceivableIds = r })["msg"]);
            Statement(r[0]);
            // A receivable already in a statement cannot go into another.
            Assert.Contains("已生成对账单", (string)Post("/api/WayBill/GenerateStatementInfo", new { Token = Token(), ReceivableIds = new[] { r[0] } })["msg"]);
            // Without Status, VerifyStatement asks which operation to do.
            Assert.Equal("失败：请传入需要做的操作！", (string)Post("/api/WayBill/VerifyStatement", new { Token = Token(), StatementId = 1 })["msg"]);
        }

        [Fact]
        public void UnverifiedReceivablesAndSalesmenSeeOnlyTheirOwn()
        {
            // Random salesman id between 500000 and 599999, given to the customer and to w1 and
            // w2.
            int saler = new Random().Next(500000, 600000);
            long c = Customer(saler), w1 = WayBill(c, 80m, saler), w2 = WayBill(c, 40m, saler), other = WayBill(Customer(), 5m);
            Audited(w1, w2, other);
            // w2 is fully written off; w1 has 30 of 80 written off, leaving 50.
            Sql("update T_AR_RECEIVABLE set FWRITEOFFAMOUNT=FAMOUNT where FWAYBILLID=@p0", w2);
            Sql("update T_AR_RECEIVABLE set FWRITEOFFAMOUNT=30 where FWAYBILLID=@p0", w1);
            JObject unverified = Post("/api/WayBill/QueryUnverifiedWayBillReceivable", new { Token = Token(saler, "销售员"), page = 1, limit = 10 });
            // Only w1 is still open for this salesman; other belongs to a customer without that
            // salesman.
            Assert.Equal(1, (int)unverified["count"]);
            Assert.Equal(50m, (decimal)unverified["data"][0]["UnWriteOffAmount"]);
            Assert.Equal(w1, (long)unverified["data"][0]["WayBillId"]);
            // The freight listing counts both of the salesman's waybills, written off or not.
            Assert.Equal(2, (int)Post("/api/WayBill/QueryWayBillFreight", new { Token = Token(saler, "销售员") })["count"]);
            // 80 + 40 = 120 for the salesman's single customer.
            Assert.Equal(120m, (decimal)Post("/api/WayBill/QueryCustoemrFreightCount", new { Token = Token(saler, "销售员") })["data"].Single()["TotalAmount"]);
        }

        [Fact]
        public void StatementsAreExportedToExcel()
        {
            long c = Customer(), w1 = WayBill(c, 60m), w2 = WayBill(c, 40m);
            long[] r = Audited(w1, w2);
            // Makes the statement and exports it in one call; msg is the file path.
            JObject generated = Post("/api/WayBill/GenerateStatementInfoAndExport", new { Token = Token(), ReceivableIds = r });
            Assert.Equal(0, (int)generated["code"]);
            ISheet sheet = Sheet((string)generated["msg"]);
            long s = Convert.ToInt64(Sql("select FSTATEMENTID from T_AR_STATEMENTRECEIVABLE where FRECEIVABLEID=@p0", r[0]).Rows[0][0]);
            // Row 0, column 1 holds the statement number; row 3, column 1 the total 60 + 40 = 100.
            Assert.Equal(Sql("select FNUMBER from T_AR_STATEMENT where FID=@p0", s).Rows[0][0].ToString(), sheet.GetRow(0).GetCell(1).StringCellValue);
            Assert.Equal(100, sheet.GetRow(3).GetCell(1).NumericCellValue);
            // Rows 5 and 6, column 3 hold the two amounts in no fixed order, so they are sorted
            // before comparing.
            Assert.Equal(new[] { 60d, 40d }, new[] { 5, 6 }.Select(i => sheet.GetRow(i).GetCell(3).NumericCellValue).OrderByDescending(x => x));

            // The default layout has 费用类型 as a header in row 4.
            ISheet lk = Sheet((string)Post("/api/WayBill/ExportAccountStatement_LK", new { Token = Token(), StatementId = s })["msg"]);
            Assert.Equal("费用类型", lk.GetRow(4).GetCell(1).StringCellValue);
            // On zhitong.tenant.test the layout lists goods instead: 品名 header and the waybill's 3
            // pieces below it.
            ISheet ys = Sheet((string)Post("/api/WayBill/ExportAccountStatement_LK", new { Token = Token(), StatementId = s }, "zhitong.tenant.test")["msg"]);
            Assert.Equal("品名", ys.GetRow(4).GetCell(1).StringCellValue);
            Assert.Equal(3, ys.GetRow(5).GetCell(2).NumericCellValue);
            // StatementId 0 finds no statement.
            Assert.Contains("对账单不存在", (string)Post("/api/WayBill/ExportAccountStatement_LK", new { Token = Token(), StatementId = 0 })["msg"]);
        }

        [Fact]
        public void WaybillsAreLinkedToSalesChannels()
        {
            long w = WayBill(Customer(), 1m);
            // Each element pairs a waybill Id with a SalesChannelId.
            Assert.Equal("关联销售渠道成功", (string)Post("/api/WayBill/RelateSalesChannel", new { Token = Token(), wayBills = new[] { new { Id = w, SalesChannelId = 42 } } })["msg"]);
            Assert.Equal(42L, Convert.ToInt64(Sql("select FSALESCHANNELID from T_SAL_WAYBILL where FID=@p0", w).Rows[0][0]));
            // A bad token is refused before any waybill is touched.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/RelateSalesChannel", new { Token = "x", wayBills = new[] { new { Id = w, SalesChannelId = 1 } } })["msg"]);
        }
    }
}
