/*
 * Integration tests for the container documents: loading completion, send lists, packing, stock
 * and counting lists, bills of lading, payment-request prints and number resets. Helpers build
 * containers linked to waybills created by WayBill. Actions are posted with an optional host, and
 * that host changes the sheet layout or the permission checks. Rows reads the returned workbook.
 * Pdf confirms that a PDF was written and, when its path lies under Files/, reads the workbook
 * with the same name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;
using static MIROVIA.Services.LY.Tests.WayBillQueryTests;

namespace MIROVIA.Services.LY.Tests
{
    public class ContainerDocumentTests
    {
        /// <summary>
        /// One suffix is shared by the whole class, so each test puts its own leading letter before
        /// it to keep its numbers apart.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The optional host selects which tenant the request is served as.
        /// </summary>
        private static JObject Call(string action, object body, string host = null) => Post("/api/Container/" + action, body, host);

        /// <summary>
        /// A container of the given waybills (marks M, customer c); its id.
        /// </summary>
        private static long Container(string insideNo, params long[] wayBills)
        {
            // The lading number is "L" followed by the inside number, so container "Sx" gets
            // "LSx".
            long id = Id("insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO) values(@p0,'L'||@p0)", insideNo);
            foreach (long w in wayBills)
            {
                Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", id, w);
            }
            return id;
        }

        /// <summary>
        /// Creates a waybill for the customer and derives its IO and DO numbers from the marks;
        /// marks "PAx" give "IOPAx" and "DOPAx".
        /// </summary>
        private static long Loaded(string number, long customer, string marks)
        {
            long w = WayBill(number, customer);
            Sql("update T_SAL_WAYBILL set FMARKS=@p1,FIONO='IO'||@p1,FDONO='DO'||@p1 where FID=@p0", (int)w, marks);
            return w;
        }

        /// <summary>
        /// The rows of an exported sheet, cells joined by '|'.
        /// </summary>
        private static string[] Rows(JObject answer)
        {
            Assert.Equal(0, (int)answer["code"]);
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, (string)answer["msg"])))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Null rows become empty strings. Only the cells present in each row are joined,
                // so blank cells are not padded.
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i) == null ? "" : string.Join("|", sheet.GetRow(i).Cells.Select(c => c.ToString()))).ToArray();
            }
        }

        /// <summary>
        /// A PDF was written; the rows of the sheet it was drawn from.
        /// </summary>
        private static string[] Pdf(JObject answer)
        {
            Assert.Equal(0, (int)answer["code"]);
            string url = (string)answer["msg"];
            Assert.EndsWith(".pdf", url);
            // Checks the "%PDF" header of the written file; the path is prefixed with Files/ when
            // the response omits it.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(AppRoot, url.StartsWith("Files/") ? url : "Files/" + url))));
            // Returns null when the URL lacks the Files/ prefix, because no sibling workbook is
            // read in that case.
            return url.StartsWith("Files/") ? Rows(JObject.FromObject(new { code = 0, msg = url.Replace(".pdf", ".xlsx") })) : null;
        }

        [Fact]
        public void FinishedContainersAwaitDepartureWithTheirWayBillsLoaded()
        {
            long w = WayBill("F" + u);
            long full = Container("F" + u, w), empty = Container("FE" + u);
            // Both ids are sent together, but only the container holding a waybill changes status.
            Assert.Equal("完成装柜成功！", (string)Call("FinishContainer", new { Token = Token(), Id = full + "," + empty })["msg"]);
            Assert.Equal("待出柜", Sql("select FSTATUS from T_SAL_CONTAINER where FID=@p0", (int)full).Rows[0][0]);
            // The empty container keeps its null status.
            Assert.Equal(DBNull.Value, Sql("select FSTATUS from T_SAL_CONTAINER where FID=@p0", (int)empty).Rows[0][0]);
            Assert.Equal("已装柜", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", (int)w).Rows[0][0]);
            // Finishing only the empty container reports failure.
            Assert.Equal("完成装柜失败！", (string)Call("FinishContainer", new { Token = Token(), Id = empty.ToString() })["msg"]);
        }

        [Fact]
        public void SendListsSumTheContainersWayBillsByMarksWithTheTenantsColumns()
        {
            long c = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "S" + u);
            long a = Loaded("S" + u + "a", c, "MA" + u), b = Loaded("S" + u + "b", c, "MA" + u), x = Loaded("S" + u + "x", c, "MX" + u);
            Container("S" + u, a, b, x);
            object query = new { Token = Token(), InsideNO = "S" + u };

            string[] rows = Rows(Call("ExportSendList", query));
            // Waybills are grouped by marks: two waybills of 2 pieces, 5 weight and 0.5 volume
            // give 2|4|10|1, and the total row adds the single-waybill group for 3|6|15|1.5.
            Assert.Equal(new[] { "派送单", "柜号|唛头|客户|票数|件数|重量|体积", "S" + u + "|MA" + u + "|S" + u + "|2|4|10|1", "S" + u + "|MX" + u + "|S" + u + "|1|2|5|0.5", "合计|3|6|15|1.5" }, rows);
            // Another tenant host produces a different column layout.
            Assert.StartsWith("柜号|运单号|唛头|快递单号|收件人|地址|票数", Rows(Call("ExportSendList", query, "dongma.tenant.test"))[1]);
            Assert.StartsWith("柜号|唛头|客户|IO号|DO号", Rows(Call("ExportSendList", query, "zhitong.tenant.test"))[1]);
            // On that host, a user with this post is denied the export.
            Assert.Equal("您没有导出派送单权限！！！！", (string)Call("ExportSendList", new { Token = Token(postName: "中国操作"), InsideNO = "S" + u }, "ent.tenant.test")["msg"]);
            Assert.Equal("没有可导出的运单！", (string)Call("ExportSendList", new { Token = Token(), InsideNO = "none" + u })["msg"]);

            // Selecting one waybill gives four rows: title, header, one data row and presumably a
            // total.
            rows = Rows(Call("ExportSendList", new { Token = Token(), WayBillCollection = new[] { new { Id = b } } }));
            Assert.Equal(4, rows.Length);
            Assert.StartsWith("S" + u + "|S" + u + "b|MA" + u + "|RcS" + u + "b", rows[2]);
            Assert.StartsWith("S" + u + "|S" + u + "x|", Rows(Call("ExportSendList_SYD_ByWaybill", new { Token = Token(), Id = x }))[2]);

            object byNo = new { Token = Token(), InsideNOCollection = new[] { "S" + u } };
            // The summary gives one row per container with all of its waybills added together.
            Assert.Equal("S" + u + "|S" + u + "|3|6|15|1.5", Rows(Call("ExportSendListSummary", byNo))[2]);
            Assert.Equal("对不起，您没有导出派送单汇总权限！！", (string)Call("ExportSendListSummary", new { Token = Token(postName: "仓管"), InsideNOCollection = new[] { "S" + u } }, "yh-wl.example")["msg"]);
            // The third column onward starts with the waybill number, after the container and its
            // lading number.
            Assert.StartsWith("S" + u + "|LS" + u + "|S" + u + "a|RcS" + u + "a|", Pdf(Call("ExportBillOfLading", byNo))[2]);
            Pdf(Call("ExportSendInvoice", new { Token = Token(), InsideNO = "S" + u, CustomerId = c, WayBillCollection = new[] { new { Number = "S" + u + "a", Qty = 2, DeclaredAmount = 30 } } }));
            // Id "0" matches no container, so there is nothing to export.
            Assert.Equal("没有可导出的运单！", (string)Call("ExportBillOfLading", new { Token = Token(), IdCollection = new[] { "0" } })["msg"]);
        }

        [Fact]
        public void CabinetStockAndCountingListsHoldTheContainersWayBills()
        {
            long c = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "P" + u);
            long a = Loaded("P" + u + "a", c, "PA" + u), b = Loaded("P" + u + "b", c, "PA" + u);
            long other = Loaded("P" + u + "o", c, "PO" + u);
            long container = Container("P" + u, a, b);
            // A second container with another waybill checks that exports include only the
            // requested container.
            Container("PO" + u, other);
            object byId = new { Token = Token(), IdCollection = new[] { container.ToString() } };

            // The goods name column is empty because Loaded sets none.
            Assert.Equal(new[] { "入柜装箱清单", "柜号|运单号|唛头|品名|件数|重量|体积", "P" + u + "|P" + u + "a|PA" + u + "||2|5|0.5", "P" + u + "|P" + u + "b|PA" + u + "||2|5|0.5", "合计|4|10|1" },
                Rows(Call("PrintCabinetList", new { Token = Token(), InsideNOCollection = new[] { "P" + u } })));
            Assert.StartsWith("柜号|运单号|唛头|IO号|DO号", Rows(Call("PrintCabinetList", byId, "zhitong.tenant.test"))[1]);
            Assert.Equal("P" + u + "|P" + u + "a|PA" + u + "||2|5|0.5", Pdf(Call("PrintCabinetList", byId, "dongma.tenant.test"))[2]);

            // The stock list merges the two waybills of the same customer and marks into one row.
            Assert.Equal("P" + u + "|P" + u + "|PA" + u + "|2|4|10|1", Rows(Call("PrintStockList", byId))[2]);
            Assert.Equal("柜号|客户|品名|票数|件数|重量|体积", Rows(Call("PrintStockList", byId, "exteam.tenant.test"))[1]);
            Assert.StartsWith("柜号|唛头|收件人|地址", Rows(Call("PrintStockList", byId, "dongma.tenant.test"))[1]);
            // The rows after the headings are one data row and its total.
            Assert.Equal(new[] { "P" + u + "|PA" + u + "|2|4|10|1", "合计|2|4|10|1" }, Pdf(Call("PrintCountingList", byId)).Skip(2));

            string[] rows = Rows(Call("ExportWayBill", byId));
            Assert.Equal(new[] { "P" + u + "a", "P" + u + "b" }, rows.Skip(2).Take(2).Select(r => r.Split('|')[1]));
            Assert.Contains("|IOPA" + u + "|DOPA" + u + "|", rows[2]);
            Assert.Equal("没有可导出的运单！", (string)Call("PrintStockList", new { Token = Token(), IdCollection = new[] { "-1" } })["msg"]);
        }

        [Fact]
        public void PaymentRequestsPrintTheirContainerFees()
        {
            long container = Container("R" + u);
            long request = Id("insert into T_BD_PAYMENTREQUEST(FNUMBER) values(@p0)", "R" + u);
            long tow = Id("insert into T_BD_SUPPORTINFO(FNAME) values('拖车费')"), customs = Id("insert into T_BD_SUPPORTINFO(FNAME) values('报关费')");
            Sql("insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FPAYMENTREQUESTID,FFEETYPEID,FAMOUNT) values(@p0,@p1,@p2,300),(@p0,@p1,@p3,50)", container, request, tow, customs);
            // Each fee is printed with its type name, and the total row adds 300+50=350.
            Assert.Equal(new[] { "R" + u + "|R" + u + "|拖车费|300", "R" + u + "|R" + u + "|报关费|50", "合计|350" }, Pdf(Call("PrintPaymentRequest", new { Token = Token(), Id = request })).Skip(2));
            // A request with no fees is refused.
            Assert.Equal("付款申请没有费用！", (string)Call("PrintPaymentRequest", new { Token = Token(), Id = -1 })["msg"]);
        }

        [Fact]
        public void NumbersAreResetOnTheContainerOrItsWayBills()
        {
            long c = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0)", "N" + u);
            long a = Loaded("N" + u + "a", c, "NA" + u), b = Loaded("N" + u + "b", c, "NB" + u);
            long container = Container("N" + u, a);
            Func<long, string> waybill = id => string.Join(",", Sql("select FIONO,FDONO from T_SAL_WAYBILL where FID=@p0", (int)id).Rows[0].ItemArray);

            // The lading-number type clears FLADINGNO on the container.
            Assert.Equal("重置成功！", (string)Call("RemoveNo", new { Token = Token(), Ids = container.ToString(), NoType = "提单" })["msg"]);
            Assert.Equal(DBNull.Value, Sql("select FLADINGNO from T_SAL_CONTAINER where FID=@p0", (int)container).Rows[0][0]);
            // The IO type clears only the IO numbers of waybills inside the container; waybill b
            // is outside it and keeps both of its numbers.
            Assert.Equal("重置成功！", (string)Call("RemoveNo", new { Token = Token(), Ids = container.ToString(), NoType = "IO" })["msg"]);
            Assert.Equal(",DONA" + u, waybill(a));
            Assert.Equal("IONB" + u + ",DONB" + u, waybill(b));
            // Any other number type is refused as unsupported.
            Assert.Equal("重置箱号失败，原因：不支持的单号类型！", (string)Call("RemoveNo", new { Token = Token(), Ids = container.ToString(), NoType = "箱" })["msg"]);

            // RemoveIODO takes waybill ids directly and clears both the IO and DO numbers.
            Assert.Equal("重置成功！", (string)Call("RemoveIODO", new { Token = Token(), Ids = b.ToString() })["msg"]);
            Assert.Equal(",", waybill(b));
            // An unknown id reports failure.
            Assert.Equal("重置失败！", (string)Call("RemoveIODO", new { Token = Token(), Ids = "-1" })["msg"]);
        }
    }
}
