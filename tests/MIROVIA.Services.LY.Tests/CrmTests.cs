using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class CrmTests
    {
        private static JToken Data(string action, object body) => Post("/api/CRM/" + action, body)["data"];

        [Fact]
        public void APotentialIsKeptFollowedExaminedAndDeleted()
        {
            string name = "CRM" + Guid.NewGuid().ToString("N");
            JObject added = Post("/api/CRM/AddPotentialInfo", new { Token = Token(), CustomerName = name, Contacts = "Ana", Tel = "0123", Stage = "初访" });
            Assert.Equal(0, (int)added["code"]);
            Assert.Equal("该客户的商机已存在", (string)Post("/api/CRM/AddPotentialInfo", new { Token = Token(), CustomerName = name })["msg"]);
            long id = (long)Data("QueryPotentialInfo", new { Token = Token(), CustomerName = name }).Single()["Id"];

            Assert.Equal(0, (int)Post("/api/CRM/UpDatePotentialInfo", new { Token = Token(), Id = id, CustomerName = name, Contacts = "Bo", Stage = "报价" })["code"]);
            Assert.Equal(0, (int)Post("/api/CRM/ToExaminePotentialInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(1, (int)Post("/api/CRM/ToExaminePotentialInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(0, (int)Post("/api/CRM/AddPotentialDetails", new { Token = Token(), SrcId = id, Status = "已签约", FollowDate = "2026-01-02", Remarks = "signed" })["code"]);
            Assert.Equal(0, (int)Post("/api/CRM/UpdatePotentialInfoStatus", new { Token = Token(), Id = id, Status = "已成交" })["code"]);

            JToken detail = Data("QueryPotentialInfodetails", new { Token = Token(), Id = id });
            Assert.Equal(new object[] { "Bo", "报价", "已成交", 1L }, new object[] { (string)detail["Contacts"], (string)detail["Stage"], (string)detail["Status"], (long)detail["AuditStatus"] });
            JToken follow = detail["Details"].Single();
            Assert.Equal("signed", (string)follow["Remarks"]);

            Assert.Equal(0, (int)Post("/api/CRM/DeleteDateStatusInfo", new { Token = Token(), Id = (long)follow["Id"] })["code"]);
            Assert.Empty(Data("QueryPotentialInfodetails", new { Token = Token(), Id = id })["Details"]);
            Assert.Equal(0, (int)Post("/api/CRM/DeletePotentialInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Equal("商机不存在", (string)Post("/api/CRM/DeletePotentialInfo", new { Token = Token(), Id = id })["msg"]);
        }

        [Fact]
        public void AServiceIsKeptFollowedAndDeleted()
        {
            long customer = new Random().Next(1000000, 9000000);
            Assert.Equal(0, (int)Post("/api/CRM/AddServiceInfo", new { Token = Token(), CustomerId = customer, Title = "回访", Contents = "first" })["code"]);
            long id = (long)Data("QueryServiceInfo", new { Token = Token(), CustomerId = customer }).Single()["Id"];
            Assert.Equal(0, (int)Post("/api/CRM/UpDateServiceInfo", new { Token = Token(), Id = id, CustomerId = customer, Title = "回访", Contents = "second" })["code"]);
            Assert.Equal(0, (int)Post("/api/CRM/AddServiceDetails", new { Token = Token(), SrcId = id, Status = "已解决" })["code"]);

            JToken detail = Data("QueryServiceInfodetails", new { Token = Token(), Id = id });
            Assert.Equal("second", (string)detail["Contents"]);
            Assert.Equal("已解决", (string)detail["Status"]);
            Assert.Equal("已解决", (string)detail["Details"].Single()["Status"]);

            Assert.Equal(0, (int)Post("/api/CRM/DeleteServiceInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Empty(Data("QueryServiceInfo", new { Token = Token(), CustomerId = customer }));
            Assert.Empty(Sql("select 1 from T_CRM_DATESTATUS where SrcType='服务' and SrcId=@p0", id).Rows);
        }

        [Fact]
        public void ASalesmanSeesOnlyHisOwnAndAFollowUpNeedsItsSource()
        {
            string name = "CRM" + Guid.NewGuid().ToString("N");
            Post("/api/CRM/AddPotentialInfo", new { Token = Token(910001, "销售"), CustomerName = name + "A" });
            Post("/api/CRM/AddPotentialInfo", new { Token = Token(910002, "销售"), CustomerName = name + "B" });
            Assert.Equal(new[] { name + "A" }, Data("QueryPotentialInfo", new { Token = Token(910001, "销售"), CustomerName = name }).Select(p => (string)p["CustomerName"]));
            Assert.Equal(2, Data("QueryPotentialInfo", new { Token = Token(), CustomerName = name }).Count());

            Assert.Equal(1, (int)Post("/api/CRM/AddPotentialDetails", new { Token = Token(), SrcId = -1, Status = "跟进" })["code"]);
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, Send(System.Net.Http.HttpMethod.Post, "/api/CRM/AddServiceDetails", "{\"Token\":\"" + Token() + "\",\"SrcId\":1}").StatusCode);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/CRM/QueryServiceInfo", new { Token = "bad" })["msg"]);
        }
    }
}
