/*
 * Part of TrackDALHelper used for an outside track lookup. QueryContainerWLS maps a waybill number
 * to the inside number of its container. QueryYHWayBillTrack posts such a number to the configured
 * YH service and returns its raw reply.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using log4net;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单轨迹：外部接口所用部分
    /// </summary>
    public static partial class TrackDALHelper
    {
        /// <summary>
        /// Private static, so it is shared by every partial part of TrackDALHelper.
        /// </summary>
        private static readonly ILog trackLogger = LogManager.GetLogger("logger");

        /// <summary>
        /// 子单号（运单号）转母单号：运单所在柜的柜号（T_SAL_CONTAINER.FINSIDENO），不在柜中返回空串
        /// </summary>
        public static string QueryContainerWLS(string number)
        {
            // number must be non-null because it is trimmed. A waybill linked to several
            // containers resolves to the link row with the highest id.
            object value = SqlHelper.Query(@"select c.FINSIDENO from T_SAL_WAYBILL w join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=w.FID join T_SAL_CONTAINER c on c.FID=cw.FCONTAINERID
 where w.FNUMBER=@Number order by cw.FID desc limit 1", new SqlParameter("@Number", number.Trim())).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]).FirstOrDefault();
            // No row and a null FINSIDENO both give an empty string.
            return value == null || value is DBNull ? "" : value.ToString();
        }

        /// <summary>
        /// 银合（YH:BaseAddress）按柜号查询轨迹，返回其应答 JSON
        /// </summary>
        public static string QueryYHWayBillTrack(string containerNumber)
        {
            // The call waits on .Result, so a 30-second timeout or a network failure surfaces as
            // an AggregateException. The body is returned whatever the status code.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                HttpResponseMessage response = client.PostAsync(ConfigHelper.GetConfigValue("YH:BaseAddress") + "/track/query",
                    new StringContent(JsonConvert.SerializeObject(new { number = containerNumber }), Encoding.UTF8, "application/json")).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
