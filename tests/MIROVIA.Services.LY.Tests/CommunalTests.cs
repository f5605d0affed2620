/*
 * Integration tests that call the Container API over HTTP and then check the database rows and
 * exported workbooks that the API produced. Each test inserts its own rows with unique numbers,
 * calls one or more actions and reads the results back with SQL. Rows opens a returned file path
 * under AppRoot and flattens the first sheet. The calls inside each test depend on one another:
 * later assertions rely on state left by earlier calls, such as allocations, route lines or linked
 * waybills.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Container fees and payment requisitions, route sheets (planning lists), container records and the customs lists.
    /// </summary>
    public class CommunalTests
    {
        /// <summary>
        /// Takes ten hex characters of a new GUID after the prefix, so each run uses unique numbers
        /// and does not collide with rows left by earlier runs.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Reads the first column of the first row as a long; throws if the statement returns no
        /// rows.
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql, args).Rows[0][0]);

        private static JObject PostContainer(string action, object body) => Post("/api/Container/" + action, body);

        /// <summary>
        /// Flattens the first sheet of the exported workbook into one string per row, with cells
        /// joined by '|'. Null rows are skipped. Missing cells up to LastCellNum become empty, so
        /// blank columns still keep their position.
        /// </summary>
        private static string[] Rows(string url)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, url)))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r)).Where(r => r != null)
                    .Select(r => string.Join("|", Enumerable.Range(0, r.LastCellNum).Select(c => r.GetCell(c)?.ToString()))).ToArray();
            }
        }

        [Fact]
        public void APaymentRequisitionIsNumberedAfterTheLastAndTakesItsSharedFees()
        {
            // Two fees on a fresh container, 100 and 50, total the 150 that the requisition body
            // asks to pay.
            long container = Id("insert into T_SAL_CONTAINER(FINSIDENO) values(@p0) returning FID", Unique("PR"));
            long shared = Id("insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FAMOUNT,FMODE) values(@p0,100,'FK') returning FID", container);
            long other = Id("insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FAMOUNT,FMODE) values(@p0,50,'FK') returning FID", container);
            var body = new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = 0, FMODE = "FK", FNUMBER = "", FPAYAMOUNT = 150 } }, tjdsz0提交的数组0 = new[] { new { FEEID = shared }, new { FEEID = other } } };
            // With no allocation row for either fee, generation is refused with the
            // not-yet-allocated message.
            Assert.Equal("费用未分摊，请先分摊费用。", (string)PostContainer("GeneratePaymentRequisition", body)["msg"]);

            // Removes numbers that the substring cast below could not parse as an integer, such as
            // null numbers or numbers without digits after the third character.
            Sql("delete from T_BD_PAYMENTREQUEST where FNUMBER is null or FNUMBER !~ '^..D[0-9]+$'");
            // Reads the highest number after the three-character prefix. For example, "FKD00041"
            // gives 41, so the next requisition is expected as "FKD00042"; on an empty table it is
            // 0, giving "FKD00001".
            int last = Convert.ToInt32(Sql("select coalesce(max(substring(FNUMBER,4)::int),0) from T_BD_PAYMENTREQUEST").Rows[0][0]);
            // Allocating only the first fee is enough for the same body to succeed.
            Sql("insert into T_BD_DISTRIBUTION(FCONTAINERFEEID,FPROPORTION) values(@p0,1)", shared);
            Assert.Equal("操作成功", (string)PostContainer("GeneratePaymentRequisition", body)["msg"]);
            var request = Sql("select FID,FNUMBER,FPAYAMOUNT from T_BD_PAYMENTREQUEST where FNUMBER=@p0", string.Format("FKD{0:D5}", last + 1)).Rows[0];
            Assert.Equal(150m, request["FPAYAMOUNT"]);
            // Both fees, including the one never allocated, are linked to the new requisition.
            Assert.Equal(new[] { request["FID"], request["FID"] }, Sql("select FPAYMENTREQUESTID from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0 order by FID", container).Rows.Cast<System.Data.DataRow>().Select(r => (object)Convert.ToInt32(r[0])));

            // Deleting by fee Id removes just that fee.
            Assert.Equal(0, (int)PostContainer("DeleteFee", new { Token = Token(), tjdsz提交的数组 = new[] { new { Id = other } } })["code"]);
            Assert.Equal(new[] { shared }, Sql("select FID from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0", container).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r[0])));
            // Deleting by ContainerId removes every remaining fee of the container.
            PostContainer("DeleteFee", new { Token = Token(), tjdsz提交的数组 = new[] { new { ContainerId = container } } });
            Assert.Equal(0, Sql("select 1 from T_SAL_CONTAINER_FEE where FCONTAINERID=@p0", container).Rows.Count);
        }

        [Fact]
        public void ARouteSheetArrangesInStockDeliveriesIsPrintedAndCanBeReset()
        {
            string route = Unique("RT");
            // The driver reuses the route string as its number, which keeps it unique.
            long driver = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FCODE) values(@p0,'DRIVER ALI','0123') returning FID", route);
            // Both waybills start in the in-stock status that routing requires, with 3 and 5
            // cartons.
            long a = Id("insert into T_SAL_CABINETWAYBILL(FDONO,FDONOTYPE,FSTATUS,FCTN,FADDRESS) values(@p0,'GT','已进仓',3,'Jalan 1') returning FID", route + "A");
            long b = Id("insert into T_SAL_CABINETWAYBILL(FDONO,FDONOTYPE,FSTATUS,FCTN,FADDRESS) values(@p0,'GT','已进仓',5,'Jalan 2') returning FID", route + "B");
            // Every call sends both waybill ids as one comma-separated string, together with the
            // route name, area and driver; only the type varies.
            Func<string, object, JObject> call = (type, fid) => PostContainer("ExportPlanningList", new { Token = Token(), type, tjdsz提交的数组 = new[] { new { CABINETWAYBILLFID = a + "," + b, FID = fid, FNUMBER = route, FAREA = "NORTH", FDRIVERID = driver } } });
            // Query returns one data item per listed waybill.
            Assert.Equal(2, ((JArray)call("Query", "")["data"]).Count);

            JObject saved = call("SaveAndPrint", "");
            Assert.Equal(0, (int)saved["code"]);
            // On success the msg field holds the path of the printed workbook.
            string[] rows = Rows((string)saved["msg"]);
            // Skips the two heading rows. Only the first eight columns are compared, and the rows
            // are sorted because the export order is not fixed. Each row carries the route, area,
            // driver name and code, the DO number, its carton count and two empty cells.
            Assert.Equal(new[] { route + "|NORTH|DRIVER ALI|0123|" + route + "A|3||", route + "|NORTH|DRIVER ALI|0123|" + route + "B|5||" }, rows.Skip(2).Take(2).Select(r => string.Join("|", r.Split('|').Take(8))).OrderBy(r => r));
            Assert.Contains("Jalan 2", rows[2] + rows[3]);
            long line = Id("select FID from T_SAL_CABINETLINE where FNUMBER=@p0", route);
            // Saving creates a route line and moves both waybills into the arranged status,
            // pointing at that line.
            Assert.Equal(new[] { "已安排线路|" + line, "已安排线路|" + line }, Sql("select FSTATUS,FCABINETLINEID from T_SAL_CABINETWAYBILL where FID in (@p0,@p1)", a, b).Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1]));
            // A second save with the same route name is rejected.
            Assert.Equal("The route name has already been used!", (string)call("Save", "")["msg"]);

            Sql("update T_SAL_CABINETWAYBILL set FSTATUS='已卸柜' where FID=@p0", b);
            // Reset is refused while any waybill on the line has reached the unloaded status.
            Assert.Equal("Unloaded cabinet, rollback failed", (string)PostContainer("ResetFlowingWater", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = line } } })["msg"]);
            Sql("update T_SAL_CABINETWAYBILL set FSTATUS='已安排线路' where FID=@p0", b);
            // Once that waybill is back to the arranged status, the reset succeeds.
            Assert.Equal(0, (int)PostContainer("ResetFlowingWater", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = line } } })["code"]);
            // Reset returns the waybills to in-stock, clears their line id and deletes the line
            // row.
            Assert.Equal(new[] { "已进仓|", "已进仓|" }, Sql("select FSTATUS,FCABINETLINEID from T_SAL_CABINETWAYBILL where FID in (@p0,@p1)", a, b).Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1]));
            Assert.Equal(0, Sql("select 1 from T_SAL_CABINETLINE where FID=@p0", line).Rows.Count);
            // Id -1 matches no in-stock waybill, so the save is refused.
            Assert.Equal("Only data from 'InStock' can be arranged for routing", (string)PostContainer("ExportPlanningList", new { Token = Token(), type = "Save", tjdsz提交的数组 = new[] { new { CABINETWAYBILLFID = "-1", FNUMBER = route } } })["msg"]);
        }

        [Fact]
        public void ContainersAreAddedModifiedListedForCustomsAndDeletedWhenEmpty()
        {
            string no = Unique("CN");
            // A new container is added with lading number, loading date and remarks.
            Assert.Equal("新增柜子信息成功！", (string)PostContainer("AddContainer", new { Token = Token(), InsideNO = no, LadingNO = "LD1", LoadingDate = "2041-03-01", Remarks = "r" })["msg"]);
            // Adding the same inside number again is refused.
            Assert.Contains("已存在", (string)PostContainer("AddContainer", new { Token = Token(), InsideNO = no })["msg"]);
            // The added row is looked up with its initial status and creator id.
            long id = Id("select FID from T_SAL_CONTAINER where FINSIDENO=@p0 and FSTATUS='预装柜' and FCREATERID=900000", no);
            Assert.Equal(0, (int)PostContainer("ModifyContainer", new { Token = Token(), Id = id, InsideNO = no + "X", LadingNO = "LD2" })["code"]);
            Assert.Equal(0, (int)PostContainer("ModifyContainerRemarks", new { Token = Token(), Id = id, Remarks = "new remark" })["code"]);
            // The loading date survives ModifyContainer even though that body omitted it.
            Assert.Equal(no + "X|LD2|2041-03-01|new remark", string.Join("|", Sql("select FINSIDENO,FLADINGNO,to_char(FLOADINGDATE,'YYYY-MM-DD'),FREMARKS from T_SAL_CONTAINER where FID=@p0", id).Rows[0].ItemArray));
            // Without an Id, the remarks change is refused.
            Assert.Equal("请选择要修改备注的柜子！", (string)PostContainer("ModifyContainerRemarks", new { Token = Token(), Remarks = "x" })["msg"]);

            long w1 = Id("insert into T_SAL_WAYBILL(FNUMBER,FMARKS,FGOODSNAME,FQTY,FWEIGHT,FVOLUME,FTOTALDECLAREDVALUE) values(@p0,'MK','SHOES',2,10,1,100) returning FID", no + "1");
            long w2 = Id("insert into T_SAL_WAYBILL(FNUMBER,FMARKS,FGOODSNAME,FQTY,FWEIGHT,FVOLUME,FTOTALDECLAREDVALUE) values(@p0,'MK','SHOES',3,5,2,50) returning FID", no + "2");
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1),(@p0,@p2)", id, w1, w2);
            // This action takes an array of requests rather than a single object.
            string[] each = Rows((string)Post("/api/Container/ExportAccountStatement_FenriRex", new[] { new { Token = Token(), Id = id } })["msg"]);
            // One row per linked waybill, led by the container's modified inside number.
            Assert.Equal(new[] { no + "X|" + no + "1|MK|SHOES|2|10|1|100", no + "X|" + no + "2|MK|SHOES|3|5|2|50" }, each.Skip(2).Take(2));
            string[] grouped = Rows((string)Post("/api/Container/ExportAccountStatement_FenriRex_two", new[] { new { Token = Token(), Id = id } })["msg"]);
            // Waybills with the same marks and goods are merged: 2 waybills, pieces 2+3=5, weight
            // 10+5=15, volume 1+2=3, declared value 100+50=150.
            Assert.Equal(no + "X|MK|SHOES|2|5|15|3|150", grouped[2]);

            // Deletion is refused while waybills remain linked to the container.
            Assert.Contains("不能删除", (string)PostContainer("DeleteContainer", new { Token = Token(), Id = id })["msg"]);
            // Unlinking the waybills makes the container empty, and then it can be deleted.
            Sql("delete from T_SAL_CONTAINER_W where FCONTAINERID=@p0", id);
            Assert.Equal("删除柜子信息成功！", (string)PostContainer("DeleteContainer", new { Token = Token(), Id = id })["msg"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_CONTAINER where FID=@p0", id).Rows.Count);
        }
    }
}
