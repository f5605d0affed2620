/*
 * Exercises the container endpoints that write printable lists, switch list layouts by tenant
 * host, refuse bad requests, reopen finished containers, set the customs-declaration flag and
 * import actual amounts. Each test seeds its own rows through Sql, using numbers built by Unique
 * so that tests sharing one database do not match each other's rows. Post sends a body to an API
 * path, with an optional host as third argument, and answers a JObject with code and msg. On the
 * print endpoints a successful msg is a file name under AppRoot/Files, which Rows opens and
 * flattens into pipe-joined strings for the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class ContainerListTests
    {
        /// <summary>
        /// Appends the first 10 hex digits of a GUID in "N" form (32 digits, no hyphens), so "CN"
        /// yields a 12-character number.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// Takes the first column of the first row, as a FID from "returning FID" or a count; an
        /// empty result throws an index error and fails the test.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql, args).Rows[0][0]);
        }

        /// <summary>
        /// 柜子及柜内两票运单（件数 2、3），第一票有两行申报品名；返回柜号
        /// </summary>
        private static string Container(out long containerId, out string[] numbers, string status = "已完成")
        {
            string insideNO = Unique("CN");
            // The lading number is derived as "BL" plus the inside number, and the status
            // parameter lets callers seed a container in any state.
            containerId = Id("insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO,FLOADINGDATE,FSTATUS) values(@p0,@p1,'2026-12-01',@p2) returning FID", insideNO, "BL" + insideNO, status);
            // The customer's number and name both take @p0, and both waybills share this one
            // customer.
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0) returning FID", Unique("C"));
            numbers = new[] { Unique("W1"), Unique("W2") };
            // For i = 0 and 1 the quantity is i + 2, so 2 and 3 pieces, each with weight 10 and
            // volume 1.5; the totals 5, 20 and 3 are what the packing list's total row is checked
            // against.
            for (int i = 0; i < 2; i++)
            {
                long w = Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FGOODSNAME,FQTY,FWEIGHT,FVOLUME,FMARKS) values(@p0,@p1,'衣服',@p2,10,1.5,'M1') returning FID", numbers[i], customer, i + 2);
                Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", containerId, w);
                // Only the first waybill gets declare lines: 4 × 2.5 = 10 and 1 × 7 = 7. The
                // second has none, so lists built from declare lines carry no row for it.
                if (i == 0)
                {
                    Sql("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,EName,HsCode,Qty,UnitPrice,Amount) values(@p0,'衣服','SHIRT','6109',4,2.5,10),(@p0,'鞋','SHOE','6403',1,7,7)", w);
                }
            }
            return insideNO;
        }

        /// <summary>
        /// 导出目录下的 Excel 第一个工作表，每行单元格以 | 连接
        /// </summary>
        private static List<string> Rows(string file)
        {
            // The print endpoints' file names are relative to AppRoot/Files, so only the bare name
            // returned in msg is passed here.
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, "Files", file)))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Rows run from 0 to LastRowNum inclusive, and a missing row becomes "" so list
                // indexes match sheet row numbers. IRow.Cells holds only existing cells, so a
                // blank cell leaves no empty slot between pipes.
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i) == null ? "" : string.Join("|", sheet.GetRow(i).Cells.Select(c => c.ToString()))).ToList();
            }
        }

        private static string AnsweredFile(JObject r)
        {
            // Code 0 is checked first, so a refused print fails here rather than when a message
            // text is opened as a file.
            Assert.Equal(0, (int)r["code"]);
            return (string)r["msg"];
        }

        private static void Pdf(string file)
        {
            Assert.EndsWith(".pdf", file);
            // The first four characters must be the "%PDF" header; extension and header together
            // tell the PDF output apart from an Excel workbook.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(AppRoot, "Files", file)).Substring(0, 4));
        }

        [Fact]
        public void LoadingPackingCustomsAndHandoverListsAreWrittenFromTheContainersWaybills()
        {
            long cid;
            string[] n;
            string no = Container(out cid, out n);
            object body = new { Token = Token(), InsideNOCollection = new[] { no } };
            List<string> rows = Rows(AnsweredFile(Post("/api/Container/PrintCountingCabinetList", body)));
            // Row 0 is the title and row 1 the header; the two waybills fill rows 2 and 3 and the
            // totals land on row 4 (2 + 3 pieces, 10 + 10 kg, 1.5 + 1.5 CBM).
            Assert.Equal("装箱单", rows[0]);
            Assert.Equal("柜号|运单号|客户|品名|件数|重量(KG)|体积(CBM)", rows[1]);
            Assert.StartsWith(no + "|" + n[0] + "|", rows[2]);
            Assert.Equal("合计|5|20|3", rows[4]);
            // Row 3 is the first waybill's second declare line (qty 1, price 7, amount 7); row 2
            // holds its first line.
            Assert.Equal(no + "|" + n[0] + "|鞋|SHOE|6403|1|7|7", Rows(AnsweredFile(Post("/api/Container/PrintCustomsDeclarationList", body)))[3]);
            Assert.Contains("|M1", Rows(AnsweredFile(Post("/api/Container/PrintPackingList", body)))[2]);
            Assert.Equal("交货人：", Rows(AnsweredFile(Post("/api/Container/PrintHandoverList", body)))[6]);
            // Both handover variants carry the same label on row 6.
            Assert.Equal("交货人：", Rows(AnsweredFile(Post("/api/Container/PrintJinbianHandoverList", body)))[6]);
            Assert.Contains("|货架|备注", Rows(AnsweredFile(Post("/api/Container/PrintUnloadingList", body)))[1]);
            // The commercial invoice takes a single InsideNO rather than a collection.
            List<string> invoice = Rows(AnsweredFile(Post("/api/Container/PrintCommercialInvoiceList", new { Token = Token(), InsideNO = no })));
            // One row per declare line: the first waybill appears twice, then the total row; the
            // second waybill, having no declare lines, adds nothing.
            Assert.Equal(new[] { n[0], n[0], "合计" }, invoice.Skip(2).Take(3).Select(x => x.Split('|')[0]));
            long w2 = Id("select FID from T_SAL_WAYBILL where FNUMBER=@p0", n[1]);
            // This unloading variant is chosen by waybill FIDs rather than by container, so only
            // the second waybill is passed.
            List<string> unloading = Rows(AnsweredFile(Post("/api/Container/PrintUnloadingList_LuTeSt", new { Token = Token(), WaybillIds = new[] { w2.ToString() } })));
            Assert.StartsWith(no + "|" + n[1] + "|M1|", unloading[2]);
            // Four non-blank rows in all show the first waybill was not drawn in through the
            // shared container.
            Assert.Equal(4, unloading.Count(x => x != ""));
        }

        [Fact]
        public void EachTenantGetsItsOwnLayout()
        {
            long cid;
            string[] n;
            string no = Container(out cid, out n);
            object body = new { Token = Token(), InsideNOCollection = new[] { no } };
            // The host passed as third argument picks the tenant; this layout is one row per
            // container with a waybill count column instead of a row per waybill.
            Assert.Equal("柜号|客户|票数|件数|重量(KG)|体积(CBM)", Rows(AnsweredFile(Post("/api/Container/PrintCountingCabinetList", body, "exteam.tenant.test")))[1]);
            Assert.StartsWith("提单号|", Rows(AnsweredFile(Post("/api/Container/PrintPackingList", body, "exteam.tenant.test")))[1]);
            // Aggregated by marks: 2 waybills, 5 pieces, 20 kg, 3 CBM on one row.
            Assert.Equal(no + "|M1|2|5|20|3", Rows(AnsweredFile(Post("/api/Container/PrintUnloadingList", body, "zhitong.tenant.test")))[2]);
            // Waybill quantity 2 and weight 10 precede the first declare line's fields on the same
            // row.
            Assert.EndsWith("|2|10|衣服|SHIRT|6109|4|2.5|10", Rows(AnsweredFile(Post("/api/Container/PrintCustomsDeclarationList", body, "daguanjia.tenant.test")))[2]);
            Assert.Equal("SHIRT|6109|4|2.5|10", Rows(AnsweredFile(Post("/api/Container/PrintCommercialInvoiceList", new { Token = Token(), InsideNO = no }, "partner-b.example")))[2]);
            // For this host the extra type value in the body selects a volume-confirmation layout.
            Assert.Equal("柜号|运单号|件数|客户体积|体积(CBM)|确认体积", Rows(AnsweredFile(Post("/api/Container/PrintCountingCabinetList", new { Token = Token(), InsideNOCollection = new[] { no }, type = "集运PC客户端" }, "qisheng.tenant.test")))[1]);
            Pdf(AnsweredFile(Post("/api/Container/PrintCountingCabinetList", body, "dongma.tenant.test")));
            Pdf(AnsweredFile(Post("/api/Container/PrintCommercialInvoiceList", new { Token = Token(), InsideNO = no }, "dongma.tenant.test")));
            Assert.Contains("|收件人|电话|地址", Rows(AnsweredFile(Post("/api/Container/PrintPackingList", body, "dongma.tenant.test")))[1]);
            // A shipping holding only the second waybill, linked through T_SAL_SHIPPING_W, feeds
            // the shipping list selected by Ids.
            long shipping = Id("insert into T_SAL_SHIPPING(FAVIATIONMAINNO) values(@p0) returning FID", "AWB" + no);
            Sql("insert into T_SAL_SHIPPING_W(FSHIPPINGID,FWAYBILLID) select @p0,FID from T_SAL_WAYBILL where FNUMBER=@p1", shipping, n[1]);
            Assert.StartsWith("AWB" + no + "|" + n[1] + "|", Rows(AnsweredFile(Post("/api/Container/PrintCountingShippingList", new { Token = Token(), Ids = shipping.ToString() }, "dongma.tenant.test")))[2]);
            // The same request without a tenant host answers code 1, so this list exists only for
            // that tenant.
            Assert.Equal(1, (int)Post("/api/Container/PrintCountingShippingList", new { Token = Token(), Ids = shipping.ToString() })["code"]);
        }

        [Fact]
        public void ListsOfAnEmptyOrMissingContainerAreRefused()
        {
            string empty = Unique("CN");
            // A container row with no waybills linked.
            Sql("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0)", empty);
            JObject r = Post("/api/Container/PrintHandoverList", new { Token = Token(), InsideNOCollection = new[] { empty } });
            Assert.Equal("没有可打印的运单！", (string)r["msg"]);
            // An empty InsideNOCollection is refused before any container is looked up.
            Assert.Equal("请选择柜号！", (string)Post("/api/Container/PrintCountingCabinetList", new { Token = Token(), InsideNOCollection = new string[0] })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Container/PrintPackingList", new { Token = "bad", InsideNOCollection = new[] { empty } })["msg"]);
        }

        [Fact]
        public void BillOfLadingIsWrittenForTheTenantsThatHaveOne()
        {
            long cid;
            string[] n;
            string no = Container(out cid, out n);
            object body = new { Token = Token(), InsideNOCollection = new[] { no } };
            Pdf(AnsweredFile(Post("/api/Container/BillOfLading", body, "qisheng.tenant.test")));
            // Code 0 here and code 1 for the default host below show which tenants the endpoint
            // serves.
            Assert.Equal(0, (int)Post("/api/Container/BillOfLading", body, "jiajia.tenant.test")["code"]);
            Assert.Equal(1, (int)Post("/api/Container/BillOfLading", body)["code"]);
        }

        [Fact]
        public void CancelLoadingReopensAFinishedContainerButNotForSales()
        {
            long cid, open;
            string[] n;
            // Both containers start in a loading status; only the first is finished before the
            // cancel, so the second checks that an unfinished container cannot be cancelled.
            Container(out cid, out n, "装柜中");
            Container(out open, out n, "装柜中");
            Assert.Equal("完成装柜成功！", (string)Post("/api/Container/FinishContainer", new { Token = Token(), Id = cid.ToString() })["msg"]);
            // FormNO is appended to the operation log text, which the log query below matches
            // exactly.
            JObject r = Post("/api/Container/CancelLoading", new { Token = Token(), Id = cid.ToString(), FormNO = "网页" });
            Assert.Equal("取消完成装柜成功！", (string)r["msg"]);
            Assert.Equal("装柜中", (string)Sql("select FSTATUS from T_SAL_CONTAINER where FID=@p0", cid).Rows[0][0]);
            Assert.Equal(1, Sql("select 1 from T_BD_OPERATIONLOG where TableName='T_SAL_CONTAINER' and BillId=@p0 and Contents='取消完成装柜网页'", cid).Rows.Count);
            Assert.Equal("取消完成装柜失败！", (string)Post("/api/Container/CancelLoading", new { Token = Token(), Id = open.ToString() })["msg"]);

            Container(out cid, out n, "待出柜");
            // A staff member with a salesman post; Token(staff, post) issues a token for that
            // identity, and the cancel must refuse it and leave the status untouched.
            int staff = (int)Sql("insert into T_BD_STAFF(FNAME) values(@p0) returning FID", Unique("S")).Rows[0][0];
            Sql("insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNUMBER,FPOSTNAME) values(@p0,'XS','销售员')", staff);
            r = Post("/api/Container/CancelLoading", new { Token = Token(staff, "销售员"), Id = cid.ToString() });
            Assert.Equal("取消完成装柜：销售员不可以取消完成装柜！！", (string)r["msg"]);
            Assert.Equal("待出柜", (string)Sql("select FSTATUS from T_SAL_CONTAINER where FID=@p0", cid).Rows[0][0]);
        }

        [Fact]
        public void CustomsDeclarationPassedSetsAndClearsTheFlag()
        {
            long a, b;
            string[] n;
            Container(out a, out n);
            Container(out b, out n);
            // Ids takes a comma-separated list, so one call sets both containers.
            Assert.Equal("操作成功！", (string)Post("/api/Container/CustomsDeclarationPassed", new { Token = Token(), Ids = a + "," + b, IsPassed = 1, PassedType = "FISDELIVER" })["msg"]);
            // The query has no order by, but both rows must read "1,0", so the row order cannot
            // change the result.
            Assert.Equal("1,0|1,0", string.Join("|", Sql("select FISDECLARANT||','||FISDELIVER from T_SAL_CONTAINER where FID in (@p0,@p1)", a, b).Rows.Cast<System.Data.DataRow>().Select(x => x[0])));
            Assert.Equal(0, (int)Post("/api/Container/CustomsDeclarationPassed", new { Token = Token(), Ids = b.ToString(), IsPassed = 0 })["code"]);
            Assert.Equal(0, Id("select FISDECLARANT from T_SAL_CONTAINER where FID=@p0", b));
            // Id "0" matches no container, which the endpoint reports as a failure.
            Assert.Equal("报关通过/反通过失败，请联系管理员！", (string)Post("/api/Container/CustomsDeclarationPassed", new { Token = Token(), Ids = "0", IsPassed = 1 })["msg"]);
        }

        [Fact]
        public void ActualAmountsAreImportedByInsideNumber()
        {
            long a, b;
            string[] n;
            string noA = Container(out a, out n), noB = Container(out b, out n);
            // Builds an xlsx under AppRoot/Files from string rows; every cell, amounts included,
            // is written as text. It returns the name with a leading backslash, the form FilePath
            // is given in.
            Func<string[][], string> file = lines =>
            {
                IWorkbook book = new XSSFWorkbook();
                ISheet sheet = book.CreateSheet("费用");
                for (int i = 0; i < lines.Length; i++)
                {
                    IRow row = sheet.CreateRow(i);
                    for (int j = 0; j < lines[i].Length; j++) row.CreateCell(j).SetCellValue(lines[i][j]);
                }
                string name = Unique("imp") + ".xlsx";
                // CreateDirectory does nothing when the folder exists, and creates it on a fresh
                // AppRoot before the write.
                Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
                using (FileStream stream = File.Create(Path.Combine(AppRoot, "Files", name))) book.Write(stream);
                return "\\" + name;
            };
            string path = file(new[] { new[] { "柜号", "金额" }, new[] { noA, "120.5" }, new[] { noB, "80" } });
            Assert.Equal("导入报关实付费用成功！", (string)Post("/api/Container/ImportActualDeclarAmount", new { Token = Token(), FilePath = path })["msg"]);
            Assert.Equal("导入清关实付费用成功！", (string)Post("/api/Container/ImportActualClearanceAmount", new { Token = Token(), FilePath = path })["msg"]);
            Assert.Equal("导入派送实付费用成功！", (string)Post("/api/Container/ImportActualDeliveryAmount", new { Token = Token(), FilePath = path })["msg"]);
            // Ordered by FID, so container a (created first) comes before b; each imported amount
            // is stored with two decimals in all three columns.
            Assert.Equal("120.50,120.50,120.50|80.00,80.00,80.00", string.Join("|", Sql("select FACTUALDECLARAMOUNT||','||FACTUALCLEARANCEAMOUNT||','||FACTUALDELIVERYAMOUNT from T_SAL_CONTAINER where FID in (@p0,@p1) order by FID", a, b).Rows.Cast<System.Data.DataRow>().Select(x => x[0])));
            // The first row names an existing container and the second a missing one.
            JObject r = Post("/api/Container/ImportActualDeclarAmount", new { Token = Token(), FilePath = file(new[] { new[] { "柜号", "金额" }, new[] { noA, "1" }, new[] { "NONE" + noA, "2" } }) });
            Assert.Equal("导入报关实付费用失败：柜号NONE" + noA + "不存在！", (string)r["msg"]);
            // Container a still holds 120.5 rather than 1, so a missing number stops the import
            // without applying the valid row before it.
            Assert.Equal(120.5m, Convert.ToDecimal(Sql("select FACTUALDECLARAMOUNT from T_SAL_CONTAINER where FID=@p0", a).Rows[0][0]));
        }
    }
}
