/*
 * Drives the generic Currency endpoints (save, page, list, delete, export, import) and several
 * Other endpoints over HTTP against a live database, then checks the JSON reply together with the
 * rows or workbook files the server produced. Tests seed their own rows through Sql, with keys
 * made unique by Guid or tick values, so repeated runs do not see each other's data. Requests go
 * through the statically imported Post and Send helpers, or a raw multipart post for imports.
 * Export replies name a file that is read back from Files/Export under AppRoot with NPOI. Small
 * local workbooks built by Excel serve both as import uploads and as files dropped into Files for
 * path-based imports.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// The generic table API (Currency: save, page, list, delete, export, import) and Other (zones, QR codes,
    /// recommendations, staff column settings, test servers).
    /// </summary>
    public class GenericTableTests
    {
        /// <summary>
        /// Ten hex characters of a fresh Guid follow the prefix, e.g. "GT" plus ten characters,
        /// which is short enough for key columns and distinct on every call.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Every Currency action shares one route prefix, so only the action name varies per call.
        /// </summary>
        private static JObject PostCurrency(string action, object body) => Post("/api/Currency/" + action, body);

        /// <summary>
        /// Each string array becomes one sheet row and each element one string cell, so a header
        /// row followed by data rows yields an upload laid out like a user's file.
        /// </summary>
        private static byte[] Excel(params string[][] rows)
        {
            // The XSSF workbook produces the .xlsx format, matching the "list.xlsx" name used on
            // upload.
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
            // Writing into a MemoryStream keeps the workbook off disk; the bytes go straight into
            // a request or into File.WriteAllBytes.
            using (MemoryStream ms = new MemoryStream()) { book.Write(ms); return ms.ToArray(); }
        }

        [Fact]
        public void RowsAreSavedPagedListedUpdatedAndDeletedByTableName()
        {
            // The unique FNUMBER marks every row this test saves, so the where clause below sees
            // only these rows and the final delete can be checked by it.
            string route = Unique("GT");
            var table = new { Token = Token(), bm表名 = "T_SAL_CABINETLINE" };
            // Two rows share the FNUMBER and differ only in FAREA; the reply is expected to report
            // a count of 2.
            JObject saved = PostCurrency("MakeData", new { table.Token, table.bm表名, tjdsz提交的数组 = new[] { new { FNUMBER = route, FAREA = "B" }, new { FNUMBER = route, FAREA = "A" } } });
            Assert.Equal("保存成功|2", saved["msg"] + "|" + saved["count"]);
            // The same save with FNUMBER named in the field list is expected to be refused with a
            // message, and no third row is written.
            Assert.Equal("该字段不能修改！", (string)PostCurrency("MakeData", new { table.Token, table.bm表名, yxczdzd允许操作的字段 = new[] { "FNUMBER" }, tjdsz提交的数组 = new[] { new { FNUMBER = route, FAREA = "C" } } })["msg"]);

            string where = " and FNUMBER='" + route + "'";
            // Sorted by FAREA the rows run A then B, so page 2 with a limit of 1 is expected to
            // hold B while count still reports both rows.
            JObject page = PostCurrency("GetPageList", new { table.Token, table.bm表名, SelectField = "FID,FAREA", sidx = "FAREA", fhdtj返回的条件 = where, page = 2, limit = 1 });
            Assert.Equal("2|B", page["count"] + "|" + page["data"][0]["FAREA"]);
            long b = (long)page["data"][0]["FID"];
            // A row that carries its FID is treated as an update of that row, turning B into Z.
            PostCurrency("MakeData", new { table.Token, table.bm表名, tjdsz提交的数组 = new[] { new { FID = b, FAREA = "Z" } } });
            JObject list = PostCurrency("GetDataList", new { table.Token, table.bm表名, SelectField = "FID,FAREA", sidx = "FAREA desc", fhdtj返回的条件 = where });
            // Sorting by FAREA descending after the update gives Z before A, which proves the
            // update touched only the B row.
            Assert.Equal(new[] { "Z", "A" }, list["data"].Select(r => (string)r["FAREA"]));
            // a customer's token reaches tables only through the identifiers
            string customer = MIROVIA.Services.LY.Library.EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new MIROVIA.Services.LY.Model.UserSession { UserId = 1 }), MIROVIA.Services.LY.Library.LoginContextEncryKey.ExternalKey);
            // A token built with the external key is expected to be turned away from a direct
            // table query and from a delete.
            Assert.Equal("查询进入异常", (string)PostCurrency("GetDataList", new { Token = customer, table.bm表名, SelectField = "FID,FAREA", fhdtj返回的条件 = where })["msg"]);
            Assert.Equal("删除失败", (string)PostCurrency("Delete", new { Token = customer, table.bm表名, ids = b.ToString() })["msg"]);
            // an unquoted placeholder takes the value as a string
            string remark = Unique("RM");
            // The @p0 parameter keeps the remark a plain value in the seed insert; the lookup
            // below finds the row by that remark alone.
            Sql("insert into T_BD_ALLOCATION(FPARAMETERNAME,FREMARKS) values('GT',@p0)", remark);
            // No table name is sent here; the query is chosen by the identifier value and filtered
            // by the submitted FREMARKS value, expecting one match.
            Assert.Equal(1, (int)PostCurrency("GetDataList", new { table.Token, sbcs识别参数 = "配置单表", SelectField = "FID", qttjz前台提交值 = new { FREMARKS = remark } })["count"]);

            // An ids value of "0" is refused before anything is deleted.
            Assert.Equal("没有提交ids或ids为0", (string)PostCurrency("Delete", new { table.Token, table.bm表名, ids = "0" })["msg"]);
            // The FIDs from the list are joined with commas, e.g. "12,13", which is the form the
            // delete expects.
            Assert.Equal("删除成功", (string)PostCurrency("Delete", new { table.Token, table.bm表名, ids = string.Join(",", list["data"].Select(r => (string)r["FID"])) })["msg"]);
            Assert.Equal(0, Sql("select 1 from T_SAL_CABINETLINE where FNUMBER=@p0", route).Rows.Count);
            // A save with no token and no rows is expected to fail rather than report success.
            Assert.Equal("保存失败", (string)PostCurrency("MakeData", new { bm表名 = "T_SAL_CABINETLINE" })["msg"]);
        }

        [Fact]
        public void SavedRowsKeepTheirDecimalsWhateverTheFirstRowHolds()
        {
            // Ticks modulo 10^9 gives a number that fits the handler column and differs between
            // runs.
            long handler = DateTime.Now.Ticks % 1000000000;
            var journal = new { Token = Token(), bm表名 = "T_BD_WAREHOUSEJOURNAL" };
            // The rows are typed as object because the anonymous types differ: the first holds an
            // int FEXPENDITURE of 0 and the second a double of 35.5.
            PostCurrency("MakeData", new { journal.Token, journal.bm表名, tjdsz提交的数组 = new object[] { new { FHANDLEDBY = handler, FINCOME = 100, FEXPENDITURE = 0 }, new { FHANDLEDBY = handler, FINCOME = 0, FEXPENDITURE = 35.5 } } });
            // Although the first row holds a whole number, the second row's 35.5 is expected to
            // survive without being cut to an integer.
            Assert.Equal(35.5m, (decimal)Sql("select max(FEXPENDITURE) from T_BD_WAREHOUSEJOURNAL where FHANDLEDBY=@p0", handler).Rows[0][0]);
            // The balance is income minus expenditure over the handler's rows: 100 − 35.5 = 64.5.
            Assert.Equal(64.5m, (decimal)PostCurrency("GetDataList", new { journal.Token, sbcs识别参数 = "获取仓库日记账余额", qttjz前台提交值 = new { FHANDLEDBY = handler.ToString() } })["data"][0]["Blance"]);
        }

        [Fact]
        public void TheAskedRowsAreExportedToAnExcelFile()
        {
            string route = Unique("EX");
            // Two rows under one unique FNUMBER with areas N1 and N2 give a known export content.
            Sql("insert into T_SAL_CABINETLINE(FNUMBER,FAREA) values(@p0,'N1'),(@p0,'N2')", route);
            // The raw response body is a JSON string holding the file name, hence
            // DeserializeObject<string> rather than parsing a JObject.
            string name = JsonConvert.DeserializeObject<string>(Send(HttpMethod.Post, "/api/Currency/Export", JsonConvert.SerializeObject(new { Token = Token(), bm表名 = "T_SAL_CABINETLINE", ExportSelectField = "FNUMBER,FAREA", sidx = "FAREA", fhdtj返回的条件 = " and FNUMBER='" + route + "'" })).Content.ReadAsStringAsync().Result);
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, "Files", "Export", name)))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Row 0 is expected to hold the column names from ExportSelectField, followed by
                // the two rows in FAREA order.
                Assert.Equal(new[] { "FNUMBER|FAREA", route + "|N1", route + "|N2" }, Enumerable.Range(0, 3).Select(r => sheet.GetRow(r).GetCell(0) + "|" + sheet.GetRow(r).GetCell(1)));
            }

            // 柜子费用汇总：每柜一行，费用按汇率合计
            long container = Convert.ToInt64(Sql("insert into T_SAL_CONTAINER(FINSIDENO,FCOMPANYID,FENDPORTID) values(@p0,1,-1) returning FID", route).Rows[0][0]);
            // Each fee is multiplied by its rate and summed: 10 × 1 + 5 × 2 = 20.
            Sql("insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FAMOUNT,FEXCHANGERATE) values(@p0,10,1),(@p0,5,2)", container);
            name = JsonConvert.DeserializeObject<string>(Send(HttpMethod.Post, "/api/Currency/Export", JsonConvert.SerializeObject(new { Token = Token(), sbcs识别参数 = "柜子费用查询_ZT", qttjz前台提交值 = new { FINSIDENO = route } })).Content.ReadAsStringAsync().Result);
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, "Files", "Export", name)))
            {
                IRow row = new XSSFWorkbook(stream).GetSheetAt(0).GetRow(1);
                // Row 1 is the first data row; cell 1 holds the container's inside number and cell
                // 3 the summed fees.
                Assert.Equal(route + "|20", row.GetCell(1) + "|" + row.GetCell(3));
            }
        }

        /// <summary>
        /// Exports rows filtered by one customer through the named case and returns the first two
        /// sheet rows, each joined with "|"; host selects the tenant the request reaches and token
        /// replaces the default staff token.
        /// </summary>
        private static string[] Exported(string case_, long customer, string host = null, string token = null)
        {
            string name = JsonConvert.DeserializeObject<string>(Send(HttpMethod.Post, "/api/Currency/Export", JsonConvert.SerializeObject(new { Token = token ?? Token(), sbcs识别参数 = case_, qttjz前台提交值 = new { FCUSTOMERID = customer.ToString() } }), host).Content.ReadAsStringAsync().Result);
            using (FileStream stream = File.OpenRead(Path.Combine(AppRoot, "Files", "Export", name)))
            {
                ISheet sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                // Only rows 0 and 1 are read, so callers see the header and the first data row.
                return Enumerable.Range(0, 2).Select(r => string.Join("|", sheet.GetRow(r).Cells.Select(c => c.ToString()))).ToArray();
            }
        }

        [Fact]
        public void WaybillExportsJoinBoxSizesAndExpressesPerTenant()
        {
            // A new customer keeps the exported rows limited to this test's waybill.
            long customer = Convert.ToInt64(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'EXPORT CUSTOMER') returning FID", Unique("C")).Rows[0][0]);
            string number = Unique("WB");
            int w = Convert.ToInt32(Sql("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FMARKS,FWEIGHT) values(@p0,@p1,'MK',7) returning FID", number, (int)customer).Rows[0][0]);
            // Two box lines: one box of 10×20×30 and two boxes of 1.5×2×3.
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FQTY,FLENGTH,FWIDTH,FHEIGHT) values(@p0,1,10,20,30),(@p0,2,1.5,2,3)", w);
            foreach (string e in new[] { "EA", "EB" })
                Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,(select max(FID) from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p1))", w, Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0) returning FEXPRESSNO", number + e).Rows[0][0]);
            string[] back = Exported("大管家后台运单导出", customer);
            // The size column is located by its header text so the assertion does not depend on
            // column order; the two following columns are expected to hold the express numbers and
            // the weight.
            int size = Array.IndexOf(back[0].Split('|'), "计费尺寸(长*宽*高)");
            // Sizes are expected with two decimals and joined by commas, one entry per box line,
            // e.g. "1.50*2.00*3.00".
            Assert.Equal(new[] { "10.00*20.00*30.00,1.50*2.00*3.00", number + "EA," + number + "EB", "7" }, back[1].Split('|').Skip(size).Take(3));
            // The same waybill exported through the client case on another tenant host uses a
            // different column layout.
            string[] client = Exported("大管家客户端运单导出", customer, "alrania.tenant.test");
            Assert.Equal("唛头|柜号|运单号|快递单号", string.Join("|", client[0].Split('|').Take(4)));
            // Column 9 is expected to list one line per box entry with quantity and whole-number
            // sizes, so 1.5 appears as 1.
            Assert.Equal("1件打包10*20*30\n2件打包1*2*3\n", client[1].Split('|')[9]);
            // A token for a different user id, built the same way as a customer login token, is
            // expected to see none of this customer's waybill.
            string other = MIROVIA.Services.LY.Library.EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new MIROVIA.Services.LY.Model.UserSession { UserId = (int)customer + 1 }), MIROVIA.Services.LY.Library.LoginContextEncryKey.ExternalKey);
            Assert.DoesNotContain(number, Exported("大管家客户端运单导出", customer, "alrania.tenant.test", other)[1]);
        }

        /// <summary>
        /// The parameter object goes as escaped JSON in the query string while the workbook is sent
        /// as the multipart field "file".
        /// </summary>
        private static JObject Import(object parameter, byte[] file)
        {
            using (HttpClient client = new HttpClient())
            {
                MultipartFormDataContent form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", "list.xlsx" } };
                return JObject.Parse(client.PostAsync(BaseUrl + "/api/Currency/Import?parameter=" + Uri.EscapeDataString(JsonConvert.SerializeObject(parameter)), form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void AnIncomingPackingListIsImportedWithStatesFromPostcodesAndRefusedWhenRepeated()
        {
            string tag = Unique("IN"), state = Unique("ST");
            // The postcode range 90000–90999 maps to a unique state name, so a row with postcode
            // 90100 and no state can be checked for the filled-in value.
            Sql("insert into T_BD_POSTCODE_STATE(FPOSTCODESTART,FPOSTCODEEND,FSTATENAME) values('90000','90999',@p0)", state);
            // The "Ignored" column has no target and only shows that extra columns do not stop the
            // import.
            string[] header = { "Cust", "Container", "ETA", "ORDER", "Reference", "Marking", "Qty", "M3", "KGS", "Address", "State", "PC", "Remark", "Ignored" };
            string[] one = { "CU", "EXT", "2041-01-01", tag + "1", tag, "MK1", "3", "1.5", "20", "Jalan 1", "", "90100", "r", "x" };
            string[] two = { "CU", "EXT", "2041-01-02", tag + "2", tag, "MK2", "1", "0.5", "5", "Jalan 2", "Johor", "80000", "", "y" };
            var parameter = new { Token = Token(), sbcs识别参数 = "导入Incoming装箱单" };

            // Two identical data rows are reported by their positions and the whole upload is
            // refused.
            Assert.Equal("Excel数据重复行数：1，2，", (string)Import(parameter, Excel(header, one, one))["msg"]);
            JObject imported = Import(parameter, Excel(header, one, two));
            Assert.Equal("全部导入成功|2", imported["msg"] + "|" + imported["count"]);
            // Row one is expected to take its state from the postcode range, while row two keeps
            // the Johor it was given; both are expected to get the same initial status.
            Assert.Equal(new[] { tag + "1|MK1|3|" + state + "|已预报|2041-01-01", tag + "2|MK2|1|Johor|已预报|2041-01-02" },
                Sql("select FDONO,FMARKNO,FCTN,FSTATE,FSTATUS,to_char(FETADATE,'YYYY-MM-DD') from T_SAL_CABINETWAYBILL where FCONTAINERNO=@p0 order by FDONO", tag).Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            // Importing row one again is refused with a message naming the container number, mark,
            // address and order already in the system.
            Assert.Equal("系统数据已有：内部柜号为" + tag + "唛头为MK1地址为Jalan 1Order为" + tag + "1", (string)Import(parameter, Excel(header, one))["msg"]);
        }

        /// <summary>
        /// Every Other action shares one route prefix.
        /// </summary>
        private static JObject PostOther(string action, object body) => Post("/api/Other/" + action, body);

        [Fact]
        public void StaffColumnSettingsAreAddedReplacedAndDeleted()
        {
            string table = Unique("TB");
            // Code 0 marks a successful add.
            Assert.Equal(0, (int)PostOther("AddStaffColumnIndex", new { Token = Token(), TableNumber = table, ColumnIndex = "a,b" })["code"]);
            Assert.Equal("a,b", (string)PostOther("QueryStaffColumnIndex", new { Token = Token(), TableNumber = table })["data"]);
            // A token for another user sees an empty string, so settings are held per user and
            // table.
            Assert.Equal("", (string)PostOther("QueryStaffColumnIndex", new { Token = Token(900001), TableNumber = table })["data"]);
            PostOther("AddStaffColumnIndex", new { Token = Token(), TableNumber = table, ColumnIndex = "c" });
            // A second add for the same user and table replaces the stored value instead of
            // appending to it.
            Assert.Equal("c", (string)PostOther("QueryStaffColumnIndex", new { Token = Token(), TableNumber = table })["data"]);
            Assert.True((bool)PostOther("UpdateStaffColumnIndex", new { Token = Token(), TableNumber = table, ColumnIndex = "d" })["data"]);
            Assert.Equal("d", (string)PostOther("QueryStaffColumnIndex", new { Token = Token(), TableNumber = table })["data"]);
            Assert.True((bool)PostOther("DeleteStaffColumnIndex", new { Token = Token(), TableNumber = table })["data"]);
            // After the delete no row remains for the table number.
            Assert.Equal(0, Sql("select 1 from T_BD_STAFFCOLUMNINDEX where TableNumber=@p0", table).Rows.Count);
            // A request without TableNumber and ColumnIndex is refused with the message shown.
            Assert.Equal("缺少token", (string)PostOther("AddStaffColumnIndex", new { Token = Token() })["msg"]);
            Assert.Equal("token验证失败", (string)PostOther("QueryStaffColumnIndex", new { Token = "bad", TableNumber = table })["msg"]);
        }

        [Fact]
        public void AQRCodeImageIsDrawnForTheUrlAtTheAskedSize()
        {
            // Each call asks for one code whose URL embeds the size, and the Base64 data in the
            // reply is decoded back to image bytes.
            Func<int, byte[]> png = size => Convert.FromBase64String((string)PostOther("GenerateQRCode", new { Token = Token(), tjdsz提交的数组 = new[] { new { url = "https://example.com/o/" + size, Size = size } } })["data"]);
            byte[] small = png(100), large = png(200);
            // A PNG starts with an 8-byte signature, then the IHDR chunk length and type, so bytes
            // 16 to 19 hold the image width as a big-endian integer.
            Func<byte[], int> width = b => (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            // Bytes 1 to 3 of the PNG signature spell "PNG".
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(small, 1, 3));
            // The width is expected to equal the requested size exactly.
            Assert.Equal(new[] { 100, 200 }, new[] { width(small), width(large) });
        }

        [Fact]
        public void ARecommendationIsStoredWithItsFiles()
        {
            string company = Unique("RC");
            // The first array holds the record and the second its file URLs; both go in one call.
            Assert.Equal(0, (int)PostOther("PostRecommendation", new { Token = Token(), tjdsz提交的数组 = new[] { new { FCOMPANYNAME = company, FCreateID = 900000 } }, tjdsz1提交的数组1 = new[] { new { fileUrl = "u/1.png" }, new { fileUrl = "u/2.png" } } })["code"]);
            object id = Sql("select FID from T_BD_Recommendation where FCOMPANYNAME=@p0", company).Rows[0][0];
            // The files are expected to be linked to the new record by its FID and the table name
            // "T_BD_Recommendation".
            Assert.Equal(new[] { "u/1.png", "u/2.png" }, Sql("select FILEURL from T_BD_FILE where TABLEDATAID=@p0 and FORTABLE='T_BD_Recommendation' order by FILEURL", Convert.ToInt64(id)).Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
        }

        [Fact]
        public void ZonesAreImportedByNameAndTestServersDeclaredPerCompany()
        {
            string zone = Unique("Z"), port = Unique("P"), file = Unique("ZONE") + ".xlsx";
            // One support row of type 60 and one of type 3 are seeded with unique names so the
            // import can match zone and destination by name.
            Sql("insert into T_BD_SUPPORTINFO(FNAME,FSUPPORTINFOTYPEID) values(@p0,60),(@p1,3)", zone, port);
            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            // The file is written under AppRoot/Files and passed as a path relative to that
            // folder, starting with "/".
            File.WriteAllBytes(Path.Combine(AppRoot, "Files", file), Excel(new[] { "分区名", "目的地", "城市", "开始邮编", "截至邮编" }, new[] { zone, port, "Ipoh", "30000", "30999" }));
            JObject imported = PostOther("FenQuExport", new { Token = Token(), FilePath = "/" + file });
            Assert.Equal("导入成功", (string)imported["msg"]);
            // The imported zone row is found by joining back to both seeded names, confirming that
            // names were resolved to ids.
            Assert.Equal("Ipoh|30000|30999", string.Join("|", Sql("select z.FCITY,z.FSTARTPOSTCODE,z.FENDPOSTCODE from T_BD_ZONEINFO z join T_BD_SUPPORTINFO s on s.FID=z.FZONEID join T_BD_SUPPORTINFO p on p.FID=z.FPORTID where s.FNAME=@p0 and p.FNAME=@p1", zone, port).Rows[0].ItemArray));
            // A path with no matching file returns an error message rather than failing the
            // request.
            Assert.Equal("导入收入失败:找不到上传文件!", (string)PostOther("FenQuExport", new { Token = Token(), FilePath = "/none.xlsx" })["msg"]);

            string company = Unique("CO");
            PostOther("DeclareTestEnvCompanyServer", new { Company = company, ServerUrl = "http://a" });
            JArray servers = (JArray)PostOther("DeclareTestEnvCompanyServer", new { Company = company, ServerUrl = "http://b" })["data"];
            // Declaring a second server for the same company is expected to replace the first,
            // leaving only the later URL in the returned list.
            Assert.Equal(new[] { "http://b" }, servers.Where(s => (string)s["Company"] == company).Select(s => (string)s["ServerUrl"]));
        }
    }
}
