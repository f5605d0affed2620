/*
 * Covers warehouse-side waybill actions under /api/WayBill: inspection and packing photos, and
 * box-by-box receiving that rolls up into waybill totals. It also covers cutting off waybills,
 * attached files and their zip download, upload type checks, and invoice lines imported from
 * Excel. Each test creates its own waiting-to-be-received waybill by SQL and checks both the JSON
 * reply and the rows the action wrote. File uploads go through Upload, which builds a multipart
 * form by hand, while other calls use Post with a JSON body. Invoice workbooks are written with
 * NPOI into the program's Files folder and passed to the import by relative path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillWarehouseTests
    {
        /// <summary>
        /// Creates a waybill in the not-yet-received status and returns its FID.
        /// </summary>
        private static long NewWayBill(string number)
        {
            return Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FSTATUS) values(@p0,'待入库') returning FID", number).Rows[0][0]);
        }

        /// <summary>
        /// The file goes in the 'file' part under the given name, with the token as a form field.
        /// When formFileName is given it is sent as FileName, which the service prefixes to the
        /// stored name, as the upload test shows.
        /// </summary>
        private static JObject Upload(string fileName, byte[] content, string formFileName = null)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(content), "file", fileName);
            form.Add(new StringContent(Token()), "Token");
            if (formFileName != null)
            {
                form.Add(new StringContent(formFileName), "FileName");
            }
            using (HttpClient client = new HttpClient())
            {
                // Blocks on the async calls and parses the reply body, which carries code,
                // fileName and fileUrl.
                return JObject.Parse(client.PostAsync(BaseUrl + "/api/WayBill/UpLoadWayBillFile", form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void InspectionAndPackingKeepPhotosAndPackInfo()
        {
            string number = "WI" + Guid.NewGuid().ToString("N");
            long id = NewWayBill(number);
            // Adds a packaging type row whose name the pack info must echo back.
            long boxType = Convert.ToInt64(Sql("insert into T_BD_SUPPORTINFO(FNAME) values('木箱') returning FID").Rows[0][0]);
            // FileUrl holds several photos separated by commas; inspection also sets FISINSPECTION
            // to 1.
            Assert.Equal(0, (int)Post("/api/WayBill/WaybillInspection", new { Token = Token(), WayBillId = id, FileUrl = "http://oss/a.jpg,http://oss/b.jpg" })["code"]);
            Assert.Equal(1, Convert.ToInt32(Sql("select FISINSPECTION from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]));
            Assert.Equal(0, (int)Post("/api/WayBill/WaybillPack", new { Token = Token(), WayBillId = id, PackagingTypeId = boxType, PackageNo = "P-1", FileUrl = "http://oss/c.jpg" })["code"]);

            // Queried by waybill number, photos come back in upload order, inspection first. Each
            // has its type and, as FileName, the last segment of its URL.
            JArray photos = (JArray)Post("/api/WayBill/QueryWaybillPhoto", new { Token = Token(), Number = number })["data"];
            Assert.Equal(new[] { "Inspection:a.jpg", "Inspection:b.jpg", "Pack:c.jpg" }, photos.Select(p => p["Type"] + ":" + p["FileName"]));
            // Filtering by waybill id and type Pack leaves only the packing photo.
            Assert.Single((JArray)Post("/api/WayBill/QueryWaybillPhoto", new { Token = Token(), WayBillId = id, Type = "Pack" })["data"]);
            JObject pack = (JObject)Post("/api/WayBill/QueryWaybillPackInfo", new { Token = Token(), WayBillId = id })["data"].Single();
            Assert.Equal("木箱", (string)pack["PackagingTypeName"]);
            Assert.Equal("P-1", (string)pack["PackageNo"]);
            Assert.Equal("http://oss/c.jpg", (string)pack["FileUrl"]);
            // The service fills in the pack date, so only its presence is checked.
            Assert.NotNull((string)pack["PackedDate"]);

            // Packing an unknown waybill and inspecting with a bad token are both refused with
            // code 1.
            Assert.Equal(1, (int)Post("/api/WayBill/WaybillPack", new { Token = Token(), WayBillId = -1, FileUrl = "http://oss/d.jpg" })["code"]);
            Assert.Equal(1, (int)Post("/api/WayBill/WaybillInspection", new { Token = "bad", WayBillId = id })["code"]);
        }

        [Fact]
        public void ReceivedBoxesSetTheWaybillTotals()
        {
            long id = NewWayBill("WV" + Guid.NewGuid().ToString("N"));
            // Reads status, quantity, weight and volume as invariant-culture text, so decimal
            // points and scales compare exactly as written, e.g. '35.000'.
            Func<string> totals = () => string.Join("|", Sql("select FSTATUS,FQTY,FWEIGHT,FVOLUME from T_SAL_WAYBILL where FID=@p0", id).Rows[0].ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
            // Each box's volume is L×W×H×QTY/1,000,000: 100×50×40×2 gives 0.4 and 10×10×10×1 gives
            // 0.001, so 0.401 in all. Weight is added per box as entered, not multiplied by QTY,
            // so 30+5 = 35; quantities add to 2+1 = 3. Receiving also moves the status to received
            // and stamps the storage date.
            Assert.Equal(0, (int)Post("/api/WayBill/WayBillReceiving", new { Token = Token(), WayBillId = id, Length = 100, Width = 50, Height = 40, QTY = 2, Weight = 30 })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBill/WayBillReceiving", new { Token = Token(), WayBillId = id, Length = 10, Width = 10, Height = 10, QTY = 1, Weight = 5 })["code"]);
            Assert.Equal("已入库|3|35.000|0.4010", totals());
            Assert.NotNull(Sql("select FSTORAGEDATE from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0] as DateTime?);

            long[] boxes = Sql("select FID from T_SAL_WAYBILL_V where FWAYBILLID=@p0 order by FID", id).Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r[0])).ToArray();
            // Replacing the second box with 20×10×10×4 (volume 0.008, weight 8) gives quantity 2+4
            // = 6, weight 30+8 = 38 and volume 0.4+0.008 = 0.408.
            Assert.Equal(0, (int)Post("/api/WayBill/ModifyWayBillVolume", new { Token = Token(), Id = boxes[1], Length = 20, Width = 10, Height = 10, QTY = 4, Weight = 8 })["code"]);
            Assert.Equal("已入库|6|38.000|0.4080", totals());
            // Deleting the first box leaves only the edited one. Clearing then zeroes all three
            // totals but keeps the received status.
            Assert.Equal(0, (int)Post("/api/WayBill/DeleteWayBillVolume", new { Token = Token(), Ids = boxes[0].ToString() })["code"]);
            Assert.Equal("已入库|4|8.000|0.0080", totals());
            Assert.Equal(0, (int)Post("/api/WayBill/ClearWayBillVolume", new { Token = Token(), WayBillId = id })["code"]);
            Assert.Equal("已入库|0|0.000|0.0000", totals());

            // An unknown waybill, and a box id that is already deleted, are each refused with code
            // 1.
            Assert.Equal(1, (int)Post("/api/WayBill/WayBillReceiving", new { Token = Token(), WayBillId = -1, QTY = 1 })["code"]);
            Assert.Equal(1, (int)Post("/api/WayBill/DeleteWayBillVolume", new { Token = Token(), Ids = boxes[0].ToString() })["code"]);
        }

        [Fact]
        public void WaybillsAreCutOffAndReleased()
        {
            long a = NewWayBill("WC" + Guid.NewGuid().ToString("N")), b = NewWayBill("WC" + Guid.NewGuid().ToString("N"));
            // Ids is comma-separated and ForbidStatus is written to FISCOMPLETE, so a ends at 1
            // and b is set back to 0.
            Assert.Equal(0, (int)Post("/api/WayBill/UpdateCompleteWayBill", new { Token = Token(), Ids = a + "," + b, ForbidStatus = 1 })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBill/UpdateCompleteWayBill", new { Token = Token(), Ids = b.ToString(), ForbidStatus = 0 })["code"]);
            Assert.Equal("1,0", string.Join(",", Sql("select FISCOMPLETE from T_SAL_WAYBILL where FID in (@p0,@p1) order by FID", a, b).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            // A non-numeric id list is refused with code 1.
            Assert.Equal(1, (int)Post("/api/WayBill/UpdateCompleteWayBill", new { Token = Token(), Ids = "x", ForbidStatus = 1 })["code"]);
        }

        [Fact]
        public void WaybillFilesAreUploadedListedZippedAndDeleted()
        {
            string number = "WF" + Guid.NewGuid().ToString("N");
            long id = NewWayBill(number);
            // Six raw bytes are uploaded with the waybill number as FileName, and the stored name
            // becomes number_customs.pdf.
            JObject uploaded = Upload("customs.pdf", new byte[] { 37, 80, 68, 70, 1, 2 }, number);
            Assert.Equal(0, (int)uploaded["code"]);
            Assert.Equal(number + "_customs.pdf", (string)uploaded["fileName"]);
            // Fetching fileUrl must return exactly the bytes that were sent.
            Assert.Equal(new byte[] { 37, 80, 68, 70, 1, 2 }, new HttpClient().GetByteArrayAsync((string)uploaded["fileUrl"]).Result);

            // Attaching the uploaded URL to the waybill records it under a display name of its
            // own, which is the name QueryWayBillFile lists.
            Assert.Equal(0, (int)Post("/api/WayBill/WayBillUploadFile", new { Token = Token(), WayBillId = id, FileName = "报关单.pdf", FileUrl = uploaded["fileUrl"] })["code"]);
            JObject file = (JObject)((JArray)Post("/api/WayBill/QueryWayBillFile", new { Token = Token(), WayBillId = id })["data"]).Single();
            Assert.Equal("报关单.pdf", (string)file["FileName"]);

            // msg is a zip path relative to the Files folder; inside the zip, each waybill's files
            // sit in a folder named after its number.
            JObject zipped = Post("/api/WayBill/DownloadWayBillAllFile", new { Token = Token(), Ids = id.ToString() });
            Assert.Equal(0, (int)zipped["code"]);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(AppRoot, "Files", (string)zipped["msg"])))
            {
                ZipArchiveEntry entry = zip.Entries.Single();
                // Backslashes are turned into slashes so the entry path compares the same
                // whichever separator the zip used.
                Assert.Equal(number + "/报关单.pdf", entry.FullName.Replace('\\', '/'));
                Assert.Equal(6, entry.Length);
            }

            // The same attach action deletes when given the file record's Id and FormNO set to the
            // delete word. With no files left, the zip download answers code 1.
            Assert.Equal(0, (int)Post("/api/WayBill/WayBillUploadFile", new { Token = Token(), Id = (long)file["Id"], FormNO = "删除" })["code"]);
            Assert.Empty((JArray)Post("/api/WayBill/QueryWayBillFile", new { Token = Token(), WayBillId = id })["data"]);
            Assert.Equal(1, (int)Post("/api/WayBill/DownloadWayBillAllFile", new { Token = Token(), Ids = id.ToString() })["code"]);
        }

        [Fact]
        public void UploadsRefuseOtherTypesAndOfficeMacros()
        {
            // A file named .exe is refused outright.
            Assert.Equal(1, (int)Upload("run.exe", new byte[] { 77, 90 })["code"]);
            MemoryStream docx = new MemoryStream();
            // leaveOpen is true so the stream can still be read after the archive is disposed.
            // Disposing first writes the zip directory, without which ToArray would return an
            // incomplete file.
            using (ZipArchive zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
            {
                // A word/vbaProject.bin entry is enough for the service to treat the .docx as
                // containing macros.
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("word/vbaProject.bin").Open()))
                {
                    writer.Write("macro");
                }
            }
            JObject refused = Upload("macro.docx", docx.ToArray());
            Assert.Equal("不允许上传带宏的Office文件", (string)refused["msg"]);
        }

        [Fact]
        public void InvoicesAreImportedFromExcelAndSaved()
        {
            string number = "WN" + Guid.NewGuid().ToString("N");
            long id = NewWayBill(number);
            string file = "invoice_" + number + ".xlsx";
            // Writes the rows to a new xlsx under Files and returns its path with a leading
            // backslash, relative to that folder. In data rows, quantity and price (columns 4 and
            // up) are stored as numbers when they parse; the header row and the text columns stay
            // strings.
            Func<string[][], string> write = rows =>
            {
                IWorkbook book = new XSSFWorkbook();
                ISheet sheet = book.CreateSheet();
                for (int i = 0; i < rows.Length; i++)
                {
                    IRow row = sheet.CreateRow(i);
                    for (int c = 0; c < rows[i].Length; c++)
                    {
                        double value;
                        if (i > 0 && c >= 4 && double.TryParse(rows[i][c], out value)) row.CreateCell(c).SetCellValue(value); else row.CreateCell(c).SetCellValue(rows[i][c]);
                    }
                }
                Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
                using (FileStream stream = File.Create(Path.Combine(AppRoot, "Files", file)))
                {
                    book.Write(stream);
                }
                return "\\" + file;
            };
            string[] header = { "运单号", "中文品名", "英文品名", "海关编码", "数量", "单价" };
            // Two lines for the same waybill: quantity 3 at price 2.5 and quantity 2 at price 4.
            string path = write(new[] { header, new[] { number, "杯子", "Cup", "6912", "3", "2.5" }, new[] { number, "碗", "Bowl", "6911", "2", "4" } });

            // Import only reads the file. Each line gets the WayBillId matching its number and an
            // Amount of quantity times price (3×2.5 = 7.5), and nothing is saved to
            // T_SAL_WAYBILLDECLARE yet.
            JObject imported = Post("/api/WayBill/ImportWayBillInvoice", new { Token = Token(), FilePath = path });
            Assert.Equal(0, (int)imported["code"]);
            JArray lines = (JArray)imported["data"]["DeclareCollection"];
            Assert.Equal(new[] { id, id }, lines.Select(l => (long)l["WayBillId"]));
            Assert.Equal(7.5m, (decimal)lines[0]["Amount"]);
            Assert.Empty(Sql("select 1 from T_SAL_WAYBILLDECLARE where WayBillId=@p0", id).Rows);

            // Saving the returned lines keeps their order and sets the waybill's total declared
            // value to 7.5+8 = 15.5.
            Assert.Equal(0, (int)Post("/api/WayBill/BatchAddWaybillInvoice", new { Token = Token(), DeclareCollection = lines })["code"]);
            Assert.Equal("Cup,Bowl", string.Join(",", Sql("select EName from T_SAL_WAYBILLDECLARE where WayBillId=@p0 order by Id", id).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal(15.5m, Convert.ToDecimal(Sql("select FTOTALDECLAREDVALUE from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]));

            // A file with one unknown waybill number gets a message naming that number; saving a
            // line for waybill -1 is refused with code 1.
            path = write(new[] { header, new[] { number, "杯子", "Cup", "6912", "1", "1" }, new[] { "NO" + number, "碗", "Bowl", "6911", "1", "1" } });
            Assert.Contains("运单号【NO" + number + "】不存在", (string)Post("/api/WayBill/ImportWayBillInvoice", new { Token = Token(), FilePath = path })["msg"]);
            Assert.Equal(1, (int)Post("/api/WayBill/BatchAddWaybillInvoice", new { Token = Token(), DeclareCollection = new[] { new { WayBillId = -1, Qty = 1 } } })["code"]);
        }
    }
}
