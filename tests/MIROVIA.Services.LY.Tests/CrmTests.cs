/*
 * Integration tests for the CRM and 1688 purchasing endpoints. The CRM tests take potentials and
 * services through add, update, examine, follow-up and delete, and check filtering by role. The
 * purchasing tests put customers, orders, cart rows and write-off records straight into the
 * database, then check what the endpoints read, refund or refuse. The last test recomputes each
 * generated 1688 URL's signature with HMAC-SHA1 to confirm how it was built, and all calls go
 * through the shared Post, Send, Sql and Token helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class CrmTests
    {
        /// <summary>
        /// Posts to a CRM action and returns only the data member of the answer.
        /// </summary>
        private static JToken Data(string action, object body) => Post("/api/CRM/" + action, body)["data"];

        [Fact]
        public void APotentialIsKeptFollowedExaminedAndDeleted()
        {
            string name = "CRM" + Guid.NewGuid().ToString("N");
            JObject added = Post("/api/CRM/AddPotentialInfo", new { Token = Token(), CustomerName = name, Contacts = "Ana", Tel = "0123", Stage = "初访" });
            Assert.Equal(0, (int)added["code"]);
            // A second potential with the same customer name is refused.
            Assert.Equal("该客户的商机已存在", (string)Post("/api/CRM/AddPotentialInfo", new { Token = Token(), CustomerName = name })["msg"]);
            long id = (long)Data("QueryPotentialInfo", new { Token = Token(), CustomerName = name }).Single()["Id"];

            Assert.Equal(0, (int)Post("/api/CRM/UpDatePotentialInfo", new { Token = Token(), Id = id, CustomerName = name, Contacts = "Bo", Stage = "报价" })["code"]);
            // Examining a potential succeeds once; examining the same potential again returns code
            // 1.
            Assert.Equal(0, (int)Post("/api/CRM/ToExaminePotentialInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(1, (int)Post("/api/CRM/ToExaminePotentialInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Equal(0, (int)Post("/api/CRM/AddPotentialDetails", new { Token = Token(), SrcId = id, Status = "已签约", FollowDate = "2026-01-02", Remarks = "signed" })["code"]);
            Assert.Equal(0, (int)Post("/api/CRM/UpdatePotentialInfoStatus", new { Token = Token(), Id = id, Status = "已成交" })["code"]);

            JToken detail = Data("QueryPotentialInfodetails", new { Token = Token(), Id = id });
            // The detail shows the update (contact Bo, stage 报价), the status set last, and audit
            // status 1 from the examine.
            Assert.Equal(new object[] { "Bo", "报价", "已成交", 1L }, new object[] { (string)detail["Contacts"], (string)detail["Stage"], (string)detail["Status"], (long)detail["AuditStatus"] });
            JToken follow = detail["Details"].Single();
            Assert.Equal("signed", (string)follow["Remarks"]);

            // Deleting the follow-up empties Details. Deleting the potential twice shows that the
            // second call reports it as missing.
            Assert.Equal(0, (int)Post("/api/CRM/DeleteDateStatusInfo", new { Token = Token(), Id = (long)follow["Id"] })["code"]);
            Assert.Empty(Data("QueryPotentialInfodetails", new { Token = Token(), Id = id })["Details"]);
            Assert.Equal(0, (int)Post("/api/CRM/DeletePotentialInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Equal("商机不存在", (string)Post("/api/CRM/DeletePotentialInfo", new { Token = Token(), Id = id })["msg"]);
        }

        [Fact]
        public void AServiceIsKeptFollowedAndDeleted()
        {
            // A random customer id between 1000000 and 8999999 makes it likely that the query by
            // customer finds only this test's service.
            long customer = new Random().Next(1000000, 9000000);
            Assert.Equal(0, (int)Post("/api/CRM/AddServiceInfo", new { Token = Token(), CustomerId = customer, Title = "回访", Contents = "first" })["code"]);
            long id = (long)Data("QueryServiceInfo", new { Token = Token(), CustomerId = customer }).Single()["Id"];
            Assert.Equal(0, (int)Post("/api/CRM/UpDateServiceInfo", new { Token = Token(), Id = id, CustomerId = customer, Title = "回访", Contents = "second" })["code"]);
            // The follow-up's status also becomes the service's status, as the detail checks below
            // show.
            Assert.Equal(0, (int)Post("/api/CRM/AddServiceDetails", new { Token = Token(), SrcId = id, Status = "已解决" })["code"]);

            JToken detail = Data("QueryServiceInfodetails", new { Token = Token(), Id = id });
            Assert.Equal("second", (string)detail["Contents"]);
            Assert.Equal("已解决", (string)detail["Status"]);
            Assert.Equal("已解决", (string)detail["Details"].Single()["Status"]);

            Assert.Equal(0, (int)Post("/api/CRM/DeleteServiceInfo", new { Token = Token(), Id = id })["code"]);
            Assert.Empty(Data("QueryServiceInfo", new { Token = Token(), CustomerId = customer }));
            // Deleting a service also removes its follow-ups, which are stored in T_CRM_DATESTATUS
            // with SrcType '服务'.
            Assert.Empty(Sql("select 1 from T_CRM_DATESTATUS where SrcType='服务' and SrcId=@p0", id).Rows);
        }

        [Fact]
        public void ASalesmanSeesOnlyHisOwnAndAFollowUpNeedsItsSource()
        {
            string name = "CRM" + Guid.NewGuid().ToString("N");
            // Two salesmen each add one potential. Each sees only his own, while the default token
            // sees both, and one salesman asking for the other's detail gets null data.
            Post("/api/CRM/AddPotentialInfo", new { Token = Token(910001, "销售"), CustomerName = name + "A" });
            Post("/api/CRM/AddPotentialInfo", new { Token = Token(910002, "销售"), CustomerName = name + "B" });
            Assert.Equal(new[] { name + "A" }, Data("QueryPotentialInfo", new { Token = Token(910001, "销售"), CustomerName = name }).Select(p => (string)p["CustomerName"]));
            Assert.Equal(2, Data("QueryPotentialInfo", new { Token = Token(), CustomerName = name }).Count());
            long other = (long)Data("QueryPotentialInfo", new { Token = Token(), CustomerName = name + "B" }).Single()["Id"];
            Assert.Equal(JTokenType.Null, Data("QueryPotentialInfodetails", new { Token = Token(910001, "销售"), Id = other }).Type);
            Assert.Equal(name + "B", (string)Data("QueryPotentialInfodetails", new { Token = Token(910002, "销售"), Id = other })["CustomerName"]);

            // A follow-up for a missing source (SrcId -1) is refused with code 1, and a service
            // follow-up sent without Status makes the server answer 500.
            Assert.Equal(1, (int)Post("/api/CRM/AddPotentialDetails", new { Token = Token(), SrcId = -1, Status = "跟进" })["code"]);
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, Send(System.Net.Http.HttpMethod.Post, "/api/CRM/AddServiceDetails", "{\"Token\":\"" + Token() + "\",\"SrcId\":1}").StatusCode);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/CRM/QueryServiceInfo", new { Token = "bad" })["msg"]);
        }

        /// <summary>
        /// Inserts a customer in company 1 with currency 2 and returns its FID as a long.
        /// </summary>
        private static long Customer() => Convert.ToInt64(Sql("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FCOMPANY,FCURRENCYID) values(@p0,'DaiGou',1,2) returning 1*FID", "DG" + Guid.NewGuid().ToString("N").Substring(0, 10)).Rows[0][0]);

        /// <summary>
        /// Inserts an order created by the given customer, with a total of 88 and a fixed
        /// cross-border order id; the order number is 'DO' followed by the customer id.
        /// </summary>
        private static long Order(long customer, string status, string guid = null) =>
            Convert.ToInt64(Sql("insert into 订单表(FGUID,订单号,状态,创建人,本位币总费用,跨境订单Id) values(@p0,@p1,@p2,@p3,88,'1688001') returning FID", guid ?? Guid.NewGuid().ToString(), "DO" + customer, status, customer).Rows[0][0]);

        [Fact]
        public void DaiGouOrdersCartAndMenuAreReadFromTheDatabase()
        {
            long customer = Customer();
            string guid = Guid.NewGuid().ToString();
            long order = Order(customer, "待付款", guid);
            // Cart row OF1 is linked to the order through its GUID, while OF2 has no order, so
            // only OF2 is returned as a cart item.
            Sql("insert into 购物车信息(商品Id,商品规格Id,客户Id,数量,订单表外键,商品单价) values('OF1','SP1',@p0,2,@p1,9.5),('OF2','SP2',@p0,1,null,3)", customer, guid);

            // Asking for status '采购中' returns the '待付款' order together with its cart line, while
            // '采购完成' returns nothing. The requested status is therefore matched against a
            // different stored value.
            JToken byModel = Post("/api/AliPurchasing/QueryOrderWithAliWithParma", new { Token = Token(), 客户Id = customer.ToString(), 状态 = "采购中" })["data"].Single();
            Assert.Equal(new object[] { "OF1", order, "待付款" }, new object[] { (string)byModel["商品Id"], (long)byModel["FID"], (string)byModel["状态"] });
            Assert.Empty(Post("/api/AliPurchasing/QueryOrderWithAliWithParma", new { Token = Token(), 客户Id = customer.ToString(), 状态 = "采购完成" })["data"]);
            // QueryOrderWithAli takes its filters as a JSON string that maps column names to
            // values.
            JToken byColumns = Post("/api/AliPurchasing/QueryOrderWithAli", new { Token = Token(), ycxbl要查询的表列 = JsonConvert.SerializeObject(new { 客户Id = customer.ToString(), FID = order.ToString() }) })["data"].Single();
            Assert.Equal("SP1", (string)byColumns["商品规格Id"]);
            Assert.Equal("OF2", (string)Post("/api/AliPurchasing/QueryShoppCartWithAli", new { Token = Token(), 客户Id = customer })["data"].Single()["商品Id"]);

            Directory.CreateDirectory(Path.Combine(AppRoot, "Files"));
            // GetJson_Menu returns the file content wrapped as a JSON string, so the test
            // deserializes once to get the text and then parses that text.
            File.WriteAllText(Path.Combine(AppRoot, "Files", "集豹pc菜单.txt"), "{\"menu\":\"" + guid + "\"}");
            Assert.Equal(guid, (string)JObject.Parse(JsonConvert.DeserializeObject<string>(Send(HttpMethod.Post, "/api/AliPurchasing/GetJson_Menu", "{}").Content.ReadAsStringAsync().Result))["menu"]);
        }

        [Fact]
        public void AnUnauditedOrderIsRefundedToTheBalanceOnceAndOthersGoTo1688()
        {
            // The order is waiting for audit and carries an 88 write-off against the balance,
            // which the refund has to return.
            long customer = Customer(), order = Order(customer, "待审核");
            Sql("insert into T_AR_WRITEOFFRECORDS(FSRCID,FSRCTYPE,FCUSTOMERID,FWRITEOFFAMOUNT,FWRITEOFFTYPE) values(@p0,'代购',@p1,88,'余额')", order, customer);
            // The refund cancels the order and adds one unaudited receipt of 88.00, of type
            // '电商取消返还余额', in the customer's currency 2.
            Assert.Equal(0, (int)Post("/api/AliPurchasing/RefundOrder", new { Token = Token(), FID = order.ToString() })["code"]);
            Assert.Equal("已取消", (string)Sql("select 状态 from 订单表 where FID=@p0", order).Rows[0][0]);
            string Receipts() => string.Join(";", Sql("select FAMOUNT,FPAYTYPE,FCURRENCYID,FAUDITSTATUS from T_AR_RECEIPT where FCUSTOMERID=@p0", customer).Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            Assert.Equal("88.00|电商取消返还余额|2|0", Receipts());

            // A second refund fails with the '退款失败：' prefix and adds no receipt. An order without
            // a write-off record is refused as not found.
            JObject again = Post("/api/AliPurchasing/RefundOrder", new { Token = Token(), FID = order.ToString() });
            Assert.StartsWith("退款失败：", (string)again["msg"]);
            Assert.Equal("88.00|电商取消返还余额|2|0", Receipts());
            long fresh = Order(customer, "待审核");
            Sql("delete from T_AR_WRITEOFFRECORDS where FSRCID=@p0", fresh);
            Assert.Equal("退款失败,未查询到订单信息", (string)Post("/api/AliPurchasing/RefundOrder", new { Token = Token(), FID = fresh.ToString() })["msg"]);
        }

        [Fact]
        public void The1688OrderJobsStopAtTheirLocalRulesAndChangeNothingUnanswered()
        {
            long customer = Customer(), order = Order(customer, "待审核");
            // Each push depends on the warehouse row '泰国仓库'. When that row is missing the push
            // reports it, and with a five-digit phone it reports the contact phone as incomplete.
            Func<HttpResponseMessage> push = () => Send(HttpMethod.Post, "/api/AliPurchasing/CreateCrossOrderAndSetSql", JsonConvert.SerializeObject(new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = order, FGUID = "G", 留言 = "", 创建人 = customer } } }));
            Sql("delete from T_BD_STOCK where FNUMBER='泰国仓库'");
            Assert.Contains("未找到仓库编码为[泰国仓库]", push().Content.ReadAsStringAsync().Result);
            Sql("insert into T_BD_STOCK(FNUMBER,FNAME,FCONTACT,FPHONE,FPOSTCODE,FADDRESS) values('泰国仓库','TH','Lin','12345','510000','广东省广州市白云区石井路1号')");
            Assert.Contains("【联系电话】不全面", push().Content.ReadAsStringAsync().Result);
            Sql("update T_BD_STOCK set FPHONE='13800138000' where FNUMBER='泰国仓库'");
            // With a full phone number the push gets past both checks, but its answer is not
            // checked.
            push();
            // PayOrder with an unknown FID reports that there is no such order.
            Assert.Equal("没有该订单信息！", (string)Post("/api/AliPurchasing/PayOrder", new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = -1 } } })["msg"]);
            Send(HttpMethod.Post, "/api/AliPurchasing/PayOrder", JsonConvert.SerializeObject(new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = order } } }));
            Send(HttpMethod.Post, "/api/AliPurchasing/AliGetLogisticsBillNo", JsonConvert.SerializeObject(new { Token = Token(), tjdsz提交的数组 = new[] { new { FID = order } } }));
            // After the push, pay and logistics calls, the order is still '待审核' and no express row
            // is linked to its GUID.
            Assert.Equal("待审核", (string)Sql("select 状态 from 订单表 where FID=@p0", order).Rows[0][0]);
            Assert.Empty(Sql("select 1 from T_SAL_DELIVERYEXPRESS e join 订单表 o on o.FGUID=e.订单表GUID where o.FID=@p0", order).Rows);
        }

        [Fact]
        public void The1688AddressesAreSignedWithTheAppSecret()
        {
            // Each action's data is a URL string; this helper returns it.
            Func<string, object, string> url = (action, body) => (string)Post("/api/AliPurchasing/" + action, body)["data"];
            string[] urls =
            {
                url("SelectCrossOrder", new { Token = Token(), webSite = "1688", orderId = 123 }),
                url("CreateCrossOrder", new { Token = Token(), flow = "general", addressParam = new { fullName = "Lin" }, cargoParamList = new[] { new { offerId = "9", quantity = 2 } } }),
                url("QueryCategoryInfo", new { Token = Token(), CategoryID = 7 }),
                url("QueryProductModelInfo", new { Token = Token(), keyword = "tea" }),
                url("QueryProductModelDetailInfo", new { Token = Token(), offerId = 55 }),
                url("QueryProductRecommendInfo", new { Token = Token(), offerId = 56, pageSize = 10 })
            };
            // The API name is element 7 of the part before '?' split on '/', because the first two
            // pieces are 'https:' and the empty string between the slashes.
            Assert.Equal(new[] { "alibaba.trade.get.buyerView", "alibaba.trade.createCrossOrder", "alibaba.category.get", "product.search.keywordQuery", "product.search.queryProductDetail", "product.search.offerRecommend" },
                urls.Select(u => u.Split('?')[0].Split('/')[7]));
            foreach (string u in urls)
            {
                string[] parts = u.Split('?');
                // Each query pair becomes its key followed by its value with the '=' removed, so
                // 'a=1' becomes 'a1'; the last pair must be _aop_signature.
                string[] pairs = parts[1].Split('&').Select(p => p.Substring(0, p.IndexOf('=')) + p.Substring(p.IndexOf('=') + 1)).ToArray();
                string signature = pairs.Last().Substring("_aop_signature".Length);
                // The signed text is the path after the openapi prefix followed by all the other
                // pairs, sorted with CurrentCulture and concatenated. Its HMAC-SHA1 under the app
                // secret, written as upper-case hex without dashes, must equal the signature.
                string toSign = parts[0].Substring("https://gw.open.1688.com/openapi/".Length) + string.Concat(pairs.Take(pairs.Length - 1).OrderBy(p => p, StringComparer.CurrentCulture));
                using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes("mirovia-ali-secret")))
                    Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign))).Replace("-", ""), signature);
            }
            // The keyword search URL carries keywordTranslate as the string "True".
            Assert.Contains("\"keywordTranslate\":\"True\"", urls[3]);
            // A bad token gets the login error message instead of a URL.
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/AliPurchasing/QueryCategoryInfo", new { Token = "bad", CategoryID = 7 })["msg"]);
        }
    }
}
