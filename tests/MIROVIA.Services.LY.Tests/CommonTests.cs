using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Each test creates its own rows under unique numbers, so runs share one database without
    /// clashing.
    /// </summary>
    public class CommonTests
    {
        private static string Unique() { return Guid.NewGuid().ToString("N").Substring(0, 12); }

        /// <summary>
        /// Asserts code 0 with the action name and msg as failure text, then returns data as an
        /// array.
        /// </summary>
        private static JArray Data(string action, object body)
        {
            JObject result = Post("/api/Common/" + action, body);
            Assert.True((int)result["code"] == 0, action + ": " + result["msg"]);
            return (JArray)result["data"];
        }

        private static void Ok(string action, object body)
        {
            JObject result = Post("/api/Common/" + action, body);
            Assert.True((int)result["code"] == 0, action + ": " + result["msg"]);
        }

        /// <summary>
        /// A quotation scheme is a support-info row; add returns no id, so it is read back by
        /// number.
        /// </summary>
        private static long NewScheme(string name)
        {
            Ok("AddSupportInfo", new { Token = Token(), Number = name, Name = name });
            return (long)Data("QuerySupportInfo", new { Token = Token(), Number = name }).Single()["Id"];
        }

        private static long NewChannel(string name)
        {
            Ok("AddShippingChannel", new { Token = Token(), Number = name, Name = name, CompanyId = 1 });
            return (long)Data("QueryShippingChannel", new { Token = Token(), Number = name }).Single()["Id"];
        }

        [Fact]
        public void SupportInfoTypesAndEntries()
        {
            string no = Unique();
            Ok("AddSupportInfoType", new { Token = Token(), Number = no, Name = "类型" + no });
            long typeId = (long)Data("QuerySupportInfoType", new { Token = Token(), Number = no }).Single()["Id"];
            Ok("ModifySupportInfoType", new { Token = Token(), Id = typeId, Number = no, Name = "改" + no });
            Assert.Equal("改" + no, (string)Data("QuerySupportInfoType", new { Token = Token(), Id = typeId }).Single()["Name"]);

            // on conflict do nothing keeps the fixed staff insert repeatable across runs.
            Sql("insert into T_BD_STAFF(FID,FNAME) values(910001,'张三') on conflict do nothing");
            // Token(910001) makes that staff the creator, so CreaterName resolves to their name
            // below.
            Ok("AddSupportInfo", new { Token = Token(910001), Number = "A" + no, Name = "甲" + no, SupportInfoTypeId = typeId, Seq = 2 });
            Ok("AddSupportInfo", new { Token = Token(), Number = "B" + no, Name = "乙" + no, SupportInfoTypeId = typeId, Seq = 1 });
            JArray infos = Data("QuerySupportInfo", new { Token = Token(), SupportInfoTypeId = typeId });
            // Entries are ordered by Seq, not by insertion: B (Seq 1) before A (Seq 2).
            Assert.Equal(new[] { "B" + no, "A" + no }, infos.Select(i => (string)i["Number"]));
            Assert.Equal("改" + no, (string)infos[1]["SupportInfoTypeName"]);
            Assert.Equal("张三", (string)infos[1]["CreaterName"]);

            long id = (long)infos[1]["Id"];
            Ok("ModifySupportInfo", new { Token = Token(), Id = id, Number = "A" + no, Name = "丙" + no, Seq = 2 });
            // A number holding a quote is sent beside a real one; only the real match comes back
            // and the quote must not break the query.
            JArray batch = Data("BatchQuerySupportInfo", new { Token = Token(), NOCollection = new[] { "A" + no, "x'" } });
            Assert.Equal("丙" + no, (string)batch.Single()["Name"]);

            Ok("ForbiddenSupportInfo", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            // MethodTypeName "UnForbid" lists enabled entries only; without it forbidden ones are
            // listed too, hence 2 below.
            Assert.Equal(new[] { "B" + no }, Data("QuerySupportInfo", new { Token = Token(), SupportInfoTypeId = typeId, MethodTypeName = "UnForbid" }).Select(i => (string)i["Number"]));
            Assert.Equal(2, Data("QuerySupportInfo", new { Token = Token(), SupportInfoTypeId = typeId }).Count);

            Ok("ForbiddenSupportType", new { Token = Token(), Ids = typeId.ToString(), ForbidStatus = 1 });
            Assert.Empty(Data("QuerySupportInfoType", new { Token = Token(), Id = typeId, ForbidStatus = 0 }));
            // Id 0 matches no type, and the call fails with this message.
            Assert.Equal("禁用/反禁用失败，请联系管理员！", (string)Post("/api/Common/ForbiddenSupportType", new { Token = Token(), Ids = "0", ForbidStatus = 1 })["msg"]);
        }

        [Fact]
        public void SalesUsersQuotationSchemesAreTheirOwn()
        {
            string no = Unique();
            // Staff 910002 holds two posts, one of them 销售.
            Sql("insert into T_BD_STAFF(FID,FNAME) values(910002,'李四') on conflict do nothing;insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNAME) values(910002,'客服'),(910002,'销售')");
            Ok("AddSupportInfo", new { Token = Token(910002, "销售"), Number = no, Name = no });
            Ok("AddSupportInfo", new { Token = Token(), Number = no, Name = no });
            // FormNO "BJFACX" limits a sales user to schemes they created: one of the two with
            // this number. Without it both are returned.
            Assert.Single(Data("QuerySupportInfo", new { Token = Token(910002, "销售"), Number = no, FormNO = "BJFACX" }));
            Assert.Equal(2, Data("QuerySupportInfo", new { Token = Token(910002, "销售"), Number = no }).Count);
        }

        [Fact]
        public void CurrenciesAndRates()
        {
            string no = Unique();
            Ok("AddCurrency", new { Token = Token(), Number = no, Name = "币" + no });
            Ok("AddCurrency", new { Token = Token(), Number = "N" + no, Name = "无汇率" + no });
            long id = (long)Data("QueryCurrency", new { Token = Token(), Number = no }).Single()["Id"];
            Ok("ModifyCurrency", new { Token = Token(), Id = id, Number = no, Name = "新币" + no });

            // A date range is "yyyy-MM-dd - yyyy-MM-dd", with spaces around the dash.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // This rate runs from 30 days ago to yesterday; the next covers today only, so 7.2 is
            // in force.
            Ok("AddRate", new { Token = Token(), CurrencyId = id, Rate = 7.1m, BegEndDate = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd") + " - " + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") });
            Ok("AddRate", new { Token = Token(), CurrencyId = id, Rate = 7.2m, BegEndDate = today + " - " + today });
            JArray rates = Data("QueryRate", new { Token = Token(), CurrencyId = id });
            // Both ranges are listed, today's first, so rates[0] is the 7.2 rate.
            Assert.Equal(2, rates.Count);
            Assert.Equal("新币" + no, (string)rates[0]["CurrencyName"]);
            long rateId = (long)rates[0]["Id"];
            // Only the rate in force today is returned.
            Assert.Equal(7.2m, (decimal)Data("QueryCurrencyExchangeRate", new { Token = Token(), Id = id }).Single()["Rate"]);

            Ok("ModifyRate", new { Token = Token(), Id = rateId, CurrencyId = id, Rate = 7.3m, BegEndDate = today + " - " + today });
            JArray all = Data("QueryALLCurrencyExchangeRate", new { Token = Token() });
            Assert.Equal(7.3m, (decimal)all.Single(c => (long)c["Id"] == id)["Rate"]);
            // A currency without any rate is still listed, with a null Rate.
            Assert.Equal(JTokenType.Null, all.Single(c => (string)c["Number"] == "N" + no)["Rate"].Type);

            Ok("ForbiddenRate", new { Token = Token(), Ids = rateId.ToString(), ForbidStatus = 1 });
            // With today's rate forbidden no rate is in force, so Rate comes back null.
            Assert.Equal(JTokenType.Null, Data("QueryCurrencyExchangeRate", new { Token = Token(), Number = no }).Single()["Rate"].Type);
            Ok("ForbiddenCurrency", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            Assert.DoesNotContain(Data("QueryALLCurrencyExchangeRate", new { Token = Token() }), c => (long)c["Id"] == id);
        }

        [Fact]
        public void ShippingChannels()
        {
            string no = Unique();
            Ok("AddShippingChannel", new
            {
                Token = Token(), Number = no, Name = "渠道" + no, TransportType = "海运", CompanyId = 1, Seq = 1,
                Entry = new[] { new { SupplierId = 11, SupplierName = "甲供应商", IsDefault = 0 }, new { SupplierId = 12, SupplierName = "乙供应商", IsDefault = 1 } }
            });
            // This token's user adds a channel with the same number under CompanyId 2; the default
            // token must not see it.
            Ok("AddShippingChannel", new { Token = Token(910013, "管理员", 2), Number = no, Name = "他司渠道" + no, CompanyId = 2 });
            // Single shows the number query returns only the channel of the caller's company.
            long id = (long)Data("QueryShippingChannel", new { Token = Token(), Number = no }).Single()["Id"];

            JObject detail = (JObject)Post("/api/Common/QueryShippingChannelDetail", new { Token = Token(), Id = id })["data"];
            Assert.Equal(new[] { "甲供应商", "乙供应商" }, detail["Entry"].Select(e => (string)e["SupplierName"]));
            // The default supplier is the entry sent with IsDefault 1.
            Assert.Equal("乙供应商", (string)Data("QueryDeFaultChannelSupplier", new { Token = Token(), ChannelId = id }).Single()["SupplierName"]);

            // Modify replaces the entries as a whole, so only 丙供应商 remains.
            Ok("ModifyShippingChannel", new { Token = Token(), Id = id, Number = no, Name = "改" + no, CompanyId = 1, Entry = new[] { new { SupplierId = 13, SupplierName = "丙供应商", IsDefault = 1 } } });
            Assert.Equal("丙供应商", (string)Data("QueryAllShippingChannelDetail", new { Token = Token(), Id = id }).Single()["SupplierName"]);
            JArray all = Data("QueryAllShippingChannel", new { Token = Token() });
            Assert.Equal("改" + no, (string)all.Single(c => (long)c["ChannelId"] == id)["ChannelName"]);
            Assert.DoesNotContain(all, c => (string)c["ChannelName"] == "他司渠道" + no);
            // The channel's new name is also written to T_BD_SHIPPINGCHANNELENTRY under the same
            // id.
            Assert.Equal("改" + no, Sql("select FNAME from T_BD_SHIPPINGCHANNELENTRY where FID=@p0", id).Rows[0][0]);

            Ok("ForbiddenShippingChannel", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            Assert.DoesNotContain(Data("QueryAllShippingChannel", new { Token = Token() }), c => (long)c["ChannelId"] == id);
            Assert.Empty(Data("QueryAllShippingChannelDetail", new { Token = Token() }).Where(e => (long)e["ChannelId"] == id));
        }

        [Fact]
        public void SalePriceLists()
        {
            string no = Unique();
            long scheme = NewScheme(no), channel = NewChannel(no);
            JObject added = Post("/api/Common/AddMarinePriceList", new { Token = Token(), SchemeId = scheme, ChannelId = channel, GoodsType = "普货", Price = 100m });
            // The add answer carries the new line's id in data.
            long id = (long)added["data"];
            // Import finds the channel by name, not by id.
            Ok("ImportMarinePriceList", new { Token = Token(), SchemeId = scheme, Data = new[] { new { ChannelName = no, GoodsType = "敏感货", Price = 150m } } });
            JArray lines = Data("QueryMarinePriceList", new { Token = Token(), SchemeId = scheme });
            Assert.Equal(new[] { "普货", "敏感货" }, lines.Select(l => (string)l["GoodsType"]));
            Assert.Equal(no, (string)lines[1]["ChannelName"]);

            Ok("ModifyMarinePriceList", new { Token = Token(), Id = id, SchemeId = scheme, ChannelId = channel, GoodsType = "普货", Price = 120m });
            Assert.Equal(120m, (decimal)Post("/api/Common/QueryMarinePriceListDetail", new { Token = Token(), Id = id })["data"]["Price"]);
            Ok("ForbiddenMarinePriceList", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            // A forbidden line is excluded by ForbidStatus 0 but still exists until deleted.
            Assert.Single(Data("QueryMarinePriceList", new { Token = Token(), SchemeId = scheme, ForbidStatus = 0 }));
            Ok("DelMarinePriceList", new { Token = Token(), Id = id });
            Assert.Single(Data("QueryMarinePriceList", new { Token = Token(), SchemeId = scheme }));

            // Weight bands 0-21 and 21-100; the modify narrows the first to 0-20.
            long air = (long)Post("/api/Common/AddAirPriceList", new { Token = Token(), SchemeId = scheme, ChannelId = channel, StartWeight = 0m, EndWeight = 21m, Price = 30m })["data"];
            Ok("ImportAirPriceList", new { Token = Token(), SchemeId = scheme, Data = new[] { new { ChannelId = channel, StartWeight = 21m, EndWeight = 100m, Price = 25m } } });
            Ok("ModifyAirPriceList", new { Token = Token(), Id = air, SchemeId = scheme, ChannelId = channel, StartWeight = 0m, EndWeight = 20m, Price = 32m });
            Assert.Equal(20m, (decimal)Post("/api/Common/QueryAirPriceListDetail", new { Token = Token(), Id = air })["data"]["EndWeight"]);
            Assert.Equal(new[] { 32m, 25m }, Data("QueryAirPriceList", new { Token = Token(), SchemeId = scheme }).Select(l => (decimal)l["Price"]));
            Ok("ForbiddenAirPriceList", new { Token = Token(), Ids = air.ToString(), ForbidStatus = 1 });
            Ok("DelAirPriceList", new { Token = Token(), Id = air });
            Assert.Single(Data("QueryAirPriceList", new { Token = Token(), SchemeId = scheme }));
        }

        [Fact]
        public void PriceListImportIsAllOrNothingAndSalesSeeTheirOwn()
        {
            string no = Unique();
            long scheme = NewScheme(no);
            NewChannel(no);
            // A missing channel on row 2 rejects the whole import, so row 1 is not saved either.
            JObject result = Post("/api/Common/ImportMarinePriceList", new { Token = Token(), SchemeId = scheme, Data = new[] { new { ChannelName = no, Price = 1m }, new { ChannelName = "无此渠道" + no, Price = 2m } } });
            Assert.Equal(1, (int)result["code"]);
            Assert.Contains("第2行渠道", (string)result["msg"]);
            Assert.Empty(Data("QueryMarinePriceList", new { Token = Token(), SchemeId = scheme }));

            Sql("insert into T_BD_STAFF(FID,FNAME) values(910003,'王五') on conflict do nothing;insert into T_BD_STAFF_POST(FSTAFFID,FPOSTNAME) values(910003,'销售')");
            // Lines are tagged with a SalerId; a sales user sees only their own, the default token
            // sees both.
            Post("/api/Common/AddAirPriceList", new { Token = Token(), SchemeId = scheme, SalerId = 910003, Price = 1m });
            Post("/api/Common/AddAirPriceList", new { Token = Token(), SchemeId = scheme, SalerId = 1, Price = 2m });
            Assert.Single(Data("QueryAirPriceList", new { Token = Token(910003, "销售"), SchemeId = scheme }));
            Assert.Equal(2, Data("QueryAirPriceList", new { Token = Token(), SchemeId = scheme, page = 1, limit = 10 }).Count);
        }

        [Fact]
        public void CostPriceLists()
        {
            string no = Unique();
            long channel = NewChannel(no);
            Ok("AddMarineShippingPriceList", new { Token = Token(), ChannelId = channel, SupplierName = no, Price = 80m, CompanyId = 1 });
            // Cost prices are kept per company; the default token sees only company 1's line.
            Ok("AddMarineShippingPriceList", new { Token = Token(), ChannelId = channel, SupplierName = no, Price = 90m, CompanyId = 2 });
            JToken mine = Data("QueryMarineShippingPriceList", new { Token = Token(), ChannelId = channel }).Single();
            Assert.Equal(no, (string)mine["ChannelName"]);
            long id = (long)mine["Id"];
            Ok("ModifyMarineShippingPriceList", new { Token = Token(), Id = id, ChannelId = channel, Price = 85m, CompanyId = 1 });
            Assert.Equal(85m, (decimal)Post("/api/Common/QueryMarineShippingPriceListDetail", new { Token = Token(), Id = id })["data"]["Price"]);
            Ok("ForbiddenMarineShippingPriceList", new { Token = Token(), Ids = id.ToString(), ForbidStatus = 1 });
            Assert.Empty(Data("QueryMarineShippingPriceList", new { Token = Token(), ChannelId = channel, ForbidStatus = 0 }));

            Ok("AddAirShippingPriceList", new { Token = Token(), ChannelId = channel, StartWeight = 0m, EndWeight = 45m, Price = 20m, CompanyId = 1 });
            long air = (long)Data("QueryAirShippingPriceList", new { Token = Token(), ChannelId = channel }).Single()["Id"];
            Ok("ModifyAirShippingPriceList", new { Token = Token(), Id = air, ChannelId = channel, StartWeight = 0m, EndWeight = 45m, Price = 18m, CompanyId = 1 });
            Assert.Equal(18m, (decimal)Post("/api/Common/QueryAirShippingPriceListDetail", new { Token = Token(), Id = air })["data"]["Price"]);
            Ok("ForbiddenAirShippingPriceList", new { Token = Token(), Ids = air.ToString(), ForbidStatus = 1 });
            Assert.Empty(Data("QueryAirShippingPriceList", new { Token = Token(), ChannelId = channel, ForbidStatus = 0 }));
            // The other company's token sees only its own 90 line.
            Assert.Equal(new[] { 90m }, Data("QueryMarineShippingPriceList", new { Token = Token(910013, "管理员", 2), ChannelId = channel }).Select(l => (decimal)l["Price"]));
        }

        [Fact]
        public void QuotationSchemes()
        {
            string no = Unique();
            long scheme = NewScheme(no), channel = NewChannel(no);
            // The air line runs ten more days and the marine line ended yesterday; both are
            // listed, marine first.
            Post("/api/Common/AddAirPriceList", new { Token = Token(), SchemeId = scheme, ChannelId = channel, Price = 30m, EndDate = DateTime.Today.AddDays(10).ToString("yyyy-MM-dd") });
            Post("/api/Common/AddMarinePriceList", new { Token = Token(), SchemeId = scheme, ChannelId = channel, Price = 100m, EndDate = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") });
            Assert.Equal(new[] { "海运", "空运" }, Data("QuerySchemePriceList", new { Token = Token(), SchemeId = scheme }).Select(l => (string)l["TransportType"]));

            // A plain copy takes every line; the copy with validity takes only enabled, unexpired
            // ones: 1. Both copies carry the (复制) suffix, giving 2 copies holding 2 and 1 lines.
            Ok("CopyQuotationScheme", new { Token = Token(), Id = scheme });
            JObject valid = Post("/api/Common/CopyQuotationSchemeWithValidity", new { Token = Token(), Id = scheme });
            Assert.False((bool)valid["data"]["RequiresConfirmation"]);
            Assert.Equal(1, (int)valid["data"]["CopiedCount"]);
            JArray copies = Data("QuerySupportInfo", new { Token = Token(), Name = no + "(复制)" });
            Assert.Equal(2, copies.Count);
            Assert.Equal(new[] { 2, 1 }, copies.Select(c => Data("QuerySchemePriceList", new { Token = Token(), SchemeId = (long)c["Id"] }).Count).OrderByDescending(n => n));

            long expired = NewScheme("E" + no);
            Post("/api/Common/AddMarinePriceList", new { Token = Token(), SchemeId = expired, Price = 1m, EndDate = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") });
            JObject refused = Post("/api/Common/CopyQuotationSchemeWithValidity", new { Token = Token(), Id = expired });
            // With no valid line left nothing is copied and RequiresConfirmation is true.
            Assert.True((bool)refused["data"]["RequiresConfirmation"]);
            Assert.Equal("该报价方案的价目均已禁用或过期，未复制", (string)refused["msg"]);
            Assert.Contains("报价方案不存在", (string)Post("/api/Common/CopyQuotationScheme", new { Token = Token(), Id = 0 })["msg"]);

            Ok("ForbiddenQuotationScheme", new { Token = Token(), Ids = scheme.ToString(), ForbidStatus = 1 });
            Assert.Equal(1, (int)Data("QuerySupportInfo", new { Token = Token(), Id = scheme }).Single()["ForbidStatus"]);
            // Deleting a scheme also removes its price lines.
            Ok("DelQuotationScheme", new { Token = Token(), Id = scheme });
            Assert.Empty(Data("QuerySchemePriceList", new { Token = Token(), SchemeId = scheme }));
            Assert.Empty(Data("QuerySupportInfo", new { Token = Token(), Id = scheme }));
            Ok("DelReturnScheme", new { Token = Token(), Id = expired });
            Assert.Empty(Data("QuerySupportInfo", new { Token = Token(), Id = expired }));
        }

        [Fact]
        public void PeersInfo()
        {
            string no = Unique();
            Ok("AddPeersInfo", new { Token = Token(), Name = no, Contacts = "赵", Phone = "123", Address = "吉隆坡" });
            long id = (long)Data("QueryPeersInfo", new { Token = Token(), Name = no }).Single()["Id"];
            Ok("ModifyPeersInfo", new { Token = Token(), Id = id, Name = no, Address = "新山" });
            Assert.Equal("新山", (string)Data("QueryPeersInfo", new { Token = Token(), Id = id }).Single()["Address"]);
            Ok("DeletePeersInfo", new { Token = Token(), IdCollection = new[] { id.ToString() } });
            Assert.Empty(Data("QueryPeersInfo", new { Token = Token(), Id = id }));
        }

        [Fact]
        public void OperationLog()
        {
            // A random bill id far above the fixed staff ids, so log rows from other runs do not
            // match.
            long bill = new Random().Next(100000000, int.MaxValue);
            Sql("insert into T_BD_STAFF(FID,FNAME) values(910004,'日志员') on conflict do nothing");
            // Two entries an hour apart; page 1 with limit 1 returns the newer one.
            Sql("insert into T_BD_OPERATIONLOG(UserId,BillId,TableName,OperateDate,OperateType,Contents,JsonData) values(910004,@p0,'T_SAL_WAYBILL',now()-interval '1 hour','新增','第一','{\"a\":1}'),(910004,@p0,'T_SAL_WAYBILL',now(),'修改','第二','{\"a\":2}')", bill);
            JArray log = Data("QueryOperateLog", new { Token = Token(), BillId = bill, TableName = "T_SAL_WAYBILL", page = 1, limit = 1 });
            Assert.Equal("修改", (string)log.Single()["OperateType"]);
            Assert.Equal("日志员", (string)log.Single()["UserName"]);
            // count is the total of both entries, not the page size.
            Assert.Equal(2, (int)Post("/api/Common/QueryOperateLog_D", new { Token = Token(), BillId = bill, page = 1, limit = 1 })["count"]);
            long id = (long)Data("QueryOperateLog_D", new { Token = Token(), BillId = bill, OperateType = "新增" }).Single()["Id"];
            Assert.Equal("{\"a\":1}", (string)Data("QueryOperateLogJsonData", new { Token = Token(), Id = id }).Single()["JsonData"]);
        }

        [Fact]
        public void TableLockIsRefusedToASecondUserWhileHeld()
        {
            long bill = new Random().Next(100000000, int.MaxValue);
            // WAYBILL is stored as T_SAL_WAYBILL; locking again by the same user succeeds.
            Ok("WriteTableLock", new { Token = Token(910011), TableName = "WAYBILL", BillId = bill });
            Assert.Equal("T_SAL_WAYBILL", (string)Sql("select TableName from T_BD_TABLELOCK where BillId=@p0", bill).Rows[0][0]);
            Ok("WriteTableLock", new { Token = Token(910011), TableName = "WAYBILL", BillId = bill });
            // Another user is refused with code 1 and a message naming the holder, and may not
            // release it either.
            JObject refused = Post("/api/Common/WriteTableLock", new { Token = Token(910012), TableName = "WAYBILL", BillId = bill });
            Assert.Equal(1, (int)refused["code"]);
            Assert.StartsWith("锁定失败：该单据已被用户910011于", (string)refused["msg"]);
            Assert.Equal(1, (int)Post("/api/Common/DeleteTableLock", new { Token = Token(910012), TableName = "WAYBILL", BillId = bill })["code"]);
            Ok("DeleteTableLock", new { Token = Token(910011), TableName = "WAYBILL", BillId = bill });
            // Once the holder releases the lock, the other user can take it.
            Ok("WriteTableLock", new { Token = Token(910012), TableName = "WAYBILL", BillId = bill });
        }

        [Fact]
        public void FailedActionIsWrittenToTheErrorLog()
        {
            long currency = new Random().Next(100000000, int.MaxValue);
            // The call fails for a currency id with no currency, and is logged under the action
            // name and that id with FISSUCCESS 0.
            JObject result = Post("/api/Common/AddRate", new { Token = Token(), CurrencyId = currency, Rate = 1m, BegEndDate = "2024-01-01" });
            Assert.StartsWith("新增汇率：", (string)result["msg"]);
            Assert.Equal(1L, Sql("select count(*) from T_BD_ERRORLOG where FSOURCETYPE='AddRate' and FSOURCENO=@p0 and FISSUCCESS=0", currency.ToString()).Rows[0][0]);
        }

        [Fact]
        public void BadTokenIsRefused()
        {
            // Each action refuses the token with code 1 and the identity message.
            foreach (string action in new[] { "AddSupportInfoType", "QuerySupportInfo", "QueryCurrency", "QueryShippingChannel", "QueryMarinePriceList", "CopyQuotationScheme", "QueryPeersInfo", "QueryOperateLog", "WriteTableLock" })
            {
                JObject result = Post("/api/Common/" + action, new { Token = "nonsense" });
                Assert.Equal(1, (int)result["code"]);
                Assert.Equal("身份识别错误，请重新登录！", (string)result["msg"]);
            }
        }
    }
}
