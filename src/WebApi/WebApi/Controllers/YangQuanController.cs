/*
 * Serves XZHWayBillModel waybills with three actions: a paged waybill query, a push that sends
 * selected waybills as shipments to an external HTTP API, and label lookup. Push loads the
 * waybills and their package rows in one SQL batch, builds one shipment JSON per waybill and posts
 * it with a bearer token. For each shipment the API accepts, it appends an UPDATE that stores the
 * returned shipment id and marks the waybill shipped. All appended statements run together in one
 * ExecuteSQL call after the loop. Failures are counted and collected per waybill, and the final
 * message is chosen from that count and the response code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using System.Text;
using System.Net.Http;
using System.Configuration;
using MIROVIA.Services.LY.Model.NewWisdomModel;
using System.Net.Http.Formatting;


namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class XZHController : ApiController
    {
        private ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 根据源头查询V_WayBillModel
        /// </summary>
        /// <param name="xzhWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromXZH(XZHWayBillModel xzhWayBill)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(xzhWayBill.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                if (CommonFunctionHelper.ValidSession(xzhWayBill.Token, ref userSession))
                {
                    // A user whose PostName contains 销售 has SalerId forced to their own UserId
                    // before the query, replacing any client value.
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                    {
                        xzhWayBill.SalerId = userSession.UserId;
                    }
                }
                List<XZHWayBillModel> datas = XZHDALHelper.QueryWayBillFromXZH(xzhWayBill);
                // In-memory, 1-based paging: page 3 with limit 20 skips 40 rows. count holds the
                // unpaged total and stays unset when page or limit is not positive.
                if (xzhWayBill.page > 0 && xzhWayBill.limit > 0)
                {
                    response.count = datas.Count;
                    datas = datas.Skip((xzhWayBill.page - 1) * xzhWayBill.limit).Take(xzhWayBill.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = datas;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json<HttpResponseModel>(response);
        }

        /// <summary>
        /// Bearer token for the shipment API, read from app settings once when the static fields
        /// are initialized; a missing setting yields an empty string.
        /// </summary>
        public static string Token_YY = ConfigurationManager.AppSettings["NewWisdomToken_YY"] == null ? "" : ConfigurationManager.AppSettings["NewWisdomToken_YY"].ToString();
        /// <summary>
        /// Base URL of the shipment API. Endpoint paths are appended directly, so the configured
        /// value needs a trailing slash.
        /// </summary>
        public static string Url_YY = ConfigurationManager.AppSettings["NewWisdomUrl_YY"] == null ? "" : ConfigurationManager.AppSettings["NewWisdomUrl_YY"].ToString();

        /// <summary>
        /// Rebuilds a comma-separated id string from only those parts that parse as a long after
        /// trimming, so the result holds nothing but integers and commas. Example: " 12, x,007"
        /// becomes "12,7". Input with no parsable part yields an empty string, and a null argument
        /// throws; Push checks for null or empty ids before calling this.
        /// </summary>
        private static string SafeIdList(string ids)
        {
            List<string> result = new List<string>();
            foreach (string part in ids.Split(','))
            {
                long parsed;
                if (long.TryParse(part.Trim(), out parsed))
                {
                    result.Add(parsed.ToString());
                }
            }
            return string.Join(",", result);
        }

        /// <summary>
        /// Web API treats an action with no verb attribute and no verb-prefixed name as POST. bs
        /// counts failed waybills. It is set to -1 only when no ids are given, which steers the
        /// closing message logic into its last branch.
        /// </summary>
        public IHttpActionResult Push(pushRequestBody pushRequestBody)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string res = "";
            string str = "";
            int bs = 0;
            try
            {
                string postData = HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
                // With empty ids, str gets the reason, bs becomes -1 and the thrown exception
                // jumps to the catch. The response ends as Fail with the message
                // 全部推送失败！原因：全部推送失败：请传入ids.
                if (string.IsNullOrEmpty(pushRequestBody.ids) )
                {
                    str = $"全部推送失败：请传入ids";
                    bs = -1;
                    throw new Exception("");
                }

                // A '+' in the token, and a space that URL decoding may have made of a '+', are
                // both turned into %2B before validation; a null Token throws and ends in the
                // outer catch.
                pushRequestBody.Token = pushRequestBody.Token.Replace("+", "%2B").Replace(" ", "%2B");
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Either session type is accepted, with the ordinary check tried first.
                if (!CommonFunctionHelper.ValidSession(pushRequestBody.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(pushRequestBody.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }

                // Both SELECT statements splice in only the filtered id list from SafeIdList.
                string safeIds = SafeIdList(pushRequestBody.ids);
                // First result set: one row per waybill with address, goods, declared value and
                // the supplier's FACCOUNT, which becomes the shipment service. It also has
                // constant shipping_method and hs_code columns.
                string sql = $" select a.id,a.Number,' 'shipping_method, PortNumber ,WEIGHT ,QTY ";
                sql += ",GoodsName,ActualDeclaredValue,'2106909090' hs_code,Address,Consignees,Tel,Postcode,City,State,b.FACCOUNT";
                sql += $" from V_SAL_WayBill a left join T_BD_CHANNEL_SUPPLIER b on a.CHANNELSUPPLIERID=b.fid  left join V_BD_SupportInfo c  on  c.SupportInfoTypeId=3 and c.id=a.PortId where a.id in({safeIds});";
                // Second result set: one row per package, with its dimensions and weight, keyed by
                // FWAYBILLID.
                sql += $" select FID, FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT ,FWEIGHT  from T_SAL_WayBill_V where FWAYBILLID in({safeIds});"; 
                var ds = SqlHelper.Query(sql);
                // Tables[0] and Tables[1] follow the order of the two SELECTs in the batch.
                DataTable dtwayBill = ds.Tables[0];
                DataTable dtItem = ds.Tables[1]; 
  
                foreach (DataRow dr in dtwayBill.Rows)
                {
                    // The port's PortNumber is sent as the destination country.
                    Shipment shipment = new Shipment() { service = dr["FACCOUNT"].ToString(), to_address = new To_address() { name = dr["Consignees"].ToString(), tel = dr["Tel"].ToString(), address_1 = dr["Address"].ToString(), city = dr["City"].ToString(), state = dr["State"].ToString(), country = dr["PortNumber"].ToString(), postcode = dr["Postcode"].ToString() } };
                    // A zero QTY is rejected before the division below; the waybill is counted as
                    // failed and skipped.
                    if (Transformation.ToInt(dr["QTY"])==0)
                    {
                        str += $"【{dr["Number"].ToString()}推送失败：运单件数QTY为0,请检查】、";
                        bs++;
                        continue;
                    }
                    // Per-unit declared value: ActualDeclaredValue divided by QTY, converted to
                    // int; for example, 300 over 3 gives 100.
                    int shuzhi = Transformation.ToInt(Transformation.ToDecimal(dr["ActualDeclaredValue"]) / Transformation.ToInt(dr["QTY"]));
                    List<ParcelsItem> parcels = new List<ParcelsItem>();
                    // Package rows are matched to this waybill by comparing FWAYBILLID with the
                    // waybill's Id as text.
                    DataRow[] drItems = dtItem.Select($" FWAYBILLID='{dr["Id"].ToString()}' ");
                    int num = 0;
                    foreach (DataRow drItem in drItems)
                    {
                        // Each package row becomes one parcel, numbered 1, 2, 3… in row order,
                        // with the row's dimensions and a single declaration line of qty 1 at the
                        // per-unit value. A waybill with no package rows is sent with an empty
                        // parcel list and parcel_count 0.
                        num++;
                        ParcelsItem item = new ParcelsItem()
                        {
                            number = num,
                            client_weight = Transformation.ToInt(drItem["FWEIGHT"]),
                            client_length = Transformation.ToInt(drItem["FLENGTH"]),
                            client_width = Transformation.ToInt(drItem["FWIDTH"]),
                            client_height = Transformation.ToInt(drItem["FHEIGHT"]),
                            declarations = new List<DeclarationsItem>() { new DeclarationsItem() {
                                 name_zh =dr["GoodsName"].ToString()
                                , name_en =dr["GoodsName"].ToString()
                                , unit_value = shuzhi
                                , sale_url ="0"
                                , brand ="无"
                                , model ="0"
                                , qty =1
                                , material ="无"
                                , usage ="无"
                                , hscode =dr["hs_code"].ToString()
                            }
                            }
                        };
                        parcels.Add(item);
                    }
                    shipment.parcels = parcels;
                    shipment.parcel_count = parcels.Count;
                    Data data = new Data() { shipment = shipment };

                    // The Data wrapper puts the shipment under a "shipment" property of the JSON
                    // body.
                    string con = JsonConvert.SerializeObject(data);
                    string reqContentType = "application/json"; 
                    Dictionary<string, string> headerDic = new Dictionary<string, string>()
                    {
                        { "Authorization" ,"Bearer "+Token_YY}
                    };
                    string resContentType = "application/json";
                    // The inner try keeps a failed request or an unparsable reply for one waybill
                    // from stopping the loop. The error is added to str, counted in bs and written
                    // to the error log.
                    try
                    {
                     res = CommonFun.HttpPostData(Url_YY + "api/v5/shipment/create", con, Encoding.UTF8, reqContentType, headerDic, resContentType);
                    JObject jobj = JObject.Parse(res);
                    // A status of 0 is taken as rejection, with info carrying the reason; any
                    // other status is treated as accepted.
                    int statusa =(int) jobj["status"];
                    if (statusa==0)
                    {
                        str += $"【{dr["Number"].ToString()}推送失败：{(string)jobj["info"]}】、";
                        bs++;
                    }
                    else
                    {
                        turnEntity bdd= JsonConvert.DeserializeObject<turnEntity>(res);
                        // Single quotes in the returned shipment_id are doubled before it goes
                        // into the SQL literal, and a null id becomes an empty string.
                        string trackNo = (bdd.data.shipment.shipment_id ?? "").Replace("'", "''");
                        // The UPDATE is appended to sql, which still holds the two SELECTs. The
                        // batch run after the loop therefore re-executes them, followed by one
                        // UPDATE per accepted shipment. Each UPDATE stores the tracking number,
                        // marks the waybill complete as 已出货 and stamps the modify and delivery
                        // dates.
                        sql += $"update T_SAL_WAYBILL set fTrackNo = '{trackNo}',FISCOMPLETE=1,FMODIFYDATE=GETDATE(),fstatus='已出货',FDELIVERYDATE=GETDATE() where fid='{dr["Id"]?.ToString()}' ;";
                    }
                    }
                    catch (Exception exItem)
                    {
                        str += $"【{dr["Number"].ToString()}推送失败：{exItem.Message}】、";
                        bs++;
                        CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(exItem));
                    }

                }
                // Runs once after every waybill has been posted, even when none was accepted, in
                // which case only the SELECTs remain in the batch. An exception here lands in the
                // outer catch with bs possibly still 0.
                int count = SqlHelper.ExecuteSQL(sql, null);  
                // Success requires zero failures; one failed waybill out of ten leaves the
                // response at Fail.
                if (bs == 0)
                {
                    response.code = HttpResponseCode.Success;
                }
                   
            }
            catch (Exception ex)
            {
                response.msg = string.Format("推送全部失败{0}！",str);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            // The final message depends on bs and code. Any counted failures give 推送失败N条 with the
            // collected reasons, replacing the catch's message. No failures with Success give
            // 推送成功. Anything else, such as bs of -1 or an exception with no counted failures,
            // gives 全部推送失败 with str.
            if (bs>0)
            {
                response.msg = string.Format("推送失败{0}条，{1}！", bs, str);
            }
            else if (bs == 0 && response.code == HttpResponseCode.Success)
            {
                response.msg = string.Format("推送成功！" );
            }
            else
            {
                response.msg = string.Format("全部推送失败！原因：{0}", str);
            }

            return Json<HttpResponseModel>(response);
        }

        /// <summary>
        /// Returns one label path per id, in the order the comma-separated ids are given, each
        /// obtained from XZHDALHelper.PrintLabel with the id passed as unparsed text. Token
        /// handling and session checks match Push.
        /// </summary>
        public IHttpActionResult printLabel(pushRequestBody pushRequestBody)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            string str = "";
            try
            {
                string postData = HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
                pushRequestBody.Token = pushRequestBody.Token.Replace("+", "%2B").Replace(" ", "%2B");
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                if (!CommonFunctionHelper.ValidSession(pushRequestBody.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(pushRequestBody.Token, ref userSession))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(response);
                }
                string ids = pushRequestBody.ids;
                // A null ids throws here. Any exception from a single label aborts the whole call,
                // so the client gets either every path or none.
                var v = ids.Split(',');
                List<string> outPathTrackNos = new List<string>();
                foreach (string item in v)
                {
                    string labelPath = XZHDALHelper.PrintLabel(item);
                    outPathTrackNos.Add(labelPath);
                }
                response.data = outPathTrackNos;
                response.code = HttpResponseCode.Success; 
            }
            catch (Exception ex)
            {
                // str is never filled in this method, so the client sees no detail; the exception
                // itself goes to the error log.
                response.msg = string.Format("推送失败：{0}！", str);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            } 
            return Json<HttpResponseModel>(response);
        }
    }
}
