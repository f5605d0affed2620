using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Each test creates its own rows under fresh unique names and reads them back through the API,
    /// so tests can share one database and leave earlier runs' rows in place.
    /// </summary>
    public class BaseDataTests
    {
        /// <summary>
        /// Ten hex characters of a new GUID, prefixed per test, so names never match rows left by
        /// other runs.
        /// </summary>
        private static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Fails with the server's msg as the assertion text when code is not 0, so a failed call
        /// shows its reason instead of a bad cast on data.
        /// </summary>
        private static JArray Data(JObject answer)
        {
            Assert.True((int)answer["code"] == 0, (string)answer["msg"]);
            return (JArray)answer["data"];
        }

        [Fact]
        public void StocksAreAddedModifiedForbiddenAndQueried()
        {
            string name = "STOCK" + Unique();
            // The add answer carries no id, so the row is looked up again by its unique name.
            Assert.Equal(0, (int)Post("/api/BaseData/AddStock", new { Token = Token(), Name = name, Address = "Jalan 1", CompanyId = 7 })["code"]);
            JToken stock = Data(Post("/api/BaseData/QueryStock", new { Token = Token(), Name = name })).Single();
            Assert.Equal(7, (int)stock["CompanyId"]);

            Post("/api/BaseData/ModifyStock", new { Token = Token(), Id = (long)stock["Id"], Name = name, Address = "Jalan 2", CompanyId = 7 });
            // Ids is a comma-separated string even for one row, hence the string cast of the
            // numeric Id.
            Post("/api/BaseData/ForbiddenStock", new { Token = Token(), Ids = (string)stock["Id"], ForbidStatus = 1 });
            stock = Data(Post("/api/BaseData/QueryStock", new { Token = Token(), Name = name })).Single();
            Assert.Equal("Jalan 2", (string)stock["Address"]);
            Assert.Equal(1, (int)stock["ForbidStatus"]);
            // The same name under another company returns nothing, so the company filter applies
            // together with the name.
            Assert.Empty(Data(Post("/api/BaseData/QueryStock", new { Token = Token(), Name = name, CompanyId = 8 })));
        }

        [Fact]
        public void ChannelSuppliersAndChannelNumbers()
        {
            string name = "CS" + Unique();
            Assert.Equal(0, (int)Post("/api/BaseData/AddChannelSupplier", new { Token = Token(), Number = name, Name = name, SupplierName = "DHL" })["code"]);
            long id = (long)Data(Post("/api/BaseData/QueryChannelSupplier", new { Token = Token(), Name = name })).Single()["Id"];
            Post("/api/BaseData/ModifyChannelSupplier", new { Token = Token(), Id = id, Number = name, Name = name, SupplierName = "UPS" });
            Assert.Equal("UPS", (string)Data(Post("/api/BaseData/QueryChannelSupplier_Condition", new { Token = Token(), Keywords = name })).Single()["SupplierName"]);
            Assert.Equal("UPS", Sql("select FSUPPLIERNAME from T_BD_CHANNEL_SUPPLIER where FID=@p0", id).Rows[0][0]);
            Assert.Contains(Data(Post("/api/BaseData/QueryChannelSupplierNew", new { Token = Token() })), r => (long)r["Id"] == id);

            string no = "NO" + Unique();
            Assert.Equal(0, (int)Post("/api/BaseData/AddChannelNo", new { Token = Token(), ChannelSupplierId = id, Number = no })["code"]);
            // A second add of the same number fails with code 1.
            Assert.Equal(1, (int)Post("/api/BaseData/AddChannelNo", new { Token = Token(), ChannelSupplierId = id, Number = no })["code"]);
            // Import splits on both newline and comma and skips the number that already exists: 1
            // existing plus 2 new makes 3 rows, so 2 remain after the delete below.
            Assert.Equal(0, (int)Post("/api/BaseData/ImportChannelNo", new { Token = Token(), ChannelSupplierId = id, Numbers = no + "\n" + no + "A," + no + "B" })["code"]);
            // limit 2 caps this page at two of the three rows.
            JArray nos = Data(Post("/api/BaseData/QueryChannelNo", new { Token = Token(), ChannelSupplierId = id, page = 1, limit = 2 }));
            Assert.Equal(2, nos.Count);
            Assert.Equal(name, (string)nos[0]["ChannelSupplierName"]);
            Assert.Equal(0, (int)Post("/api/BaseData/DeleteChannelNo", new { Token = Token(), Id = (long)nos[0]["Id"] })["code"]);
            // count is the total across all pages, not the size of the page asked for.
            Assert.Equal(2, (int)Post("/api/BaseData/QueryChannelNo", new { Token = Token(), ChannelSupplierId = id, page = 1, limit = 10 })["count"]);

            Post("/api/BaseData/ForbiddenChannelSupplier", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            Assert.DoesNotContain(Data(Post("/api/BaseData/QueryChannelSupplierNew", new { Token = Token() })), r => (long)r["Id"] == id);
        }

        [Fact]
        public void MenusAreGivenToPostsAndReachUsersOfThatPost()
        {
            string name = "MENU" + Unique(), post = "POST" + Unique();
            Post("/api/BaseData/AddMenu", new { Token = Token(), Name = name, Url = "/a" });
            Post("/api/BaseData/AddMenu", new { Token = Token(), Name = name + "B", Url = "/b" });
            JArray menus = Data(Post("/api/BaseData/QueryMenu", new { Token = Token(), Name = name }));
            long a = (long)menus.Single(m => (string)m["Name"] == name)["Id"], b = (long)menus.Single(m => (string)m["Name"] == name + "B")["Id"];
            Post("/api/BaseData/ModifyMenu", new { Token = Token(), Id = a, Name = name, Url = "/a2", Seq = 5 });
            // Posts are inserted straight into T_BD_SUPPORTINFO under the type numbered 'GW';
            // returning FID yields the new post's id.
            long postId = Convert.ToInt64(Sql("insert into T_BD_SUPPORTINFO(FNAME,FSUPPORTINFOTYPEID) select @p0,FID from T_BD_SUPPORTINFOTYPE where FNUMBER='GW' returning FID", post).Rows[0][0]);

            Assert.Equal(0, (int)Post("/api/BaseData/SavePostMenu", new { Token = Token(), PostId = postId, MenuIds = a + "," + b })["code"]);
            Assert.Equal(2, Data(Post("/api/BaseData/QueryPostMenu", new { Token = Token(), Id = postId })).Count);
            long post2Id = Convert.ToInt64(Sql("insert into T_BD_SUPPORTINFO(FNAME,FSUPPORTINFOTYPEID) select @p0,FID from T_BD_SUPPORTINFOTYPE where FNUMBER='GW' returning FID", post + "B").Rows[0][0]);
            Post("/api/BaseData/SavePostMenu", new { Token = Token(), PostId = post2Id, MenuIds = b.ToString() });
            // postName carries two comma-separated posts, and the user menu is their union with b
            // counted once: a and b make 2.
            JArray mine = Data(Post("/api/BaseData/QueryUserMenu", new { Token = Token(postName: post + "B," + post) }));
            Assert.Equal(2, mine.Count);
            // The user sees the URL set by the modify call, not the one given at add.
            Assert.Equal("/a2", (string)mine.Single(m => (long)m["Id"] == a)["Url"]);
            Post("/api/BaseData/SaveShortcutMenu", new { Token = Token(), PostId = postId, MenuIds = b.ToString() });
            Assert.Equal(b, (long)Data(Post("/api/BaseData/QueryShortcutMenu", new { Token = Token(), Id = postId })).Single()["Id"]);

            // Deleting a menu also removes it from shortcut and post assignments, leaving the
            // first post with only a.
            Assert.Equal(0, (int)Post("/api/BaseData/DeleteMenu", new { Token = Token(), Id = b })["code"]);
            Assert.Empty(Data(Post("/api/BaseData/QueryShortcutMenu", new { Token = Token(), Id = postId })));
            Assert.Single(Data(Post("/api/BaseData/QueryUserMenu", new { Token = Token(postName: post) })));
        }

        [Fact]
        public void ShelvesAreAddedInBatchesAndLocationsStayUnique()
        {
            string area = "Z" + Unique();
            // StartNo 1 to EndNo 3 gives three locations, numbered to three digits after the area
            // and a dash: area-001 to area-003.
            Assert.Equal(0, (int)Post("/api/BaseData/BatchAddShelf", new { Token = Token(), AreaCode = area, StartNo = 1, EndNo = 3 })["code"]);
            // -002 already exists from the batch, so this add must be refused with the exact
            // duplicate message.
            JObject dup = Post("/api/BaseData/AddShelf", new { Token = Token(), AreaCode = area, Location = area + "-002" });
            Assert.Equal("添加货架号失败，位置号重复，请检查！", (string)dup["msg"]);
            Assert.Equal(0, (int)Post("/api/BaseData/AddShelf", new { Token = Token(), AreaCode = area, Location = area + "-009" })["code"]);

            JObject page = Post("/api/BaseData/QueryShelf", new { Token = Token(), AreaCode = area, page = 1, limit = 2 });
            // count is 4 (three from the batch plus -009) although the page holds only 2.
            Assert.Equal(4, (int)page["count"]);
            JArray shelves = Data(Post("/api/BaseData/QueryShelf", new { Token = Token(), AreaCode = area }));
            // Unpaged rows come back ordered by location, so -001 is first.
            Assert.Equal(area + "-001", (string)shelves[0]["Location"]);
            Post("/api/BaseData/ModifyShelf", new { Token = Token(), Id = (long)shelves[0]["Id"], AreaCode = area, Location = area + "-100" });
            Assert.Contains(area, Data(Post("/api/BaseData/QueryAreaCodeInShelf", new { Token = Token(), Keywords = area })).Select(x => (string)x));

            Post("/api/BaseData/DeleteShelf", new { Token = Token(), Ids = string.Join(",", shelves.Select(s => (string)s["Id"])) });
            Assert.Empty(Data(Post("/api/BaseData/QueryShelf", new { Token = Token(), AreaCode = area })));
        }

        [Fact]
        public void CompaniesTheirProfilesAndTheLoginUsersCompaniesAndCountries()
        {
            string name = "CO" + Unique();
            Assert.Equal(0, (int)Post("/api/BaseData/AddCompany", new { Token = Token(), Name = name, ShortName = "S" + name, CompanyType = "分公司" })["code"]);
            // Adding a company with a name already in use fails with code 1.
            Assert.Equal(1, (int)Post("/api/BaseData/AddCompany", new { Token = Token(), Name = name })["code"]);
            long id = (long)Data(Post("/api/BaseData/QueryCompany", new { Token = Token(), FormNO = "All", Name = name })).Single()["Id"];
            Post("/api/BaseData/ModifyCompany", new { Token = Token(), Id = id, Name = name, ShortName = "T" + name, CompanyType = "分公司" });
            Post("/api/BaseData/CreateOrUpdateCompanyExtend", new { Token = Token(), CompanyId = id, Introduction = "one" });
            // A second call updates the existing profile instead of adding another, so the query
            // sees "two".
            Post("/api/BaseData/CreateOrUpdateCompanyExtend", new { Token = Token(), CompanyId = id, Introduction = "two" });
            JObject extend = Post("/api/BaseData/QueryCompanyExtend", new { Token = Token(), CompanyId = id });
            Assert.Equal("two", (string)extend["data"]["Introduction"]);
            Assert.Equal(name, (string)extend["data"]["CompanyName"]);

            // A token for the new company lists only that company, carrying the modified short
            // name.
            Assert.Equal("T" + name, (string)Data(Post("/api/BaseData/QueryCompanyByLoginUser", new { Token = Token(company: id) })).Single()["ShortName"]);
            Assert.Equal(id, (long)Data(Post("/api/BaseData/QueryCompany", new { Token = Token(company: id) })).Single()["Id"]);
            Post("/api/BaseData/ForbiddenCompany", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            // A forbidden company drops out of the login user's company list.
            Assert.Empty(Data(Post("/api/BaseData/QueryCompanyByLoginUser", new { Token = Token(company: id) })));

            string country = "CT" + Unique();
            Sql("insert into T_BD_SUPPORTINFO(FNAME,FNUMBER,FSUPPORTINFOTYPEID) select @p0,@p0,FID from T_BD_SUPPORTINFOTYPE where FNUMBER='ZCGJ'", country);
            Assert.Contains(Data(Post("/api/BaseData/QueryCountryByLoginUser", new { Token = Token() })), c => (string)c["Name"] == country);
            // GetCountry is called without a token, with the type name escaped into the query
            // string.
            JToken row = Data(Post("/api/BaseData/GetCountry?type=" + Uri.EscapeDataString("国家"), new { })).Single(c => (string)c["Name"] == country);
            Assert.Equal("ZCGJ", (string)row["SupporInfoTypeNumber"]);
        }

        [Fact]
        public void CapacityFollowsTheMarksInAnAreaAndRecommendsTheCustomersAreaFirst()
        {
            string area = "CAP" + Unique(), other = "CAP" + Unique(), customer = Unique();
            // Two marks are placed in the area before its capacity is set, so capacity 3 leaves 3
            // - 2 = 1.
            Post("/api/MarkArea/BatchAddMarkArea", new { Token = Token(), ShippingMark = "M1" + area + ",M2" + area, AreaCode = area });
            Assert.Equal(0, (int)Post("/api/BaseData/AddWarehouseCapacity", new { Token = Token(), AreaCode = area, CustomerId = customer, Capacity = 3 })["code"]);
            // A second, roomy area gives the recommendation another candidate.
            Post("/api/BaseData/AddWarehouseCapacity", new { Token = Token(), AreaCode = other, Capacity = 100 });
            JToken cap = Data(Post("/api/BaseData/QueryWarehouseCapacity", new { Token = Token(), AreaCode = area })).Single();
            Assert.Equal(1, (int)cap["RemainCapacity"]);

            Post("/api/MarkArea/AddMarkArea", new { Token = Token(), ShippingMark = "M3" + area, AreaCode = area });
            // A third mark fills the area; the refresh recounts the marks, giving 3 used of 3.
            Assert.Equal(3, (int)Data(Post("/api/BaseData/RefreshWarehouseCapacity", new { Token = Token(), AreaCode = area })).Single()["UsedCapacity"]);
            // A full area is not recommended, even to the customer it is set for.
            Assert.DoesNotContain(Data(Post("/api/BaseData/QueryRecommendWarehouseCapacity", new { Token = Token(), Number = customer })), r => (string)r["AreaCode"] == area);
            Post("/api/BaseData/ModifyWarehouseCapacity", new { Token = Token(), Id = (long)cap["Id"], AreaCode = area, CustomerId = customer, Capacity = 5 });
            // Raising capacity to 5 leaves 2 free, and the customer's own area is then recommended
            // first.
            Assert.Equal(area, (string)Data(Post("/api/BaseData/QueryRecommendWarehouseCapacity", new { Token = Token(), Number = customer }))[0]["AreaCode"]);

            // The allocation is found through a mark in the area and carries the area's capacity
            // after the modify.
            JToken allocation = Data(Post("/api/BaseData/QueryAllocation", new { Token = Token(), Keywords = "M3" + area })).Single();
            Assert.Equal(area, (string)allocation["AreaCode"]);
            Assert.Equal(5, (int)allocation["Capacity"]);
            Post("/api/BaseData/DeleteWarehouseCapacity", new { Token = Token(), Id = (long)cap["Id"] });
            Assert.Empty(Data(Post("/api/BaseData/QueryWarehouseCapacity", new { Token = Token(), AreaCode = area })));
        }

        [Fact]
        public void DeletePartitionTestAndAliyunToken()
        {
            long id = Convert.ToInt64(Sql("insert into T_BD_SUPPORTINFO(FNAME) values('P') returning FID").Rows[0][0]);
            Sql("insert into T_BD_ZONEINFO(FZONEID,FPOSTCODE) values(@p0,'10000')", id);
            // Sent as raw JSON so the lowercase "ids" key goes out exactly as written.
            Send(HttpMethod.Post, "/api/BaseData/DeletePartition", "{\"Token\":\"" + Token() + "\",\"ids\":\"" + id + "\"}");
            // count(*) comes back as long, hence 0L; the partition's zone rows go together with
            // its support-info row.
            Assert.Equal(0L, Sql("select count(*) from T_BD_ZONEINFO where FZONEID=@p0", id).Rows[0][0]);
            Assert.Equal(0L, Sql("select count(*) from T_BD_SUPPORTINFO where FID=@p0", id).Rows[0][0]);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/api/BaseData/Test", null).StatusCode);

            JToken credentials = Post("/api/BaseData/GetAliyunToken", new { Token = Token() })["data"];
            // The credentials must be temporary ones whose key id starts with "STS." and which
            // stay valid more than 50 minutes, compared in UTC.
            Assert.StartsWith("STS.", (string)credentials["AccessKeyId"]);
            Assert.True(DateTime.Parse((string)credentials["Expiration"]).ToUniversalTime() > DateTime.UtcNow.AddMinutes(50));
        }

        /// <summary>
        /// Every listed controller must refuse a bad token with the same identity message.
        /// </summary>
        [Theory]
        [InlineData("/api/BaseData/QueryStock")]
        [InlineData("/api/BaseData/AddMenu")]
        [InlineData("/api/BaseData/GetAliyunToken")]
        [InlineData("/api/Warehouse/QueryWarehouse")]
        [InlineData("/api/MarkArea/QueryMarkArea")]
        [InlineData("/api/DeliverySpending/QueryDeliverySpendingInfoList")]
        [InlineData("/api/VehicleUsage/AddVehicleUsage")]
        [InlineData("/api/Notice/QueryAllNotice")]
        public void ABadTokenIsRefused(string path)
        {
            Assert.Equal("身份识别错误，请重新登录！", (string)Post(path, new { Token = "bad" })["msg"]);
        }
    }
}
