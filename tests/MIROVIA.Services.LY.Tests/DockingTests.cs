/*
 * Tests docking configurations and the print, push and ship services that depend on them. Channel
 * suppliers and waybills are seeded by SQL, a configuration is attached to a supplier, and
 * waybills are then pushed, printed or shipped through the API. The database is checked for the
 * resulting track numbers and statuses. One test builds an .xlsx with NPOI under AppRoot/Files and
 * imports addresses from it.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class DockingTests
    {
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Appends " returning 1*FID" to every insert, so callers pass a bare insert and get the
        /// new FID back as a long.
        /// </summary>
        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert + " returning 1*FID", args).Rows[0][0]);

        /// <summary>
        /// The account stays null unless a caller supplies one, as the NewWisdom test does.
        /// </summary>
        private static long Supplier(string account = null) => Id("insert into T_BD_CHANNEL_SUPPLIER(FNAME,FACCOUNT) values(@p0,@p1)", Unique("CS"), account);

        /// <summary>
        /// Fixed phone, postcode, city, two pieces, 3.5 weight, goods and declared value fill the
        /// rest. The port is looked up by FNUMBER with limit 1, and a null port matches no row,
        /// which leaves FPORTID null.
        /// </summary>
        private static long Waybill(long supplier, string consignee, string address, string port = null) =>
            Id(@"insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FConsignees,FTEL,FAddress,FPostcode,FCITY,FQTY,FWEIGHT,FGOODSNAME,FACTUALDECLAREDVALUE,FPORTID)
                 values(@p0,@p1,@p2,'0812345678',@p3,'10110','Bangkok',2,3.5,'Tea',50,(select FID from T_BD_SUPPORTINFO where FNUMBER=@p4 limit 1))", Unique("DW"), supplier, consignee, address, port);

        private static JToken Config(long supplier) => Post("/api/DockingConfiguration/QueryDockingConfiguration", new { Token = Token(), ChannelSupplierId = supplier })["data"];

        [Fact]
        public void AConfigurationIsAddedModifiedAndDeletedOnePerChannelSupplier()
        {
            long supplier = Supplier();
            Assert.Equal(0, (int)Post("/api/DockingConfiguration/AddDockingConfiguration", new { Token = Token(), Service = "顺仓", ChannelSupplierId = supplier, AppKey = "k1" })["code"]);
            // A second configuration for the same supplier is refused by message.
            Assert.Equal("添加失败：该渠道供应商已有对接配置！", (string)Post("/api/DockingConfiguration/AddDockingConfiguration", new { Token = Token(), Service = "顺仓", ChannelSupplierId = supplier })["msg"]);
            long id = (long)Config(supplier).Single()["Id"];
            Assert.Equal(0, (int)Post("/api/DockingConfiguration/ModifyDockingConfiguration", new { Token = Token(), Id = id, Service = "顺仓", ChannelSupplierId = supplier, AppKey = "k2", CustomerCode = "C9" })["code"]);
            Assert.Equal("C9", (string)Config(supplier).Single()["CustomerCode"]);
            Assert.Equal(0, (int)Post("/api/DockingConfiguration/DeleteDockingConfiguration", new { Token = Token(), Id = id })["code"]);
            Assert.Empty(Config(supplier));
            // The configuration list is empty after deletion, and deleting the same id again
            // returns code 1.
            Assert.Equal(1, (int)Post("/api/DockingConfiguration/DeleteDockingConfiguration", new { Token = Token(), Id = id })["code"]);
        }

        [Fact]
        public void AWaybillIsPushedToItsSupplierServiceAndItsLabelPrinted()
        {
            long supplier = Supplier();
            Post("/api/DockingConfiguration/AddDockingConfiguration", new { Token = Token(), Service = "顺仓", ChannelSupplierId = supplier, AppKey = "k1" });
            // The two waybills differ only in the address, which is empty for bad.
            long good = Waybill(supplier, "Somchai", "1 Sukhumvit"), bad = Waybill(supplier, "Somchai", "");

            // Printing before any push fails; the prefix and the trailing full-width mark are
            // stripped so that only the core message is compared.
            Assert.Equal("运单未推送顺仓", (string)Post("/api/DockingConfigurationPrintPush/Print", new { Token = Token(), Id = good })["msg"].ToString().Replace("查询运单信息失败：", "").TrimEnd('！'));
            JObject pushed = Post("/api/DockingConfigurationPrintPush/Push", new { Token = Token(), JunChuanWayBills = new[] { new { Id = good } } });
            Assert.Equal(0, (int)pushed["code"]);
            // A successful push writes a track number starting with SC back onto the waybill.
            string trackNo = (string)Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", good).Rows[0][0];
            Assert.StartsWith("SC", trackNo);

            JObject printed = Post("/api/DockingConfigurationPrintPush/Print", new { Token = Token(), Id = good });
            Assert.Equal(0, (int)printed["code"]);
            // Print returns a path relative to AppRoot, and the label file must exist there.
            Assert.True(File.Exists(Path.Combine(AppRoot, (string)printed["data"])));

            JObject refused = Post("/api/DockingConfigurationPrintPush/Push", new { Token = Token(), JunChuanWayBills = new[] { new { Id = good }, new { Id = bad } } });
            Assert.Equal(1, (int)refused["code"]);
            // The already pushed waybill still counts as a success, while the one with an empty
            // address fails: total 2, success 1, fail 1, overall code 1.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)refused["data"]["Total"], (int)refused["data"]["SuccessCount"], (int)refused["data"]["FailCount"] });
            Assert.Contains("收件人、地址不能为空", (string)refused["msg"]);
            // For a supplier without a configuration, the answer arrives in data rather than msg.
            Assert.Equal("暂无对接配置的物流商或服务商", (string)Post("/api/DockingConfigurationPrintPush/Print", new { Token = Token(), Id = Waybill(Supplier(), "A", "B") })["data"]);
        }

        [Fact]
        public void AddressesAreImportedOnlyWhenEveryWaybillExists()
        {
            string number = (string)Sql("select FNUMBER from T_SAL_WAYBILL where FID=@p0", Waybill(Supplier(), "Old", "Old street")).Rows[0][0];
            // Builds a sheet with a header, a row updating the seeded waybill and, when other is
            // given, a row for that number. The file is written to AppRoot/Files, and the returned
            // path is "/" plus the file name.
            Func<string, string> file = other =>
            {
                IWorkbook book = new XSSFWorkbook();
                ISheet sheet = book.CreateSheet("Sheet1");
                string[][] rows = { new[] { "运单号", "收件人", "电话", "地址", "邮编", "城市", "州" }, new[] { number, "New", "0899", "9 Silom", "10500", "Bangkok", "BKK" }, new[] { other, "X", "1", "Y", "", "", "" } };
                for (int r = 0; r < (other == null ? 2 : 3); r++)
                    for (int c = 0; c < 7; c++) (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
                string name = Unique("ADDR") + ".xlsx";
                Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
                using (FileStream fs = File.Create(Path.Combine(AppRoot, "Files", name))) book.Write(fs);
                return "/" + name;
            };
            // One unknown number in the file rejects the whole import, and the seeded waybill
            // keeps consignee Old.
            JObject missing = Post("/api/ImportTool/ImportWayBill_Address", new { Token = Token(), FilePath = file(Unique("NONE")) });
            Assert.Contains("不存在", (string)missing["msg"]);
            Assert.Equal("Old", (string)Sql("select FConsignees from T_SAL_WAYBILL where FNUMBER=@p0", number).Rows[0][0]);

            Assert.Equal(0, (int)Post("/api/ImportTool/ImportWayBill_Address", new { Token = Token(), FilePath = file(null) })["code"]);
            // The state column goes to FSTATE; the city is not checked.
            Assert.Equal("New|9 Silom|10500|BKK", string.Join("|", Sql("select FConsignees,FAddress,FPostcode,FSTATE from T_SAL_WAYBILL where FNUMBER=@p0", number).Rows[0].ItemArray));
        }

        [Fact]
        public void NewWisdomCreatesTheShipmentsAndTheWaybillsAreShipped()
        {
            // Adds the US row only if none exists, so reruns do not duplicate it.
            Sql("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FSUPPORTINFOTYPEID) select 'US','美国',3 where not exists(select 1 from T_BD_SUPPORTINFO where FNUMBER='US')");
            long supplier = Supplier("NW-EXPRESS");
            long good = Waybill(supplier, "Tom", "1 Main St", "US"), bad = Waybill(supplier, "", "2 Main St", "US");
            // Each waybill gets a volume row.
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FWEIGHT) values(@p0,10,20,30,2),(@p1,1,1,1,1)", good, bad);

            // The body is serialized to a JSON string first; ids carries the waybill id followed
            // by a quoted non-numeric item.
            Func<long, JObject> push = id => Post("/api/NewWisdom/Push", JsonConvert.SerializeObject(new { Token = Token(), ids = id + ",'x'" }));
            Assert.Equal(0, (int)push(good)["code"]);
            // A shipped waybill gets a track number starting with NW, status 已出货 and FISCOMPLETE
            // 1.
            object[] row = Sql("select FTRACKNO,FSTATUS,FISCOMPLETE from T_SAL_WAYBILL where FID=@p0", good).Rows[0].ItemArray;
            Assert.Equal("已出货", row[1]);
            Assert.Equal(1, row[2]);
            Assert.StartsWith("NW", (string)row[0]);

            // The waybill with an empty consignee is refused with code 1, and no track number is
            // written for it.
            JObject refused = push(bad);
            Assert.Equal(1, (int)refused["code"]);
            Assert.Contains("收件人、地址、国家或包裹不能为空", (string)refused["msg"]);
            Assert.Equal(DBNull.Value, Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", bad).Rows[0][0]);
            long good2 = Waybill(supplier, "Ann", "3 Main St", "US");
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FWEIGHT) values(@p0,1,1,1,1)", good2);
            // Pushed together with the refused waybill, good2 still ships, so one failure does not
            // stop the others in the same call.
            Post("/api/NewWisdom/Push", JsonConvert.SerializeObject(new { Token = Token(), ids = good2 + "," + bad }));
            Assert.Equal("已出货", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", good2).Rows[0][0]);
        }
    }
}
