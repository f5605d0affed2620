using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class BestIncTests
    {
        /// <summary>
        /// Prefix plus ten upper-case hex characters of a new GUID.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert, args).Rows[0][0]);

        [Fact]
        public void OpenGroupsAreListedWithTheirMembers()
        {
            string open = Unique("PT"), closed = Unique("PT");
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'Wei') returning 1*FID", Unique("C"));
            long g1 = Id("insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FCUTOFFTIME) values(@p0,now()+interval '1 day') returning 1*FID", open);
            long g2 = Id("insert into T_SAL_GROUPBUYING(FGROUPNUMBER,FSTATUS) values(@p0,1) returning 1*FID", closed);
            // The open group gets the customer plus a member id 100000 higher, two members in all;
            // the closed group gets the customer alone.
            Sql("insert into T_SAL_GROUPCUSTOMER(FGROUPID,FCUSTOMERID) values(@p0,@p2),(@p0,@p2+100000),(@p1,@p2)", (int)g1, (int)g2, (int)customer);
            JArray rows = (JArray)Post("/api/WelmeVia/PingTu", new { Token = Token() })["data"];
            // Only the open group, whose cut-off is a day ahead, lists the customer, once, with 2
            // members; the group with FSTATUS 1 is not listed at all.
            Assert.Equal("Wei|2", string.Join(",", rows.Where(r => (string)r["GroupNumber"] == open && (long)r["CustomerId"] == customer).Select(r => r["CustomerName"] + "|" + r["MemberCount"])));
            Assert.DoesNotContain(rows, r => (string)r["GroupNumber"] == closed);
        }

        [Fact]
        public void TeachersInUseAreListed()
        {
            string a = Unique("T"), b = Unique("T");
            Sql("insert into T_BD_TEACH(Name,ForbidStatus) values(@p0,0),(@p1,1)", a, b);
            JArray rows = (JArray)Post("/api/WelmeVia/QueryTeach", new { Token = Token() })["data"];
            // A teacher with ForbidStatus 1 is left out of the list.
            Assert.True(rows.Any(r => (string)r["Name"] == a) && !rows.Any(r => (string)r["Name"] == b));
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WelmeVia/QueryTeach", new { Token = "bad" })["msg"]);
        }

        [Fact]
        public void ACustomersWeChatQrCodeNamesTheCustomer()
        {
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,'Q') returning 1*FID", Unique("C"));
            JObject code = Post("/api/WelmeVia/GetWxQRCode", new { Token = Token(), CustomerId = customer.ToString() });
            Assert.Equal(customer.ToString(), (string)code["data"]["CustomerId"]);
            Assert.StartsWith("http://weixin.qq.com/q/", (string)code["data"]["Url"]);
            // An id with no customer is refused with a message naming that.
            Assert.Contains("客户不存在", (string)Post("/api/WelmeVia/GetWxQRCode", new { Token = Token(), CustomerId = "-5" })["msg"]);
        }

        /// <summary>
        /// The first channel supplier numbered 'BestInc' by FID; the tests below need such a row to
        /// exist.
        /// </summary>
        private static long Supplier() => Convert.ToInt64(Sql("select FID from T_BD_CHANNEL_SUPPLIER where FNUMBER='BestInc' order by FID limit 1").Rows[0][0]);

        /// <summary>
        /// Builds an xlsx in memory, one row per string array with the first as header, and uploads
        /// it as the multipart field "file"; the token goes in the query string because the body is
        /// the form.
        /// </summary>
        private static JObject Import(string action, params string[][] lines)
        {
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            for (int i = 0; i < lines.Length; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < lines[i].Length; j++) row.CreateCell(j).SetCellValue(lines[i][j]);
            }
            using (MemoryStream stream = new MemoryStream())
            using (HttpClient client = new HttpClient())
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            {
                // The workbook must be written before ToArray, or the upload would be empty.
                book.Write(stream);
                form.Add(new ByteArrayContent(stream.ToArray()), "file", "a.xlsx");
                return JObject.Parse(client.PostAsync(BaseUrl + "/api/BestInc/" + action + "?Token=" + Uri.EscapeDataString(Token()), form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void BestIncListsItsChannelsWaybillsForTheSalesman()
        {
            string a = Unique("BI"), b = Unique("BI");
            // The third row shares a's number as a prefix but has no supplier, and b belongs to
            // another salesman, so the search for a finds exactly one row.
            Sql("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FSALERID) values(@p0,@p2,900021),(@p1,@p2,900022),(@p0||'X',null,900021)", a, b, Supplier());
            JObject list = Post("/api/BestInc/QueryWayBillFromBestInc", new { Token = Token(postName: "销售", userId: 900021), Number = a, page = 1, limit = 5 });
            Assert.Equal(a + "|1", list["data"].Single()["Number"] + "|" + list["count"]);
            // A sales user never sees another salesman's waybill.
            Assert.Empty(Post("/api/BestInc/QueryWayBillFromBestInc", new { Token = Token(postName: "销售", userId: 900021), Number = b })["data"]);
        }

        [Fact]
        public void OrdersArePlacedWithBestIncOnceAndTheirLabelsPrinted()
        {
            string a = Unique("BI"), b = Unique("BI");
            long ok = Id("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID,FConsignees,FTEL,FAddress) values(@p0,@p1,'Ali','601','Jalan 3') returning 1*FID", a, Supplier());
            long noAddress = Id("insert into T_SAL_WAYBILL(FNUMBER,FCHANNELSUPPLIERID) values(@p0,@p1) returning 1*FID", b, Supplier());
            JObject push = Post("/api/BestInc/BatchCreateOrder", new { Token = Token(), BestIncWayBills = new[] { new { Id = ok }, new { Id = noAddress } } });
            // Of two waybills one lacks consignee, phone and address: code 1, total 2, one
            // success, one failure, and the failing id is named in msg.
            Assert.Equal("1|2|1|1", push["code"] + "|" + push["data"]["total"] + "|" + push["data"]["success"] + "|" + push["data"]["faiil"]);
            Assert.Contains(noAddress + "异常", (string)push["msg"]);
            // A waybill already ordered is refused on a second push.
            Assert.Contains("已下单", (string)Post("/api/BestInc/BatchCreateOrder", new { Token = Token(), BestIncWayBills = new[] { new { Id = ok } } })["msg"]);

            // Ordering stores a tracking number, which must appear on the printed label.
            string track = Sql("select FTRACKNO from T_SAL_WAYBILL where FID=@p0", (int)ok).Rows[0][0].ToString();
            JObject label = Post("/api/BestInc/GetBestIncLabelFile", new { Token = Token(), Ids = ok.ToString() });
            // data holds the PDF's path relative to AppRoot.
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(AppRoot, (string)label["data"])))
            {
                string text = string.Join(" ", document.GetPages().Select(p => p.Text));
                Assert.True(text.Contains(track) && text.Contains(a) && text.Contains("Jalan 3"), text);
            }
            Assert.Contains("运单未在百世下单", (string)Post("/api/BestInc/GetBestIncLabelFile", new { Token = Token(), Id = noAddress })["msg"]);
        }

        [Fact]
        public void AreasAndPickupPointsAreImportedFromExcel()
        {
            string port = Unique("P"), sheng = Unique("S"), shi = Unique("C"), qu = Unique("D"), channel = Unique("CH");
            Sql("insert into T_BD_SUPPORTINFO(FNAME,FSUPPORTINFOTYPEID) values(@p0,3)", port);
            Sql("insert into T_BD_SHIPPINGCHANNELENTRY(FNAME) values(@p0)", channel);
            string[] head = { "目的地", "邮编", "省", "市", "区" };
            // Rows stop at province, city and district in turn; all three are imported.
            Assert.Equal("导入成功条数3", (string)Import("ExportArea", head, new[] { port, "1", sheng, "", "" }, new[] { port, "2", sheng, shi, "" }, new[] { port, "3", sheng, shi, qu })["msg"]);
            // The district gets level 4 with its city as parent name.
            Assert.Equal("4|" + shi, string.Join(",", Sql("select FLEVEL||'|'||FPARENTNAME from T_BD_AREACODE where FNAME=@p0", qu).Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            // The existing district is refused; the row in the message counts from 1 after the
            // header.
            Assert.Equal("第(1)行的" + qu + "已存在或已重复", (string)Import("ExportArea", head, new[] { port, "3", sheng, shi, qu }, new[] { port, "4", sheng, shi, qu })["msg"]);
            Assert.Equal("第(1)行的NO" + port + "不存在", (string)Import("ExportArea", head, new[] { "NO" + port, "3", sheng, shi, qu })["msg"]);

            string[] pointHead = { "销售渠道", "目的地", "省", "市", "区", "自提点", "详细地址", "姓名/企业名", "手机", "电话", "邮政编码" };
            Assert.Equal("导入成功条数1", (string)Import("ExportSelfpickupPoint", pointHead, new[] { channel, port, sheng, shi, qu, "店A", "1号", "Wei", "601", "02", "5000" })["msg"]);
            // The pickup point stores the channel name and its area as destination, province, city
            // and district joined by commas.
            Assert.Equal(channel + "|" + port + "," + sheng + "," + shi + "," + qu, Sql("select FSHIPPINGNAMES||'|'||FFORAREA from T_BD_SELFPICKUPPOINT where FSELFPICKUPPOINT='店A' and FSHIPPINGNAMES=@p0", channel).Rows[0][0]);
            Assert.Equal("第(1)行的NO" + channel + "销售渠道未找到", (string)Import("ExportSelfpickupPoint", pointHead, new[] { "NO" + channel, port, sheng, shi, qu, "店B", "", "", "", "", "" })["msg"]);
        }
    }
}
