/*
 * Handles the purchasing-agent workflow over HTTP: cart entries, orders paid from the customer's
 * balance, price-difference top-ups, binding express slips to orders, extracting an item id from a
 * fetched page, rate lookup, and paged cart and goods queries. Most actions read the raw request
 * body, URL-decode it, deserialize it into Conditions, repair the token and then check it with
 * ValidSession or ExternalValidSession before doing any work. Submitted arrays arrive as JSON text
 * and are turned into DataTables, and the first row usually carries the parameters. SQL is built
 * by string interpolation, with SqlText and SqlNumber shaping the embedded values, and run through
 * SqlHelper. Balance-paid actions first call ToolDALHelper.AmountAfterConversion, refuse when the
 * converted amount exceeds the balance, and then write a T_AR_WRITEOFFRECORDS row together with
 * the order change.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Transactions;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.DAL.ToolDAL;
using MIROVIA.Services.LY.DAL.ToolHeple;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.Extend;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.WebApi.Models;
using MIROVIA.Services.LY.Model.KDModel;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Every public action is an HttpPost endpoint that returns an HttpResponseModel as JSON. Each
    /// wraps its work in one try block whose catch fills msg and calls
    /// CommonController.WriteErroLog, so exceptions raised inside the try come back as a Fail
    /// response rather than an HTTP error.
    /// </summary>
    public class DaiGouController : ApiController
    {
        /// <summary>
        /// log4net logger named "logger". In this class only AddALiShoppingCart writes to it,
        /// recording each submitted cart payload.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil. A null value becomes an empty string through Convert.ToString.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Normalizes a number for unquoted use in SQL. The text is parsed with the server's
        /// current culture and written back with the invariant culture, so under a comma-decimal
        /// culture "12,5" becomes "12.5". Text that does not parse, including null or empty input,
        /// yields an empty string instead of an exception.
        /// </summary>
        private static string SqlNumber(object value)
        {
            decimal number;
            return decimal.TryParse(Convert.ToString(value), NumberStyles.Number, CultureInfo.CurrentCulture, out number)
                ? number.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// 推送微信代购补差价信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult pushInfo()
        {
            // The response starts as Fail, so any path that returns without setting Success
            // explicitly reports failure.
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            // A fresh UserSession exists from the start so the catch block has a session object to
            // log with, even when the failure happens before validation assigns one.
            UserSession session = new UserSession();

            try
            {
                // The whole body is read synchronously and URL-decoded before JSON parsing.
                // Percent-escapes anywhere in the payload are resolved, and every literal '+'
                // becomes a space.
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                // Decoding turned each '+' in the token into a space, so spaces and any remaining
                // '+' are rewritten as "%2B" before validation. A token sent as "ab+c" decodes to
                // "ab c" and becomes "ab%2Bc".
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                // The internal session check runs first, and the external one is tried only when
                // it fails. Each check assigns session through its out parameter, so the session
                // used below comes from whichever check succeeded.
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // tjdsz提交的数组 is JSON text. Only its first row is read, for 客户id and 订单号, and an
                // empty array makes Rows[0] throw into the catch.
                DataTable dt = Transformation.ToJson1(cons.tjdsz提交的数组).ToTable();
                // The customer id goes into the query unquoted through SqlNumber. If no customer
                // matches, Rows[0] on the next check throws and the action reports failure.
                string sql = string.Format(@"select FOPENID as OpenId,FCLIENTID as ClientId,FCOMPANY as Company from T_BD_CUSTOMER where FID=" + SqlNumber(dt.Rows[0]["客户id"]));
                DataTable queryBysql = SqlHelper.Query(sql).Tables[0];
                // A push message is queued only for customers with a non-blank OpenId. Otherwise
                // nothing is sent, but the action still reports success.
                if (!string.IsNullOrWhiteSpace(queryBysql.Rows[0]["OpenId"].ToString()))
                {
                    AppletMessageModel msgmodel = new AppletMessageModel();
                    msgmodel.Marks = "您有代购订单需要补差价";
                    msgmodel.Token = cons.Token;
                    msgmodel.OrderId = dt.Rows[0]["订单号"].ToString();
                    msgmodel.Status = "补差价";
                    msgmodel.templateId = "YOUR_TEMPLATE_ID";
                    msgmodel.OperationDate = DateTime.Now.ToString();
                    // The company record is fetched from CommonCache by the customer's Company
                    // value, and its ShortName is copied into the message.
                    V_CompanyInfoModel companyinfo = CommonCache.GetCompanyInfo(queryBysql.Rows[0]["Company"].ToString());
                    msgmodel.CompanyName = companyinfo.ShortName;
                    AppletMessageDALHelper.AddPushMessage(msgmodel, session);
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.msg = string.Format("操作成功！");

            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller inside the failure message.
                responseModel.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }

        /// <summary>
        /// 获取汇率
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetConversion()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                // The rate data comes straight from ToolDALHelper.GetConversion for the caller's
                // user id and is returned unchanged as data.
                responseModel.data = ToolDALHelper.GetConversion(session.UserId.ToString());
                responseModel.code = HttpResponseCode.Success;
                responseModel.msg = string.Format("获取汇率成功！");

            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("获取汇率失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }

        /// <summary>
        /// 解绑运单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult  UpdateExpress()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                // Unbinds a slip by clearing 订单表GUID on the T_SAL_DELIVERYEXPRESS row whose Fid
                // equals ids. Because ids passes through SqlNumber, it must be a single number.
                int count = SqlHelper.ExecuteSQL($@"update T_SAL_DELIVERYEXPRESS set 订单表GUID =null where Fid={SqlNumber(cons.ids)}",null);
                responseModel.data = "操作成功";
                // Success is reported whatever the affected row count, including zero when no row
                // matched.
                responseModel.code = HttpResponseCode.Success;

            }
            catch (Exception ex)
            {
                responseModel.code = HttpResponseCode.Fail;
                responseModel.msg = string.Format("获取id失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }
            return this.Json(responseModel);
        }


        /// <summary>
        /// 获取淘宝id
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetTaoBaoUrl()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // HttpHelper.IsFetchableUri checks the submitted link before anything is fetched.
                // A rejected link returns Fail with a message, and no request is made.
                if (!HttpHelper.IsFetchableUri(cons.dgcszd单个参数字段))
                {
                    responseModel.msg = "网址不合法！";
                    return this.Json(responseModel);
                }
                // The fetched page is read as UTF-8 text and searched for one of two link
                // patterns. The first pattern takes precedence when both appear.
                string taobaourl = HttpHelper.getwebcode1(cons.dgcszd单个参数字段, "UTF-8");
                string taoBaoId = "";
                if (taobaourl.LastIndexOf("a.m.taobao.com/i") > -1)
                {
                    // Takes the text after the first "a.m.taobao.com/i" and cuts it at the first
                    // dot, so "…a.m.taobao.com/i5678.htm" yields "5678". LastIndexOf only tests
                    // whether the pattern is present; Split index 1 is the segment after the first
                    // occurrence.
                    taoBaoId = taobaourl.Split(new[] { "a.m.taobao.com/i" }, StringSplitOptions.None)[1].Split('.')[0];
                }
                else if (taobaourl.LastIndexOf("item.taobao.com/item.htm?id=") > -1)
                {
                    // Takes the text after "item.taobao.com/item.htm?id=" up to the first '&', so
                    // "…item.htm?id=678&spm=x" yields "678".
                    taoBaoId = taobaourl.Split(new[] { "item.taobao.com/item.htm?id=" }, StringSplitOptions.None)[1].Split('&')[0];
                }
                // When neither pattern appears, taoBaoId stays empty and the action still returns
                // Success with empty data.
                responseModel.data = taoBaoId;
                responseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                responseModel.code = HttpResponseCode.Fail;
                responseModel.msg = string.Format("获取id失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }



        /// <summary>
        /// 代购补差价
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult MakeUpDifference()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // The first row of tjdsz0提交的数组0 supplies 订单id. That one value drives the lookup,
                // the write-off source and the order update.
                DataTable dt = Transformation.ToJson1(cons.tjdsz0提交的数组0).ToTable();
                // The order is looked up by id and by creator, so only orders created by the
                // session user are found. An unmatched id makes Rows[0] throw, and the catch
                // reports failure.
                DataRow order = SqlHelper.SimpleSearch("订单表", $@" and fid={SqlNumber(dt.Rows[0]["订单id"])} and 创建人='{SqlText(session.UserId)}'", "*", " FID desc", "", "").Rows[0];
                //判断余额是否充足
                DataTable convert = ToolDALHelper.AmountAfterConversion(session.UserId.ToString(), order["补差价"].ToDecimal());
                // Both the converted amount and the balance are rounded to two decimals through
                // "f2" text before comparing. For example, an amount of 10.004 and a balance of
                // 10.00 both become 10.00, and the top-up is allowed.
                if (Transformation.ToDecimal(Transformation.ToDecimal(convert.Rows[0]["人民币转其它后总金额"]).ToString("f2")) > Transformation.ToDecimal(Transformation.ToDecimal(convert.Rows[0]["本位币余额"]).ToString("f2")))
                {
                    responseModel.code = HttpResponseCode.Fail;
                    // The refusal message shows the balance converted to RMB, then the
                    // base-currency name and balance, each to two decimals.
                    responseModel.msg = $@"余额不足！当前余额
  ￥ {Transformation.ToDecimal(convert.Rows[0]["其它转人民币后的余额"]).ToString("f2")}   {convert.Rows[0]["本位币名称"]} {Transformation.ToDecimal(convert.Rows[0]["本位币余额"]).ToString("f2")}";
                    return this.Json(responseModel);
                }
                // The write-off row records the converted amount in the base currency id returned
                // by the conversion. It uses the order id as source, '余额' as type and '补差价' as
                // remark, and the session user as both creator and customer.
                string writeoff = "INSERT INTO T_AR_WRITEOFFRECORDS  " +
                    "(FCREATEDATE,FCREATERID,FCURRENCYID,FCUSTOMERID,FSRCID,FSRCTYPE,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FREMARKS) VALUES" +
                    $@" (getdate(),'{session.UserId}','{convert.Rows[0]["本位币别id"]}','{session.UserId}','{SqlText(dt.Rows[0]["订单id"])}','代购订单','{convert.Rows[0]["人民币转其它后总金额"]}','余额','补差价');";
                //修改订单费用及状态
                string upOrder = $@" update 订单表 set 状态='采购中',总费用=服务费+商品总价+补差价,本位币总费用=(服务费+商品总价+补差价)*当时汇率 where  FID={
                    SqlNumber(dt.Rows[0]["订单id"])}";
                // The write-off insert and the order update run as one batch. The update sets 状态
                // to '采购中', recomputes 总费用 as 服务费+商品总价+补差价 and sets 本位币总费用 to that total times
                // 当时汇率. For example, 5 + 100 + 12 at rate 0.2 gives 117 and 23.4. Success depends
                // only on a positive affected count.
                int result = SqlHelper.ExecuteSQL(writeoff + upOrder,null);
                if (result > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "补差价成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("补差价失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }

        /// <summary>
        /// 新增绑定快递单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult addExpress()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // The first row of tjdsz提交的数组 supplies ExpressNo, 订单表GUID and CUSTOMERID for every
                // statement below.
                DataTable dt = Transformation.ToJson1(cons.tjdsz提交的数组).ToTable();
                //判断快递单是否已绑定运单
                DataTable isBoundSql = SqlHelper.SimpleSearch("T_SAL_DELIVERYEXPRESS a left join 订单表 b on a.订单表GUID=b.FGUID",
                    $" and a.fExpressNO='{SqlText(dt.Rows[0]["ExpressNo"])}' and a.订单表GUID  is not  null and a.订单表GUID!=''", " b.订单号 ", " a.FID ", "", "");
                // A slip already linked to any order (a non-null, non-empty 订单表GUID) blocks the
                // bind. The message names that order's 订单号, taken from the left join.
                if (isBoundSql.Rows.Count > 0)
                {
                    // This refusal still returns the Success code; only the message tells the
                    // caller that the slip was left untouched.
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = $"此快递已关联运单{isBoundSql.Rows[0]["订单号"]}（代购订单号），请先从运单中移除！";
                    return this.Json(responseModel);
                }
                //修改已有快递单订单表绑定
                int up =SqlHelper.ExecuteSQL(@$"update T_SAL_DELIVERYEXPRESS set 订单表GUID='{SqlText(dt.Rows[0]["订单表GUID"])}' where fExpressNO='{SqlText(dt.Rows[0]["ExpressNo"])}'",null);
                // The update above rebinds every existing row with this express number. A new slip
                // is inserted only when no row was updated.
                if (up== 0)
                {
                    //新增快递单
                    string addExpress = $@"INSERT INTO T_SAL_DELIVERYEXPRESS 
(fExpressNO,FCREATEDATE,FSTORAGEDATE,FSTATUS,FPCS,FCOMPANYID,FCUSTOMERID,订单表GUID) 
VALUES ('{SqlText(dt.Rows[0]["ExpressNo"])}',getdate(),getdate(),'待入库',1,(select fCompany from T_BD_CUSTOMER where fid={SqlNumber(dt.Rows[0]["CUSTOMERID"])} limit 1),'{SqlText(dt.Rows[0]["CUSTOMERID"])}','{SqlText(dt.Rows[0]["订单表GUID"])}')";
                   // The new slip starts as '待入库' with one piece and both dates set to now. Its
                   // company is copied from the customer row through a subquery. If the insert
                   // affects no rows, the response stays Fail.
                   int express = SqlHelper.ExecuteSQL(addExpress,null);
                    if (express > 0)
                    {
                        responseModel.code = HttpResponseCode.Success;
                        responseModel.msg = "添加快递单成功！";
                    }
                }
                else
                {
                    // Reached when the update changed at least one existing slip.
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "绑定快递单成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("添加快递单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }


        /// <summary>
        /// (客户端)
        /// 新增购物车
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddShoppingCart()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // tjdsz提交的数组 carries the goods row and tjdsz0提交的数组0 the cart row. Each table is
                // renamed to its target table before being turned into SQL.
                DataTable dt = cons.tjdsz提交的数组.ToJson1().ToTable();
                DataTable dt1 = cons.tjdsz0提交的数组0.ToJson1().ToTable();
                dt.TableName = "商品信息";
                dt1.TableName = "购物车信息";
                string batchInserOrUpdateSql1 = "";
                string sqlsrtlis = "";
                // Goods are matched by 商品Id, considering only rows whose 店铺Id is not zero.
                DataTable goodsInfo = SqlHelper.SimpleSearch("商品信息", $" and 商品Id='{SqlText(dt.Rows[0]["商品Id"].ToString())}'  and 店铺Id!=0 ", "*", " FID desc", "", "");
                //判断是否已存在商品数据
                if (goodsInfo.Rows.Count == 0)
                {
                    // When no such goods row exists, an insert for the submitted goods is
                    // generated. The same batch also deletes goods rows whose 店铺Id is 0.
                    batchInserOrUpdateSql1 = SqlHelper.TurnBatchInserOrUpdateSql(dt, out sqlsrtlis, "Y", 0);
                    batchInserOrUpdateSql1 += "delete from 商品信息 where 店铺Id=0;";//2023.8.1 删除免费

                }
                //判断购物车是否存在商品
                DataTable sc = SqlHelper.SimpleSearch("购物车信息",
                   $" and 商品Id='{SqlText(dt1.Rows[0]["商品Id"])}' and 商品规格='{SqlText(dt1.Rows[0]["商品规格"])}' and 客户Id='{SqlText(dt1.Rows[0]["客户Id"])}' and 订单表外键 is null", "*", " FID desc", "", "");
                // An existing cart row counts as a match only if it has the same goods, spec and
                // customer and is not yet attached to an order (订单表外键 is null). Lines already
                // ordered are never merged with new ones.
                if (sc.Rows.Count > 0)
                {
                    // The quantity is added, not replaced, and 创建日期 is refreshed. A row holding 2
                    // that receives 3 ends at 5.
                    batchInserOrUpdateSql1 += $@" update 购物车信息 set 数量=数量+{SqlNumber(dt1.Rows[0]["数量"])},创建日期=getdate() where fid={sc.Rows[0]["FID"]}";
                }
                else
                {
                    // Without a match, the submitted cart row is generated as a new insert.
                    batchInserOrUpdateSql1 += SqlHelper.TurnBatchInserOrUpdateSql(dt1, out sqlsrtlis, "Y", 0);
                }
                // The goods and cart statements run as a single batch, and success needs a
                // positive affected count.
                int count = SqlHelper.ExecuteSQL(batchInserOrUpdateSql1, null);
                if (count > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "新增购物车商品信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("新增购物车商品信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }
        /// <summary>
        /// (客户端,正常阿里)
        /// 新增购物车
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddALiShoppingCart()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                string batchSql = string.Empty;
                // Only the first row is used for the match and for the quantity increment. When
                // there is no match, the whole table is turned into insert SQL.
                DataTable plcsz批量参数值 = cons.tjdsz提交的数组.ToJson1().ToTable();
                // Logs the current time and the full submitted payload before any check runs.
                logger.Info($@"{System.DateTime.Now.ToString()}新增购物车信息:{ plcsz批量参数值.JsonToString()}");
                 // Row0 is null for an empty array; the lookup below then throws and the catch
                 // reports failure.
                 DataRow Row0 =  plcsz批量参数值.Rows.Count > 0 ?  plcsz批量参数值.Rows[0] : null;
                //判断购物车相同规格商品是否存在
                DataTable tabel = SqlHelper.SimpleSearch("购物车信息", $"AND 商品Id='{SqlText(Row0["商品Id"].ToString())}' AND 商品规格Id='{SqlText(Row0["商品规格Id"].ToString())}' AND 客户Id='{SqlText(session.UserId)}' AND 订单表外键 is null ", "*", " FID desc", "", "");
                // The submitted table must carry the target table name before
                // TurnBatchInserOrUpdateSql builds its insert.
                plcsz批量参数值.TableName = "购物车信息";
                tabel.TableName = "购物车信息";
                // Matching uses 商品规格Id and the session user, not a customer id from the payload,
                // and only rows not yet tied to an order. A match adds the submitted 数量 and sets
                // 修改时间.
                if (tabel.Rows.Count > 0)
                {
                    //刷新数量
                    batchSql = string.Format("update 购物车信息 set 数量=数量+{1},修改时间=getdate() where fid='{0}'", tabel.Rows[0]["FID"], SqlNumber(Row0["数量"]));
                }
                else
                {
                    //新增购物车
                    plcsz批量参数值.Rows[0]["创建日期"] = System.DateTime.Now;
                    // 创建日期 is set on the first row only, then the table is turned into insert SQL.
                    batchSql = SqlHelper.TurnBatchInserOrUpdateSql(plcsz批量参数值, out string sqlsrtlis, "Y", 0);
                }

                // Success requires a positive affected count from either the update or the insert.
                int count = SqlHelper.ExecuteSQL(batchSql, null);
                if (count > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "新增购物车商品信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("新增购物车商品信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }

        /// <summary>
        /// (客户端,正常阿里)
        /// 下单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AliLowerOrder()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                string quantitySql = "";
                // tjdsz1提交的数组1 lists cart rows with their final quantities for this order.
                DataTable dt = Transformation.ToJson1(cons.tjdsz1提交的数组1).ToTable();
                //更新需要下单商品的数量
                foreach (DataRow dr in dt.Rows)
                {
                    // Only quantities above one produce an update. A row submitted with 1 keeps
                    // whatever quantity it already holds in the cart.
                    if (Transformation.ToInt(dr["数量"]) > 1)
                    {
                        // FID goes in unquoted through SqlNumber. Each statement ends with a
                        // semicolon so that all of them can be appended to the batch run inside
                        // the transaction.
                        quantitySql += " update 购物车信息 set 数量='" + SqlText(dr["数量"]) + "' where fid=" + SqlNumber(dr["FID"]) + ";";
                    }
                }

                // The first row's 提交的金额 is the RMB amount the conversion starts from.
                DataTable dt1 = Transformation.ToJson1(cons.tjdsz0提交的数组0).ToTable();
                //退换汇率
                DataTable convert = ToolDALHelper.AmountAfterConversion(session.UserId.ToString(), Transformation.ToDecimal(dt1.Rows[0]["提交的金额"]));
                // When the conversion returns no rows, the balance check is skipped; the later
                // reads of convert.Rows[0] then throw into the catch.
                if (convert.Rows.Count > 0)
                {
                    // Compares the unrounded values, and a shortfall throws, so the caller
                    // receives the catch's fixed message instead of the balance details.
                    if (decimal.Parse(convert.Rows[0]["人民币转其它后总金额"].ToString()) > decimal.Parse(convert.Rows[0]["本位币余额"].ToString()))
                    {
                        throw new Exception("下单失败！余额不足");
                    }
                }
                //添加订单表
                DataTable dt2 = Transformation.ToJson1(cons.tjdsz提交的数组).ToTable();
                // Four columns are added before SQL generation. 订单号 stays empty until the order's
                // FID is known; 创建人 gets the session user, 当时汇率 the conversion rate used, and
                // 本位币总费用 the converted total.
                dt2.Columns.Add(new DataColumn("订单号", typeof(string)));
                dt2.Columns.Add(new DataColumn("创建人", typeof(string)));
                dt2.Columns.Add(new DataColumn("当时汇率", typeof(string)));
                dt2.Columns.Add(new DataColumn("本位币总费用", typeof(string)));
                dt2.Rows[0]["创建人"] = session.UserId;
                dt2.Rows[0]["当时汇率"] = convert.Rows[0]["人民币转其它汇率"];
                dt2.Rows[0]["本位币总费用"] = Transformation.ToDecimal(convert.Rows[0]["人民币转其它后总金额"]);
                dt2.TableName = "订单表";
                string batchInserOrUpdateSql1 = "";
                // TurnBatchInserOrUpdateSql returns the insert SQL. Its out text is split on
                // commas, and the first element is used as the new order's FGUID in every later
                // statement.
                string sqlsrt1 = SqlHelper.TurnBatchInserOrUpdateSql(dt2, out batchInserOrUpdateSql1, "Y", 0);
                batchInserOrUpdateSql1 = batchInserOrUpdateSql1.Split(',')[0];
                // cons.ids is a comma list of cart FIDs. Quotes are doubled and commas become
                // quoted separators, so "11,12" becomes in('11','12'), and those cart rows are
                // attached to the new order by its GUID.
                string updatecar = sqlsrt1 + "update 购物车信息 set 订单表外键='" + batchInserOrUpdateSql1 + "' where fid in('" + cons.ids.Replace("'", "''").Replace(",", "','") + "');";

                //下单与余额支付同一事务：任一步失败都不留下订单
                int count = 0;
                // Order matters inside the scope. The first batch inserts the order and updates
                // the cart; the lookup then reads the new FID by FGUID, and that FID feeds both
                // the write-off and the order number. An exception inside the block skips
                // Complete, so the scope is disposed uncompleted.
                using (TransactionScope scope = new TransactionScope())
                {
                    //修改购物车数量
                    count = SqlHelper.ExecuteSQL(updatecar + quantitySql, null);
                    //获取订单id
                    DataTable order = SqlHelper.SimpleSearch("订单表", $" and FGUID='{batchInserOrUpdateSql1}'",
                        "*", " FID desc", "", "");
                    // The write-off uses the base-currency id and converted total from the earlier
                    // conversion, with the new order's FID as source. The 订单号 set next is "DG"
                    // plus the FID left-padded with zeros to six digits: FID 42 gives DG000042,
                    // and FID 1234567 stays DG1234567 because PadLeft never truncates.
                    string writeoff = $@"INSERT INTO T_AR_WRITEOFFRECORDS (FCREATEDATE,FCREATERID,FCURRENCYID,FCUSTOMERID,FSRCID,FSRCTYPE,FWRITEOFFAMOUNT,FWRITEOFFTYPE) 
VALUES (getdate(),'{session.UserId}','{convert.Rows[0]["本位币别id"]}','{session.UserId}','{order.Rows[0]["FID"]}','代购订单','{convert.Rows[0]["人民币转其它后总金额"]}','余额');";
                    //修改订单编号
                    string writeoff1 = @$"update 订单表 set 订单号='DG{order.Rows[0]["FID"].ToString().PadLeft(6, '0')}' where fguid='{batchInserOrUpdateSql1}';";
                    //余额支付事务处理
                    count = SqlHelper.ExecuteSQL(writeoff + writeoff1, null);
                    scope.Complete();
                }
                // count holds only the second batch's result, so this check reflects the write-off
                // and numbering, not the cart update.
                if (count > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "下单成功！";
                }
            }
            catch (Exception ex)
            {
                // A standalone ROLLBACK statement is sent through ExecuteSQL. The caller gets the
                // same fixed message for every failure, and the exception detail goes only to the
                // error log.
                SqlHelper.ExecuteSQL("ROLLBACK;", null);
                responseModel.msg = string.Format("下单失败,余额不足！");
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }
            return this.Json(responseModel);
        }

        /// <summary>
        /// Same flow as AliLowerOrder, with two differences: a shortfall returns the balance
        /// message instead of throwing, and only the amount is rounded before the comparison.
        /// </summary>
        [HttpPost]
        public IHttpActionResult LowerOrder()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                string quantitySql = "";
                DataTable dt = Transformation.ToJson1(cons.tjdsz1提交的数组1).ToTable();
                //更新需要下单商品的数量
                foreach (DataRow dr in dt.Rows)
                {
                    if (Transformation.ToInt(dr["数量"]) > 1)
                    {
                        quantitySql += " update 购物车信息 set 数量='" + SqlText(dr["数量"]) + "' where fid=" + SqlNumber(dr["FID"]) + ";";
                    }
                }

                DataTable dt1 = Transformation.ToJson1(cons.tjdsz0提交的数组0).ToTable();
                //退换汇率
                DataTable convert = ToolDALHelper.AmountAfterConversion(session.UserId.ToString(), Transformation.ToDecimal(dt1.Rows[0]["提交的金额"]));
                // Only the converted amount is rounded to two decimals, in double, and then
                // compared with the raw balance. With a balance of 100.00, an amount of 100.004
                // rounds to 100.00 and passes, while 100.006 rounds to 100.01 and is refused.
                if (Math.Round(Transformation.ToDouble(convert.Rows[0]["人民币转其它后总金额"]), 2) > Transformation.ToDouble(convert.Rows[0]["本位币余额"]))
                {
                    responseModel.code = HttpResponseCode.Fail;
                    responseModel.msg = $@"余额不足！当前余额
  ￥ {Transformation.ToDecimal(convert.Rows[0]["其它转人民币后的余额"]).ToString("f2")}   {convert.Rows[0]["本位币名称"]} {Transformation.ToDecimal(convert.Rows[0]["本位币余额"]).ToString("f2")}";
                    return this.Json(responseModel);
                }
                //添加订单表
                DataTable dt2 = Transformation.ToJson1(cons.tjdsz提交的数组).ToTable();
                dt2.Columns.Add(new DataColumn("订单号", typeof(string)));
                dt2.Columns.Add(new DataColumn("创建人", typeof(string)));
                dt2.Columns.Add(new DataColumn("当时汇率", typeof(string)));
                dt2.Columns.Add(new DataColumn("本位币总费用", typeof(string)));
                dt2.Rows[0]["创建人"] = session.UserId;
                dt2.Rows[0]["当时汇率"] = convert.Rows[0]["人民币转其它汇率"];
                dt2.Rows[0]["本位币总费用"] = Transformation.ToDecimal(convert.Rows[0]["人民币转其它后总金额"]);
                dt2.TableName = "订单表";
                string batchInserOrUpdateSql1 = "";
                // As in AliLowerOrder, the first comma-separated element of the out text becomes
                // the new order's FGUID.
                string sqlsrt1 = SqlHelper.TurnBatchInserOrUpdateSql(dt2, out batchInserOrUpdateSql1, "Y", 0);
                batchInserOrUpdateSql1 = batchInserOrUpdateSql1.Split(',')[0];
                // The ids list is quoted element by element, so "11,12" becomes in('11','12').
                string updatecar = sqlsrt1 + "update 购物车信息 set 订单表外键='" + batchInserOrUpdateSql1 + "' where fid in('" + cons.ids.Replace("'", "''").Replace(",", "','") + "');";

                //下单与余额支付同一事务：任一步失败都不留下订单
                int count = 0;
                // The cart batch must run before the FGUID lookup, because the write-off and the
                // DG number both need the FID of the order inserted by that batch.
                using (TransactionScope scope = new TransactionScope())
                {
                    //修改购物车数量
                    count = SqlHelper.ExecuteSQL(updatecar + quantitySql, null);
                    //获取订单id
                    DataTable order = SqlHelper.SimpleSearch("订单表", $" and FGUID='{batchInserOrUpdateSql1}'",
                        "*", " FID desc", "", "");
                    string writeoff = $@"INSERT INTO T_AR_WRITEOFFRECORDS (FCREATEDATE,FCREATERID,FCURRENCYID,FCUSTOMERID,FSRCID,FSRCTYPE,FWRITEOFFAMOUNT,FWRITEOFFTYPE) 
VALUES (getdate(),'{session.UserId}','{convert.Rows[0]["本位币别id"]}','{session.UserId}','{order.Rows[0]["FID"]}','代购订单','{convert.Rows[0]["人民币转其它后总金额"]}','余额');";
                    //修改订单编号
                    string writeoff1 = @$"update 订单表 set 订单号='DG{order.Rows[0]["FID"].ToString().PadLeft(6, '0')}' where fguid='{batchInserOrUpdateSql1}';";
                    //余额支付事务处理
                    count = SqlHelper.ExecuteSQL(writeoff + writeoff1, null);
                    scope.Complete();
                }
                // count reflects only the write-off and numbering batch.
                if (count > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "下单成功！";
                }
            }
            catch (Exception ex)
            {
                // Every failure here reports insufficient balance; the real cause is recorded only
                // in the error log.
                responseModel.msg = string.Format("下单失败：{0}！", "余额不足！");
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }
            return this.Json(responseModel);
        }

        /// <summary>
        /// 补校价
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PayTheDifference()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // The order id is taken from the first row's FID and kept as quoted text through
                // SqlText, so it is compared against FID as a string literal.
                DataTable dt1 = Transformation.ToJson1(cons.tjdsz0提交的数组0).ToTable();
                string id = SqlText(dt1.Rows[0]["FID"].ToString());
                string statusSql = "";
                // The lookup is restricted to orders created by the caller. An unknown id makes
                // Rows[0] throw, and the catch reports failure.
                DataTable ret = SqlHelper.SimpleSearch("订单表", $" and FID='{id}' and 创建人='{SqlText(session.UserId)}'", "*", " FID desc", "", "");
                DataRow dr = ret.Rows[0];

                //余额支付判断余额是否充足
                DataTable convert = ToolDALHelper.AmountAfterConversion(session.UserId.ToString(), dr["补差价"].ToDecimal());
                // The same two-decimal rounding as MakeUpDifference applies, here to the order's
                // 补差价 converted into the base currency.
                if (Transformation.ToDecimal(Transformation.ToDecimal(convert.Rows[0]["人民币转其它后总金额"]).ToString("f2")) > Transformation.ToDecimal(Transformation.ToDecimal(convert.Rows[0]["本位币余额"]).ToString("f2")))
                {
                    responseModel.code = HttpResponseCode.Fail;
                    responseModel.msg = $@"余额不足！当前余额
  ￥ {Transformation.ToDecimal(convert.Rows[0]["其它转人民币后的余额"]).ToString("f2")}   {convert.Rows[0]["本位币名称"]} {Transformation.ToDecimal(convert.Rows[0]["本位币余额"]).ToString("f2")}";
                    return this.Json(responseModel);
                }
                //余额支付表增加额外费用支付记录
                string writeoff = "INSERT INTO T_AR_WRITEOFFRECORDS  " +
                    "(FCREATEDATE,FCREATERID,FCURRENCYID,FCUSTOMERID,FSRCID,FSRCTYPE,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FREMARKS) VALUES" +
                    $@" (getdate(),'{session.UserId}','{convert.Rows[0]["本位币别id"]}','{session.UserId}','{id}','代购订单','{convert.Rows[0]["人民币转其它后总金额"]}','余额','补差价');";
                //余额支付修改订单状态，代购订单状态为待审核，跨境订单状态为待付款
                statusSql = "UPdate  订单表  set 状态='待审核' where FID='" + id + "'";
                // Orders with a non-empty 跨境订单Id move to '待付款' instead of the default '待审核'.
                if (!string.IsNullOrEmpty(ret.Rows[0]["跨境订单Id"].ToString()))
                {
                    statusSql = "UPdate  订单表  set 状态='待付款' where FID='" + id + "'";
                }

                // The transaction is expressed in the SQL text itself, as BEGIN TRANSACTION, the
                // write-off, the status update and COMMIT. The leading ';' of the closing fragment
                // separates COMMIT from the status update, which has no terminator of its own.
                string writeoff2 = @"BEGIN TRANSACTION; ";
                string writeoff4 = "; COMMIT;";
                int count = 0;
                //余额支付事务处理
                count = SqlHelper.ExecuteSQL(writeoff2 + writeoff + statusSql + writeoff4, null);
                // Success requires a positive count from the batch.
                if (count > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "下单成功！";
                }
            }
            catch (Exception ex)
            {
                // On failure a standalone ROLLBACK is sent, and the raw exception message is
                // returned as msg.
                SqlHelper.ExecuteSQL("ROLLBACK;", null);
                responseModel.msg = string.Format(ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }
            return this.Json(responseModel);
        }



        /// <summary>
        /// 订单下单运单id进货时生成海外订单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult LowerOrderWithOrderId()
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                string jsonStr = System.Web.HttpContext.Current.Server.UrlDecode(base.Request.Content.ReadAsStringAsync().Result);
                Conditions cons = jsonStr.ToObject<Conditions>();
                cons.Token = cons.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(cons.Token, out session) && !CommonFunctionHelper.ExternalValidSession(cons.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                string quantitySql = "";
                // Cart quantities are handled as in LowerOrder: only rows with 数量 above one are
                // rewritten.
                DataTable dt = Transformation.ToJson1(cons.tjdsz1提交的数组1).ToTable();
                //更新需要下单商品的数量
                foreach (DataRow dr in dt.Rows)
                {
                    if (Transformation.ToInt(dr["数量"]) > 1)
                    {
                        quantitySql += " update 购物车信息 set 数量='" + SqlText(dr["数量"]) + "' where fid=" + SqlNumber(dr["FID"]) + ";";
                    }
                }

                DataTable dt1 = Transformation.ToJson1(cons.tjdsz0提交的数组0).ToTable();
                //退换汇率
                DataTable convert = ToolDALHelper.AmountAfterConversion(session.UserId.ToString(), Transformation.ToDecimal(dt1.Rows[0]["提交的金额"]));
                // The same rounding rule as LowerOrder applies: only the amount is rounded, then
                // compared with the raw balance.
                if (Math.Round(Transformation.ToDouble(convert.Rows[0]["人民币转其它后总金额"]), 2) > Transformation.ToDouble(convert.Rows[0]["本位币余额"]))
                {
                    responseModel.code = HttpResponseCode.Fail;
                    responseModel.msg = $@"余额不足！当前余额
  ￥ {Transformation.ToDecimal(convert.Rows[0]["其它转人民币后的余额"]).ToString("f2")}   {convert.Rows[0]["本位币名称"]} {Transformation.ToDecimal(convert.Rows[0]["本位币余额"]).ToString("f2")}";
                    return this.Json(responseModel);
                }
                //添加订单表
                DataTable dt2 = Transformation.ToJson1(cons.tjdsz提交的数组).ToTable();
                dt2.Columns.Add(new DataColumn("订单号", typeof(string)));
                dt2.Columns.Add(new DataColumn("创建人", typeof(string)));
                dt2.Columns.Add(new DataColumn("当时汇率", typeof(string)));
                dt2.Columns.Add(new DataColumn("本位币总费用", typeof(string)));
                dt2.Rows[0]["创建人"] = session.UserId;
                dt2.Rows[0]["当时汇率"] = convert.Rows[0]["人民币转其它汇率"];
                dt2.Rows[0]["本位币总费用"] = Transformation.ToDecimal(convert.Rows[0]["人民币转其它后总金额"]);
                dt2.TableName = "订单表";
                string batchInserOrUpdateSql1 = "";
                string sqlsrt1 = SqlHelper.TurnBatchInserOrUpdateSql(dt2, out batchInserOrUpdateSql1, "Y", 0);
                batchInserOrUpdateSql1 = batchInserOrUpdateSql1.Split(',')[0];
                // Cart rows listed in ids are tied to the new order through its FGUID.
                string updatecar = sqlsrt1 + "update 购物车信息 set 订单表外键='" + batchInserOrUpdateSql1 + "' where fid in('" + cons.ids.Replace("'", "''").Replace(",", "','") + "');";

                //下单与余额支付同一事务：任一步失败都不留下订单
                int count = 0;
                // order is declared outside the scope because the success message after the block
                // needs its FID.
                DataTable order = null;
                // The cart batch runs first so that the FGUID lookup can find the inserted order.
                // Its FID then feeds the write-off, the DG number and the final message.
                using (TransactionScope scope = new TransactionScope())
                {
                    //修改购物车数量
                    count = SqlHelper.ExecuteSQL(updatecar + quantitySql, null);
                    //获取订单id
                    order = SqlHelper.SimpleSearch("订单表", $" and FGUID='{batchInserOrUpdateSql1}'",
                        "*", " FID desc", "", "");
                    string writeoff = $@"INSERT INTO T_AR_WRITEOFFRECORDS (FCREATEDATE,FCREATERID,FCURRENCYID,FCUSTOMERID,FSRCID,FSRCTYPE,FWRITEOFFAMOUNT,FWRITEOFFTYPE) 
VALUES (getdate(),'{session.UserId}','{convert.Rows[0]["本位币别id"]}','{session.UserId}','{order.Rows[0]["FID"]}','代购订单','{convert.Rows[0]["人民币转其它后总金额"]}','余额');";
                    //修改订单编号于跨境订单id
                    var ddformat = Transformation.ToTable(cons.qttjz前台提交值.ToJson1());
                    // ddformat comes from qttjz前台提交值. With no rows, 跨境订单Id is written as an empty
                    // string.
                    string dgid = ddformat.Rows.Count > 0 ? ddformat.Rows[0]["orderId"].ToString() : "";
                    // A missing row defaults 运费 to "0", which keeps the total's addition below
                    // numeric.
                    string yf = ddformat.Rows.Count > 0 ? ddformat.Rows[0]["运费"].ToString() : "0";
                    // A missing row leaves 实际总价 empty.
                    string sjzj = ddformat.Rows.Count > 0 ? ddformat.Rows[0]["实际总价"].ToString() : "";
                    // 运费 is stored as text and also added to 总费用 through SqlNumber, so "12.5"
                    // raises the total by 12.5. The cross-border id, order number and actual total
                    // are set in the same update, which finds the order by FGUID.
                    string writeoff1 = string.Format("update 订单表 set 跨境订单Id='{0}', 订单号='{1}',运费='{2}',实际总价='{3}',总费用=总费用+{4}  where fguid='{5}'", SqlText(dgid), "DG" + order.Rows[0]["FID"].ToString().PadLeft(6, '0'), SqlText(yf), SqlText(sjzj), SqlNumber(yf), batchInserOrUpdateSql1);

                    //余额支付并修改订单
                    count = SqlHelper.ExecuteSQL(writeoff + writeoff1, null);
                    scope.Complete();
                }
                // count reflects the write-off and order update only.
                if (count > 0)
                {
                    responseModel.code = HttpResponseCode.Success;
                    // On success msg carries the new order number, such as DG000042, rather than a
                    // sentence, so callers read the number from msg.
                    responseModel.msg = "DG" + order.Rows[0]["FID"].ToString().PadLeft(6, '0');
                }
            }
            catch (Exception ex)
            {
                // Every failure reports insufficient balance; details go only to the error log.
                responseModel.msg = string.Format("下单失败：{0}！", "余额不足！");
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, "", false, ex.GetExceptionMessage());
            }
            return this.Json(responseModel);
        }

        /// <summary>
        /// 删除购物车信息
        /// </summary>
        /// <param name="batchShoppingCartModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DelShoppingCartGoodsInfo(BatchShoppingCartModel batchShoppingCartModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                // This action and the three below receive a model bound by Web API instead of
                // reading the raw body. The token is validated as received, without the '+'
                // rewrite.
                if (!CommonFunctionHelper.ValidSession(batchShoppingCartModel.Token, out session) && !CommonFunctionHelper.ExternalValidSession(batchShoppingCartModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                // Deletion is delegated entirely to DaiGouDALHelper. A false result leaves the
                // response at Fail with no message.
                bool isSuccess = DaiGouDALHelper.DelShoppingCartGoodsInfo(batchShoppingCartModel);
                if (isSuccess)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "删除购物车商品信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("删除购物车商品信息失败：{0}！", ex.Message);
                // The model's Ids are written to the error log along with the exception.
                CommonController.WriteErroLog(session, ErrorLogType.AddShoppingCart, batchShoppingCartModel.Ids.ToString(), false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }

        /// <summary>
        /// 查询购物车信息
        /// </summary>
        /// <param name="customerShoppingCartModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShoppingCart(CustomerShoppingCartModel customerShoppingCartModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(customerShoppingCartModel.Token, out session) && !CommonFunctionHelper.ExternalValidSession(customerShoppingCartModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                // The full result list is fetched first, and paging then happens in memory.
                List<CustomerShoppingCartModel> customerShoppingCarts = DaiGouDALHelper.QueryShoppingCart(customerShoppingCartModel, session);

                // Paging applies only when page and limit are both positive. Otherwise every row
                // is returned and count is left unset.
                if (customerShoppingCartModel.page > 0 && customerShoppingCartModel.limit > 0)
                {
                    // count holds the total before slicing. With 25 rows, page 3 and limit 10, the
                    // response has count 25 and data holding rows 21 to 25.
                    responseModel.count = customerShoppingCarts.Count;
                    customerShoppingCarts = customerShoppingCarts.Skip((customerShoppingCartModel.page - 1) * customerShoppingCartModel.limit).Take(customerShoppingCartModel.limit).ToList();

                }

                responseModel.code = HttpResponseCode.Success;
                responseModel.data = customerShoppingCarts;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询商品信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryExpress, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }



        /// <summary>
        /// 新增商品信息
        /// </summary>
        /// <param name="goodsInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddGoodsInfo(GoodsInfoModel goodsInfo)
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(goodsInfo.Token, out session) && !CommonFunctionHelper.ExternalValidSession(goodsInfo.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }
                // CreaterId is overwritten with the session user, so the creator comes from the
                // token rather than from the payload.
                goodsInfo.CreaterId = session.UserId;
                string result = DaiGouDALHelper.AddGoodsInfo(goodsInfo);
                // A non-blank return from AddGoodsInfo counts as success. A blank return leaves
                // the response at Fail with no message.
                if (!string.IsNullOrWhiteSpace(result))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "新增商品信息成功！";
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("新增商品信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddGoodsInfo, goodsInfo.GoodsName.ToString(), false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }

        /// <summary>
        /// 查询商品信息
        /// </summary>
        /// <param name="goodsInfoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryGoodsInfo(GoodsInfoModel goodsInfoModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel()
            { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(goodsInfoModel.Token, out session) && !CommonFunctionHelper.ExternalValidSession(goodsInfoModel.Token, out session))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return this.Json(responseModel);
                }

                // The helper returns the whole filtered list, and the same in-memory paging
                // follows.
                List<GoodsInfoModel> goodsInfos = DaiGouDALHelper.QueryGoodsInfo(goodsInfoModel, session);

                // Paging needs both values positive. For example, page 2 with limit 10 skips 10
                // rows and takes up to 10, while count keeps the unsliced total.
                if (goodsInfoModel.page > 0 && goodsInfoModel.limit > 0)
                {
                    responseModel.count = goodsInfos.Count;
                    goodsInfos = goodsInfos.Skip((goodsInfoModel.page - 1) * goodsInfoModel.limit).Take(goodsInfoModel.limit).ToList();

                }

                responseModel.code = HttpResponseCode.Success;
                responseModel.data = goodsInfos;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询商品信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryExpress, "", false, ex.GetExceptionMessage());
            }

            return this.Json(responseModel);
        }
    }



}
