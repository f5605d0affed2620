/*
 * Exercises the waybill export endpoints end to end: each test seeds rows with SQL helpers, posts
 * to /api/WayBill/<action> and checks the file that comes back. Rows reads spreadsheet answers
 * from disk under AppRoot and flattens the first sheet into '|'-joined strings, so row and column
 * checks become string comparisons. Pages downloads PDF answers over HTTP and counts their page
 * objects. The optional host argument of Call selects the tenant, and the asserts fix which
 * columns or extra lines each tenant gets.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;
using static MIROVIA.Services.LY.Tests.WayBillQueryTests;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillExportTests
    {
        /// <summary>
        /// Eight hex characters drawn once per class load and shared by every test here; the letter
        /// put in front of it keeps each test's waybill numbers apart.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Prefixes the action with the WayBill controller route; a null host uses the default
        /// tenant.
        /// </summary>
        private static JObject Call(string action, object body, string host = null) => Post("/api/WayBill/" + action, body, host);

        /// <summary>
        /// The rows of an exported sheet, cells joined by '|'.
        /// </summary>
        private static string[] Rows(JObject answer)
        {
            // A failed export would have no file path, so a non-zero code stops the test here.
            Assert.Equal(0, (int)answer["code"]);
            // Some exports return the relative path in data and others in msg, so whichever of the
            // two is a string is used.
            string url = (string)(answer["data"].Type == JTokenType.String ? answer["data"] : answer["msg"]);
            Assert.StartsWith("Files/", url);
            // The path is relative to the service's root folder, which is why it is joined with
            // AppRoot and read straight from disk.
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, url)))
            {
                // Only the first sheet is read.
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // LastRowNum is zero-based, hence the + 1. Missing rows become "" so array indexes
                // still match sheet row numbers, for example index 4 is the total row of a
                // two-waybill statement.
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i) == null ? "" : string.Join("|", sheet.GetRow(i).Cells.Select(c => c.ToString()))).ToArray();
            }
        }

        private static int Pages(JObject answer)
        {
            // The answer's data is a relative path fetched with a GET; ASCII decoding keeps the
            // PDF keywords searchable as text.
            string pdf = Encoding.ASCII.GetString(Send(HttpMethod.Get, "/" + (string)answer["data"], null).Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("%PDF", pdf);
            // \b stops "/Type /Pages", the page-tree node, from matching, so only leaf pages are
            // counted.
            return Regex.Matches(pdf, @"/Type\s*/Page\b").Count;
        }

        [Fact]
        public void AccountStatementsHoldTheCustomersWayBillsWithTheTenantsColumns()
        {
            long c = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "S" + u);
            long a = WayBill("S" + u + "a", c, 10), b = WayBill("S" + u + "b", c, 15);
            // A waybill with no customer, which the customer's statement must leave out.
            WayBill("S" + u + "x", null, 99);
            object query = new { Token = Token(), CustomerId = c.ToString() };

            string[] rows = Rows(Call("ExportAccountStatement", query));
            // The first column reads, top to bottom: title, header, the two waybills in number
            // order, then the total row.
            Assert.Equal(new[] { "对账单", "运单号", "S" + u + "a", "S" + u + "b", "合计" }, rows.Select(r => r.Split('|')[0]));
            // The amounts 10 and 15 given to the two waybills add up to the 25 that ends the total
            // row.
            Assert.EndsWith("|25", rows[4]);
            Assert.Contains("|收件人|", Rows(Call("ExportAccountStatement", query, "tenant-one.example"))[1]);
            Assert.Contains("快递单号", Rows(Call("ExportAccountStatement", query, "tenant-two.example"))[1]);
            Assert.Contains("|实付", Rows(Call("ExportStatement", query))[1]);
            // An unknown customer id yields no rows, and the export answers with a message instead
            // of a file.
            Assert.Equal("没有可导出的运单！", (string)Call("ExportAccountStatement", new { Token = Token(), CustomerId = "-1" })["msg"]);

            // Only waybill b is selected; skipping the title and header leaves its row and the
            // total.
            Assert.Equal(new[] { "S" + u + "b", "合计" }, Rows(Call("ExportSelectedAccountStatement_KY", new { Token = Token(), WaybillIds = new[] { b } })).Skip(2).Select(r => r.Split('|')[0]));
            Assert.Equal("请传入运单Id！", (string)Call("ExportSelectedAccountStatement_KY", new { Token = Token(), WaybillIds = new long[0] })["msg"]);
        }

        [Fact]
        public void SelectedStatementsListTheBankAccountsOfTenantsThatShowThem()
        {
            long a = WayBill("B" + u + "a", null, 10), bank = Id("insert into T_BD_BANKACCOUNT(FBANKNAME,FACCOUNTNAME,FACCOUNT) values(@p0,'Acc','6222')", "Bank" + u);
            // Two declaration lines with amounts 9 and 2, so the customs-clearance sheet's total
            // should be 11.
            Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,Qty,Amount) values(@p0,'Toys',3,9),(@p0,'Cups',1,2)", a);
            object body = new { Token = Token(), WaybillIds = new[] { a }, BankAccountIds = bank.ToString() };

            // For this tenant the last row is the chosen bank account: bank name, account name and
            // number joined by spaces.
            Assert.Equal("Bank" + u + " Acc 6222", Rows(Call("ExportSelectedAccountStatement", body, "minfei.tenant.test")).Last());
            Assert.Equal("合计", Rows(Call("ExportSelectedAccountStatement", body)).Last().Split('|')[0]);
            string[] clearance = Rows(Call("ExportSelectedAccountStatement_LuTe_QingGuan", body));
            // Rows 2 and 3 hold the declared goods, with the goods name in the third column.
            Assert.Equal(new[] { "Toys", "Cups" }, clearance.Skip(2).Take(2).Select(r => r.Split('|')[2]));
            Assert.EndsWith("|11", clearance[4]);
        }

        [Fact]
        public void ContainerStatementAndWayBillDetailsHoldTheirRows()
        {
            long a = WayBill("K" + u + "a", null, 10), b = WayBill("K" + u + "b", null, 5);
            long container = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", "CN" + u);
            // Only waybill a is put in the container. Its two volume rows (lengths 40 and 50)
            // belong to a, and the length-60 row belongs to b, which the container does not hold.
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1); insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FQTY) values(@p1,40,1),(@p1,50,1),(@p2,60,1)", container, a, b);

            string[] rows = Rows(Call("ExportAccountStatementByContainer_MF", new { Token = Token(), ContainerId = container }));
            // Four rows: title, header, the one waybill in the container, and the total.
            Assert.Equal(4, rows.Length);
            Assert.EndsWith("|CN" + u + "|10", rows[2]);
            rows = Rows(Call("ExportWaybillDetails", new { Token = Token(), Number = "K" + u + "a" }));
            // The details of waybill a list only its own volume rows, with the length in the
            // fourth column.
            Assert.Equal(new[] { "40", "50" }, rows.Skip(2).Take(2).Select(r => r.Split('|')[3]));
        }

        [Fact]
        public void LabelsHaveAPagePerWayBillOrPackage()
        {
            long a = WayBill("L" + u + "a"), b = WayBill("L" + u + "b");
            // Waybill b gets three packages, so per-package labels give it three pages.
            Sql("update T_SAL_WAYBILL set FQTY=3 where FID=@p0", b);
            object batch = new { Token = Token(), WaybillIds = new[] { a, b } };

            Assert.Equal(1, Pages(Call("GetPrintDataKEC", new { Token = Token(), Id = a })));
            // Per-waybill batch labels print one page for each of the two waybills.
            Assert.Equal(2, Pages(Call("BatchGetPrintDataCOMONE", batch)));
            Assert.Equal(3, Pages(Call("DownloadHYPackageLabel", new { Token = Token(), Id = b })));
            Assert.Equal(3, Pages(Call("DownloadHYPackageLabel_wd", new { Token = Token(), Id = b })));
            // Per-package batch labels add up the packages of both waybills.
            Assert.Equal(5, Pages(Call("BatchDownloadHYPackageLabel", batch)));
            Assert.Equal(5, Pages(Call("BatchDownloadHYPackageLabel_WD", batch)));
            Assert.Equal("没有找到这个运单耶~", (string)Call("DownloadHYPackageLabel", new { Token = Token(), Id = -1 })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Call("BatchDownloadHYPackageLabel", new { Token = "x", WaybillIds = new[] { a } })["msg"]);
        }
    }
}
