/*
 * Offers two POST actions with the same request handling: read and URL-decode the body, parse it
 * into ToolClass.Conditions, turn '+' or space in the token into %2B, and accept the caller if
 * either the internal or the external session check passes. PlaceAnOrder inserts an order row
 * keyed by a new GUID, with an order number built from the current time, and links the chosen
 * shopping-cart rows to it through that GUID. AddExpress inserts a parcel row in status 待入库 that
 * points to an order GUID. Both return a ToolClass.Response: code 1 for a rejected token,
 * otherwise a ReturnMsg result, and a failure message when an exception occurs.
 */
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class PurchaseOnBehalfController : ApiController
    {
        ToolClass

            .Response r = new ToolClass.Response();

        [HttpPost]
        public ToolClass.Response PlaceAnOrder()
        {
            string exceptionMessage = "序列化参数异常";
            {
                ToolClass.Response response = new ToolClass.Response();
                try
                {
                    UserSession session = new UserSession();
                    string input = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                    ToolClass.Conditions conditions = Transformation.ToObject<ToolClass.Conditions>(input);

                    // Undoes the '+' to space change made by URL decoding, so that the session
                    // checks receive %2B in place of each plus.
                    conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");

                    if ((!CommonFunctionHelper.ValidSession(conditions.Token, ref session)) && (!CommonFunctionHelper.ExternalValidSession(conditions.Token, ref session)))
                    {
                        response.code = 1;
                        response.msg = "身份识别错误，请重新登录！";
                        return response;
                    }
                    // The "N" format gives 32 hex digits without hyphens; the same value becomes
                    // the order key and the foreign key written into each linked cart row.
                    var guid = Guid.NewGuid().ToString("N");
                    // yyyyMMddHHmmssfff gives a 17-digit number down to milliseconds.
                    var dingdanno = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // Only the first row of the submitted array is read; an empty array makes
                    // Rows[0] throw, and the catch reports the order as failed.
                    DataRow dr = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组)).Rows[0];
                    string sql = "INSERT INTO 订单表 (FGUID " +
                        " ,订单号" +
                        " ,留言 " +
                        " ,总费用" +
                        " ,服务费率" +
                        " ,服务费 " +
                        " ) VALUES " +
                        " ('" + guid + "'," +
                        " '" + dingdanno + "'," +
                        " '" + dr["留言"]?.ToString()?.Replace("'", "''") + "', " +
                        " '" + dr["总费用"]?.ToString()?.Replace("'", "''") + "'," +
                        " '" + dr["服务费率"]?.ToString()?.Replace("'", "''") + "'," +
                        " '" + dr["服务费"]?.ToString()?.Replace("'", "''") + "' " +
                        " );";
                    // ids is a comma-separated list: quotes are doubled and each comma becomes ','
                    // so the list turns into quoted IN items. Example: ids "12,15" gives fid
                    // in('12','15').
                    sql += $"update T_SAL_SHOPPINGCARTINFO set 订单表外键='{guid}' where fid in('{conditions.ids.Replace("'", "''").Replace(",", "','")}');";
                    // The order insert and the cart update run as one batch; only a positive count
                    // replaces the newly built response with the success message.
                    int count = SqlHelper.ExecuteSQL(sql);
                    if (count > 0)
                    {
                        response = response.ReturnMsg("下单成功", "", count);
                    }

                }
                catch (Exception)
                {
                    response = response.ReturnMsg("下单失败");
                }
                return response;
            }
        }

        [HttpPost]
        public ToolClass.Response AddExpress()
        {
            string exceptionMessage = "序列化参数异常";
            {
                ToolClass.Response response = new ToolClass.Response();
                try
                {
                    UserSession session = new UserSession();
                    string input = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                    ToolClass.Conditions conditions = Transformation.ToObject<ToolClass.Conditions>(input);

                    conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");
                    if ((!CommonFunctionHelper.ValidSession(conditions.Token, ref session)) && (!CommonFunctionHelper.ExternalValidSession(conditions.Token, ref session)))
                    {
                        response.code = 1;
                        response.msg = "身份识别错误，请重新登录！";
                        return response;
                    }
                    DataRow dr = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组)).Rows[0];

                    // FSTATUS 待入库, an empty FISORDER and FPCS 1 are fixed values. Company and
                    // customer come from the session, not the request, and both dates come from
                    // the database's getdate().
                    string sql = "INSERT INTO T_SAL_DELIVERYEXPRESS " +
                        "(fExpressNO,FCREATEDATE,FSTORAGEDATE,FSTATUS,FISORDER,FPCS,FCOMPANYID,FCUSTOMERID,FWEIGHT,订单表GUID)" +
                        " VALUES " +
                        "('" + dr["快递单号"]?.ToString()?.Replace("'", "''") + "',getdate(),getdate(),'待入库','',1,'" + session.Company.ToString() + "','" + session.UserId.ToString() + "','" + dr["重量"]?.ToString()?.Replace("'", "''") + "','" + dr["订单表GUID"]?.ToString()?.Replace("'", "''") + "');";
                    // A positive count returns the success message with the count; otherwise the
                    // newly built response is returned unchanged.
                    int count = SqlHelper.ExecuteSQL(sql);
                    if (count > 0)
                    {
                        response = response.ReturnMsg("添加快递成功", "", count);
                    }

                }
                catch (Exception)
                {
                    response = response.ReturnMsg("添加快递失败");
                }
                return response;
            }
        }
    }
}
