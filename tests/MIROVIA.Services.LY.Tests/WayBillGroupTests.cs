/*
 * Drives the WayBill endpoints for linking waybills to customers, salespeople and quality staff,
 * auditing costs, group shipments, label PDFs and file uploads. Helpers insert rows with SQL and
 * read single values back, while the endpoints are called through Post with an admin Token() or
 * with a customer token from CustomerToken. The group tests rely on call order: a group is added,
 * queried for its id and master waybill, then changed, joined, quit and deleted, and each step
 * checks the effect in the database or in a later query. A random port id per test keeps group
 * lookups by port limited to the groups that test made.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class WayBillGroupTests
    {
        /// <summary>
        /// Suffix shared by every row this class inserts, so all customers made here share the
        /// number "C" + u and all waybills "W" + u.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Adds a RETURNING FID clause to the insert and reads the new id from the first cell; an
        /// insert that affects no row makes the [0] lookup fail.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        /// <summary>
        /// Reads the first column of the first row; a query that returns no row makes the lookup
        /// fail instead of returning null.
        /// </summary>
        private static object Value(string sql, params object[] args)
        {
            return Sql(sql, args).Rows[0][0];
        }

        /// <summary>
        /// A null salerId leaves the customer without a salesperson; a staff id ties the customer
        /// to that salesperson for the salesperson-scoped queries.
        /// </summary>
        private static long Customer(object salerId = null)
        {
            return Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FSALERID) values(@p0,@p0,@p1)", "C" + u, salerId);
        }

        /// <summary>
        /// Each waybill gets shelf 'A1' and marks 'MK'; qty sets the number of cartons, which
        /// decides the page count of the marks labels.
        /// </summary>
        private static long WayBill(object customerId, int qty = 1)
        {
            return Id("insert into T_SAL_WAYBILL(FNUMBER,FCUSTOMERID,FQTY,FSHELFNO,FMARKS) values(@p0,@p1,@p2,'A1','MK')", "W" + u, customerId, qty);
        }

        /// <summary>
        /// Builds the same encrypted session the service accepts from a customer login, with the
        /// customer id as UserId, so requests made with it act as that customer.
        /// </summary>
        private static string CustomerToken(long customerId)
        {
            return EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(new UserSession { UserId = (int)customerId, AllCompany = "1", AllCountry = "-1" }), LoginContextEncryKey.ExternalKey);
        }

        [Fact]
        public void WaybillsAreLinkedToCustomersSalersAndBrandSuppliers()
        {
            long c1 = Customer(), c2 = Customer(), w = WayBill(c1);
            // The fee row and the delivery-express row both start on customer c1 so the test can
            // see which of them RelateCustomer moves to c2.
            Sql("insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID) values(@p0,@p1)", w, c1);
            long e = Id("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID) values('E',@p0)", c1);
            Sql("insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) values(@p0,@p1)", w, e);
            object bills = new[] { new { Id = w, CustomerId = c2, SalerId = 77, QualityId = 55 } };

            Assert.Equal("关联客户成功", (string)Post("/api/WayBill/RelateCustomer", new { Token = Token(), wayBills = bills })["msg"]);
            // RelateCustomer moves the fee row to the new customer.
            Assert.Equal(c2, Convert.ToInt64(Value("select FCUSTOMERID from T_SAL_WAYBILL_FEE where FWAYBILLID=@p0", w)));
            // On the default tenant the delivery-express record keeps its old customer.
            Assert.Equal(c1, Convert.ToInt64(Value("select FCUSTOMERID from T_SAL_DELIVERYEXPRESS where FID=@p0", e)));
            // On this tenant, relating again also moves the delivery-express record to c2.
            Post("/api/WayBill/RelateCustomer", new { Token = Token(), wayBills = bills }, "dongma.tenant.test");
            Assert.Equal(c2, Convert.ToInt64(Value("select FCUSTOMERID from T_SAL_DELIVERYEXPRESS where FID=@p0", e)));

            Assert.Equal(0, (int)Post("/api/WayBill/RelateSaler", new { Token = Token(), wayBills = bills })["code"]);
            Assert.Equal(0, (int)Post("/api/WayBill/RelateQuality", new { Token = Token(), wayBills = bills })["code"]);
            // 900000 is the user the test expects behind Token(), recorded as the last modifier.
            DataRowCheck(w, "FCUSTOMERID", c2, "FSALERID", 77, "FQUALITYID", 55, "FMODIFIERID", 900000);

            // Waybill id -1 does not exist, and the answer is a failure code rather than a silent
            // success.
            Assert.Equal(1, (int)Post("/api/WayBill/RelateSaler", new { Token = Token(), wayBills = new[] { new { Id = -1, SalerId = 1 } } })["code"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/WayBill/RelateCustomer", new { Token = "x", wayBills = bills })["msg"]);
        }

        /// <summary>
        /// Takes column name and expected value pairs and compares both sides as longs; names are
        /// lowered to match the keys of the row read with select *.
        /// </summary>
        private static void DataRowCheck(long wayBillId, params object[] columnsAndValues)
        {
            var row = Sql("select * from T_SAL_WAYBILL where FID=@p0", wayBillId).Rows[0];
            // Steps by two over the pairs, so an odd-length list would index past its end.
            for (int i = 0; i < columnsAndValues.Length; i += 2)
            {
                Assert.Equal(Convert.ToInt64(columnsAndValues[i + 1]), Convert.ToInt64(row[((string)columnsAndValues[i]).ToLower()]));
            }
        }

        [Fact]
        public void CostsAreAuditedAndUnauditedOnlyWhereThereAreCosts()
        {
            long w = WayBill(null), bare = WayBill(null);
            // Only waybill w gets a cost row; bare has none and is used for the refusal case.
            Sql("insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT) values(@p0,10)", (int)w);
            Assert.Equal("操作成功！", (string)Post("/api/WayBill/AuditWaybillCost", new { Token = Token(), Ids = w + "", ForbidStatus = 1 })["msg"]);
            // Auditing sets the status to 1 and records the auditing user, 900000 for Token().
            Assert.Equal(900000L, Convert.ToInt64(Value("select FAUDITORID from T_SAL_WAYBILL_C where FAUDITSTATUS=1 and FWAYBILLID=@p0", (int)w)));
            Post("/api/WayBill/AuditWaybillCost", new { Token = Token(), Ids = w + "", ForbidStatus = 0 });
            Assert.Equal(0, Convert.ToInt32(Value("select FAUDITSTATUS from T_SAL_WAYBILL_C where FWAYBILLID=@p0", (int)w)));
            // Waybill bare has no cost row, so auditing it is refused.
            Assert.Equal("审核/反审核成本费用，请联系管理员！", (string)Post("/api/WayBill/AuditWaybillCost", new { Token = Token(), Ids = bare + "", ForbidStatus = 1 })["msg"]);
        }

        [Fact]
        public void AGroupIsOpenedJoinedQuitAndDeleted()
        {
            // The random port id keeps the port-based group lookup limited to this test's group.
            long leader = Customer(), member = Customer(), port = new Random().Next(1000000, 9000000);
            long channel = Id("insert into T_BD_SHIPPINGCHANNELENTRY(FNAME) values(@p0)", "CH" + u);
            string token = CustomerToken(leader), number = "PT" + u + port;
            // The group is opened with the leader's customer token, so the leader becomes its
            // owner.
            Assert.Equal("添加拼团成功", (string)Post("/api/WayBill/AddGroup", new { Token = token, GroupNumber = number, ShippingChannelId = channel, PortId = port })["msg"]);
            JObject group = (JObject)Post("/api/WayBill/QueryGroup", new { Token = token, GroupNumber = number })["data"].Single();
            // WayBillId is the group's master waybill, which the service creates and marks with
            // FISCOMBINE = 1.
            long id = (long)group["Id"], master = (long)group["WayBillId"];
            Assert.Equal(leader, (long)group["CustomerId"]);
            // A new group counts its leader as its only member.
            Assert.Equal(1, (int)group["MemberCount"]);

            Assert.Equal(0, (int)Post("/api/WayBill/ModifyGroup", new { Token = Token(), Id = id, ShippingChannelId = channel, PortId = port, CutOffTime = DateTime.Now.AddDays(1), Contact = "K" + u })["code"]);
            // The Contact given to ModifyGroup is stored as the consignee of the master waybill.
            Assert.Equal("K" + u, (string)Value("select FConsignees from T_SAL_WAYBILL where FID=@p0 and FISCOMBINE=1", master));
            // The group is open and its cut-off time is tomorrow, so it is listed for its port
            // together with its channel name.
            JObject open = (JObject)Post("/api/WayBill/QueryShippingChannelGroup", new { Token = token, PortId = port })["data"].Single();
            Assert.Equal(new object[] { number, "CH" + u }, new object[] { (string)open["GroupNumber"], (string)open["ShippingChannelName"] });

            long w = WayBill(member);
            Assert.Equal(0, (int)Post("/api/WayBill/JoinWaybillGroup", new { Token = CustomerToken(member), Id = id, JoinWayBillId = w })["code"]);
            Assert.Equal(w, (long)Post("/api/WayBill/QueryGroupDetails", new { Token = token, Id = id })["data"].Single()["Id"]);
            // Querying by the member's customer id finds the group it joined, which now counts two
            // members.
            Assert.Equal(2, (int)Post("/api/WayBill/QueryGroup", new { Token = token, CustomerId = member })["data"].Single()["MemberCount"]);
            // Deleting is refused while the group still has a joined waybill.
            Assert.Equal(1, (int)Post("/api/WayBill/DelGroup", new { Token = Token(), Id = id })["code"]);

            // IsQuit = 1 takes the waybill back out of the group.
            Post("/api/WayBill/JoinWaybillGroup", new { Token = token, Id = id, JoinWayBillId = w, IsQuit = 1 });
            Assert.Empty(Post("/api/WayBill/QueryGroupDetails", new { Token = token, Id = id })["data"]);
            Assert.Equal(1, (int)Post("/api/WayBill/QueryGroup", new { Token = token, Id = id })["data"].Single()["MemberCount"]);
            Assert.Equal("删除拼团成功", (string)Post("/api/WayBill/DelGroup", new { Token = Token(), Id = id })["msg"]);
            // After deletion both the group row and its master waybill are gone, so the two counts
            // add up to 0.
            Assert.Equal(0L, Value("select (select count(1) from T_SAL_GROUPBUYING where FID=@p0)+(select count(1) from T_SAL_WAYBILL where FID=@p1)", id, master));
        }

        [Fact]
        public void ClosedOrPastGroupsTakeNoWaybills()
        {
            long leader = Customer(), port = new Random().Next(1000000, 9000000);
            // One group with a cut-off tomorrow and one that closed a minute ago, both on the same
            // port.
            foreach (object cutOff in new object[] { DateTime.Now.AddDays(1), DateTime.Now.AddMinutes(-1) })
            {
                Post("/api/WayBill/AddGroup", new { Token = Token(), CustomerId = leader, PortId = port, CutOffTime = cutOff });
            }
            JToken[] groups = Post("/api/WayBill/QueryGroup", new { Token = Token(), CustomerId = leader })["data"].ToArray();
            // The open group is the one whose cut-off is still ahead, and the other is the past
            // one.
            long open = (long)groups.Single(g => (DateTime)g["CutOffTime"] > DateTime.Now)["Id"], past = (long)groups.Single(g => (long)g["Id"] != open)["Id"];
            // Only the open group is listed for the port.
            Assert.Equal(open, (long)Post("/api/WayBill/QueryShippingChannelGroup", new { Token = Token(), PortId = port })["data"].Single()["GroupId"]);
            // Joining a group whose cut-off has passed fails.
            Assert.Equal(1, (int)Post("/api/WayBill/JoinWaybillGroup", new { Token = Token(), Id = past, JoinWayBillId = WayBill(leader) })["code"]);

            // Status 1 closes the open group by hand.
            Assert.Equal("修改拼团状态成功", (string)Post("/api/WayBill/ModifyGroupStatus", new { Token = Token(), Id = open, Status = 1 })["msg"]);
            // Once closed, the group is no longer listed for its port, and joining it fails below.
            Assert.Empty(Post("/api/WayBill/QueryShippingChannelGroup", new { Token = Token(), PortId = port })["data"]);
            Assert.Equal(1, (int)Post("/api/WayBill/JoinWaybillGroup", new { Token = Token(), Id = open, JoinWayBillId = WayBill(leader) })["code"]);
            Assert.Equal(1, (int)Post("/api/WayBill/QueryGroup", new { Token = Token(), Id = open, Status = 1 })["data"].Single()["Status"]);
        }

        [Fact]
        public void SalesStaffSeeTheGroupsOfTheirOwnCustomers()
        {
            long saler = Id("insert into T_BD_STAFF(FNAME) values(@p0)", "S" + u);
            // The staff member gets the sales post, which limits their group queries to their own
            // customers.
            Sql("insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNAME) values(@p0,'销售')", (int)saler);
            long mine = Customer((int)saler), other = Customer();
            foreach (long customer in new[] { mine, other })
            {
                // Each group number starts with "SG" + u, so one query by that prefix finds both
                // groups.
                Post("/api/WayBill/AddGroup", new { Token = Token(), CustomerId = customer, GroupNumber = "SG" + u + customer });
            }
            // The salesperson sees only the group of the customer tied to them.
            Assert.Equal(mine, (long)Post("/api/WayBill/QueryGroup", new { Token = Token((int)saler, "销售"), GroupNumber = "SG" + u })["data"].Single()["CustomerId"]);
            // The admin token sees both groups.
            Assert.Equal(2, Post("/api/WayBill/QueryGroup", new { Token = Token(), GroupNumber = "SG" + u })["data"].Count());
        }

        [Fact]
        public void LabelsArePdfFilesWithAPagePerWaybillOrPerCarton()
        {
            long c = Customer();
            // Two waybills with 2 and 3 cartons.
            long[] ids = { WayBill(c, 2), WayBill(c, 3) };
            string picking = (string)Post("/api/WayBill/PrintPickingLabel", new { Token = Token(), WaybillIds = ids })["msg"];
            string marks = (string)Post("/api/WayBill/PrintMarksLabel_h5", new { Token = Token(), WaybillIds = ids })["msg"];
            Assert.StartsWith("Files/PickingLabel_", picking);
            // Picking labels print one page per waybill: 2.
            Assert.Equal(2, Pages(picking));
            // Marks labels print one page per carton: 2 + 3 = 5.
            Assert.Equal(5, Pages(marks));
            // An empty id list is refused with code 1 by both label actions.
            Assert.Equal(1, (int)Post("/api/WayBill/PrintPickingLabel", new { Token = Token(), WaybillIds = new long[0] })["code"]);
            Assert.Equal(1, (int)Post("/api/WayBill/PrintMarksLabel_h5", new { Token = Token(), WaybillIds = new long[0] })["code"]);
        }

        /// <summary>
        /// Takes the relative path returned in msg and counts its leaf pages; \b stops "/Type
        /// /Pages" from counting.
        /// </summary>
        private static int Pages(string url)
        {
            string pdf = Encoding.ASCII.GetString(Send(HttpMethod.Get, "/" + url, null).Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("%PDF", pdf);
            return Regex.Matches(pdf, @"/Type\s*/Page\b").Count;
        }

        [Fact]
        public void ImagesAndVideosGoToObjectStorage()
        {
            // The image bytes are only text, while the video bytes begin with an MP4 ftyp box, so
            // only the video passes the MP4 content check.
            byte[] image = Encoding.ASCII.GetBytes("PNG" + u), video = Encoding.ASCII.GetBytes("\0\0\0\u0018ftypmp42" + u);
            // The upper-case .MP4 extension is still accepted.
            foreach (var upload in new[] { Upload("uploadfile", "a.png", image), Upload("uploadVideofile", "v.MP4", video) })
            {
                Assert.Equal(0, (int)upload["code"]);
                using (HttpClient client = new HttpClient())
                {
                    // Uploads are read back from the returned url with a plain client, and the
                    // stored bytes must equal the ones sent; a guidName containing "InspectVideo"
                    // marks the video.
                    Assert.Equal(upload.Value<string>("guidName").Contains("InspectVideo") ? video : image, client.GetByteArrayAsync((string)upload["url"]).Result);
                }
            }
            // Images are checked by extension, so an .exe name is refused whatever its bytes.
            Assert.Equal("仅支持 JPG/PNG/GIF", (string)Upload("uploadfile", "a.exe", image)["msg"]);
            // The .mp4 name alone is not enough: bytes without an MP4 header are refused.
            Assert.Equal("上传的文件不是有效的 MP4 视频", (string)Upload("uploadVideofile", "v.mp4", image)["msg"]);
            // The extension is checked as well: valid MP4 bytes under a .png name are refused.
            Assert.Equal("仅支持 MP4/MOV/AVI/WMV/FLV/MKV 视频格式", (string)Upload("uploadVideofile", "v.png", video)["msg"]);
        }

        /// <summary>
        /// Sends a multipart form with the file under the part name "file" and the token as a form
        /// field, posting straight to BaseUrl instead of through Post.
        /// </summary>
        private static JObject Upload(string action, string fileName, byte[] data)
        {
            using (HttpClient client = new HttpClient())
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                content.Add(new ByteArrayContent(data), "file", fileName);
                content.Add(new StringContent(Token()), "Token");
                return JObject.Parse(client.PostAsync(BaseUrl + "/api/WayBill/" + action, content).Result.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
