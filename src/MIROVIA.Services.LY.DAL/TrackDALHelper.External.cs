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
        private static readonly ILog trackLogger = LogManager.GetLogger("logger");

        /// <summary>
        /// 查询运单轨迹：按运单 FID 列表（wayBillIds），否则按 TrackKeywords（运单号或转单号，逗号分隔）；guid 为请求标识，记入日志
        /// </summary>
        public static List<V_SupportTrackModel> QueryWayBillTrack(V_SupportTrackModel model, UserSession userSession, List<string> wayBillIds = null, string guid = null)
        {
            string where;
            if (wayBillIds != null)
            {
                where = string.Format("w.FID in ({0})", CommonDALHelper.IdList(wayBillIds));
            }
            else
            {
                string numbers = string.Join(",", (model?.TrackKeywords ?? "").Split(',', '，', '\n', '\r').Select(s => s.Trim()).Where(s => s != "").Select(s => "'" + s.Replace("'", "''") + "'"));
                where = string.Format("(w.FNUMBER in ({0}) or w.FTRACKNO in ({0}))", numbers == "" ? "''" : numbers);
            }
            string sql = string.Format(@"select t.FID Id,w.FID WayBillId,w.FNUMBER Number,t.FTRACKID TrackId,s.FNUMBER TrackCode,isnull(t.FTRACKNAME,s.FNAME) TrackName,isnull(t.FTRACKENNAME,s.FENAME) TrackEnName,
 t.FREMARKS Remarks,to_char(t.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate from T_SAL_WAYBILL_T t join T_SAL_WAYBILL w on w.FID=t.FWAYBILLID
 left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where {0} order by w.FNUMBER,t.FCREATEDATE desc,t.FID desc", where);
            trackLogger.Info(string.Format("TraceId:{0}; 查询运单轨迹 {1}", guid, where));
            return Transformation.DataTableToList<V_SupportTrackModel>(SqlHelper.Query(sql).Tables[0]);
        }

        /// <summary>
        /// 轨迹排序：按运单号，同一运单的轨迹时间倒序
        /// </summary>
        public static List<V_SupportTrackModel> SortlstReturn(List<V_SupportTrackModel> lstReturn)
        {
            return (lstReturn ?? new List<V_SupportTrackModel>()).OrderBy(t => t.Number).ThenByDescending(t => t.CreateDate).ThenByDescending(t => t.Id).ToList();
        }

        /// <summary>
        /// 子单号（运单号）转母单号：运单所在柜的柜号（T_SAL_CONTAINER.FINSIDENO），不在柜中返回空串
        /// </summary>
        public static string QueryContainerWLS(string number)
        {
            object value = SqlHelper.Query(@"select c.FINSIDENO from T_SAL_WAYBILL w join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=w.FID join T_SAL_CONTAINER c on c.FID=cw.FCONTAINERID
 where w.FNUMBER=@Number order by cw.FID desc limit 1", new SqlParameter("@Number", number.Trim())).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]).FirstOrDefault();
            return value == null || value is DBNull ? "" : value.ToString();
        }

        /// <summary>
        /// 银合（YH:BaseAddress）按柜号查询轨迹，返回其应答 JSON
        /// </summary>
        public static string QueryYHWayBillTrack(string containerNumber)
        {
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                HttpResponseMessage response = client.PostAsync(ConfigHelper.GetConfigValue("YH:BaseAddress") + "/track/query",
                    new StringContent(JsonConvert.SerializeObject(new { number = containerNumber }), Encoding.UTF8, "application/json")).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
