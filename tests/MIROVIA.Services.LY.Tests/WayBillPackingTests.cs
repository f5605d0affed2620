/*
 * Drives the packing, splitting, claiming, export, upload, print and statistics actions of the
 * waybill API through the Sql, Post and Token helpers, plus a raw HttpClient for multipart uploads
 * and for fetching stored objects. Each test makes its own waybills for one class-wide owner
 * customer, using numbers from No(), so tests don't see each other's rows. Results are checked
 * both in the JSON answer and in the tables the action wrote. Generated files are read back from
 * Files/Export under AppRoot.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillPackingTests
    {
        /// <summary>
        /// One client is reused for multipart posts and for downloading uploaded objects from the
        /// URLs the actions return.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        // The packing actions refuse waybills whose FID is under 100.
        static WayBillPackingTests() => Sql("select setval(pg_get_serial_sequence('t_sal_waybill','fid'), greatest(nextval(pg_get_serial_sequence('t_sal_waybill','fid')), 1000))");

        /// <summary>
        /// PK plus 12 hex characters of a new GUID; used alike for waybill, express, customer and
        /// stock names.
        /// </summary>
        private static string No() => "PK" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Unlike the helper in the other test class, this one adds no returning clause, so inserts
        /// here spell out returning FID themselves and count queries reuse it.
        /// </summary>
        private static long Id(string sql, params object[] args) => Convert.ToInt64(Sql(sql, args).Rows[0][0]);

        /// <summary>
        /// Created during type initialization; field initializers run before the static constructor
        /// body, but the sequence change there affects only waybill FIDs.
        /// </summary>
        private static readonly long owner = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME) values(@p0,@p0) returning FID", No());

        /// <summary>
        /// Every waybill starts with the same status literal, company 1, qty 3, weight 9 and volume
        /// 0.9, and is owned by owner.
        /// </summary>
        private static long WayBill(string number) =>
            Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FCOMPANYID,FSTATUS,FGOODSNAME,FQTY,FWEIGHT,FVOLUME) values(@p0,@p1,1,'已入库','goods',3,9,0.9) returning FID", number, owner);

        private static JObject Call(string action, object body, string host = null) => Post("/api/WayBill/" + action, body, host);

        /// <summary>
        /// Property names match the box columns; FUNITWEIGHT is a typed null so it serializes as
        /// JSON null.
        /// </summary>
        private static object Box(long wayBillId, decimal weight, string goods) =>
            new { FWAYBILLID = wayBillId, FLENGTH = 10, FWIDTH = 20, FHEIGHT = 30, FVOLUME = 0.006, FWEIGHT = weight, FQTY = 1, FREMARKS = "r", FUNITWEIGHT = (decimal?)null, FGOODSNAME = goods };

        private static string ExportPath(string name) => Path.Combine(AppRoot, "Files", "Export", name);

        /// <summary>
        /// Reads the OSS:BaseAddress app setting straight from the host's Web.config with a regex,
        /// so the test can put an object into the same storage.
        /// </summary>
        private static string OssBase() => Regex.Match(File.ReadAllText(Path.Combine(AppRoot, "Web.config")), "key=\"OSS:BaseAddress\" value=\"([^\"]+)\"").Groups[1].Value;

        [Fact]
        public void WinformUnpackingSplitsAWayBillIntoChildrenWithFeesExpressesTracksAndImages()
        {
            string number = No();
            // The parent gets one fee row (total 100, charge volume 5) and one linked express, and
            // the split should copy both to the child.
            long id = WayBill(number), express = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0) returning FID", number + "E");
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FTOTALAMOUNT,FCHARGEVOLUME) values(@p0,100,5); insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", id, express);
            // The three arrays carry parent field updates, boxes and images; with two boxes the
            // first stays on the parent and the second becomes child number-1.
            JObject r = Call("PackagingCompleted_DFT", new
            {
                Token = Token(), type = "拆包", ids = "0",
                tjdsz1提交的数组1 = new[] { new { FID = id, FREMARKS = "packed" } },
                tjdsz提交的数组 = new[] { Box(id, 2, "shoes"), Box(id, 3, "hats") },
                tjdsz0提交的数组0 = new[] { new { FWAYBILLID = id, FWAYBILLNUMBER = id.ToString(), FIMAGEURI = "http://img/1.jpg" } }
            });
            Assert.Equal("打包成功！", (string)r["msg"]);
            Assert.Equal("packed", Sql("select FREMARKS from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);
            // The parent keeps both box rows.
            Assert.Equal(2L, Id("select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0", id));
            var child = Sql("select FID,FWEIGHT,FGOODSNAME,FCUSTOMERID from T_SAL_WAYBILL where FNUMBER=@p0", number + "-1").Rows.Cast<System.Data.DataRow>().Single();
            long childId = Convert.ToInt64(child["FID"]);
            Assert.Equal(3m, child["FWEIGHT"]);
            Assert.Equal("hats", child["FGOODSNAME"]);
            Assert.Equal((int)owner, child["FCUSTOMERID"]);
            // The child's fee copies the total of 100 but resets the charge volume to 0.
            Assert.Equal(100m, Sql("select FTOTALAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0 and FCHARGEVOLUME=0", childId).Rows[0][0]);
            Assert.Equal(express, Id("select FEXPRESSID from T_SAL_WAYBILL_E where FWAYBILLID=@p0", childId));
            // The child gets a tracking entry whose support-info number is YDRK.
            Assert.Equal("YDRK", Sql("select s.FNUMBER from T_SAL_WAYBILL_T t join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where t.FWAYBILLID=@p0", childId).Rows[0][0]);
            // The image is copied with a number built from the submitted FWAYBILLNUMBER plus -1;
            // here that value was the FID as text.
            Assert.Equal(id + "-1", Sql("select FWAYBILLNUMBER from T_SAL_WAYBILL_I where FWAYBILLID=@p0 and FIMAGEURI='http://img/1.jpg'", childId).Rows[0][0]);
        }

        [Fact]
        public void PdaPackingEditsBoxesThenSplitsByBoxAndDeletesABox()
        {
            string number = No();
            // Starts from one existing box and one image on the parent.
            long id = WayBill(number), box = Id("insert into T_SAL_WAYBILL_V(FWAYBILLID,FWEIGHT) values(@p0,1) returning FID", id);
            Sql("insert into T_SAL_WAYBILL_I(FWAYBILLID,FWAYBILLNUMBER,FIMAGEURI) values(@p0,@p1,'http://img/p.jpg')", id, number);
            // Carrying the existing FID with the edit type makes that box edited in place to
            // weight 4; the second box, without an FID, is new.
            var edited = JObject.FromObject(Box(id, 4, "bags"));
            edited["FID"] = box;
            edited["type"] = "添加或编辑";
            JObject r = Call("PackagingCompleted", new { Token = Token(), type = "分包", tjdsz提交的数组 = new object[] { edited, Box(id, 6, "caps") } });
            Assert.Equal(0, (int)r["code"]);
            // The edited box stays on the parent, with the parent number as its reference.
            Assert.Equal(number, Sql("select FREFERENCENUMBER from T_SAL_WAYBILL_V where FWAYBILLID=@p0 and FWEIGHT=4", id).Rows.Cast<System.Data.DataRow>().Single()[0]);
            // The new box is split off into child number-1, which gets its own box reference and a
            // copy of the parent's image.
            long child = Id("select FID from T_SAL_WAYBILL where FNUMBER=@p0 and FWEIGHT=6", number + "-1");
            Assert.Equal(number + "-1", Sql("select FREFERENCENUMBER from T_SAL_WAYBILL_V where FWAYBILLID=@p0", child).Rows[0][0]);
            Assert.Equal("http://img/p.jpg", Sql("select FIMAGEURI from T_SAL_WAYBILL_I where FWAYBILLID=@p0", child).Rows[0][0]);

            // Only the edited box remains on the parent, so its FID is read and sent with the
            // delete type; afterwards the parent has no box rows.
            long current = Id("select FID from T_SAL_WAYBILL_V where FWAYBILLID=@p0", id);
            Call("PackagingCompleted", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = current, type = "删除" } } });
            Assert.Equal(0L, Id("select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0", id));
        }

        [Fact]
        public void RepackingAfterUnpackingReplacesTheChildWayBills()
        {
            long id = WayBill(No());
            // The number is set after the insert because it is built from the FID.
            string number = "BWQ" + id;
            Sql("update T_SAL_WAYBILL set FNUMBER=@p0 where FID=@p1", number, id);
            // Each call resubmits the full box list for the same parent.
            Func<object[], JObject> pack = boxes => Call("PackagingCompleted_All", new
            {
                Token = Token(), type = "拆包", ids = "0",
                tjdsz1提交的数组1 = new[] { new { FID = id, FNUMBER = number } },
                tjdsz提交的数组 = boxes,
                tjdsz0提交的数组0 = new[] { new { FWAYBILLID = id, FWAYBILLNUMBER = number, FIMAGEURI = "http://img/z.jpg" } }
            });
            // Three boxes give two children, -1 and -2.
            Assert.Equal(0, (int)pack(new[] { Box(id, 1, "a"), Box(id, 2, "b"), Box(id, 3, "c") })["code"]);
            Assert.Equal(2L, Id("select count(1) from T_SAL_WAYBILL where FNUMBER like @p0", number + "-%"));
            // This image row's number shares the prefix but is not a child number; it must survive
            // the repack.
            Sql("insert into T_SAL_WAYBILL_I(FWAYBILLNUMBER,FIMAGEURI) values(@p0,'http://img/other.jpg')", number + "0");
            // Repacking with two boxes leaves only child -1, with weight 5 from the second box and
            // a null unit weight, and the parent ends with the two submitted box rows.
            Assert.Equal(0, (int)pack(new[] { Box(id, 1, "a"), Box(id, 5, "e") })["code"]);
            Assert.Equal(1L, Id("select count(1) from T_SAL_WAYBILL_I where FWAYBILLNUMBER=@p0", number + "0"));
            var children = Sql("select FNUMBER,w.FWEIGHT,v.FUNITWEIGHT from T_SAL_WAYBILL w join T_SAL_WAYBILL_V v on v.FWAYBILLID=w.FID where FNUMBER like @p0", number + "-%");
            Assert.Equal(number + "-1", children.Rows.Cast<System.Data.DataRow>().Single()["FNUMBER"]);
            Assert.Equal(5m, children.Rows[0]["FWEIGHT"]);
            Assert.Equal(DBNull.Value, children.Rows[0]["FUNITWEIGHT"]);
            Assert.Equal(2L, Id("select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0", id));
        }

        [Fact]
        public void UnclaimedParcelsAreListedAndClaimedOnce()
        {
            string prefix = No();
            long stock = Id("insert into T_BD_STOCK(FNAME) values(@p0) returning FID", prefix + "S");
            long customer = Id("insert into T_BD_CUSTOMER(FNAME,FCOMPANY) values(@p0,5) returning FID", prefix);
            // Two expresses held in the new stock with customer 0, matched by the prefix below.
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FSTOCKID) values(@p0,0,@p2),(@p1,0,@p2)", prefix + "A", prefix + "B", stock);
            // Page 2 with limit 1: count is the total across pages (2), and the page holds only A.
            JObject page = Call("QueryPackingNoCustomer", new { Token = Token(), ExpressNo = prefix, page = 2, limit = 1 });
            Assert.Equal(2, (int)page["count"]);
            Assert.Equal(prefix + "A", (string)page["data"].Single()["FEXPRESSNO"]);
            Assert.Equal(prefix + "S", (string)page["data"].Single()["StockName"]);

            // ids are express numbers separated by commas; the remark contains an apostrophe and
            // must be stored unchanged.
            JObject claim = Call("ClaimPackingNoCustomer", new { Token = Token(), CustomerId = customer, Remarks = "it's mine", ids = prefix + "A," + prefix + "B" });
            Assert.Equal(0, (int)claim["code"]);
            var row = Sql("select FCUSTOMERID,FCOMPANYID,FREMARKS from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0", prefix + "B").Rows[0];
            Assert.Equal((int)customer, row["FCUSTOMERID"]);
            // The customer's FCOMPANY of 5 is copied onto each claimed express as FCOMPANYID.
            Assert.Equal(5L, row["FCOMPANYID"]);
            Assert.Equal("it's mine", row["FREMARKS"]);
            // Claimed expresses drop out of the list.
            Assert.Empty((JArray)Call("QueryPackingNoCustomer", new { Token = Token(), ExpressNo = prefix })["data"]);
            // Claiming A a second time fails with code 1.
            claim = Call("ClaimPackingNoCustomer", new { Token = Token(), CustomerId = customer, ids = prefix + "A" });
            Assert.Equal(1, (int)claim["code"]);
            Assert.Contains("认领失败", (string)claim["msg"]);
        }

        [Fact]
        public void WayBillPdfsGoToObjectStorageAndAreJoinedOnTheWayBill()
        {
            long id = WayBill(No());
            // Posts a file whose name contains a space, plus the token, as multipart fields;
            // ExpressId in the query string carries the waybill FID here.
            Func<string, string, JObject> upload = (expressId, text) =>
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", "label 1.pdf");
                form.Add(new StringContent(Token()), "Token");
                return JObject.Parse(http.PostAsync(BaseUrl + "/api/WayBill/SaveWayBillPDF?ExpressId=" + expressId, form).Result.Content.ReadAsStringAsync().Result);
            };
            string first = (string)upload(id.ToString(), "PDF-1")["networkPath"], second = (string)upload(id.ToString(), "PDF-2")["networkPath"];
            // The stored name has the space removed.
            Assert.EndsWith("label1.pdf", first);
            // Each upload gets its own object, which can be fetched at its networkPath.
            Assert.Equal("PDF-2", http.GetStringAsync(second).Result);
            // FPDF accumulates every uploaded path, joined by ?.
            Assert.Equal(first + "?" + second, Sql("select FPDF from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);
            // A non-numeric ExpressId gives the upload-failed message.
            Assert.Equal("上传失败", (string)upload("x", "PDF-3")["msg"]);
            MultipartFormDataContent noFile = new MultipartFormDataContent();
            noFile.Add(new StringContent(Token()), "Token");
            // A form without a file is refused with code 1.
            Assert.Equal(1, (int)JObject.Parse(http.PostAsync(BaseUrl + "/api/WayBill/SaveWayBillPDF?ExpressId=" + id, noFile).Result.Content.ReadAsStringAsync().Result)["code"]);
        }

        [Fact]
        public void XmlAndExcelExportsHoldTheWayBillsAsked()
        {
            string a = No(), b = No();
            long ida = WayBill(a), idb = WayBill(b);
            // a gets two boxes and b one; their create dates are set so that the later date range
            // covers a only.
            Sql("insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH) values(@p0,11),(@p0,12),(@p1,13); update T_SAL_WAYBILL set FCREATEDATE='2031-03-05 10:00' where FID=@p0; update T_SAL_WAYBILL set FCREATEDATE='2031-03-07' where FID=@p1", ida, idb);
            // GenerateXml takes an array of entries; the second entry has a null token, yet its
            // waybill is still exported, in request order.
            JObject r = Call("GenerateXml", new[] { new { Token = Token(), Id = ida }, new { Token = (string)null, Id = idb } });
            XElement xml = XElement.Load(ExportPath((string)r["msg"]));
            Assert.Equal(new[] { a, b }, xml.Elements("WayBill").Select(w => (string)w.Element("FNUMBER")));
            Assert.Equal(2, xml.Elements("WayBill").First().Element("Boxes").Elements("Box").Count());
            // Id 0 means nothing was selected.
            Assert.Equal("请选择运单", (string)Call("GenerateXml", new[] { new { Token = Token(), Id = 0 } })["msg"]);

            // The range ends before b's create date, so only a is exported.
            r = Call("WaybillExportbyCreateDate", new { Token = Token(), StartDate = "2031-03-05", EndDate = "2031-03-06" });
            // The .xlsx file is a zip archive whose cell text sits in xl/sharedStrings.xml, so
            // searching that part shows which numbers were exported.
            using (ZipArchive xlsx = ZipFile.OpenRead(ExportPath((string)r["msg"])))
            {
                string strings = new StreamReader(xlsx.GetEntry("xl/sharedStrings.xml").Open()).ReadToEnd();
                Assert.Contains(a, strings);
                Assert.DoesNotContain(b, strings);
            }
        }

        [Fact]
        public void IoAndDoNumbersAreSetAndDongMaAlsoSetsTheSplitWayBills()
        {
            string number = No();
            // The child is tied to the parent only by its -1 number suffix.
            long parent = WayBill(number), child = WayBill(number + "-1");
            Assert.Equal(0, (int)Call("updateIIODO", new { Token = Token(), Ids = parent.ToString(), IONo = "IO1", DONo = "DO1" })["code"]);
            // On the default host only the parent changes; the child's columns stay null, so the
            // concatenation is null and string.Join renders the DBNull as empty, giving the
            // trailing |.
            Assert.Equal("IO1,DO1|", string.Join("|", Sql("select FIONO||','||FDONO from T_SAL_WAYBILL where FID in (@p0,@p1) order by FID", parent, child).Rows.Cast<System.Data.DataRow>().Select(x => x[0])));
            // On this tenant host the split child with the -1 suffix is updated too.
            Assert.Equal(0, (int)Call("updateIIODO", new { Token = Token(), Ids = parent.ToString(), IONo = "IO2", DONo = "DO2" }, "dongma.tenant.test")["code"]);
            Assert.Equal(2L, Id("select count(1) from T_SAL_WAYBILL where FID in (@p0,@p1) and FIONO='IO2' and FDONO='DO2'", parent, child));
            // Ids 0 matches no waybill and yields the failure message.
            Assert.Equal("失败", (string)Call("updateIIODO", new { Token = Token(), Ids = "0", IONo = "IO3" })["msg"]);
        }

        [Fact]
        public void TheWayBillsReceiptIsShownUnlessCancelled()
        {
            long id = WayBill(No());
            // The receipt is linked to the waybill through T_SAL_WAYBILL_R.
            long receipt = Id("insert into T_AR_RECEIPT(FNUMBER,FAMOUNT,FAUDITSTATUS) values('SD1',88,1) returning FID");
            Sql("insert into T_SAL_WAYBILL_R(FWAYBILLID,FRECEIPTID) values(@p0,@p1)", id, receipt);
            JObject r = Call("QueryWayBill_R", new { Token = Token(), Id = id });
            Assert.Equal(88m, (decimal)r["data"]["Amount"]);
            Assert.Equal("1", (string)r["data"]["AuditStatus"]);
            // After cancellation the query still succeeds but returns null data.
            Sql("update T_AR_RECEIPT set FCANCELSTATUS=1 where FID=@p0", receipt);
            r = Call("QueryWayBill_R", new { Token = Token(), Id = id });
            Assert.Equal(0, (int)r["code"]);
            Assert.Equal(JTokenType.Null, r["data"].Type);
        }

        [Fact]
        public void TheWeighingMachinePushesWeightSizeAndPhoto()
        {
            string number = No();
            long id = WayBill(number);
            // The photo is sent as a data URI; the stored object is fetched back below and holds
            // the decoded bytes.
            string img = Convert.ToBase64String(Encoding.UTF8.GetBytes("JPEG"));
            JObject r = Call("AcceptWaybillInfo", new { Token = Token(), Number = number, Weight = 12.5, Length = 50, Width = 40, Height = 30, Img = "data:image/jpeg;base64," + img });
            Assert.Equal(0, (int)r["code"]);
            var row = Sql("select FWEIGHT,FVOLUME from T_SAL_WAYBILL where FID=@p0", id).Rows[0];
            Assert.Equal(12.5m, row["FWEIGHT"]);
            // Volume in cubic metres from the sizes: 50*40*30 = 60000 cm³, divided by 1,000,000,
            // gives 0.06.
            Assert.Equal(0.06m, row["FVOLUME"]);
            // A box row holds the sizes, with the waybill number as its reference.
            Assert.Equal(1L, Id("select count(1) from T_SAL_WAYBILL_V where FWAYBILLID=@p0 and FLENGTH=50 and FREFERENCENUMBER=@p1", id, number));
            Assert.Equal("JPEG", http.GetStringAsync((string)Sql("select FIMAGEURI from T_SAL_WAYBILL_I where FWAYBILLID=@p0", id).Rows[0][0]).Result);

            // An unknown number is refused and logged to T_BD_ERRORLOG under that number, as
            // checked below.
            Assert.StartsWith("运单号不存在", (string)Call("AcceptWaybillInfo", new { Token = Token(), Number = number + "X", Img = "" })["msg"]);
            Assert.Equal("身份验证失败", (string)Call("AcceptWaybillInfo", new { Token = "bad", Number = number, Img = "" })["msg"]);
            Assert.Equal(1L, Id("select count(1) from T_BD_ERRORLOG where FSOURCENO=@p0", number + "X"));
        }

        [Fact]
        public void PrintingASupplierLabelDownloadsItAndReadiesTheWayBill()
        {
            // The object key is the express number plus .pdf.
            string express = No(), key = express + ".pdf";
            // Puts the label straight into object storage under that key; the FPDF URL stored
            // below uses a different host but the same key.
            http.PutAsync(OssBase() + key, new ByteArrayContent(Encoding.UTF8.GetBytes("LABEL"))).Result.EnsureSuccessStatusCode();
            long id = WayBill(express), expressId = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FPDF) values(@p0,@p1) returning FID", express, "http://oss.example/x/" + key);
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", id, expressId);
            // A print request lists express numbers; msg is an export file name holding the
            // downloaded bytes, and data carries the print count.
            JObject r = Call("PrintBaiHe", new { Token = Token(), tjdsz提交的数组 = new[] { new { ExpressNo = express } } });
            Assert.Equal(0, (int)r["code"]);
            Assert.Equal("LABEL", File.ReadAllText(ExportPath((string)r["msg"])));
            Assert.Equal(1, (int)r["data"][0]["FPRINTCOUNT"]);
            // Printing moves the linked waybill to a new status.
            Assert.Equal("待出货", Sql("select FSTATUS from T_SAL_WAYBILL where FID=@p0", id).Rows[0][0]);

            Assert.Equal("找不到该快递单号，请检查.", (string)Call("PrintBaiHe", new { Token = Token(), tjdsz提交的数组 = new[] { new { ExpressNo = express + "X" } } })["msg"]);
            // An express with no FPDF and no linked waybill is refused.
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0)", express + "N");
            Assert.Equal("未下单的快递不允许打单", (string)Call("PrintBaiHe", new { Token = Token(), tjdsz提交的数组 = new[] { new { ExpressNo = express + "N" } } })["msg"]);
        }

        [Fact]
        public void EmployeeStatisticsCountEachStaffMembersWork()
        {
            long staff = Id("insert into T_BD_STAFF(FNAME) values(@p0) returning FID", No());
            // The staff member stores three expresses, at 09:00 and 23:00 on the first day and
            // 01:00 the next, and puts one away; they also create, pick and pack one waybill on
            // the first day, which is delivered the day before.
            Sql(@"insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FSTORAGEID,FSTORAGEDATE,FPUTAWAYID,FPUTAWAYDATE) values('s1',@p0,'2030-05-01 09:00',@p0,'2030-05-01'),('s2',@p0,'2030-05-01 23:00',null,null),('s3',@p0,'2030-05-02 01:00',null,null);
                  insert into T_SAL_WAYBILL(FNUMBER,FCREATERID,FCREATEDATE,FPICKERID,FPACKEDDATE,FDELIVERYID,FDELIVERYDATE) values('e1',@p0,'2030-05-01',@p0,'2030-05-01',@p0,'2030-04-30')", staff);
            // Querying only the first day counts 2 stored (the 23:00 one counts, the next day's
            // doesn't), 1 put away, 1 created, 1 picked and 0 delivered.
            JObject r = Call("EmployeeStatistics", new { Token = Token(), qttjz前台提交值 = new { kssj = "2030-05-01", jssj = "2030-05-01", ygid = staff } });
            Assert.Equal(0, (int)r["code"]);
            JToken row = r["data"].Single();
            Assert.Equal(new[] { 2, 1, 1, 1, 0 }, new[] { "PackNum", "ListingNum", "ProxyCustomerNum", "PickerNum", "DeliveryNum" }.Select(c => (int)row[c]));
        }

        [Fact]
        public void EveryActionRefusesABadToken()
        {
            // Each listed action takes a single object body and must answer with the login error.
            foreach (string action in new[] { "PackagingCompleted_DFT", "PackagingCompleted", "PackagingCompleted_All", "QueryPackingNoCustomer", "ClaimPackingNoCustomer",
                "QueryWayBill_R", "updateIIODO", "WaybillExportbyCreateDate", "PrintBaiHe", "EmployeeStatistics" })
            {
                Assert.Equal("身份识别错误，请重新登录！", (string)Call(action, new { Token = "bad" })["msg"]);
            }
            // GenerateXml takes an array, so it gets its own call.
            Assert.Equal("身份识别错误，请重新登录！", (string)Call("GenerateXml", new[] { new { Token = "bad" } })["msg"]);
        }
    }
}
