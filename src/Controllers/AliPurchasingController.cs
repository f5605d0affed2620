/*
 * Links local order, cart, stock and receipt tables to the 1688 cross-border trade gateway through
 * Web API actions. Each action except GetJson_Menu first accepts the caller's token through
 * ValidSession or, failing that, ExternalValidSession. The action then either builds a signed
 * gateway URL and returns it in data for the client to call, or calls the gateway itself with
 * HttpClient and writes the outcome into 订单表 and related tables. Every gateway path is signed by
 * sign, using the app key, secret and access tokens read from configuration. An order row moves to
 * 待付款 in CreateCrossOrderAndSetSql, then to 采购完成 in PayOrder, and finally to 已取消 in RefundOrder,
 * which reads back the order JSON stored at creation.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 阿里巴巴（1688）跨境采购接口
    /// </summary>
    public class AliPurchasingController : ApiController
    {
        /// <summary>
        /// 传入的日志实例
        /// </summary>
        static readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// The four ALi_* values are read from configuration once, when the class is first used,
        /// and all requests share them. sign keys its HMAC with this secret, and the app key is
        /// appended to every API path, both for signing and for the request URL.
        /// </summary>
        private static readonly string aLi_AppSecret = ConfigHelper.GetConfigValue("ALi_AppSecret");
        /// <summary>
        /// Access token placed in the URLs built by SelectCrossOrder, CreateCrossOrder,
        /// QueryCategoryInfo and GetAllAliUrl, which are returned to the client rather than called
        /// here.
        /// </summary>
        private static readonly string aLi_access_token = ConfigHelper.GetConfigValue("ALi_access_token");
        private static readonly string aLi_AppKey = ConfigHelper.GetConfigValue("ALi_AppKey");
        /// <summary>
        /// Access token used by the actions that call the gateway themselves: refund, cancel,
        /// logistics pull, payment and CreateCrossOrderAndSetSql.
        /// </summary>
        private static readonly string aLi_pay_access_token = ConfigHelper.GetConfigValue("ALi_pay_access_token");
        /// <summary>
        /// FNUMBER of the T_BD_STOCK row whose contact, phone, postcode and address become the
        /// delivery address for every order pushed by CreateCrossOrderAndSetSql.
        /// </summary>
        public const string DefaultFNUMBER = "泰国仓库";
        /// <summary>
        /// Gateway prefix. It is never part of the signed text: sign receives only the path after
        /// this prefix plus "/" and the app key, while the request URL is this prefix followed by
        /// that same path.
        /// </summary>
        private const string urlPath = "https://gw.open.1688.com/openapi/";

        [HttpPost]
        public string GetJson_Menu()
        {
            // Resolves the folder configured under ExportFilePath through LocalPath, appends a
            // fixed file name, and returns the whole text unchanged. There is no try block here,
            // so a missing file or folder makes the exception leave the action.
            string jsonResult = System.IO.File.ReadAllText(DAL.JYWMS.fileoperate.LocalPath(Library.ConfigHelper.GetConfigValue(Model.ConfigKey.ExportFilePath) + "\\集豹pc菜单.txt"));
            return jsonResult;
        }
        #region "客户群管理"

        #region "客户信息管理"

        /// <summary>
        /// 订单退款
        /// </summary>
        /// <returns></returns>
        public async Task<IHttpActionResult> RefundOrder(Model.订单表 aliPurchasingCrossOrder)
        {
            // code starts as Fail and msg as a generic refund failure. Only the dealResult check
            // near the end switches them to success, so every early return keeps Fail.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            httpResponseModel.msg = "退款失败";
            UserSession userSession = new UserSession();
            try
            {
                // Either check accepting the token is enough. userSession then holds what the last
                // check that ran wrote, and its UserId is later recorded as CreaterId on the
                // balance-return receipt.
                if (!CommonFunctionHelper.ValidSession(aliPurchasingCrossOrder.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingCrossOrder.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;
                //查询本地派单信息
                DataTable dtOIdInfo = SqlHelper.SimpleSearch("订单表", " and FID='" + EscapeSqlValue(aliPurchasingCrossOrder.FID) + "'", "*", " FID desc");
                // Write-off rows are matched by FSRCID equal to the order FID. Only their count is
                // used: the branch below runs only when the order row and at least one write-off
                // row both exist. Otherwise the action answers that the order was not found.
                DataTable dtWriteOffInfo = SqlHelper.SimpleSearch("T_AR_WRITEOFFRECORDS", " and FSRCID='" + EscapeSqlValue(aliPurchasingCrossOrder.FID) + "'", "*", " FID desc");
                // Creator id from the order row. It scopes the cancelling UPDATE and identifies
                // the customer whose balance is credited. It is 0 only when no order row exists,
                // and in that case the branch below is not entered.
                long lngCreaterId = dtOIdInfo.Rows.Count > 0 ? StringHelper.ToLong(dtOIdInfo.Rows[0]["创建人"]) : 0;

                if (dtOIdInfo.Rows.Count > 0 && dtWriteOffInfo.Rows.Count > 0)
                {
                    string str订单状态 = dtOIdInfo.Rows[0]["状态"].ToString();
                    // Status chooses the remote step. 待审核 skips the gateway and goes straight to
                    // local cancel and credit. 采购完成 or 已完成 goes through the refund-reason lookup
                    // and createRefund. Any other status calls trade.cancel.
                    if (str订单状态 != "待审核")
                    {
                        if (str订单状态 == "采购完成" || str订单状态 == "已完成")
                        {
                            // 跨境订单信息 holds the buyerView response text stored by
                            // CreateCrossOrderAndSetSql, and shippingFee and totalAmount are read
                            // from its result.baseInfo below. If the text does not parse as JSON,
                            // JObject.Parse throws and the outer catch reports the refund as
                            // failed.
                            var jobject = JObject.Parse(dtOIdInfo.Rows[0]["跨境订单信息"].ToString());
                            var intStatus = jobject["result"]["baseInfo"]["status"]?.ToString();//（waitbuyerpay未付款，waitsellersend待分拣，waitlogisticstakein待集货，waitbuyerreceive待收货，confirm_goods已收货，success成功，cancel取消）

                            //预申请退款
                            Dictionary<string, object> dic = new Dictionary<string, object>();
                            // orderId carries the local 跨境订单Id, i.e. the 1688 order number
                            // returned when the order was created.
                            dic.Add("orderId", dtOIdInfo.Rows[0]["跨境订单Id"]);
                            // orderEntryIds is a one-element JSON array holding the same 跨境订单Id;
                            // for example, 123 is sent as "[123]".
                            dic.Add("orderEntryIds", JsonConvert.SerializeObject(new long[] { long.Parse(dtOIdInfo.Rows[0]["跨境订单Id"].ToString()) }));
                            dic.Add("goodsStatus", "refundWaitSellerSend");
                            dic.Add("access_token", aLi_pay_access_token);
                            // The signature covers every parameter added so far. _aop_signature is
                            // added only afterwards, so it is not part of its own input. Each
                            // gateway call in this file follows the same sign-then-add order.
                            string str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.getRefundReasonList" + "/" + aLi_AppKey, dic);
                            dic.Add("_aop_signature", str_aop_signature);
                            string url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.getRefundReasonList" + "/" + aLi_AppKey;
                            if (dic.Count > 0)
                            {
                                // Parameters are joined in dictionary order as raw key=value pairs
                                // separated by &, so the query carries the same value text that
                                // sign concatenated.
                                url = url + "?" + string.Join("&", dic.Select(s => s.Key + "=" + s.Value?.ToString()));
                            }
                            using (HttpClient client = new HttpClient())
                            {
                                HttpResponseMessage response = await client.GetAsync(url);
                                var result = await response.Content.ReadAsStringAsync();
                                var resultObject = JObject.Parse(result);
                                // Success is read from result.success, and a missing flag is
                                // treated the same as false, ending the refund before any local
                                // change.
                                bool? success = resultObject["result"]["success"] == null ? (bool?)null : Transformation.ToBool(resultObject["result"]["success"]);
                                if (!success.HasValue || success == false)
                                {
                                    httpResponseModel.msg = string.Format("退款失败，{0}", "查找退款退货状态接口出错");
                                    return Json(httpResponseModel);
                                }
                                dic.Clear();//清空字典中的结果，以便发起下一轮请求
                                #region 申请退款
                                // result.result.reasons lists the refund reasons the gateway
                                // offers for this order and goods status.
                                var reasons = resultObject["result"]["result"]["reasons"];
                                // Picks the reason named "不想买了". If no reason has that name,
                                // desiredValue is null, reading its id for applyReasonId throws,
                                // and the outer catch turns that into a failure message.
                                JToken desiredValue = reasons.FirstOrDefault(r => r["name"].ToString() == "不想买了");

                                dic.Add("orderId", dtOIdInfo.Rows[0]["跨境订单Id"]);
                                dic.Add("orderEntryIds", JsonConvert.SerializeObject(new long[] { long.Parse(dtOIdInfo.Rows[0]["跨境订单Id"].ToString()) }));
                                dic.Add("disputeRequest", "refund");//退款传：refund ，退货退款传：return_refund
                                // The shipping fee is kept as text so it can be parsed here for
                                // applyCarriage and again below for the refund amount.
                                string str运费 = jobject["result"]["baseInfo"]["shippingFee"]?.ToString();
                                dic.Add("applyCarriage", (int)(decimal.Parse(str运费) * 100));//运费（必填），单位是 “分”，实际发生的运费，需小于总金额
                                // The refund excludes shipping. For example, totalAmount "100.00"
                                // and shippingFee "12.50" give applyCarriage 1250 and applyPayment
                                // (100.00 − 12.50) × 100 = 8750. The int cast drops any digits
                                // beyond hundredths.
                                decimal dec退款金额 = decimal.Parse(jobject["result"]["baseInfo"]["totalAmount"]?.ToString()) - decimal.Parse(str运费);
                                dic.Add("applyPayment", (int)(dec退款金额 * 100));
                                dic.Add("applyReasonId", desiredValue["id"]);
                                dic.Add("description", "申请退款");
                                dic.Add("goodsStatus", "refundWaitSellerSend");
                                dic.Add("access_token", aLi_pay_access_token);
                                str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.createRefund" + "/" + aLi_AppKey, dic);
                                dic.Add("_aop_signature", str_aop_signature);
                                url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.createRefund" + "/" + aLi_AppKey;
                                if (dic.Count > 0)
                                {
                                    url = url + "?" + string.Join("&", dic.Select(s => s.Key + "=" + s.Value?.ToString()));
                                }
                                response = await client.GetAsync(url);
                                result = await response.Content.ReadAsStringAsync();
                                resultObject = JObject.Parse(result);
                                // createRefund also reports under result.success; on failure the
                                // gateway text in result.message is passed back to the client.
                                success = resultObject["result"]["success"] == null ? (bool?)null : Transformation.ToBool(resultObject["result"]["success"]);
                                if (!success.HasValue || success == false)
                                {
                                    httpResponseModel.msg = string.Format("退款失败，{0}", resultObject["result"]["message"]?.ToString());
                                    return Json(httpResponseModel);
                                }
                                #endregion
                            }
                        }
                        else
                        {
                            //使用对象初始化器创建字典
                            Dictionary<string, object> dic = new Dictionary<string, object>
                            {
                                { "webSite", "1688" },
                                { "tradeID", dtOIdInfo.Rows[0]["跨境订单Id"] },
                                { "cancelReason", "other" },
                                { "remark", "" },
                                { "access_token", aLi_pay_access_token }
                            };
                            // The cancel dictionary is signed as built, including remark with an
                            // empty value, so "remark" alone contributes to the signed text.
                            string str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.cancel" + "/" + aLi_AppKey, dic);
                            dic.Add("_aop_signature", str_aop_signature);
                            string url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.cancel" + "/" + aLi_AppKey;
                            if (dic.Count > 0)
                            {
                                url = url + "?" + string.Join("&", dic.Select(s => s.Key + "=" + s.Value?.ToString()));
                            }
                            using (HttpClient client = new HttpClient())
                            {
                                HttpResponseMessage response = await client.GetAsync(url);
                                var result = await response.Content.ReadAsStringAsync();
                                var resultObject = JObject.Parse(result);

                                // Unlike the refund calls, cancel reports success and errorMessage
                                // at the top level of the response.
                                bool? success = resultObject["success"] == null ? (bool?)null : Transformation.ToBool(resultObject["success"]);
                                if (!success.HasValue || success == false)
                                {
                                    httpResponseModel.msg = string.Format("退款失败，{0}", resultObject["errorMessage"]?.ToString());
                                    return Json(httpResponseModel);
                                }
                            }
                        }
                    }
                    #region "执行数据库修改并返还余额"
                    // Local cancellation is reached only after any remote step succeeded, because
                    // each remote failure returned earlier and left the order row unchanged. The
                    // UPDATE matches both FID and creator.
                    StringBuilder sbSQLString = new StringBuilder();
                    sbSQLString.Append(string.Format("Update  订单表 set 状态='已取消' where FID='{0}' and 创建人='{1}';", EscapeSqlValue(aliPurchasingCrossOrder.FID), lngCreaterId));
                    // Customer looked up by creator id with no session. When none is found, no
                    // receipt is written, but the order is still cancelled below.
                    var customer = CustomerDALHelper.QueryCustomer(new CustomerModel() { Id = lngCreaterId }, (UserSession)null).FirstOrDefault();
                    if (customer != null)
                    {
                        // The amount returned is the order's 本位币总费用, not the 1688 amounts used in
                        // the refund request.
                        decimal dec返还金额 = Transformation.ToDecimal(dtOIdInfo.Rows[0]["本位币总费用"]);
                        // A balance-return receipt with account 1, exchange rate 1, audit status
                        // "0", the customer's currency and company, and the current user as
                        // creator. It is written before the order UPDATE runs, so it exists even
                        // if that UPDATE then changes no rows.
                        ReceiptModel receiptModel = new ReceiptModel()
                        {
                            AccountId = 1,
                            Amount = dec返还金额,
                            AuditStatus = "0",
                            CurrencyId = customer.CurrencyId,
                            CompanyId = StringHelper.ToLong(customer.Company),
                            PayType = "电商取消返还余额",
                            CreaterId = userSession.UserId,
                            CustomerId = lngCreaterId,
                            PaidDate = DateTime.Now.ToString(),
                            SerialNumber = "",
                            ExchangeRate = 1,
                            Remarks = string.Format("取消客户订单 返还余额")
                        };
                        long receiptId;
                        bool addResult = ReceiptDALHelper.AddReceipt(receiptModel, out receiptId);
                    }
                    // Success depends only on this UPDATE affecting at least one row. If the FID
                    // and creator pair no longer matches, dealResult stays false and the reply
                    // stays a failure.
                    int intDBReturnValue = SqlHelper.ExecuteSQL(sbSQLString.ToString());
                    if (intDBReturnValue > 0)
                    {
                        dealResult = true;
                    }
                    #endregion
                }
                else
                {
                    // Reached when either the order row or its write-off record is missing.
                    httpResponseModel.msg = string.Format("退款失败,未查询到订单信息");
                }

                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("退款成功！");
                }
            }
            catch (Exception ex)
            {
                // The client gets only the exception message, while the full detail is logged
                // under "订单退款_RefundOrder".
                httpResponseModel.msg = string.Format("退款失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "订单退款_RefundOrder", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }





        /// <summary>
        /// 拉取1688快递物流单
        /// </summary>
        /// <returns></returns>
        public async Task<IHttpActionResult> AliGetLogisticsBillNo()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            // Collects one message per order, separated by <br />. It becomes msg whether the
            // batch fully succeeded or not.
            StringBuilder sbErrLogsInfo = new StringBuilder("");
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // Starts true, and any order that fails sets it false, so code becomes Success
                // only when none failed. Skipping an express number that is already linked does
                // not clear it.
                bool dealResult = true;
                // The body is read synchronously through .Result and URL-decoded before JSON
                // deserialization, so it is expected as URL-encoded JSON text.
                string responseString = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = Transformation.ToObject<Conditions>(responseString);
                // URL decoding has already turned '+' into a space, so both are rewritten; "ab+c"
                // and "ab c" both become "ab%2Bc" before the session checks.
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");//注意，前端有时传"+"作客户端的Token时，阿里会强转为" ",解决这个重大BUG
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                //查询本地派单信息
                var dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));
                // tjdsz提交的数组 is serialized and read back as a DataTable, one row per order, and
                // each row must carry FID.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow drOId = dt.Rows[i];
                    // If no local row matches, orderId is sent as an empty string. The error
                    // messages below read Rows[0], which then throws into the outer catch and ends
                    // the whole batch.
                    DataTable dtOIDInfo = SqlHelper.SimpleSearch("订单表", " and FID='" + EscapeSqlValue(drOId["FID"].ToString()) + "'", "*", " FID desc");

                    #region "执行调用阿里巴巴拉取接口，获取该客户在集豹系统填写的分销快递单信息"

                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    string str_orderId = dtOIDInfo.Rows.Count > 0 ? dtOIDInfo.Rows[0]["跨境订单Id"].ToString() : "";
                    dic.Add("webSite", "1688");
                    dic.Add("orderId", str_orderId);
                    dic.Add("access_token", aLi_pay_access_token);
                    // buyerView logistics query for one 1688 order, signed with the pay token.
                    string str_aop_signature = sign("param2/1/com.alibaba.logistics/alibaba.trade.getLogisticsInfos.buyerView" + "/" + aLi_AppKey, dic);
                    dic.Add("_aop_signature", str_aop_signature);
                    string url = urlPath + "param2/1/com.alibaba.logistics/alibaba.trade.getLogisticsInfos.buyerView" + "/" + aLi_AppKey;

                    if (dic.Count > 0)
                    {
                        url = url + "?" + string.Join("&", dic.Select(s => s.Key + "=" + s.Value?.ToString()));
                    }

                    using (HttpClient client = new HttpClient())
                    {
                        try
                        {
                            // An HttpRequestException here makes the action return null at once,
                            // dropping the messages gathered for earlier orders.
                            HttpResponseMessage response = await client.GetAsync(url);
                            var result = await response.Content.ReadAsStringAsync();

                            var resultObject = JObject.Parse(result);

                            #region 接口返回信息解析处理
                            // The logistics API reports success and errorMessage at the top level;
                            // a missing flag counts as failure.
                            bool? success = resultObject["success"] == null ? (bool?)null : Transformation.ToBool(resultObject["success"]);
                            if (!success.HasValue || success == false)
                            {
                                dealResult = false;
                                sbErrLogsInfo.Append("订单号" + dtOIDInfo.Rows[0]["订单号"]?.ToString() + "拉取失败，" + "Message:" + resultObject["errorMessage"]?.ToString() + "<br />");
                                continue;
                            }

                            string str_result = resultObject["result"]?.ToString();//运单数组
                            // result is the array of waybills. A null or empty array means the
                            // order has no logistics record yet and is reported as a failure.
                            JArray jarr_result = str_result == null ? null : JArray.Parse(str_result);
                            if (jarr_result == null || jarr_result.Count <= 0)
                            {
                                dealResult = false;
                                sbErrLogsInfo.Append("订单号" + dtOIDInfo.Rows[0]["订单号"]?.ToString() + " 拉取单号失败，" + "Message:订单号1688查询失败,暂无该订单信息！<br />");
                                continue;
                            }

                            // Only the first waybill is used, and its logisticsBillNo is the
                            // express number bound to the local order.
                            var jobj_item = ((Newtonsoft.Json.Linq.JObject)(jarr_result[0]));//每个运单当中的物流单id，用来查询具体某个运单物流单详情
                            string str_logisticsBillNo = jobj_item["logisticsBillNo"].ToString();//物流单号
                            string str_orderEntryIds = jobj_item["orderEntryIds"].ToString();//订单id
                            string str_logisticsCompanyName = jobj_item["logisticsCompanyName"].ToString();//物流公司

                            #endregion

                            #region 更新数据库
                            // str_orderId is reused from here on to hold the local 订单号 for
                            // messages.
                            str_orderId = dtOIDInfo.Rows.Count > 0 ? dtOIDInfo.Rows[0]["订单号"].ToString() : "";
                            string str_SQLString = string.Empty;
                            int intDBReturnValue = 0;
                            //先判断该订单拉取的快递，是否已经绑定其他订单
                            var dt订单表 = SqlHelper.SimpleSearch("T_SAL_DELIVERYEXPRESS a left join 订单表 b on a.订单表GUID=b.FGUID",
                                " and a.fExpressNO='" + EscapeSqlValue(str_logisticsBillNo) + "' and a.订单表GUID  is not  null and a.订单表GUID!=''", " b.订单号 ", " a.FID ");
                            // The join finds any express row with this number already bound to an
                            // order, including this same order, so pulling an order a second time
                            // reports it as linked and skips it. The message names the bound
                            // order's 订单号.
                            if (dt订单表.Rows.Count > 0)
                            {
                                sbErrLogsInfo.Append("订单号" + dt订单表.Rows[0]["订单号"].ToString() + "此快递已关联运单（代购订单号），请先从运单中移除！<br />");
                                continue;
                            }
                            // Binds every existing express row with this number to the order's
                            // FGUID. A row count of 0 means no such row exists, so one is inserted
                            // instead.
                            intDBReturnValue = SqlHelper.ExecuteSQL(string.Format(@"update T_SAL_DELIVERYEXPRESS set 订单表GUID='{0}' where fExpressNO='{1}'", dtOIDInfo.Rows[0]["FGUID"], EscapeSqlValue(str_logisticsBillNo)));
                            if (intDBReturnValue == 0)
                            {
                                // The new express row gets the current time as created and stored
                                // dates, status 待入库, one piece, the creator's company looked up in
                                // T_BD_CUSTOMER, and the creator as customer. The creator is
                                // concatenated here, and {0} and {1} are filled on the next line.
                                str_SQLString = @"INSERT INTO T_SAL_DELIVERYEXPRESS (fExpressNO,FCREATEDATE,FSTORAGEDATE,FSTATUS,FPCS,FCOMPANYID,FCUSTOMERID,订单表GUID) VALUES ('{0}',getdate(),getdate(),'待入库',1,(select fCompany from T_BD_CUSTOMER where fid='" + dtOIDInfo.Rows[0]["创建人"] + "' limit 1),'" + dtOIDInfo.Rows[0]["创建人"] + @"','{1}')";
                                str_SQLString = string.Format(str_SQLString, EscapeSqlValue(str_logisticsBillNo), dtOIDInfo.Rows[0]["FGUID"]);
                                intDBReturnValue = SqlHelper.ExecuteSQL(str_SQLString);
                                if (intDBReturnValue > 0)
                                {
                                    sbErrLogsInfo.Append("订单号" + str_orderId + " Insert拉取绑定单号成功<br />");
                                }
                                else
                                {
                                    dealResult = false;
                                    sbErrLogsInfo.Append("订单号" + str_orderId + " 拉取单号成功，" + "Message:" + "但Inset绑定数据库修改失败！" + "<br />");
                                }
                            }
                            else
                            {
                                sbErrLogsInfo.Append("订单号" + str_orderId + " Update拉取绑定快递单成功<br />");
                            }
                            #endregion
                        }
                        catch (HttpRequestException)
                        {
                            return null;
                        }
                    }
                }
                    #endregion
                // msg carries every collected line, success or not, so the caller sees a result
                // for each order.
                httpResponseModel.msg = sbErrLogsInfo.ToString();
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }

            }
            catch (Exception ex)
            {
                // The collected lines are kept ahead of the exception text, so results for orders
                // handled before the failure are still returned.
                CommonController.WriteErroLog(userSession, ErrorLogType.AliGetLogisticsBillNo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("{0}<br />拉取单号失败：{1}！", sbErrLogsInfo, ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 订单付款
        /// </summary>
        /// <returns></returns>
        public async Task<IHttpActionResult> PayOrder()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                bool dealResult = false;
                // Same body handling and token rewrite as in AliGetLogisticsBillNo.
                string responseString = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = Transformation.ToObject<Conditions>(responseString);
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");//注意，前端有时传"+"作客户端的Token时，阿里会强转为" ",解决这个重大BUG
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                //查询本地派单信息
                var dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));
                // Only the first submitted row is paid. An empty array looks up FID '-1', which
                // leads to the not-found branch unless such a row exists.
                string strFID = dt.Rows.Count > 0? dt.Rows[0]["FID"].ToString() : "-1";
                DataTable dtOIDInfo = SqlHelper.SimpleSearch("订单表", " and FID='" + EscapeSqlValue(strFID) + "'", "*", " FID desc");
                if (dtOIDInfo.Rows.Count > 0)
                {
                    // long.Parse throws if 跨境订单Id is empty, for example for an order that was
                    // never pushed, and the outer catch reports a payment failure.
                    long cbOrderId = long.Parse(dtOIDInfo.Rows[0]["跨境订单Id"].ToString());

                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    Dictionary<string, long> prepareParam = new Dictionary<string, long>();
                    prepareParam.Add("orderId", cbOrderId);
                    // The preparePay parameter is one JSON object, for example {"orderId":123}.
                    dic.Add("tradeWithholdPreparePayParam", JsonConvert.SerializeObject(prepareParam));
                    dic.Add("access_token", aLi_pay_access_token);
                    string str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.pay.protocolPay.preparePay" + "/" + aLi_AppKey, dic);
                    dic.Add("_aop_signature", str_aop_signature);
                    string url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.pay.protocolPay.preparePay" + "/" + aLi_AppKey;
                    if (dic.Count > 0)
                    {
                        url = url + "?" + string.Join("&", dic.Select(s => s.Key + "=" + s.Value?.ToString()));
                    }
                    using (HttpClient client = new HttpClient())
                    {
                        try
                        {
                            HttpResponseMessage response = await client.GetAsync(url);
                            var result = await response.Content.ReadAsStringAsync();
                            var resultObject = JObject.Parse(result);
                            // Two checks must pass before anything local changes: the call's
                            // top-level success, then result.paySuccess. A missing or false value
                            // at either stage returns a failure.
                            bool? success = resultObject["success"] == null ? (bool?)null : Transformation.ToBool(resultObject["success"]);
                            if (!success.HasValue || success == false)
                            {
                                httpResponseModel.msg = string.Format("订单号" + dtOIDInfo.Rows[0]["订单号"] + "付款失败，" + "Message:" + resultObject["message"]?.ToString());
                                return Json(httpResponseModel);
                            }

                            string str_result = resultObject["result"]?.ToString();
                            JObject jarr_result = str_result == null ? null : JObject.Parse(str_result);
                            bool? paySuccess = jarr_result != null && jarr_result["paySuccess"] != null ? Transformation.ToBool(jarr_result["paySuccess"]) : (bool?)null;
                            if (!paySuccess.HasValue || paySuccess == false)
                            {
                                httpResponseModel.msg = string.Format("订单号" + dtOIDInfo.Rows[0]["订单号"] + "付款失败，请稍后再试!");
                                return Json(httpResponseModel);
                            }

                            string sqlstr = string.Empty;
                            string sql_begin = "BEGIN TRANSACTION; ";//将开始事务语句保存到SQL变量中
                            string sql_commit = "  COMMIT;";//将提交事务语句保存到SQL变量中
                            int intDBReturnValue = 0;
                            // The status moves to 采购完成, and the statement is sent wrapped in BEGIN
                            // TRANSACTION and COMMIT as one batch.
                            sqlstr = string.Format(@"update 订单表 set  状态='采购完成' where FID='{0}';", EscapeSqlValue(strFID));
                            sqlstr = sql_begin + sqlstr + sql_commit;
                            intDBReturnValue = SqlHelper.ExecuteSQL(sqlstr);
                            if (intDBReturnValue <= 0)
                            {
                                // When no row changed, a separate rollback statement is sent and
                                // the message says payment succeeded but the database update did
                                // not, because the gateway has already taken payment at this
                                // point.
                                SqlHelper.ExecuteSQL("rollback");////--事务回滚指令
                                httpResponseModel.msg = string.Format("订单号" + dtOIDInfo.Rows[0]["订单号"] + "付款成功，" + "Message:" + "数据库修改失败！");
                                return Json(httpResponseModel);
                            }
                            httpResponseModel.code = HttpResponseCode.Success;
                            httpResponseModel.msg = string.Format("订单号" + dtOIDInfo.Rows[0]["订单号"] + "付款成功");
                            return Json(httpResponseModel);
                        }
                        catch (HttpRequestException)
                        {
                            // An HttpRequestException makes the action return null instead of a
                            // JSON body.
                            return null;
                        }
                    }
                }
                else
                {
                    httpResponseModel.msg = string.Format("没有该订单信息！"); 
                }
            }
            catch (Exception ex)
            {
                // Failures before or after the gateway call are logged under AliPayOrder and
                // answered with the exception message.
                CommonController.WriteErroLog(userSession, ErrorLogType.AliPayOrder, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("付款失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 创建跨境订单并插入数据库
        /// </summary>
        /// <returns></returns>
        public async Task<IHttpActionResult> CreateCrossOrderAndSetSql()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            StringBuilder sbErrLogsInfo = new StringBuilder("");
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                bool dealResult = true;
                string responseString = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = Transformation.ToObject<Conditions>(responseString);
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");//注意，前端有时传"+"作客户端的Token时，阿里会强转为" ",解决这个重大BUG
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                #region "获取收货地址，注意，收货地址，应该是客户手上的快递基地（代购点集豹仓库）的收货地址"
                // Splits the stock address into an optional province ending in 省, city ending in
                // 市, and district (text ending in 区, or 镇 alone), then the rest as detail. For
                // example, "A省B市C区D" gives A省, B市, C区 and D.
                Regex regexp = new Regex("^(?<province>[^省]+省)?(?<city>[^市]+市)?(?<district>[^区镇]+区|镇)?(?<detail>.+)$",
           RegexOptions.Compiled | RegexOptions.Singleline);//校验地址正则表达式
                AddressParam addressParam = new AddressParam();

                // Every address check below returns before any order is pushed, so an incomplete
                // stock record blocks the whole batch.
                DataTable dtStock = SqlHelper.SimpleSearch("T_BD_STOCK", " AND FNUMBER ='" + DefaultFNUMBER + "' ", "*", " FID desc");//查询默认仓库
                if (dtStock.Rows.Count <= 0)
                {
                    httpResponseModel.msg = string.Format("推送1688失败！未找到仓库编码为[" + DefaultFNUMBER + "]的仓库信息,无法构建收货地址");
                    return Json(httpResponseModel);
                }
                DataRow drStock = dtStock.Rows[0];
                addressParam.fullName = drStock["FCONTACT"].ToString();
                string str;
                // The stock phone is used both as phone and as mobile.
                addressParam.phone = str = drStock["FPHONE"].ToString();
                addressParam.mobile = str;
                addressParam.postCode = drStock["FPOSTCODE"].ToString();
                if (string.IsNullOrEmpty(addressParam.fullName))
                {
                    httpResponseModel.msg = string.Format("推送1688失败！仓库编码为[" + DefaultFNUMBER + "]的仓库地址信息【联系人】不全面,无法构建收货地址");
                    return Json(httpResponseModel);
                }

                // The mobile must be 11 digits: a 1, then a digit from 3 to 9, then nine more
                // digits. Anything else stops the push.
                String phoneRegex = "^1[3-9]\\d{9}$";
                Regex regexpPhone = new Regex(phoneRegex);
                if (string.IsNullOrEmpty(addressParam.mobile) || !regexpPhone.IsMatch(addressParam.mobile))
                {
                    httpResponseModel.msg = string.Format("推送1688失败！仓库编码为[" + DefaultFNUMBER + "]的仓库地址信息【联系电话】不全面,无法构建收货地址");
                    return Json(httpResponseModel);
                }

                if (string.IsNullOrEmpty(addressParam.postCode))
                {
                    httpResponseModel.msg = string.Format("推送1688失败！仓库编码为[" + DefaultFNUMBER + "]的仓库地址信息【邮编】不全面,无法构建收货地址");
                    return Json(httpResponseModel);
                }

                // An empty FADDRESS does not match, because detail needs at least one character.
                // The area fields then stay unset, and the push continues with only name, phone
                // and postcode.
                var mc = regexp.Match(drStock["FADDRESS"].ToString());
                String province = string.Empty, city = string.Empty, district = string.Empty, detail = string.Empty;
                if (mc.Success)
                {
                    province = mc.Groups["province"].Value.Trim();
                    city = mc.Groups["city"].Value.Trim();
                    district = mc.Groups["district"].Value.Trim();
                    detail = mc.Groups["detail"].Value.Trim();
                    if (string.IsNullOrEmpty(province))
                    {
                        // Without a 省 part, the city is copied into province; for example, "B市C区D"
                        // gives province and city both "B市".
                        province = city;
                    }
                    // Rejects a match where city, district and the trimmed detail are all empty.
                    if (string.IsNullOrEmpty(city) && string.IsNullOrEmpty(district) && string.IsNullOrEmpty(detail))//如果地址错误的话，那也无法接单
                    {
                        httpResponseModel.msg = string.Format("推送1688失败！仓库编码为[" + DefaultFNUMBER + "]的仓库地址信息【地址】不全面,无法构建收货地址");
                        return Json(httpResponseModel);
                    }
                    addressParam.cityText = city;
                    addressParam.provinceText = province;
                    addressParam.areaText = district;
                    // The district value fills both areaText and townText.
                    addressParam.townText = district;
                    addressParam.address = detail;
                }
                #endregion 

                //查询本地派单信息
                var dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));
                // Each order has its own try. An HttpRequestException returns null for the whole
                // action, while other exceptions leave the loop for the outer catch.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        DataRow drOId = dt.Rows[i];
                        DataTable dtOIDInfo = SqlHelper.SimpleSearch("订单表", " and FID='" + EscapeSqlValue(drOId["FID"]?.ToString()) + "'", "*", " FID desc");
                        // Cart rows are found by 订单表外键 equal to the FGUID sent in the request row.
                        DataTable dtShopCarInfo = SqlHelper.SimpleSearch("购物车信息", " and 订单表外键='" + EscapeSqlValue(drOId["FGUID"].ToString()) + "'", "*", " FID desc");
                        if (dtOIDInfo.Rows.Count <= 0)
                        {
                            sbErrLogsInfo.Append("订单FID " + drOId["FID"] + " ,推送1688失败！未找到该订单信息！");
                            continue;
                        }

                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        dic.Add("flow", "general");//general（普通订单）, saleproxy（代销订单）
                        dic.Add("message", drOId["留言"].ToString());
                        dic.Add("isvBizType", "cross");//cn（内贸订单：国内1688交易）, cross（外贸订单：1688国际站交易）
                        // The address is rebuilt from detail on every pass, so the creator id and
                        // the "收" suffix do not pile up across orders.
                        addressParam.address = detail + drOId["创建人"].ToString() + "收";
                        dic.Add("addressParam", JsonConvert.SerializeObject(addressParam));
                        List<CargoParam> cargoParaml = new List<CargoParam>();
                        // One CargoParam per cart row, carrying quantity, offer id and spec id. An
                        // order with no cart rows sends an empty list.
                        for (int j = 0; j < dtShopCarInfo.Rows.Count; j++)
                        {
                            DataRow drShopCar = dtShopCarInfo.Rows[j];
                            CargoParam param = new CargoParam();
                            param.quantity = Transformation.ToInt(drShopCar["数量"]);
                            param.offerId = drShopCar["商品Id"].ToString();
                            param.specId = drShopCar["商品规格Id"].ToString();
                            cargoParaml.Add(param);
                        }
                        dic.Add("cargoParamList", JsonConvert.SerializeObject(cargoParaml));
                        dic.Add("access_token", aLi_pay_access_token);
                        // createCrossOrder is signed with the pay token. On failure its
                        // error_message goes into the batch message and the loop moves on.
                        string str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.createCrossOrder" + "/" + aLi_AppKey, dic);
                        dic.Add("_aop_signature", str_aop_signature);
                        string url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.createCrossOrder" + "/" + aLi_AppKey;
                        if (dic.Count > 0)
                        {
                            url = url + "?" + string.Join("&", dic.Select(s => s.Key + "=" + s.Value?.ToString()));
                        }
                        using (HttpClient client = new HttpClient())
                        {
                            HttpResponseMessage response = await client.GetAsync(url);
                            var result = await response.Content.ReadAsStringAsync();
                            var resultObject = JObject.Parse(result);
                            bool? success = resultObject["success"] == null ? (bool?)null : Transformation.ToBool(resultObject["success"]);
                            if (!success.HasValue || success == false)
                            {
                                dealResult = false;
                                sbErrLogsInfo.Append("订单号" + dtOIDInfo.Rows[0]["订单号"] + "推送失败，" + "Message:" + resultObject["error_message"]?.ToString() + "<br />");
                                continue;
                            }
                            string str_result = resultObject["result"]?.ToString();
                            // The creation result gives the new 1688 orderId and
                            // totalSuccessAmount.
                            var jobj_result = JObject.Parse(str_result);
                            string sqlstr = string.Empty;
                            string sql_begin = "BEGIN TRANSACTION; ";//将开始事务语句保存到SQL变量中
                            string sql_commit = "  COMMIT;";//将提交事务语句保存到SQL变量中
                            int intDBReturnValue = 0;
                            // A missing totalSuccessAmount leaves the value null, which formats as
                            // an empty 实际总价 in the UPDATE.
                            decimal? dec实际总价 = jobj_result["totalSuccessAmount"] == null ? (decimal?)null : Transformation.ToDecimal(jobj_result["totalSuccessAmount"]);
                            string str_orderId = jobj_result["orderId"].ToString();
                            //查询实际下单费用
                            Dictionary<string, object> dicOrder = new Dictionary<string, object>();
                            dicOrder.Add("webSite", "1688");
                            dicOrder.Add("orderId", long.Parse(str_orderId));
                            dicOrder.Add("access_token", aLi_pay_access_token);
                            // A second call on the same client fetches buyerView for the new
                            // order. Its raw response text, not parsed here, becomes 跨境订单信息, which
                            // RefundOrder later reads.
                            str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.get.buyerView" + "/" + aLi_AppKey, dicOrder);
                            dicOrder.Add("_aop_signature", str_aop_signature);
                            url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.get.buyerView" + "/" + aLi_AppKey;
                            if (dicOrder.Count > 0)
                            {
                                url = url + "?" + string.Join("&", dicOrder.Select(s => s.Key + "=" + s.Value?.ToString()));
                            }
                            response = await client.GetAsync(url);
                            result = await response.Content.ReadAsStringAsync();
                            if (dec实际总价.HasValue)
                            {
                                // The amount is divided by 100, so 12345 becomes 123.45.
                                dec实际总价 = dec实际总价 / 100;
                            }
                            if (result != null && result.Length > 500)
                            {
                                // Only the first 500 characters of the buyerView response are
                                // stored.
                                result = result.Substring(0, 500);
                            }
                            // The order gets the 1688 id, the actual price, status 待付款 and the
                            // response text, each string value passed through EscapeSqlValue.
                            sqlstr = string.Format(@"update 订单表 set 跨境订单Id='{0}',实际总价='{1}',状态='待付款',跨境订单信息='{2}' where FID='{3}';", EscapeSqlValue(str_orderId), dec实际总价, EscapeSqlValue(result), EscapeSqlValue(drOId["FID"].ToString()));
                            intDBReturnValue = SqlHelper.ExecuteSQL(sqlstr);
                            if (intDBReturnValue <= 0)
                            {
                                dealResult = false;
                                sbErrLogsInfo.Append("订单号" + dtOIDInfo.Rows[0]["订单号"] + "推送成功，" + "Message:" + "数据库修改失败!" + "<br />");
                                continue;
                            }

                            // Success asks the user to make up any difference between the actual
                            // 1688 price and the local total fee.
                            sbErrLogsInfo.Append("订单号" + dtOIDInfo.Rows[0]["订单号"] + "推送成功！请注意实际总价与总费用的差别，尽快填补差价" + "<br />");
                            continue;
                        }
                    }
                    catch (HttpRequestException hrEx)
                    {
                        return null;
                    }
                }
                // msg carries every per-order line, and code becomes Success only when dealResult
                // stayed true.
                httpResponseModel.msg = sbErrLogsInfo.ToString();
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }

            }
            catch (Exception ex)
            {
                // The exception text follows the lines already collected, so results for orders
                // pushed before the failure are still reported.
                CommonController.WriteErroLog(userSession, ErrorLogType.AliCreateCrossOrder, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("{0}<br />程序异常原因：{1}！", sbErrLogsInfo, ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询跨境订单
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult SelectCrossOrder(Model.AliPurchasingSelectCrossOrder aliPurchasingSelectCrossOrder)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aliPurchasingSelectCrossOrder.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingSelectCrossOrder.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;

                // The signed buyerView URL is built and returned in data without being called.
                // Once the token passes, success is reported unless signing throws.
                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    {"webSite", aliPurchasingSelectCrossOrder.webSite },
                    {"orderId", aliPurchasingSelectCrossOrder.orderId},
                    {"access_token", aLi_access_token}
                };
                string str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.get.buyerView" + "/" + aLi_AppKey, param);
                param.Add("_aop_signature", str_aop_signature);
                string url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.get.buyerView" + "/" + aLi_AppKey;
                if (param.Count > 0)
                {
                    url = url + "?" + string.Join("&", param.Select(s => s.Key + "=" + s.Value?.ToString()));
                }
                httpResponseModel.data = url;
                dealResult = true;
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("查询成功！");
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 创建跨境订单
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult CreateCrossOrder(Model.AliPurchasingCrossOrder aliPurchasingCrossOrder)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aliPurchasingCrossOrder.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingCrossOrder.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;

                // Everything comes from the client model, including address and cargo, with no
                // local stock lookup. The signed URL is returned in data, not called, under the
                // same "查询成功" message as the query builders.
                Dictionary<string, object> param = new Dictionary<string, object>
                {
                    { "flow", aliPurchasingCrossOrder.flow},
                    { "message", aliPurchasingCrossOrder.message},
                    { "isvBizType", aliPurchasingCrossOrder.isvBizType},
                    { "addressParam", JsonConvert.SerializeObject(aliPurchasingCrossOrder.addressParam)},
                    { "cargoParamList", JsonConvert.SerializeObject(aliPurchasingCrossOrder.cargoParamList)},
                    { "access_token", aLi_access_token}
                };
                string str_aop_signature = sign("param2/1/com.alibaba.trade/alibaba.trade.createCrossOrder" + "/" + aLi_AppKey, param);
                param.Add("_aop_signature", str_aop_signature);
                string url = urlPath + "param2/1/com.alibaba.trade/alibaba.trade.createCrossOrder" + "/" + aLi_AppKey;
                if (param.Count > 0)
                {
                    url = url + "?" + string.Join("&", param.Select(s => s.Key + "=" + s.Value?.ToString()));
                }
                httpResponseModel.data = url;
                dealResult = true;
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("查询成功！");
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AliCreateCrossOrder, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }



        /// <summary>
        /// 客户群-查询订单信息
        /// </summary>
        /// <param name="data">参数</param>
        /// <returns></returns>
        public IHttpActionResult QueryOrderWithAliWithParma(Model.订单表 data)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            string strJsonError = "序列化参数异常";
            try
            {
                UserSession userSession = new UserSession();
                string responseString = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                // conditions is read from the body but not used for filtering. The token and
                // filters come from data.
                Conditions conditions = Transformation.ToObject<Conditions>(responseString); //需要查询的信息的参数
                if (!CommonFunctionHelper.ValidSession(data.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(data.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                #region "执行数据库查询"

                StringBuilder sbSQLString = new StringBuilder("select  ");
                sbSQLString.Append(" g.商品Id,g.商品单价,g.规格图片链接,g.商品规格Id,g.数量,g.商家Id, d.*");
                sbSQLString.Append(" from 购物车信息 g inner join 订单表 d");
                sbSQLString.Append(" on g.订单表外键 =d.FGUID");
                // Cancelled orders are always excluded, and rows are limited to data.客户Id through
                // the cart table.
                sbSQLString.Append(" where d.状态!='已取消' and g.客户Id='" + EscapeSqlValue(data.客户Id) + "'");
                if (data.状态 != "全部" && !string.IsNullOrEmpty(data.状态))
                {
                    // "采购中" matches both 待付款 and 采购中. "全部" or an empty status adds no status
                    // filter.
                    if (data.状态 == "采购中")
                    {
                        sbSQLString.Append(" and (d.状态='待付款' or d.状态='采购中')");
                    }
                    else
                    {
                        sbSQLString.Append(" and d.状态='" + EscapeSqlValue(data.状态) + "'");
                    }
                }
                if (!string.IsNullOrEmpty(data.FID))
                {
                    sbSQLString.Append(" and d.FID='" + EscapeSqlValue(data.FID) + "'");
                }
                sbSQLString.Append(" order by d.下单时间 desc");
                // The first result table goes through a JSON round trip so data is a plain object
                // of joined cart and order rows, newest 下单时间 first.
                DataSet objds = SqlHelper.Query(sbSQLString.ToString());
                DataTable dt = objds.Tables[0];
                object objJsonResult = Transformation.ToObject<object>(Transformation.ToJson1(dt));
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = objJsonResult;
                #endregion
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is returned in msg.
                httpResponseModel.msg = ex.ToString();
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 客户群-查询订单信息
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult QueryOrderWithAli()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            string strJsonError = "序列化参数异常";
            try
            {
                UserSession userSession = new UserSession();
                string responseString = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = Transformation.ToObject<Conditions>(responseString); //需要查询的信息的参数
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                #region "执行数据库查询"
                // ycxbl要查询的表列 is a JSON object of string keys and values. The 客户Id key is
                // required: without it a KeyNotFoundException is thrown, and its full text is
                // returned.
                var dic_getParameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(conditions.ycxbl要查询的表列);
                StringBuilder sbSQLString = new StringBuilder("select  ");
                sbSQLString.Append(" g.商品Id,g.商品单价,g.规格图片链接,g.商品规格Id,g.数量,g.商家Id, d.*");
                sbSQLString.Append(" from 购物车信息 g inner join 订单表 d");
                sbSQLString.Append(" on g.订单表外键 =d.FGUID");
                sbSQLString.Append(" where g.客户Id='" + EscapeSqlValue(dic_getParameters["客户Id"]) + "'");
                // Unlike QueryOrderWithAliWithParma, cancelled orders are not excluded and "采购中"
                // is not widened.
                if (dic_getParameters.ContainsKey("状态"))
                {
                    if (dic_getParameters["状态"] != "全部" && !string.IsNullOrEmpty(dic_getParameters["状态"]))
                    {
                        sbSQLString.Append(" and d.状态='" + EscapeSqlValue(dic_getParameters["状态"]) + "'");
                    }
                }
                if (dic_getParameters.ContainsKey("FID"))
                {
                    // The FID filter applies whenever the key is present, so an empty value
                    // matches FID=''.
                    sbSQLString.Append(" and d.FID='" + EscapeSqlValue(dic_getParameters["FID"]) + "'");
                }
                sbSQLString.Append(" order by d.下单时间 desc");
                DataSet objds = SqlHelper.Query(sbSQLString.ToString());
                DataTable dt = objds.Tables[0];
                object objJsonResult = Transformation.ToObject<object>(Transformation.ToJson1(dt));
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = objJsonResult;
                #endregion
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = ex.ToString();
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 客户群-查询购物车信息
        /// </summary>
        /// <param name="customerShoppingCartModel">参数</param>
        /// <returns></returns>
        public IHttpActionResult QueryShoppCartWithAli(Model.购物车信息 customerShoppingCartModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerShoppingCartModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(customerShoppingCartModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                //查询客户购物车信息
                List<Model.购物车信息> listCustomerShoppingCart = DaiGouDALHelper.QueryShoppingCartJ_B(customerShoppingCartModel, userSession);

                // An empty cart is still a success, with count 0.
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = listCustomerShoppingCart;
                httpResponseModel.count = listCustomerShoppingCart.Count;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询商品信息失败：{0}！", ex.Message);
                // Failures are logged under ErrorLogType.QueryExpress.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }



        /// <summary>
        /// 查询产品类目信息
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult QueryCategoryInfo(Model.AliPurchasingCategoryModel aliPurchasingModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aliPurchasingModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;

                // Only categoryID and the access token are signed. The URL goes back in data for
                // the client to request.
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("categoryID", aliPurchasingModel.CategoryID);
                param.Add("access_token", aLi_access_token);
                string str_aop_signature = sign("param2/1/com.alibaba.product/alibaba.category.get" + "/" + aLi_AppKey, param);
                param.Add("_aop_signature", str_aop_signature);
                string url = urlPath + "param2/1/com.alibaba.product/alibaba.category.get" + "/" + aLi_AppKey;
                if (param.Count > 0)
                {
                    url = url + "?" + string.Join("&", param.Select(s => s.Key + "=" + s.Value?.ToString()));
                }
                httpResponseModel.data = url;
                dealResult = true;
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("查询成功！");
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(userSession, "AliPurchase_QueryCategoryInfo", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("查询失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }

        #endregion

        #region "产品信息管理"

        /// <summary>
        /// 查询商品货源列表信息
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult QueryProductModelInfo(Model.AliPurchasingProductModel aliPurchasingProductModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aliPurchasingProductModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingProductModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;

                // Forced to true before reflection so the flag is always part of offerQueryParam.
                aliPurchasingProductModel.keywordTranslate = true;//开启关键词翻译
                // offerQueryParam holds the JSON of the model's non-empty properties without
                // Token. If building the URL fails, data is an empty string but success is still
                // reported.
                string url = GetAllAliUrl("offerQueryParam", aliPurchasingProductModel, "param2/1/com.alibaba.fenxiao.crossborder/product.search.keywordQuery");
                httpResponseModel.data = url;
                dealResult = true;
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("查询成功！");
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(userSession, "AliPurchase_QueryProductModelInfo", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("查询失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询商品货详细信息
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult QueryProductModelDetailInfo(Model.AliPurchasingProductDetailModel aliPurchasingProductDetailModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aliPurchasingProductDetailModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingProductDetailModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;

                // Same pattern as the keyword search, with the model's non-empty properties sent
                // as offerDetailParam.
                string url = GetAllAliUrl("offerDetailParam", aliPurchasingProductDetailModel, "param2/1/com.alibaba.fenxiao.crossborder/product.search.queryProductDetail");
                httpResponseModel.data = url;
                dealResult = true;
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("查询成功！");
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(userSession, "AliPurchase_QueryProductModelDetailInfo", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("查询失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询商品推荐信息
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult QueryProductRecommendInfo(Model.AliPurchasingProductRecommend aliPurchasingProductRecommend)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(aliPurchasingProductRecommend.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(aliPurchasingProductRecommend.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool dealResult = false;

                // Same pattern, with the model's non-empty properties sent as recommendOfferParam.
                string url = GetAllAliUrl("recommendOfferParam", aliPurchasingProductRecommend, "param2/1/com.alibaba.fenxiao.crossborder/product.search.offerRecommend");
                httpResponseModel.data = url;
                dealResult = true;
                if (dealResult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("查询成功！");
                }
            }
            catch (Exception ex)
            {
                CommonController.WriteErroLog(userSession, "AliPurchase_QueryProductRecommendInfo", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
                httpResponseModel.msg = string.Format("查询失败：{0}！", ex.Message);
            }
            return Json(httpResponseModel);
        }
        #endregion

        #endregion

        #region "通用，解密、签名函数"
        /// <summary>
        /// 获取1688集成url方法，paramName为方法需要处理的参数名称，aLiModel为需要转换参数用户的对象
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="aLiModel"></param>
        /// <param name="aliApiUrl"></param>
        /// <returns></returns>
        private string GetAllAliUrl<T>(string paramName, T aLiModel, string aliApiUrl) where T : class
        {
            // Returns the signed URL, or an empty string if anything throws. Callers put whatever
            // comes back into data.
            string url = string.Empty;
            try
            {
                //字典信息
                Dictionary<string, object> param = new Dictionary<string, object>();
                // Reflection uses the static type T, so only properties declared on that type are
                // read.
                Dictionary<string, object> paramterDic = GetNonEmptyProperties(aLiModel);
                // The whole model becomes one JSON string under paramName with string values; for
                // example, offerQueryParam={"keyword":"x","beginPage":"1"}.
                param.Add(paramName, JsonConvert.SerializeObject(paramterDic));
                param.Add("access_token", aLi_access_token);

                //计算参数签名
                string str_aop_signature = sign(aliApiUrl + "/" + aLi_AppKey, param);
                //把产生的签名signature,转换成sdk需要的参数"_aop_signature"
                param.Add("_aop_signature", str_aop_signature);
                url = urlPath + aliApiUrl + "/" + aLi_AppKey;

                if (param.Count > 0)
                {
                    url = url + "?" + string.Join("&", param.Select(s => s.Key + "=" + s.Value?.ToString()));
                }
                return url;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// 数字签名
        /// </summary>
        /// <param name="urlAction">urlAction是接口路径加上"/"与AppKey后的字符串</param>
        /// <param name="paramDic"></param>
        /// <returns></returns>
        private string sign(string urlAction, Dictionary<string, object> paramDic)
        {
            // The secret is encoded as UTF-8 bytes to key the HMAC.
            byte[] aLi_AppSecretBytes = Encoding.UTF8.GetBytes(aLi_AppSecret);
            //Step 1: 将 key、value 拼接成字符串 stringToBeSigned
            List<string> list = new List<string>();
            // Each entry becomes its key immediately followed by its value text, with no
            // separator; a null value leaves the key alone.
            foreach (KeyValuePair<string, object> kvp in paramDic)
            {
                list.Add(kvp.Key + kvp.Value?.ToString());
            }
            // The pairs are sorted with the default string comparer, so the signed text does not
            // depend on the order entries were added.
            list.Sort();
            // Path first, then sorted pairs. For example, path "p/K" with orderId 123 and
            // access_token t gives "p/Kaccess_tokentorderId123".
            var stringToBeSigned = urlAction;
            foreach (var s in list)
            {
                stringToBeSigned += s;
            }

            //Step 2: 通过 stringToBeSigned、APP secret、HMAC 计算签名
            HMACSHA1 hmacSha1 = new HMACSHA1(aLi_AppSecretBytes);
            // HMAC-SHA1 over the UTF-8 bytes of that text yields 20 bytes, which are read back
            // through Hash.
            hmacSha1.ComputeHash(Encoding.UTF8.GetBytes(stringToBeSigned));
            byte[] hashValueBytes = hmacSha1.Hash;
            // BitConverter gives "AB-CD-…"; removing the dashes and upper-casing leaves 40
            // uppercase hex characters.
            return BitConverter.ToString(hashValueBytes).Replace("-", string.Empty).ToUpper();
        }

        /// <summary>
        /// 将值转为可安全拼接到SQL单引号字符串中的文本
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlValue(object value)
        {
            // Null becomes an empty string, and each single quote is doubled; for example, a'b
            // becomes a''b.
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }

        #region "反射相关方法"
        /// <summary>
        /// 泛型方法，循环所有对象中的属性，在属性有值
        /// 的情况下才进行字典添加,最后移除Token属性
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static Dictionary<string, object> GetNonEmptyProperties<T>(T obj)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            Type type = typeof(T);
            // Public instance properties of T are read in the order reflection returns them.
            PropertyInfo[] properties = type.GetProperties();
            int tryResult = 0;
            foreach (PropertyInfo property in properties)
            {
                object value = property.GetValue(obj);
                //能转换为整数时，值不为0才添加
                if (int.TryParse(value == null ? "" : value.ToString(), out tryResult))
                {
                    // Values that parse as an int are kept only when non-zero, so 0 and "0" are
                    // dropped and 5 becomes "5". Null is dropped. Anything else, such as text,
                    // "True", or "0.0", is kept as its ToString text.
                    if (tryResult != 0)
                    {
                        dic[property.Name] = value.ToString();
                    }
                }
                else if (value != null)
                {
                    dic[property.Name] = value.ToString();
                }
            }
            // Token is removed last, so it never reaches the gateway parameters even when it has a
            // value.
            dic.Remove("Token");
            return dic;
        }
        #endregion

        #region "加解密处理方法"
        /// <summary>
        /// Decodes Base64, then decrypts with AES under the given key and IV and the Aes.Create
        /// defaults, and reads the plaintext as text. The key must be a valid AES size, and a wrong
        /// key or IV normally throws when the padding is checked.
        /// </summary>
        public static string Decrypt(string cipherText, byte[] key, byte[] iv)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors Decrypt: the text is written through a StreamWriter into an AES CryptoStream
        /// with the given key and IV, and the ciphertext is returned as Base64.
        /// </summary>
        public static string Encrypt(string plainText, byte[] key, byte[] iv)
        {
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
                    // The bytes are read only after the writer and CryptoStream have been
                    // disposed, because disposal writes the final padded block; reading earlier
                    // would lose it.
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }
        #endregion
        #endregion
    }
}
