/*
 * Tests the waybill and container track endpoints. Small helpers insert waybills, support nodes,
 * customers and track rows straight through SQL, then each test posts to /api/Track and checks the
 * JSON reply or reads rows back. Staff calls use Token(). Customer API calls use a customer's
 * FTOKEN, and partner calls use External, a DES-encrypted session. A third argument to Post, such
 * as qisheng.tenant.test or feiniao.tenant.test, runs the same request under that tenant to cover
 * its different query rules. Excel imports are written under AppRoot/Files by ImportFile and
 * passed by their relative path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Waybill and container tracks: entry, import, queries (staff, customer API, external), carriers (CB, Linclear, J&amp;T),
    /// recipients, sign-for images and push messages.
    /// </summary>
    public class TrackTests
    {
        /// <summary>
        /// Ten upper-case hex characters from a new GUID keep waybill, node and customer numbers
        /// from clashing with earlier runs.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper();

        /// <summary>
        /// Appends a returning clause so the insert yields the new row's FID, converted to long for
        /// every caller.
        /// </summary>
        private static long Id(string insert, params object[] args) => Convert.ToInt64(Sql(insert + " returning 1*FID", args).Rows[0][0]);

        /// <summary>
        /// The customer is cast to int in SQL, and a null customer leaves the waybill without one.
        /// The fixed recipient Ali, 60123456, Jalan 1, 50000 is what the recipient and J&amp;T
        /// tests expect back.
        /// </summary>
        private static long Waybill(string number, object customer = null, string trackNo = null) =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FTRACKNO,FQTY,FConsignees,FTEL,FAddress,FPostcode) values(@p0,@p1::int,@p2,3,'Ali','60123456','Jalan 1','50000')", number, customer, trackNo);

        /// <summary>
        /// Serializes a session for the given customer id and DES-encrypts it with the external
        /// key, giving a token the partner endpoints accept.
        /// </summary>
        private static string External(long customerId) =>
            EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)customerId, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);

        /// <summary>
        /// Inserts a track row by name with an explicit timestamp, bypassing the endpoints, so
        /// tests control exact times and can insert duplicates.
        /// </summary>
        private static void Track(long waybill, string name, string date) =>
            Sql("insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKNAME,FCREATEDATE) values(@p0,@p1,@p2::timestamp)", waybill, name, date);

        /// <summary>
        /// Track names in reply order, for sequence assertions.
        /// </summary>
        private static string[] Names(JToken data) => data.Select(x => (string)x["TrackName"]).ToArray();

        [Fact]
        public void WayBillTracksAreAddedQueriedAndDeleted()
        {
            string a = Unique("TA"), b = Unique("TB");
            long wa = Waybill(a), wb = Waybill(b);
            // The support node carries both a Chinese and an English name, so a track added by
            // node id can report ARRIVED as its English name.
            long node = Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FENAME) values(@p0,'已到港','ARRIVED')", Unique("N"));
            Assert.Equal(0, (int)Post("/api/Track/AddWayBillTrack", new { Token = Token(), WayBillId = wa, TrackId = node, CreateDate = "2026-03-01 08:00", Location = "Port Klang" })["code"]);
            Assert.Equal("运单添加轨迹成功！", (string)Post("/api/Track/AddWayBillTrack", new { Token = Token(), WayBillId = wa, TrackName = "清关中", CreateDate = "2026-03-02 09:00" })["msg"]);
            // Comma-separated ids add the same track to both waybills, so a has three tracks and b
            // has one.
            Assert.Equal(0, (int)Post("/api/Track/BatchAddWayBillTrack", new { Token = Token(), WayBillIds = wa + "," + wb, TrackName = "派送中", CreateDate = "2026-03-03 10:00" })["code"]);

            // Newline-separated keywords cover both waybills. The count is 4, but limit 3 returns
            // only the newest three: the two 派送中 tracks of 03-03, then 清关中. The oldest, 已到港, falls
            // to page 2.
            JObject both = Post("/api/Track/QueryWayBillTrack", new { Token = Token(), TrackKeywords = a + "\n" + b, page = 1, limit = 3 });
            Assert.Equal(4, (int)both["count"]);
            Assert.Equal(new[] { "派送中", "派送中", "清关中" }, Names(both["data"]));
            // Queried alone, a's last track is the oldest, the one added by node id, which carries
            // the node's English name and the given location.
            JToken arrived = Post("/api/Track/QueryWayBillTrack", new { Token = Token(), TrackKeywords = a })["data"].Last;
            Assert.Equal("ARRIVED", (string)arrived["TrackEnName"]);
            Assert.Equal("Port Klang", (string)arrived["Location"]);

            // The latest-track query returns one row per waybill, and both latest rows are 派送中.
            JToken latest = Post("/api/Track/QueryTrackByLatest", new { Token = External(1), TrackKeywords = a + "\n" + b })["data"];
            Assert.Equal(2, latest.Count());
            Assert.All(latest, x => Assert.Equal("派送中", (string)x["TrackName"]));

            // Lists a's tracks newest first by name. Deleting the first id removes 派送中 and leaves
            // a with two tracks.
            JToken info = Post("/api/Track/QuerySupportTrackInfo", new { Token = Token(), WayBillId = wa })["data"];
            Assert.Equal(new[] { "派送中", "清关中", "已到港" }, info.Select(x => (string)x["Name"]));
            Assert.Equal(0, (int)Post("/api/Track/DelWayBillTrack", new { Token = Token(), Id = (long)info[0]["Id"] })["code"]);
            Assert.Equal(2, Post("/api/Track/QueryWayBillTrack", new { Token = Token(), TrackKeywords = a })["data"].Count());

            // Deleting the same id a second time must fail with code 1.
            Assert.Equal(1, (int)Post("/api/Track/DelWayBillTrack", new { Token = Token(), Id = (long)info[0]["Id"] })["code"]);
            Assert.Equal("运单添加轨迹失败：运单不存在！", (string)Post("/api/Track/AddWayBillTrack", new { Token = Token(), WayBillId = -1, TrackName = "x" })["msg"]);
            Assert.Equal("运单添加轨迹失败：请选择轨迹节点或填写轨迹内容！", (string)Post("/api/Track/AddWayBillTrack", new { Token = Token(), WayBillId = wa })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Track/QueryWayBillTrack", new { Token = "bad", TrackKeywords = a })["msg"]);
        }

        [Fact]
        public void ContainerTracksAreAddedQueriedAndPushedFromOutside()
        {
            string no = Unique("CT"), number = Unique("TW");
            long container = Id("insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO) values(@p0,@p1)", no, no + "BL");
            long waybill = Waybill(number);
            // Linking the waybill to the container lets BatchAddWayBillTrack with a ContainerId
            // reach it.
            Sql("insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) values(@p0,@p1)", container, waybill);

            // The container track 已装柜 does not show up on the waybill under the default tenant.
            // Only 已开船, added through the container to its waybills, does.
            Assert.Equal("柜子添加轨迹成功！", (string)Post("/api/Track/AddContainerTrack", new { Token = Token(), ContainerId = container, TrackName = "已装柜", CreateDate = "2026-04-01" })["msg"]);
            Assert.Equal(0, (int)Post("/api/Track/BatchAddWayBillTrack", new { Token = Token(), ContainerId = container, TrackName = "已开船", CreateDate = "2026-04-02" })["code"]);
            Assert.Equal(new[] { "已开船" }, Names(Post("/api/Track/QueryWayBillTrack", new { Token = Token(), TrackKeywords = number })["data"]));

            string external = External(1);
            // The partner push finds the container by its lading number, no plus BL, not by the
            // inside number.
            JObject pushed = Post("/api/Track/AddContainerTrackbyExternal", new { Token = external, Tracks = new[] { new { ContainerNo = no + "BL", TrackName = "已到港", Location = "Klang", TrackDate = "2026-04-20 06:00" } } });
            Assert.Equal(0, (int)pushed["code"]);
            // An unknown container number is reported with the 1-based position of the failing
            // track.
            Assert.StartsWith("运单更新轨迹失败：第1条轨迹：柜号NONE", (string)Post("/api/Track/AddContainerTrackbyExternal", new { Token = external, Tracks = new[] { new { ContainerNo = "NONE", TrackName = "x" } } })["msg"]);

            // Querying by inside number lists the container's tracks newest first. The pushed
            // track keeps its location, and its date comes back with seconds added.
            JToken byExternal = Post("/api/Track/QueryContainerTrackbyExternal", new { Token = external, ContainerNo = no })["data"];
            Assert.Equal(new[] { "已到港", "已装柜" }, Names(byExternal));
            Assert.Equal("Klang", (string)byExternal[0]["Location"]);
            Assert.Equal("2026-04-20 06:00:00", (string)byExternal[0]["TrackDate"]);

            // Two container tracks exist, but limit 1 returns only the newest, whose Number is the
            // container's inside number.
            JObject listed = Post("/api/Track/QueryContainerTrack", new { Token = Token(), TrackKeywords = no, page = 1, limit = 1 });
            Assert.Equal(2, (int)listed["count"]);
            Assert.Equal(no, (string)listed["data"][0]["Number"]);
            // 骐盛 shows a waybill's tracks with those of its container.
            Assert.Equal(new[] { "已到港", "已开船", "已装柜" }, Names(Post("/api/Track/QueryWayBillTrack", new { Token = Token(), TrackKeywords = number }, "qisheng.tenant.test")["data"]));

            // This row is the 已到港 track pushed from outside, so deleting it leaves only 已装柜.
            long row = (long)listed["data"][0]["Id"];
            Assert.Equal("柜子删除轨迹成功！", (string)Post("/api/Track/DelContainerTrack", new { Token = Token(), Id = row })["msg"]);
            Assert.Equal(new[] { "已装柜" }, Names(Post("/api/Track/QueryContainerTrack", new { Token = Token(), ContainerId = container })["data"]));
            Assert.Equal("柜子添加轨迹失败：柜子不存在！", (string)Post("/api/Track/AddContainerTrack", new { Token = Token(), ContainerId = -1, TrackName = "x" })["msg"]);
        }

        [Fact]
        public void TracksAreImportedFromExcel()
        {
            string a = Unique("TI"), b = Unique("TJ");
            long wa = Waybill(a), wb = Waybill(b);
            // A unique node name lets the import match the second row's track text to this node.
            string node = Unique("已签");
            Id("insert into T_BD_SUPPORTINFO(FNUMBER,FNAME,FENAME) values(@p0,@p1,'SIGNED')", Unique("N"), node);
            // A header row comes first, then two data rows. Waybill a gets free text with a
            // remark, and waybill b gets the node's name.
            string file = ImportFile(new[] { "运单号", "轨迹", "轨迹时间", "备注" }, new[] { a, "到达仓库", "2026-05-01 10:00", "门口" }, new[] { b, node, "2026-05-02 11:00", "" });
            Assert.Equal("导入轨迹成功！", (string)Post("/api/Track/ImportTrack", new { Token = Token(), FilePath = file })["msg"]);
            var rows = Sql("select t.FWAYBILLID,isnull(s.FENAME,t.FTRACKNAME),t.FREMARKS,t.FCREATEDATE,t.FCREATERID from T_SAL_WAYBILL_T t left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where t.FWAYBILLID in (@p0,@p1) order by t.FWAYBILLID", wa, wb);
            // Integer columns are widened to long before comparing. The first row keeps its free
            // text name, remark and time. The creator is expected to be 900000, the id tied to the
            // default Token().
            Assert.Equal(new object[] { wa, "到达仓库", "门口", new DateTime(2026, 5, 1, 10, 0, 0), 900000L }, rows.Rows[0].ItemArray.Select(x => x is int ? (long)(int)x : x));
            // The second row was linked to the node, so the joined English name SIGNED replaces
            // the track name.
            Assert.Equal("SIGNED", rows.Rows[1][1]);

            // Row 3 of this file, counting the header as row 1, names an unknown waybill. The
            // whole import is rejected, so a keeps its single track from before and the valid row
            // is not added.
            string bad = ImportFile(new[] { "运单号", "轨迹", "轨迹时间" }, new[] { a, "再次到达", "2026-05-03" }, new[] { "NOSUCH", "x", "2026-05-03" });
            Assert.Equal("导入轨迹失败：第3行：运单号NOSUCH不存在或轨迹为空！", (string)Post("/api/Track/ImportTrack", new { Token = Token(), FilePath = bad })["msg"]);
            Assert.Equal(1L, Sql("select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=@p0", wa).Rows[0][0]);
            Assert.Equal("导入轨迹失败：上传文件没找到！", (string)Post("/api/Track/ImportTrack", new { Token = Token(), FilePath = "/none.xlsx" })["msg"]);
        }

        /// <summary>
        /// Writes each string into Sheet1 at row r and column c, reusing a row already created. The
        /// workbook is saved as a uniquely named xlsx under AppRoot/Files, and the path is returned
        /// with a leading slash, the form ImportTrack takes.
        /// </summary>
        private static string ImportFile(params string[][] rows)
        {
            IWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Sheet1");
            for (int r = 0; r < rows.Length; r++)
            {
                for (int c = 0; c < rows[r].Length; c++)
                {
                    (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            string name = Unique("TRK") + ".xlsx";
            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            using (FileStream fs = File.Create(Path.Combine(AppRoot, "Files", name)))
            {
                book.Write(fs);
            }
            return "/" + name;
        }

        [Fact]
        public void CustomersAndPartnersQueryTracksSorted()
        {
            string apiToken = Unique("TK"), a = Unique("TQ"), trackNo = Unique("ZD");
            // The customer's FTOKEN is the API token used by QueryWayBillTrackApi below.
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FTOKEN) values(@p0,'TRACK API',@p0)", apiToken);
            long wa = Waybill(a, customer, trackNo);
            Track(wa, "已揽收", "2026-06-01 08:00");
            Track(wa, "已发出", "2026-06-02 08:00");
            // The same name and time are inserted twice to see which queries fold duplicates.
            Track(wa, "已发出", "2026-06-02 08:00");

            // Found by track number, the API returns the two distinct tracks newest first, with
            // the duplicate folded. Each row carries the waybill number.
            JToken api = Post("/api/Track/QueryWayBillTrackApi", new { Token = apiToken, TrackKeywords = trackNo })["data"];
            Assert.Equal(new[] { "已发出", "已揽收" }, Names(api));
            Assert.Equal(a, (string)api[0]["Number"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/Track/QueryWayBillTrackApi", new { Token = "nobody", TrackKeywords = a })["msg"]);

            Assert.Equal(new[] { "已发出", "已揽收" }, Names(Post("/api/Track/QueryWayBillTrackbyExternal", new { Token = External(customer), TrackKeywords = a })["data"]));
            Assert.Equal("运单号不可为空！", (string)Post("/api/Track/QueryWayBillTrackbyExternal", new { Token = External(customer) })["msg"]);
            // Comma-separated keywords may include an unknown number, and the known waybill's
            // tracks are still returned.
            Assert.Equal(new[] { "已发出", "已揽收" }, Names(Post("/api/Track/QueryWayBillTrackbyBatch", new { Token = External(customer), TrackKeywords = a + "," + Unique("X") })["data"]));
            // 飞鸟 finds a waybill by its transfer number too, newest first and without folding duplicates.
            Assert.Equal(new[] { "已发出", "已发出", "已揽收" }, Names(Post("/api/Track/QueryWayBillTrackbyExternal", new { Token = External(customer), TrackKeywords = trackNo }, "feiniao.tenant.test")["data"]));
            // A customer's own query only finds the customer's waybills.
            Assert.Empty(Post("/api/Track/QueryWayBillTrack", new { Token = Token(), TrackKeywords = a, IsCustomerSelect = 1 })["data"]);
            // With IsCustomerSelect set, only a token for the owning customer sees the waybill's
            // two tracks.
            Assert.Equal(2, Post("/api/Track/QueryWayBillTrack", new { Token = Token((int)customer), TrackKeywords = a, IsCustomerSelect = 1 })["data"].Count());
        }

        [Fact]
        public void CarrierTracksAreFetched()
        {
            // The test route needs no token and returns a CB tracking record with a fixed bill
            // code.
            JObject cb = Post("/api/Track/test", new { });
            Assert.Equal("MYCB12178", (string)cb["data"]["billCode"]);
            Assert.Equal("CB", (string)cb["data"]["expressCompany"]);

            string number = Unique("TL"), express = Unique("LC");
            long waybill = Waybill(number);
            // Marking the waybill as shipped by Linclear with a unique express number puts it in
            // scope for the batch fetch.
            Sql("update T_SAL_WAYBILL set FDELIVERYEXPRESSCOMPANY='Linclear',FDELIVERYEXPRESSNO=@p1 where FID=@p0", waybill, express);
            Assert.Equal(0, (int)Post("/api/Track/BacthLinclearTrackInfo", new { Token = Token() })["code"]);
            // The fetch runs twice. The row count check below shows the second run adds no
            // duplicate events.
            Assert.Equal(0, (int)Post("/api/Track/BacthLinclearTrackInfo", new { Token = Token() })["code"]);
            var traces = Sql("select FTRACKNAME,FLOCATION,FSOURCE from T_SAL_WAYBILL_T where FWAYBILLID=@p0 order by FEXTERNALEVENTID", waybill);
            // The express number is LC plus ten characters, 12 in all, and 12 % 3 = 0, so two rows
            // are expected after both runs.
            Assert.Equal(2 + express.Length % 3, traces.Rows.Count);
            Assert.Equal("已到达", traces.Rows[traces.Rows.Count - 1][0]);
            Assert.Equal("LINCLEAR", traces.Rows[0][2]);
        }

        [Fact]
        public void JTOrdersLabelsAndTracks()
        {
            string number = Unique("JT");
            long waybill = Waybill(number);
            Assert.Equal("运单【" + number + "】推单给极兔成功！", (string)Post("/api/Track/JTCreateOrder", new { Token = Token(), Number = number })["msg"]);
            // The push stores the J&T bill code in the delivery express columns with the company
            // 极兔. The code must be JT followed by twelve digits.
            string billCode = (string)Sql("select FDELIVERYEXPRESSNO from T_SAL_WAYBILL where FID=@p0 and FDELIVERYEXPRESSCOMPANY='极兔'", waybill).Rows[0][0];
            Assert.Matches("^JT[0-9]{12}$", billCode);
            string label = (string)Post("/api/Track/JTGetLabel", new { Token = Token(), TrackNO = billCode })["data"];
            Assert.EndsWith("/jt/label/" + billCode + ".pdf", label);
            using (HttpClient client = new HttpClient())
            {
                string pdf = client.GetStringAsync(label).Result;
                Assert.StartsWith("%PDF", pdf);
                // Encodes each character as four upper-case hex digits, the form in which the
                // label PDF is expected to hold its text. Both the bill code and the address must
                // appear that way.
                Func<string, string> ucs2 = text => string.Concat(text.Select(c => ((int)c).ToString("X4")));
                Assert.Equal(2, new[] { billCode, "Jalan 1" }.Count(text => pdf.Contains(ucs2(text))));
                // Swapping in the unknown code JT0 must give a 404 for the label URL.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(label.Replace(billCode, "JT0")).Result.StatusCode);
            }
            // The tracking data is a JSON string. Its first entry's details begin with the order
            // event naming the waybill number, then delivery to the stored address.
            JArray trace = JArray.Parse((string)Post("/api/Track/JTGetTrackingInfo", new { Token = Token(), TrackNO = billCode })["data"]);
            Assert.Equal("已下单：" + number, (string)trace[0]["details"][0]["desc"]);
            Assert.Equal("派送至 Jalan 1", (string)trace[0]["details"][1]["desc"]);

            Assert.Equal("获取极兔面单失败：极兔：运单不存在：JT0！", (string)Post("/api/Track/JTGetLabel", new { Token = Token(), TrackNO = "JT0" })["msg"]);
            string noAddress = Unique("JN");
            // A waybill with only a number has no recipient, so the J&T push must fail on the
            // name, phone and address check.
            Id("insert into T_SAL_WAYBILL(FNUMBER) values(@p0)", noAddress);
            Assert.StartsWith("推单给极兔失败：极兔：收件人姓名、电话、地址不能为空", (string)Post("/api/Track/JTCreateOrder", new { Token = Token(), Number = noAddress })["msg"]);
        }

        [Fact]
        public void RecipientsSignImagesAndPushMessages()
        {
            string number = Unique("TR"), openId = Unique("OPEN");
            long customer = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FOPENID) values(@p0,'WX',@p0)", openId);
            long waybill = Waybill(number, customer);
            JToken recipient = Post("/api/Track/QueryRecipientInfo", new { Token = Token(), Number = number })["data"];
            Assert.Equal(new[] { "Ali", "60123456", "Jalan 1", "50000" }, new[] { "Consignees", "Tel", "Address", "Postcode" }.Select(k => (string)recipient[k]));
            Assert.Equal(1, (int)Post("/api/Track/QueryRecipientInfo", new { Token = Token(), Number = number + "X" })["code"]);

            // Two files are attached, a SignFor image and a Pack image, and only the SignFor one
            // is returned as the sign image.
            Sql("insert into T_BD_FILE(TABLEDATAID,TYPE,FILENAME,FILEURL) values(@p0,'SignFor','pod.png','http://oss.test/pod.png'),(@p0,'Pack','box.png','http://oss.test/box.png')", waybill);
            JToken images = Post("/api/Track/GetWaybillSignImage", new { Token = Token(), Number = number })["data"];
            Assert.Equal("http://oss.test/pod.png", (string)images.Single()["FileUrl"]);
            Assert.Equal(1, (int)Post("/api/Track/GetWaybillSignImage", new { Token = Token(), Number = Unique("NO") })["code"]);

            Track(waybill, "已揽收", "2026-07-01 08:00");
            Track(waybill, "已到港", "2026-07-03 08:00");
            // The same request is sent twice. Still only one message row is expected, carrying the
            // latest track 已到港 and its time, not the earlier 已揽收.
            object[] push = { "/api/Track/AddAllPushMessage", new { Token = Token(), OrderId = number, Marks = "轨迹更新" } };
            Assert.Equal("更新运单轨迹推送消息成功！", (string)Post((string)push[0], push[1])["msg"]);
            Post((string)push[0], push[1]);
            var messages = Sql("select OpenId,Status,Marks,OperationDate from T_BD_APPLETMESSAGE where OrderId=@p0", number);
            Assert.Equal(new object[] { openId, "已到港", "轨迹更新", new DateTime(2026, 7, 3, 8, 0, 0) }, messages.Rows.Cast<System.Data.DataRow>().Single().ItemArray);
        }
    }
}
