/*
 * Exercises the shopping-on-behalf HTTP endpoints end to end by seeding rows with direct SQL,
 * calling the endpoints through the shared Post helper and checking both the JSON replies and the
 * rows left in the database. The helpers build a customer whose balance comes from receipts, a
 * cart row and an order request, and the tests chain these so each later step depends on the
 * balance left by the earlier ones. Rows carry a per-run suffix so repeated runs against the same
 * database do not collide.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static MIROVIA.Services.LY.Tests.Program;

namespace MIROVIA.Services.LY.Tests
{
    public class DaiGouTests
    {
        /// <summary>
        /// Eight hex characters from a fresh GUID, appended to every number, name and order id this
        /// class writes so its rows can be found again and do not clash with earlier runs.
        /// </summary>
        private static readonly string u = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Appends "returning FID" to an insert and reads the first cell of the first row, so the
        /// passed SQL must be a single insert that has no returning clause of its own.
        /// </summary>
        private static long Id(string sql, params object[] args)
        {
            return Convert.ToInt64(Sql(sql + " returning FID", args).Rows[0][0]);
        }

        /// <summary>
        /// Reads the first cell of the first row, so the query must return at least one row or the
        /// indexer throws.
        /// </summary>
        private static object Value(string sql, params object[] args)
        {
            return Sql(sql, args).Rows[0][0];
        }

        /// <summary>
        /// 客户及其已审核水单（余额 = 水单 - 核销）
        /// </summary>
        private static long Customer(decimal receipt, long? currencyId = null)
        {
            // The customer number is "DG" + suffix + receipt amount, and the open id is "OPEN" +
            // that number; the push-message check at the end of the balance test rebuilds this
            // exact string.
            long c = Id("insert into T_BD_CUSTOMER(FNUMBER,FNAME,FCURRENCYID,FOPENID) values(@p0,@p0,@p1,'OPEN'||@p0)", "DG" + u + receipt, currencyId);
            // Two receipts go in: the requested amount with audit status 1 and 1000 with status 0;
            // the balance checks expect only the audited one to count, e.g. Customer(100) reads
            // back 100, not 1100.
            Sql("insert into T_AR_RECEIPT(FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,@p1,1),(@p0,1000,0)", c, receipt);
            return c;
        }

        /// <summary>
        /// One cart row for goods G1 with quantity 1; the order request below then submits quantity
        /// 3 for it.
        /// </summary>
        private static long Cart(long customerId)
        {
            return Id("insert into 购物车信息(商品Id,客户Id,数量) values('G1',@p0,1)", customerId);
        }

        /// <summary>
        /// Sends the same body shape to any of the order actions: the cart id as ids, quantity 3
        /// for that cart, the amount as submitted, goods and total cost, and front-end values with
        /// freight 5 and an actual total of amount + 5.
        /// </summary>
        private static JObject Order(string action, long c, decimal amount, long cart)
        {
            return Post("/api/DaiGou/" + action, new { Token = Token((int)c), ids = cart.ToString(), tjdsz1提交的数组1 = new[] { new { FID = cart, 数量 = 3 } },
                tjdsz0提交的数组0 = new[] { new { 提交的金额 = amount } }, tjdsz提交的数组 = new[] { new { 商品总价 = amount, 服务费 = 0, 总费用 = amount, 状态 = "待审核" } },
                qttjz前台提交值 = new[] { new { orderId = "CB" + u, 运费 = 5, 实际总价 = amount + 5 } } });
        }

        /// <summary>
        /// Posting the same cart twice must merge quantities rather than add rows, and an express
        /// number may be linked to an order only once.
        /// </summary>
        [Fact]
        public void GoodsCartsAndExpressesAreKept()
        {
            long c = Customer(0);
            Assert.Equal(0, (int)Post("/api/DaiGou/AddGoodsInfo", new { Token = Token((int)c), GoodsId = "G" + u, GoodsName = "杯子" + u, Price = 9.5 })["code"]);
            var goods = Post("/api/DaiGou/QueryGoodsInfo", new { Token = Token((int)c), Keywords = "杯子" + u })["data"];
            Assert.Equal("G" + u, (string)goods[0]["GoodsId"]);
            Assert.Equal((long)c, (long)goods[0]["CreaterId"]);

            // Posted twice below with quantity 2, so the merged row ends at 4 and the goods row
            // for "T"+suffix must exist exactly once.
            object cart = new { Token = Token((int)c), tjdsz提交的数组 = new[] { new { 商品Id = "T" + u, 店铺Id = 7, 商品名称 = "茶" + u } },
                tjdsz0提交的数组0 = new[] { new { 商品Id = "T" + u, 商品规格 = "红", 客户Id = c, 数量 = 2 } } };
            Assert.Equal(0, (int)Post("/api/DaiGou/AddShoppingCart", cart)["code"]);
            Assert.Equal(0, (int)Post("/api/DaiGou/AddShoppingCart", cart)["code"]);
            Assert.Equal(0, (int)Post("/api/DaiGou/AddALiShoppingCart", new { Token = Token((int)c), tjdsz提交的数组 = new[] { new { 商品Id = "A" + u, 商品规格Id = "S1", 客户Id = c, 数量 = 1, 创建日期 = "" } } })["code"]);
            Assert.Equal(0, (int)Post("/api/DaiGou/AddALiShoppingCart", new { Token = Token((int)c), tjdsz提交的数组 = new[] { new { 商品Id = "A" + u, 商品规格Id = "S1", 客户Id = c, 数量 = 1, 创建日期 = "" } } })["code"]);
            var carts = (JArray)Post("/api/DaiGou/QueryShoppingCart", new { Token = Token((int)c) })["data"];
            Assert.Equal(2, carts.Count);
            // Index 1 is the tea cart (2 + 2 = 4) and index 0 is the Ali cart (1 + 1 = 2), the
            // order the query returns them in.
            Assert.Equal("茶" + u + ":4", carts[1]["GoodsName"] + ":" + carts[1]["Qty"]);
            Assert.Equal(2, (int)carts[0]["Qty"]);
            Assert.Equal(1L, Convert.ToInt64(Value("select count(1) from 商品信息 where 商品Id=@p0", "T" + u)));

            Assert.Equal(0, (int)Post("/api/DaiGou/DelShoppingCartGoodsInfo", new { Token = Token((int)c), Ids = new[] { (long)carts[0]["Id"] } })["code"]);
            Assert.Single((JArray)Post("/api/DaiGou/QueryShoppingCart", new { Token = Token((int)c) })["data"]);

            object express = new { Token = Token((int)c), tjdsz提交的数组 = new[] { new { ExpressNo = "KD" + u, 订单表GUID = "OG" + u, CUSTOMERID = c } } };
            Assert.Equal("添加快递单成功！", (string)Post("/api/DaiGou/addExpress", express)["msg"]);
            // Re-adding the same express number and order GUID is refused with the "already linked
            // to a waybill" message.
            Assert.Equal("此快递已关联运单（代购订单号），请先从运单中移除！", (string)Post("/api/DaiGou/addExpress", express)["msg"]);
            // An express row that exists without an order is bound to the order instead of being
            // inserted again, hence the different success message.
            Sql("insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO) values(@p0)", "KB" + u);
            Assert.Equal("绑定快递单成功！", (string)Post("/api/DaiGou/addExpress", new { Token = Token((int)c), tjdsz提交的数组 = new[] { new { ExpressNo = "KB" + u, 订单表GUID = "OG" + u, CUSTOMERID = c } } })["msg"]);
            long e = Convert.ToInt64(Value("select FID from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0 and 订单表GUID=@p1 and FCUSTOMERID=@p2", "KD" + u, "OG" + u, (int)c));
            // UpdateExpress with the express id clears its order GUID, leaving the column NULL.
            Assert.Equal(0, (int)Post("/api/DaiGou/UpdateExpress", new { Token = Token((int)c), ids = e.ToString() })["code"]);
            Assert.Equal(DBNull.Value, Value("select 订单表GUID from T_SAL_DELIVERYEXPRESS where FID=@p0", e));

            // Takes the object-storage visit URL from the app's Web.config, uploads a page
            // containing an item link there, and expects GetTaoBaoUrl to return the item id 642.
            string oss = Regex.Match(File.ReadAllText(Path.Combine(AppRoot, "Web.config")), "key=\"OSSSrvFileVisitUrl\" value=\"([^\"]+)\"").Groups[1].Value;
            using (HttpClient http = new HttpClient())
            {
                http.PutAsync(oss + "tb" + u + ".txt", new StringContent("<a href=\"https://item.taobao.com/item.htm?id=6" + "42&spm=1\">")).Result.EnsureSuccessStatusCode();
            }
            Assert.Equal("642", (string)Post("/api/DaiGou/GetTaoBaoUrl", new { Token = Token((int)c), dgcszd单个参数字段 = oss + "tb" + u + ".txt" })["data"]);
            string page = Path.Combine(AppRoot, "Files", "tb" + u + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            File.WriteAllText(page, "<a href=\"https://item.taobao.com/item.htm?id=6" + "42&spm=1\">");
            // The same page served from the app's own Files folder is refused, so acceptance
            // depends on the URL and not on the page content.
            Assert.Equal("网址不合法！", (string)Post("/api/DaiGou/GetTaoBaoUrl", new { Token = Token((int)c), dgcszd单个参数字段 = BaseUrl + "/Files/tb" + u + ".txt" })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/DaiGou/QueryShoppingCart", new { Token = "x" })["msg"]);

            // A cart row for the same goods and spec owned by customer c + 1 with quantity 5;
            // three posts of quantity 2 for c must merge into c's own row (6) and leave this one
            // at 5.
            long other = Id("insert into 购物车信息(商品Id,商品规格Id,客户Id,数量) values(@p0,'S2',@p1,5)", "A" + u, c + 1);
            object ali = new { Token = Token((int)c), tjdsz提交的数组 = new[] { new { 商品Id = "A" + u, 商品规格Id = "S2", 客户Id = c, 数量 = 2, 创建日期 = "" } } };
            for (int i = 0; i < 3; i++) Assert.Equal(0, (int)Post("/api/DaiGou/AddALiShoppingCart", ali)["code"]);
            Assert.Equal(5, Convert.ToInt32(Value("select 数量 from 购物车信息 where FID=@p0", other)));
            Assert.Equal(6, Convert.ToInt32(Value("select 数量 from 购物车信息 where 商品Id=@p0 and 商品规格Id='S2' and 客户Id=@p1", "A" + u, c)));
        }

        /// <summary>
        /// Balance trace: 100 audited; order 60 leaves 40; orders of 60 fail; 20 leaves 20; 15
        /// leaves 5; a top-up of 20 gives 25; two payments of the 8 difference leave 9.
        /// </summary>
        [Fact]
        public void OrdersArePaidFromTheCustomersBalance()
        {
            long c = Customer(100);
            Assert.Equal(100m, Convert.ToDecimal(Post("/api/DaiGou/GetConversion", new { Token = Token((int)c) })["data"][0]["本位币余额"]));

            long cart = Cart(c);
            Assert.Equal("下单成功！", (string)Order("LowerOrder", c, 60, cart)["msg"]);
            var order = Sql("select FID,FGUID,订单号,创建人 from 订单表 where FGUID=(select 订单表外键 from 购物车信息 where FID=@p0)", cart).Rows[0];
            // The order number is "DG" plus the FID left-padded to six digits, e.g. FID 42 gives
            // DG000042.
            Assert.Equal("DG" + order["fid"].ToString().PadLeft(6, '0'), order["订单号"]);
            Assert.Equal(3, Convert.ToInt32(Value("select 数量 from 购物车信息 where FID=@p0", cart)));
            // The balance payment is recorded as write-off rows of type 余额 against the order FID,
            // summing to the 60 paid.
            Assert.Equal(60m, Convert.ToDecimal(Value("select sum(FWRITEOFFAMOUNT) from T_AR_WRITEOFFRECORDS where FCUSTOMERID=@p0 and FSRCID=@p1 and FWRITEOFFTYPE='余额'", c, order["fid"])));

            // 余额 40：60 的订单不能下
            Assert.StartsWith("余额不足！", (string)Order("LowerOrder", c, 60, Cart(c))["msg"]);
            Assert.Equal("下单失败,余额不足！", (string)Order("AliLowerOrder", c, 60, Cart(c))["msg"]);
            Assert.StartsWith("余额不足！", (string)Order("LowerOrderWithOrderId", c, 60, Cart(c))["msg"]);
            JObject withId = Order("LowerOrderWithOrderId", c, 20, Cart(c));
            // On success this action returns the new order number in msg, which is used to find
            // the row.
            var second = Sql("select 跨境订单Id,运费,总费用 from 订单表 where 订单号=@p0", (string)withId["msg"]).Rows[0];
            // The cross-border id, freight 5 and total cost 25 (20 + 5) come from the front-end
            // values the Order helper sends.
            Assert.Equal("CB" + u + ":5.00:25.00", second[0] + ":" + second[1] + ":" + second[2]);
            // 订单改写失败时，订单与购物车都不留下
            long unpaid = Cart(c);
            // An empty actual total makes the order rewrite fail with code 1; the next check
            // expects the cart to be left with no order key.
            Assert.Equal(1, (int)Post("/api/DaiGou/LowerOrderWithOrderId", new { Token = Token((int)c), ids = unpaid.ToString(), tjdsz1提交的数组1 = new[] { new { FID = unpaid, 数量 = 1 } }, tjdsz0提交的数组0 = new[] { new { 提交的金额 = 5 } },
                tjdsz提交的数组 = new[] { new { 总费用 = 5 } }, qttjz前台提交值 = new[] { new { orderId = "CB" + u, 运费 = 1, 实际总价 = "" } } })["code"]);
            Assert.Equal(DBNull.Value, Value("select 订单表外键 from 购物车信息 where FID=@p0", unpaid));
            Assert.Equal("下单成功！", (string)Order("AliLowerOrder", c, 15, Cart(c))["msg"]);

            // 补差价：余额 5
            Sql("update 订单表 set 补差价=8 where FID=@p0", order["fid"]);
            // The difference of 8 exceeds the remaining balance of 5 and is refused.
            Assert.StartsWith("余额不足！", (string)Post("/api/DaiGou/MakeUpDifference", new { Token = Token((int)c), tjdsz0提交的数组0 = new[] { new { 订单id = order["fid"] } } })["msg"]);
            Sql("insert into T_AR_RECEIPT(FCUSTOMERID,FAMOUNT,FAUDITSTATUS) values(@p0,20,1)", c);
            Assert.Equal("补差价成功！", (string)Post("/api/DaiGou/MakeUpDifference", new { Token = Token((int)c), tjdsz0提交的数组0 = new[] { new { 订单id = order["fid"] } } })["msg"]);
            // Paying the difference moves the order to 采购中 and raises its total cost from 60 to
            // 68.
            Assert.Equal("采购中:68.00", Value("select 状态||':'||总费用 from 订单表 where FID=@p0", order["fid"]));
            Assert.Equal("下单成功！", (string)Post("/api/DaiGou/PayTheDifference", new { Token = Token((int)c), tjdsz0提交的数组0 = new[] { new { FID = order["fid"] } } })["msg"]);
            Assert.Equal("待审核", Value("select 状态 from 订单表 where FID=@p0", order["fid"]));
            // 100 − 60 − 20 − 15 + 20 − 8 − 8 = 9.
            Assert.Equal(9m, Convert.ToDecimal(Post("/api/DaiGou/GetConversion", new { Token = Token((int)c) })["data"][0]["本位币余额"]));

            // Called with a token built without a customer id; the stored message takes the
            // customer's open id and a 补差价 status for the order number.
            Assert.Equal(0, (int)Post("/api/DaiGou/pushInfo", new { Token = Token(), tjdsz提交的数组 = new[] { new { 客户id = c, 订单号 = order["订单号"] } } })["code"]);
            Assert.Equal("OPENDG" + u + "100:补差价", Value("select OpenId||':'||Status from T_BD_APPLETMESSAGE where OrderId=@p0", order["订单号"]));
        }

        /// <summary>
        /// The customer holds 50 in a currency rated 0.5, worth 25 in the base currency; orders are
        /// priced in the base currency.
        /// </summary>
        [Fact]
        public void BalancesAreInTheCustomersCurrency()
        {
            long cur = Id("insert into T_BD_CURRENCY(FNUMBER,FNAME) values('X'||@p0,'港币'||@p0)", u);
            Sql("insert into T_BD_RATE(CurrencyId,Rate) values(@p0,0.5)", cur);
            long c = Customer(50, cur);
            // Line endings in the reply are normalised to CRLF before comparing the two-currency
            // balance text.
            Assert.StartsWith("余额不足！当前余额\r\n  ￥ 25.00   港币" + u + " 50.00", ((string)Order("LowerOrder", c, 30, Cart(c))["msg"]).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Equal("下单成功！", (string)Order("LowerOrder", c, 20, Cart(c))["msg"]);
            // Paying 20 in the base currency writes off 40 in the customer's currency (20 / 0.5).
            Assert.Equal(40m, Convert.ToDecimal(Value("select FWRITEOFFAMOUNT from T_AR_WRITEOFFRECORDS where FCUSTOMERID=@p0 and FCURRENCYID=@p1", c, cur)));
            // A customer id with no customer row yields a different insufficient-balance message.
            Assert.Equal("下单失败：余额不足！！", (string)Order("LowerOrder", 999999999, 1, Cart(c))["msg"]);
        }

        /// <summary>
        /// A cart row with no order; PlaceAnOrder creates the order and points the cart's key at
        /// it, which the join below relies on.
        /// </summary>
        [Fact]
        public void OrdersAndExpressesArePlacedOnBehalf()
        {
            long cart = Id("insert into T_SAL_SHOPPINGCARTINFO(订单表外键) values(null)");
            JObject placed = Post("/api/PurchaseOnBehalf/PlaceAnOrder", new { Token = Token(), ids = cart.ToString(), tjdsz提交的数组 = new[] { new { 留言 = "快" + u, 总费用 = 12.5, 服务费率 = 0.1, 服务费 = 1.25 } } });
            Assert.Equal("下单成功", (string)placed["msg"]);
            var order = Sql("select o.FGUID,o.总费用 from 订单表 o join T_SAL_SHOPPINGCARTINFO s on s.订单表外键=o.FGUID where s.FID=@p0 and o.留言=@p1", cart, "快" + u).Rows[0];
            Assert.Equal(12.5m, order[1]);
            // The express row takes its customer id from the token (4321), starts as 待入库 and
            // stores the weight to three decimals.
            Assert.Equal("添加快递成功", (string)Post("/api/PurchaseOnBehalf/AddExpress", new { Token = Token(4321), tjdsz提交的数组 = new[] { new { 快递单号 = "PO" + u, 重量 = 1.5, 订单表GUID = order[0] } } })["msg"]);
            Assert.Equal("4321:待入库:1.500", Value("select FCUSTOMERID||':'||FSTATUS||':'||FWEIGHT from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@p0 and 订单表GUID=@p1", "PO" + u, order[0]));
            // A non-numeric total cost makes the placement fail with "下单失败".
            Assert.Equal("下单失败", (string)Post("/api/PurchaseOnBehalf/PlaceAnOrder", new { Token = Token(), ids = "1", tjdsz提交的数组 = new[] { new { 留言 = "x", 总费用 = "abc", 服务费率 = 0, 服务费 = 0 } } })["msg"]);
            Assert.Equal("身份识别错误，请重新登录！", (string)Post("/api/PurchaseOnBehalf/AddExpress", new { Token = "x" })["msg"]);
        }
    }
}
