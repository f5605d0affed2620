/*
 * Pushes selected waybills to an external shipment service and records the shipment ids it
 * returns. Push reads the raw request body, parses it into Conditions and accepts the token if
 * either the internal or the external session check passes. It then loads waybill rows and their
 * parcel rows in one two-statement query. For each waybill it builds a Shipment with one
 * ParcelsItem per parcel row and posts it as JSON with a bearer token from configuration. Each
 * accepted shipment queues an UPDATE, and everything queued runs in a single ExecuteSQL call at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.NewWisdomModel;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class NewWisdomController : ApiController
    {
        log4net.ILog logger = log4net.LogManager.GetLogger("logger");

        /// <summary>
        /// These values are read once, when the class is first used; a missing app setting gives an
        /// empty string instead of null. Token is the bearer credential for outgoing calls, and Url
        /// is the base address that "api/v5/shipment/create" is appended to.
        /// </summary>
        public static string Token            = ConfigurationManager.AppSettings["NewWisdomToken"] == null ? "" : ConfigurationManager.AppSettings["NewWisdomToken"].ToString();
        public static string Url              = ConfigurationManager.AppSettings["NewWisdomUrl"] == null ? "" : ConfigurationManager.AppSettings["NewWisdomUrl"].ToString();


        public IHttpActionResult Push()
        {

            HttpResponseModel responseData = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession user               = new UserSession();
            string redat                   = ""; 
            try
            {
                //获取Token，并判断
                string strConditions       = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                // The whole body is URL-decoded before Transformation.ToObject parses it into
                // Conditions.
                Conditions conditions      = Transformation.ToObject<Conditions>(strConditions);    
                // URL decoding turns a '+' in the token into a space, so both spaces and pluses
                // are rewritten as %2B before the session lookups.
                conditions.Token           = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");
                
                // The company name is set from the lowercased request URL before the token is
                // validated.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                //验证token返回数据
                if (!CommonFunctionHelper.ValidSession(conditions.Token, ref user) &&  !CommonFunctionHelper.ExternalValidSession(conditions.Token, ref user))
                {
                    // The request is refused only when both the internal and the external session
                    // checks fail.
                    responseData.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(responseData);
                }


                //只保留数字运单id
                string ids = string.Join(",", (Convert.ToString(conditions.ids) ?? "").Split(',').Select(s => s.Trim().Trim('\'')).Where(s => long.TryParse(s, out long parsedId)).ToArray());
                //查询批量运单数据
                string sql = " select a.id,a.Number,' 'shipping_method, PortNumber ,WEIGHT ,QTY ";
                      // ids keeps only entries that parse as long after trimming spaces and single
                      // quotes, so "12, '34',x" becomes "12,34"; this list is placed in both IN
                      // clauses. The first statement returns one row per waybill, with a fixed
                      // hs_code and the supplier account FACCOUNT. The second returns the parcel
                      // rows, keyed by FWAYBILLID.
                      sql+= ",GoodsName,ActualDeclaredValue,'2106909090' hs_code,Address,Consignees,Tel,Postcode,City,State,b.FACCOUNT";
                      sql += " from V_SAL_WayBill a left join T_BD_CHANNEL_SUPPLIER b on a.CHANNELSUPPLIERID=b.fid  left join V_BD_SupportInfo c  on  c.SupportInfoTypeId=3 and c.id=a.PortId where a.id in(" + ids + ");";
                      sql+= " select FID, FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT ,FWEIGHT  from T_SAL_WayBill_V where FWAYBILLID in(" + ids + ");";
                DataSet ds = SqlHelper.Query(sql);
                // The tables follow statement order: Tables[0] holds the waybills and Tables[1]
                // holds the parcel dimensions.
                DataTable waybill = ds.Tables[0];
                DataTable parcels = ds.Tables[1];
                foreach (DataRow wb in waybill.Rows)
                {

                    Shipment shipping = new Shipment();

                    //请求头
                    shipping.service = wb["FACCOUNT"].ToString();
                    // parcel_count is the number of parcel rows whose FWAYBILLID matches this
                    // waybill's Id; the same filter is used again below to fetch those rows.
                    shipping.parcel_count = parcels.Select(" FWAYBILLID='" + wb["Id"].ToString() + "' ").Length;

                     //包裹
                    List<ParcelsItem> PaList = new List<ParcelsItem>();
                    // The per-unit declared value is ActualDeclaredValue divided by QTY, converted
                    // to int, so 100 over 4 gives 25. Every parcel's declaration for this waybill
                    // uses it.
                    int unit_value = Transformation.ToInt(Transformation.ToDecimal(wb["ActualDeclaredValue"]) / Transformation.ToInt(wb["QTY"]));
                   
                    DataRow[] parcelsrow = parcels.Select(" FWAYBILLID='" + wb["Id"].ToString() + "' ");
                    foreach (DataRow pa in parcelsrow)
                    {
                        ParcelsItem parcels_  = new ParcelsItem();
                       
                              
                        // The parcel's number is its own FID from T_SAL_WayBill_V.
                        parcels_.number = Transformation.ToInt(pa["FID"]);  

                        //真实重量和体积
                        parcels_.client_weight        = Transformation.ToInt(pa["FWEIGHT"]);  
                        parcels_.client_length        = Transformation.ToInt(pa["FLENGTH"]);
                        parcels_.client_width         = Transformation.ToInt(pa["FWIDTH"]);
                        parcels_.client_height        = Transformation.ToInt(pa["FHEIGHT"]);
                        //海关报关信息 
                        List<DeclarationsItem> declar = new List<DeclarationsItem>();
                        // Each parcel gets exactly one declaration with qty 1, the waybill's goods
                        // name in both the Chinese and English fields, and the fixed hs_code
                        // column.
                        DeclarationsItem d = new DeclarationsItem();
                        d.name_zh = wb["GoodsName"].ToString();
                        d.name_en = wb["GoodsName"].ToString();
                        d.unit_value = unit_value;    //申报价格 人民币整数(元)   
                        d.qty = 1;                    //件数
                        d.material = "无";
                        d.usage = "无";
                        d.hscode = wb["hs_code"].ToString();
                        declar.Add(d);

                        parcels_.declarations = declar;
                        PaList.Add(parcels_);

                    }

                    //"recipient
                    To_address to_address = new To_address();
                    to_address.name = wb["Consignees"].ToString();                 //收件人姓名
                    to_address.tel = wb["Tel"].ToString();                         //收件人电话
                    to_address.address_1 = wb["Address"].ToString();               //收件地址1
                    to_address.city = wb["City"].ToString();                       //收件地址城市
                    to_address.state = wb["State"].ToString();
                    to_address.country = wb["PortNumber"].ToString();              // 国家二位简码, 比如美国是US
                    to_address.postcode = wb["Postcode"].ToString();               //邮编
                                                                         
                    shipping.to_address = to_address;
                    shipping.parcels = PaList;
                    Data data = new Data();
                    data.shipment = shipping;
                    string data2 = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                    string contentType = "application/json";
                    Dictionary<string, string> headkeys = new Dictionary<string, string>();
                    //添加鉴权信息
                    headkeys.Add("Authorization", "Bearer " + Token);
                    string Dates = "application/json";
                    // Dates carries the same value as contentType. redat keeps the raw reply of
                    // the latest call, and the catch block reports that reply.
                    redat = CommonFun.HttpPostData(Url + "api/v5/shipment/create", data2, Encoding.UTF8, contentType, headkeys, Dates);
                    turnEntity tt = Newtonsoft.Json.JsonConvert.DeserializeObject<turnEntity>(redat);
                    // A reply without data.shipment skips this waybill without queuing an update.
                    // msg is overwritten each time, so only the last failed reply is kept, and
                    // code is still decided after the loop.
                    if (tt == null || tt.data == null || tt.data.shipment == null)
                    {
                        responseData.msg = string.Format("推送失败：{0}！", redat);
                        continue;
                    }
                  
                    // The update is appended to the same sql string. shipment_id becomes fTrackNo
                    // with single quotes doubled, and the waybill is marked complete and shipped
                    // with the current time.
                    sql += "update T_SAL_WAYBILL set fTrackNo = '" + ("" + tt.data.shipment.shipment_id).Replace("'", "''") + "',FISCOMPLETE=1,FMODIFYDATE=GETDATE(),fstatus='已出货',FDELIVERYDATE=GETDATE() where fid='" + wb["Id"]?.ToString() + "' ;";
                }

                // The string sent here still begins with the two SELECT statements, followed by
                // one UPDATE per accepted shipment; code becomes Success only when ExecuteSQL
                // returns more than 0.
                int sta2 = SqlHelper.ExecuteSQL(sql, null);
                responseData.code = sta2 > 0 ? HttpResponseCode.Success : HttpResponseCode.Fail;
            }

            catch (Exception ex)
            {
                // The message shows the last raw reply instead of the exception text, and it is
                // empty when the failure happens before any post.
                responseData.msg = string.Format("推送失败：{0}！", redat);
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(responseData);
        }
    }
}
