/*
 * Talks to the J&T open API with JSON over HTTP. CreateOrder reads one waybill row from
 * T_SAL_WAYBILL, posts it as a new order and writes the returned bill code back as the delivery
 * express number. GetLabel and GetTrackingInfo post a bill code and return the print URL or the
 * trace data. Every call goes through Post, which blocks on the HTTP call, unwraps the reply
 * envelope and throws when code is not "1", so each public method either returns data or throws.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 极兔（J&amp;T）开放接口：下单、面单、轨迹
    /// </summary>
    public static class JTAPIDALHelper
    {
        /// <summary>
        /// One client is shared by all calls; the 30-second limit applies per request, and a
        /// timeout surfaces as an exception from .Result.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 调用极兔接口，code 不为 1 时抛出其信息，返回 data
        /// </summary>
        private static JToken Post(string path, object body)
        {
            string url = (ConfigHelper.GetConfigValue("JT:BaseAddress") ?? "").TrimEnd('/') + path;
            using (HttpResponseMessage response = client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result)
            {
                JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                // The check uses the string form, so a numeric 1 in the JSON also passes; a
                // missing code field casts to null and throws.
                if ((string)answer["code"] != "1")
                {
                    throw new Exception("极兔：" + (string)answer["msg"]);
                }
                return answer["data"];
            }
        }

        /// <summary>
        /// 运单推给极兔下单，回写极兔运单号为派送单号
        /// </summary>
        public static bool CreateOrder(UserSession userSession, string number)
        {
            // When several rows share the number, the lowest FID wins; a null number is sent as an
            // empty string.
            DataTable dt = SqlHelper.Query(@"select FID,FNUMBER,FConsignees,FTEL,FAddress,FPostcode,FQTY,FWEIGHT,FGOODSNAME from T_SAL_WAYBILL where FNUMBER=@Number order by FID limit 1",
                new SqlParameter("@Number", number ?? "")).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow row = dt.Rows[0];
            // Post throws on rejection before any database write, so the waybill stays unchanged
            // when the order fails.
            JToken data = Post("/jt/order/addOrder", new
            {
                txlogisticId = row["FNUMBER"].ToString(),
                receiver = new { name = row["FConsignees"].ToStr(), mobile = row["FTEL"].ToStr(), address = row["FAddress"].ToStr(), postCode = row["FPostcode"].ToStr() },
                totalQuantity = row["FQTY"].ToInt(),
                weight = row["FWEIGHT"].ToDecimal(),
                goodsName = row["FGOODSNAME"].ToStr()
            });
            // Stores the bill code as the delivery express number, fixes the company as 极兔 and
            // stamps the modifier and time; true only if a row was updated.
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FDELIVERYEXPRESSNO=@BillCode,FDELIVERYEXPRESSCOMPANY='极兔',FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id",
                new SqlParameter("@BillCode", (string)data["billCode"]), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Id", row["FID"].ToLong())) > 0;
        }

        /// <summary>
        /// 极兔面单打印链接
        /// </summary>
        public static string GetLabel(UserSession userSession, string trackNO)
        {
            // The print link is read from the urlContent field of the returned data.
            return (string)Post("/jt/order/printOrder", new { billCode = trackNO })["urlContent"];
        }

        /// <summary>
        /// 极兔轨迹（JSON）
        /// </summary>
        public static string GetTrackingInfo(UserSession userSession, string trackNO)
        {
            // The data token is serialized back to text, so callers get a JSON string rather than
            // a JToken.
            return JsonConvert.SerializeObject(Post("/jt/logistics/trace", new { billCodes = trackNO }));
        }
    }
}
