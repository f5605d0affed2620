/*
 * Exercises the sign-for (POD) endpoints against a live service and its database. Each test seeds
 * its own waybills straight into T_SAL_WAYBILL through Waybill(), with a random tag in every
 * number so runs never collide. Each test then drives the API through Upload() (multipart) or
 * Program.Post (JSON). It checks both the JSON reply and the rows or stored files the call left
 * behind. The tests share only the static HttpClient and the Program helpers, so they can run in
 * any order.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Sign-for (POD): images through object storage, sign-for messages, batch sign-for and the delivery scan.
    /// </summary>
    public class SignForTests
    {
        /// <summary>
        /// One client for every test; it is used both to post uploads and to fetch stored images
        /// back by their returned URLs.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        /// <summary>
        /// Sends the token as the form field Token, using an empty string when it is null, plus an
        /// optional FileName field and the bytes as the part named file. It blocks on .Result and
        /// parses the whole reply body as a JSON object.
        /// </summary>
        private static JObject Upload(string path, string fileName, byte[] bytes, string token, string formFileName = null)
        {
            MultipartFormDataContent form = new MultipartFormDataContent { { new StringContent(token ?? ""), "Token" } };
            if (formFileName != null) form.Add(new StringContent(formFileName), "FileName");
            form.Add(new ByteArrayContent(bytes), "file", fileName);
            return JObject.Parse(http.PostAsync(BaseUrl + path, form).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Inserts a bare waybill whose status defaults to 待出货 and reads the new FID back through
        /// the returning clause of the insert.
        /// </summary>
        private static long Waybill(string number, string status = "待出货")
        {
            return Convert.ToInt64(Sql("insert into T_SAL_WAYBILL(FNUMBER,FSTATUS) values(@p0,@p1) returning FID", number, status).Rows[0][0]);
        }

        [Fact]
        public void MultipleImagesSignForEveryWaybillGiven()
        {
            // Ten hex characters from a new GUID keep the waybill numbers and file names unique
            // across runs.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            long a = Waybill("SA" + tag), b = Waybill("SB" + tag);
            byte[] image = Encoding.UTF8.GetBytes("png " + tag);
            string url = "/api/SignFor/UpMultipleSignForImage?WaybillId=" + a + "," + b;
            Assert.Equal("上传成功", (string)Upload(url, "old" + tag + ".png", image, Token())["msg"]);
            // A second upload to the same two waybills, with a new file name, is checked next to
            // replace the first: each waybill ends with one SignFor row named pod….
            Assert.Equal(0, (int)Upload(url, "pod" + tag + ".png", image, Token())["code"]);

            var files = Sql("select TABLEDATAID,FILEURL,FILENAME from T_BD_FILE where TABLEDATAID in (@p0,@p1) and TYPE='SignFor' order by TABLEDATAID", a, b);
            // Ordered by TABLEDATAID, so the sequence must be exactly [a, b], which means one file
            // row per waybill and none left over from the old upload.
            Assert.Equal(new[] { a, b }, files.Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToInt64(r[0])));
            Assert.All(files.Rows.Cast<System.Data.DataRow>(), r => Assert.Equal("pod" + tag + ".png", r[2]));
            Assert.Equal(image, http.GetByteArrayAsync((string)files.Rows[0][1]).Result);
            // The upload also moves both waybills to 已签收.
            Assert.Equal(2L, Sql("select count(1) from T_SAL_WAYBILL where FID in (@p0,@p1) and FSTATUS='已签收'", a, b).Rows[0][0]);

            // One non-numeric entry in the comma-separated WaybillId list rejects the whole
            // request.
            Assert.Equal("无效的运单ID格式", (string)Upload("/api/SignFor/UpMultipleSignForImage?WaybillId=" + a + ",x", "p.png", image, Token())["msg"]);
            // A .txt file fails validation, and the message names the file by its 1-based
            // position.
            Assert.StartsWith("第1个文件验证失败", (string)Upload(url, "notes.txt", image, Token())["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Upload(url, "p.png", image, "nonsense")["msg"]);
        }

        [Fact]
        public void OneImageIsStoredAndDeleted()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 10);
            byte[] image = Encoding.UTF8.GetBytes("jpg " + tag);
            // The FileName form field becomes a prefix, for example W + tag and pod.jpg give
            // W{tag}_pod.jpg.
            JObject uploaded = Upload("/api/SignFor/UpLoadSignForImage", "pod.jpg", image, Token(), "W" + tag);
            Assert.Equal("W" + tag + "_pod.jpg", (string)uploaded["filename"]);
            Assert.Equal(image, http.GetByteArrayAsync((string)uploaded["url"]).Result);

            JObject deleted = Post("/api/SignFor/DeleteSignForImage", new { Token = Token(), fileName = (string)uploaded["filename"] });
            Assert.Equal("0 删除成功", deleted["code"] + " " + deleted["msg"]);
            // After deletion the stored object's URL answers 404.
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync((string)uploaded["url"]).Result.StatusCode);
            // Deleting the same name again yields code 1, so a missing file is reported and not
            // ignored.
            deleted = Post("/api/SignFor/DeleteSignForImage", new { Token = Token(), fileName = (string)uploaded["filename"] });
            Assert.Equal("1 删除失败", deleted["code"] + " " + deleted["msg"]);
        }

        [Fact]
        public void SignForMessageIsShownAndListed()
        {
            string number = "SM" + Guid.NewGuid().ToString("N").Substring(0, 10);
            long id = Waybill(number);
            Assert.Equal("运单不存在", (string)Post("/api/SignFor/SelectSignForMsg", new { Token = Token(), Number = number + "X" })["msg"]);
            JObject signed = Post("/api/SignFor/InsertSignForMsg", new { Token = Token(), Number = number, SignRemarks = "front desk", ImageUri = new[] { "http://oss.test/a.png", "http://oss.test/b.png" } });
            Assert.Equal("签收成功", (string)signed["msg"]);

            JToken shown = Post("/api/SignFor/SelectSignForMsg", new { Token = Token(), Number = number })["data"];
            Assert.Equal(id, (long)shown["Id"]);
            Assert.Equal("已签收", (string)shown["Status"]);
            Assert.Equal("front desk", (string)shown["SignRemarks"]);
            Assert.Equal(new[] { "http://oss.test/a.png", "http://oss.test/b.png" }, shown["ImageUri"].ToObject<string[]>());
            Assert.False(string.IsNullOrEmpty((string)shown["SignDate"]));

            // A second sign-for carrying only c.png replaces the image list. The listing shows
            // c.png alone, while the earlier remark is kept.
            Post("/api/SignFor/InsertWaybillSignForMsg", new { Token = Token(), Number = number, ImageUri = new[] { "http://oss.test/c.png" } });
            JObject listed = Post("/api/SignFor/QuerySignForMsg", new { Token = Token(), Number = number });
            Assert.Equal(1, (int)listed["count"]);
            Assert.Equal(new[] { "http://oss.test/c.png" }, listed["data"][0]["ImageUri"].ToObject<string[]>());
            Assert.Equal("front desk", (string)listed["data"][0]["SignRemarks"]);
            // Each of the two sign-for calls adds its own 已签收 track row.
            Assert.Equal(2L, Sql("select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=@p0 and FTRACKNAME='已签收'", id).Rows[0][0]);
            // A bad token here gets a different message from the upload endpoints.
            Assert.Equal("登录信息错误", (string)Post("/api/SignFor/InsertSignForMsg", new { Token = "nonsense", Number = number })["msg"]);
        }

        [Fact]
        public void BatchSignForAnswersForEachNumber()
        {
            string number = "SN" + Guid.NewGuid().ToString("N").Substring(0, 10);
            long id = Waybill(number);
            // A batch without ImageUri is refused before any number is looked at.
            Assert.Equal("请上传签收图片", (string)Post("/api/SignFor/BatchInsertWaybillSignForMsg", new { Token = Token(), Number = number })["msg"]);

            // Numbers may be split by a full-width comma or a newline. The valid number appears
            // twice and the unknown one once, yet total and failed each come back as 1, so the
            // repeat is counted once. Any failure makes code 1.
            JObject result = Post("/api/SignFor/BatchInsertWaybillSignForMsg", new { Token = Token(), Number = number + "，" + number + "X\n" + number, ImageUri = new[] { "http://oss.test/n.png" } });
            Assert.Equal(1, (int)result["code"]);
            Assert.Equal(1, (int)result["data"]["total"]);
            Assert.Equal(1, (int)result["data"]["failed"]);
            Assert.Contains(number + "X:运单" + number + "X不存在", (string)result["msg"]);
            // The valid waybill still gets the image, even though another number in the batch
            // failed.
            Assert.Equal("http://oss.test/n.png", Sql("select FILEURL from T_BD_FILE where TABLEDATAID=@p0 and TYPE='SignFor'", id).Rows[0][0]);
        }

        [Fact]
        public void DeliveryScanSignsOnceAndPushesForThePushTenant()
        {
            string number = "SD" + Guid.NewGuid().ToString("N").Substring(0, 10);
            long id = Waybill(number);
            // The third argument picks the request host, and this host belongs to the tenant that
            // pushes on sign-for.
            JObject scanned = Post("/api/SignFor/DeliveryScan", new { Token = Token(), Number = number }, "push.tenant.example");
            Assert.Equal(0, (int)scanned["code"]);
            // The push reference is SF followed by 16 upper-case hex digits.
            Assert.Matches("^签收成功，已推送：SF[0-9A-F]{16}$", (string)scanned["msg"]);
            // FISPUSH is set to 1 only for the pushed waybill.
            Assert.Equal(1, Sql("select FISPUSH from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);
            // A second scan of a signed waybill is refused with a message naming it.
            Assert.Equal("运单" + number + "已签收", (string)Post("/api/SignFor/DeliveryScan", new { Token = Token(), Number = number })["msg"]);

            long other = Waybill(number + "L");
            // On the default host the scan signs without pushing, so FISPUSH stays NULL.
            Assert.Equal("签收成功", (string)Post("/api/SignFor/DeliveryScan", new { Token = Token(), Number = number + "L" })["msg"]);
            Assert.Equal(DBNull.Value, Sql("select FISPUSH from T_SAL_WAYBILL where FID=@p0", other).Rows[0][0]);
        }
    }
}
