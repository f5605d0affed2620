/*
 * Reads and writes tracking events for waybills (T_SAL_WAYBILL_T) and containers
 * (T_SAL_CONTAINER_T). Query methods start from the two shared select prefixes, append filters and
 * a newest-first order, and map rows with Transformation.DataTableToList. Typed-in number lists go
 * through SplitNumbers and then InList, so each number becomes its own parameter. Write methods
 * validate first, with CheckTrack or a lookup, then build one SQL batch whose parameter names
 * carry a per-row suffix and run it once, so an error thrown mid-loop writes nothing. A configured
 * tracking service supplies routes, which one method copies into waybill tracks without
 * duplicating events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using log4net;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;
using static MIROVIA.Services.LY.Model.ScreenAppModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单、柜子轨迹
    /// </summary>
    public static partial class TrackDALHelper
    {
        /// <summary>
        /// Used only for the trace-id line in QueryWayBillTrack.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// One shared client with a 30-second timeout for every tracking-service call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 运单轨迹的查询字段（运单轨迹 t、运单 w、轨迹节点 s）
        /// </summary>
        private const string WayBillTrackSql = @"select t.FID Id,w.FID WayBillId,w.FNUMBER Number,t.FTRACKID TrackId,s.FNUMBER TrackCode,isnull(s.FNAME,t.FTRACKNAME) TrackName,
 isnull(s.FENAME,t.FTRACKENNAME) TrackEnName,t.FSTAGE Code,t.FLOCATION Location,t.FREMARKS Remarks,t.FCREATEDATE CreateDate,w.FQTY QTY,w.FMARKS Marks
 from T_SAL_WAYBILL_T t join T_SAL_WAYBILL w on w.FID=t.FWAYBILLID left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where 1=1 ";

        /// <summary>
        /// 柜子轨迹的查询字段（柜子轨迹 t、柜子 c、轨迹节点 s）
        /// </summary>
        private const string ContainerTrackSql = @"select t.FID Id,c.FID ContainerId,c.FINSIDENO Number,t.FTRACKID TrackId,s.FNUMBER TrackCode,isnull(s.FNAME,t.FTRACKNAME) TrackName,
 isnull(s.FENAME,t.FTRACKENNAME) TrackEnName,t.FSTAGE Code,t.FLOCATION Location,t.FREMARKS Remarks,t.FCREATEDATE CreateDate
 from T_SAL_CONTAINER_T t join T_SAL_CONTAINER c on c.FID=t.FCONTAINERID left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where 1=1 ";

        /// <summary>
        /// 单号列表（换行、逗号、分号、空格分隔）转为 in 条件的参数
        /// </summary>
        private static string InList(string prefix, IEnumerable<string> values, List<SqlParameter> parameters)
        {
            List<string> names = new List<string>();
            // Drops blanks, then trims and removes duplicates. Example: [" A1 ", "A1", "B2"] with
            // prefix N adds @N0='A1' and @N1='B2' and returns "(@N0,@N1)".
            foreach (string value in values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct())
            {
                names.Add("@" + prefix + names.Count);
                parameters.Add(new SqlParameter(names.Last(), value));
            }
            // With no usable values it returns "(null)", so "x in (null)" matches no rows instead
            // of producing invalid SQL.
            return names.Count == 0 ? "(null)" : "(" + string.Join(",", names) + ")";
        }

        private static string[] SplitNumbers(string keywords)
        {
            // Splits on newline, carriage return, ASCII and full-width commas, semicolon and
            // space; null gives an empty array.
            return (keywords ?? "").Split(new[] { '\n', '\r', ',', '，', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static object TrackDate(string date)
        {
            DateTime time;
            // A null or unparsable date falls back to the current time instead of failing the
            // insert.
            return DateTime.TryParse(date, out time) ? (object)time : DateTime.Now;
        }

        /// <summary>
        /// 新增轨迹语句（table 为 T_SAL_WAYBILL_T 或 T_SAL_CONTAINER_T，id 为运单或柜子Id，参数以 i 区分）
        /// </summary>
        private static string InsertTrack(string table, long id, SupportTrackModel model, string i, List<SqlParameter> parameters)
        {
            // Names are a letter plus the suffix i. Single inserts pass "" (giving @T, @N, ...),
            // while batch callers pass a different suffix per row so names never clash within one
            // command.
            parameters.Add(new SqlParameter("@T" + i, (object)model.TrackId ?? DBNull.Value));
            parameters.Add(new SqlParameter("@N" + i, (object)model.TrackName ?? DBNull.Value));
            parameters.Add(new SqlParameter("@E" + i, (object)model.TrackEnName ?? DBNull.Value));
            parameters.Add(new SqlParameter("@S" + i, (object)model.Stage ?? DBNull.Value));
            parameters.Add(new SqlParameter("@L" + i, (object)model.Location ?? DBNull.Value));
            // Null remarks are stored as an empty string, not NULL.
            parameters.Add(new SqlParameter("@R" + i, model.Remarks ?? ""));
            parameters.Add(new SqlParameter("@D" + i, TrackDate(model.CreateDate)));
            parameters.Add(new SqlParameter("@C" + i, (object)model.CreaterId ?? DBNull.Value));
            // The owner id is written into the SQL as a number. Any table other than
            // T_SAL_WAYBILL_T gets the FCONTAINERID column.
            return string.Format("insert into {0}({1},FTRACKID,FTRACKNAME,FTRACKENNAME,FSTAGE,FLOCATION,FREMARKS,FCREATEDATE,FCREATERID) values({2},@T{3},@N{3},@E{3},@S{3},@L{3},@R{3},@D{3},@C{3});",
                table, table == "T_SAL_WAYBILL_T" ? "FWAYBILLID" : "FCONTAINERID", id, i);
        }

        private static void CheckTrack(SupportTrackModel model)
        {
            // A track needs either a node id or non-blank free text.
            if (model.TrackId == null && string.IsNullOrWhiteSpace(model.TrackName))
            {
                throw new Exception("请选择轨迹节点或填写轨迹内容");
            }
        }

        /// <summary>
        /// 添加运单轨迹
        /// </summary>
        public static bool AddWayBillTrack(SupportTrackModel model, UserSession userSession)
        {
            CheckTrack(model);
            // A null WayBillId is bound as DBNull, matches no row and throws here, so the .Value
            // below is only reached with an id.
            if (SqlHelper.Query("select FID from T_SAL_WAYBILL where FID=@Id", new SqlParameter("@Id", (object)model.WayBillId ?? DBNull.Value)).Tables[0].Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            List<SqlParameter> parameters = new List<SqlParameter>();
            return SqlHelper.ExecuteSQL(InsertTrack("T_SAL_WAYBILL_T", model.WayBillId.Value, model, "", parameters), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 批量添加运单轨迹：WayBillIds 中的运单，及 ContainerId 柜子里的运单
        /// </summary>
        public static bool BatchAddWayBillTrack(SupportTrackModel model, UserSession userSession)
        {
            CheckTrack(model);
            // Ids are parsed and a 0 is appended so the in list is never empty: "1,2" becomes
            // "1,2,0", and no ids gives "0".
            string ids = string.Join(",", SplitNumbers(model.WayBillIds).Select(x => x.ToLong()).Concat(new long[] { 0 }));
            // Combines the listed waybills with those in the container. A waybill that is both
            // listed and in the container comes back once and gets one track; a null ContainerId
            // adds none from the container.
            DataTable dt = SqlHelper.Query(string.Format("select FID from T_SAL_WAYBILL where FID in ({0}) or FID in (select FWAYBILLID from T_SAL_CONTAINER_W where FCONTAINERID=@ContainerId) order by FID", ids),
                new SqlParameter("@ContainerId", (object)model.ContainerId ?? DBNull.Value)).Tables[0];
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            foreach (DataRow row in dt.Rows)
            {
                // The waybill's FID doubles as the parameter suffix, e.g. FID 42 gives @T42; FIDs
                // are distinct rows, so the names stay unique.
                sql.Append(InsertTrack("T_SAL_WAYBILL_T", row[0].ToLong(), model, row[0].ToString(), parameters));
            }
            // When no waybill matched, it returns false without touching the database.
            return sql.Length > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 删除运单轨迹
        /// </summary>
        public static bool DelWayBillTrack(SupportTrackModel model)
        {
            // A null Id deletes nothing and returns false.
            return SqlHelper.ExecuteSQL("delete from T_SAL_WAYBILL_T where FID=@Id", new SqlParameter("@Id", (object)model.Id ?? DBNull.Value)) > 0;
        }

        /// <summary>
        /// 添加柜子轨迹：一个柜子（ContainerId）；多个柜子（ContainerIds）时柜子及柜内运单各一条
        /// </summary>
        public static bool AddContainerTrack(SupportTrackModel model, UserSession userSession)
        {
            // A list of container ids with no single ContainerId goes to the batch helper before
            // CheckTrack runs here.
            if (model.ContainerId == null && !string.IsNullOrWhiteSpace(model.ContainerIds))
            {
                return ContainerDALHelper.BacthAddContainerTrack(model, userSession);
            }
            CheckTrack(model);
            if (SqlHelper.Query("select FID from T_SAL_CONTAINER where FID=@Id", new SqlParameter("@Id", (object)model.ContainerId ?? DBNull.Value)).Tables[0].Rows.Count == 0)
            {
                throw new Exception("柜子不存在");
            }
            List<SqlParameter> parameters = new List<SqlParameter>();
            return SqlHelper.ExecuteSQL(InsertTrack("T_SAL_CONTAINER_T", model.ContainerId.Value, model, "", parameters), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 删除柜子轨迹
        /// </summary>
        public static bool DelContainerTrack(SupportTrackModel model)
        {
            return SqlHelper.ExecuteSQL("delete from T_SAL_CONTAINER_T where FID=@Id", new SqlParameter("@Id", (object)model.Id ?? DBNull.Value)) > 0;
        }

        /// <summary>
        /// 查询柜子轨迹：按柜子Id，或按柜号/提单号（TrackKeywords）
        /// </summary>
        public static List<V_SupportTrackModel> QueryContainerTrack(V_SupportTrackModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = ContainerTrackSql;
            // The id filter and the keyword filter combine with AND; with neither, every container
            // track is returned.
            if (model.ContainerId != null)
            {
                sql += " and c.FID=@ContainerId";
                parameters.Add(new SqlParameter("@ContainerId", model.ContainerId));
            }
            if (!string.IsNullOrWhiteSpace(model.TrackKeywords))
            {
                string numbers = InList("N", SplitNumbers(model.TrackKeywords), parameters);
                // One parameter list serves both columns, so each number can match FINSIDENO or
                // FLADINGNO.
                sql += string.Format(" and (c.FINSIDENO in {0} or c.FLADINGNO in {0})", numbers);
            }
            return Transformation.DataTableToList<V_SupportTrackModel>(SqlHelper.Query(sql + " order by t.FCREATEDATE desc,t.FID desc", parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 查询运单轨迹：按单号（运单号或转单号，TrackKeywords），或按运单Id集合（lstWayBillIds）；
        /// IsCustomerSelect=1 时只查当前客户的运单；guid 为请求的跟踪标识，写入日志
        /// </summary>
        public static List<V_SupportTrackModel> QueryWayBillTrack(V_SupportTrackModel model, UserSession userSession, List<string> lstWayBillIds = null, string guid = null)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder sql = new StringBuilder(WayBillTrackSql);
            if (lstWayBillIds != null)
            {
                // An empty id list becomes "in (0)"; the appended 0 keeps the SQL valid.
                sql.AppendFormat(" and w.FID in ({0})", string.Join(",", lstWayBillIds.Select(x => x.ToLong()).Concat(new long[] { 0 })));
            }
            if (model != null)
            {
                // Whenever model is given, the keyword filter is added, so blank keywords give "in
                // (null)" and return nothing. With both model and ids null, no filter applies and
                // every waybill track is returned.
                string numbers = InList("N", SplitNumbers(model.TrackKeywords), parameters);
                sql.AppendFormat(" and (w.FNUMBER in {0} or w.FTRACKNO in {0})", numbers);
                if (model.IsCustomerSelect == 1)
                {
                    // The customer filter compares FCUSTOMERID with the session's UserId.
                    sql.Append(" and w.FCUSTOMERID=@CustomerId");
                    parameters.Add(new SqlParameter("@CustomerId", userSession.UserId));
                }
            }
            sql.Append(" order by t.FCREATEDATE desc,t.FID desc");
            List<V_SupportTrackModel> list = Transformation.DataTableToList<V_SupportTrackModel>(SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0]);
            if (!string.IsNullOrWhiteSpace(guid))
            {
                logger.Info(string.Format("TraceId:{0}; 查询运单轨迹 {1} 条", guid, list.Count));
            }
            return list;
        }

        /// <summary>
        /// 骐盛：运单轨迹连同其所在柜子的轨迹，按时间倒序
        /// </summary>
        public static List<V_SupportTrackModel> QueryWayBillTrack_QS(V_SupportTrackModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string numbers = InList("N", SplitNumbers(model.TrackKeywords), parameters);
            // The first half returns the waybill's own tracks. The second half rewrites the
            // container select so each track of a container holding the waybill shows as a row of
            // that waybill: Number and WayBillId come from the waybill, QTY and Marks are added,
            // and joins through T_SAL_CONTAINER_W are inserted. The two halves then have matching
            // columns for union all, and the final order uses output aliases.
            string sql = WayBillTrackSql + string.Format(" and w.FNUMBER in {0} union all ", numbers)
                + ContainerTrackSql.Replace("c.FINSIDENO Number", "w.FNUMBER Number").Replace("t.FCREATEDATE CreateDate", "t.FCREATEDATE CreateDate,w.FQTY QTY,w.FMARKS Marks")
                    .Replace("c.FID ContainerId", "w.FID WayBillId")
                    .Replace(" where 1=1", " join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where 1=1")
                + string.Format(" and w.FNUMBER in {0} order by CreateDate desc,Id desc", numbers);
            return Transformation.DataTableToList<V_SupportTrackModel>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 飞鸟：按运单号、转单号或客户单号查询，按时间倒序
        /// </summary>
        public static List<V_SupportTrackModel> QueryWayBillTrack_FN(V_SupportTrackModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string numbers = InList("N", SplitNumbers(model.TrackKeywords), parameters);
            // Like the default query, but a number may also match the waybill's FCUSTNUMER.
            string sql = WayBillTrackSql + string.Format(" and (w.FNUMBER in {0} or w.FTRACKNO in {0} or w.FCUSTNUMER in {0}) order by t.FCREATEDATE desc,t.FID desc", numbers);
            return Transformation.DataTableToList<V_SupportTrackModel>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 轨迹排序：按时间倒序，同一单号同一时间的相同轨迹只留一条
        /// </summary>
        public static List<V_SupportTrackModel> SortlstReturn(List<V_SupportTrackModel> lstReturn)
        {
            // Null input gives an empty list. Rows sharing Number, TrackName and CreateDate
            // collapse to the first in input order. The rest are sorted by the parsed CreateDate,
            // then by Id, with a null Id counted as 0.
            return (lstReturn ?? new List<V_SupportTrackModel>())
                .GroupBy(x => new { x.Number, x.TrackName, x.CreateDate }).Select(g => g.First())
                .OrderByDescending(x => x.CreateDate.ToDate()).ThenByDescending(x => x.Id ?? 0).ToList();
        }

        /// <summary>
        /// 每个运单的最新一条轨迹（TrackKeywords 为已加引号的单号列表）
        /// </summary>
        public static List<V_SupportTrackModel> QueryTrackByLatest(V_SupportTrackModel model, UserSession userSession)
        {
            // distinct on (w.FID), with w.FID leading the order by, keeps one row per waybill: the
            // newest CreateDate, then the highest track FID. TrackKeywords is placed into the SQL
            // text as given, e.g. 'A1','B2'.
            string sql = WayBillTrackSql.Replace("select t.FID Id", "select distinct on (w.FID) t.FID Id")
                + string.Format(" and w.FNUMBER in ({0}) order by w.FID,t.FCREATEDATE desc,t.FID desc", model.TrackKeywords);
            return Transformation.DataTableToList<V_SupportTrackModel>(SqlHelper.Query(sql).Tables[0]);
        }

        /// <summary>
        /// 单个运单（WayBillId）或柜子（ContainerId）的轨迹节点
        /// </summary>
        public static List<SupportInfoModel> QuerySupportTrackInfo(SupportTrackModel model)
        {
            // ContainerId wins when both ids are set. The Replace below slips the node and staff
            // joins in before the where clause.
            string table = model.ContainerId != null ? "T_SAL_CONTAINER_T t where t.FCONTAINERID=@Id" : "T_SAL_WAYBILL_T t where t.FWAYBILLID=@Id";
            string sql = string.Format(@"select t.FID Id,s.FNUMBER Number,isnull(s.FNAME,t.FTRACKNAME) Name,isnull(s.FENAME,t.FTRACKENNAME) EName,t.FREMARKS Remarks,
 t.FCREATERID CreaterId,st.FNAME CreaterName,t.FCREATEDATE CreateDate from {0}", table.Replace(" t where", " t left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID left join T_BD_STAFF st on st.FID=t.FCREATERID where"));
            return Transformation.DataTableToList<SupportInfoModel>(SqlHelper.Query(sql + " order by t.FCREATEDATE desc,t.FID desc",
                new SqlParameter("@Id", (object)model.ContainerId ?? (object)model.WayBillId ?? DBNull.Value)).Tables[0]);
        }

        /// <summary>
        /// 向轨迹服务查询单号的路由
        /// </summary>
        private static JObject QueryTrackingService(string billCode, string company)
        {
            // The bill code and company are URL-escaped, and trailing slashes are trimmed from the
            // configured base address.
            string url = string.Format("{0}/tracking/query?billCode={1}&expressCompany={2}", (ConfigHelper.GetConfigValue("Tracking:BaseAddress") ?? "").TrimEnd('/'),
                Uri.EscapeDataString(billCode ?? ""), Uri.EscapeDataString(company));
            using (HttpResponseMessage response = client.GetAsync(url).Result)
            {
                // The body is parsed before the status check, so a non-JSON error body throws a
                // parse error instead of the service message.
                JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                if (!response.IsSuccessStatusCode)
                {
                    // A failed call throws with the body's "message", or with the status code name
                    // when there is none.
                    throw new Exception((string)answer["message"] ?? response.StatusCode.ToString());
                }
                return answer;
            }
        }

        /// <summary>
        /// CB 物流轨迹
        /// </summary>
        public static JObject QuerCBWayBillTrack(string number)
        {
            // Returns the service's JSON unchanged.
            return QueryTrackingService(number, "CB");
        }

        /// <summary>
        /// 更新 Linclear 派送的运单轨迹：按派送单号向轨迹服务查询，新路由写入运单轨迹
        /// </summary>
        public static bool BacthLinclearTrackInfo(UserSession userSession)
        {
            // Selects waybills whose delivery company matches regardless of case, that have a
            // delivery number, and whose status is not the literal '已签收'.
            DataTable dt = SqlHelper.Query(@"select FID,FDELIVERYEXPRESSNO from T_SAL_WAYBILL where upper(FDELIVERYEXPRESSCOMPANY)='LINCLEAR'
 and isnull(FDELIVERYEXPRESSNO,'')<>'' and isnull(FSTATUS,'')<>'已签收'").Tables[0];
            foreach (DataRow row in dt.Rows)
            {
                string trackNo = row["FDELIVERYEXPRESSNO"].ToString();
                StringBuilder sql = new StringBuilder();
                // Each waybill gets a fresh batch; @W and @U are shared by all its inserts.
                List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@W", row["FID"].ToLong()), new SqlParameter("@U", userSession.UserId) };
                // A reply without "traces" adds nothing. A service error throws and ends the run,
                // but earlier waybills keep what was already written.
                foreach (JToken trace in QueryTrackingService(trackNo, "LINCLEAR")["traces"] ?? new JArray())
                {
                    // The suffix is the current parameter count (2, then 5, 8, ...), because each
                    // trace adds three parameters.
                    string i = parameters.Count.ToString();
                    sql.AppendFormat(@"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKNAME,FLOCATION,FSOURCE,FEXTERNALEVENTID,FCREATERID,FCREATEDATE) select @W,@N{0},@L{0},'LINCLEAR',@X{0},@U,getdate()
 where not exists(select 1 from T_SAL_WAYBILL_T where FWAYBILLID=@W and FEXTERNALEVENTID=@X{0});", i);
                    parameters.Add(new SqlParameter("@N" + i, (string)trace["description"] ?? ""));
                    parameters.Add(new SqlParameter("@L" + i, (string)trace["address"] ?? ""));
                    parameters.Add(new SqlParameter("@X" + i, trackNo + "-" + (string)trace["seq"]));
                }
                if (sql.Length > 0)
                {
                    SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray());
                }
            }
            // Returns true whenever the loop completes, even when nothing was inserted.
            return true;
        }

        /// <summary>
        /// 外部按柜号查询柜子轨迹
        /// </summary>
        public static List<WAIHAITrack> QueryContainerTrackbyExternal(WAIHAITrack model)
        {
            return Transformation.DataTableToList<WAIHAITrack>(SqlHelper.Query(@"select c.FINSIDENO ContainerNo,isnull(s.FNAME,t.FTRACKNAME) TrackName,isnull(s.FENAME,t.FTRACKENNAME) TrackEnName,
 t.FLOCATION Location,t.FREMARKS Remarks,t.FCREATEDATE TrackDate from T_SAL_CONTAINER_T t join T_SAL_CONTAINER c on c.FID=t.FCONTAINERID
 left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where c.FINSIDENO=@No or c.FLADINGNO=@No order by t.FCREATEDATE desc,t.FID desc", new SqlParameter("@No", model.ContainerNo ?? "")).Tables[0]);
        }

        /// <summary>
        /// 外部推送柜子轨迹：柜号不存在则整批不写
        /// </summary>
        public static bool AddContainerTrackbyExternal(UserSession userSession, WaiHaiTracks model)
        {
            if (model.Tracks == null || model.Tracks.Count == 0)
            {
                throw new Exception("轨迹不能为空");
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@U", userSession.UserId) };
            for (int i = 0; i < model.Tracks.Count; i++)
            {
                WAIHAITrack track = model.Tracks[i];
                // Each track looks up its container by FINSIDENO or FLADINGNO, taking the lowest
                // FID when several match.
                DataTable dt = SqlHelper.Query("select FID from T_SAL_CONTAINER where FINSIDENO=@No or FLADINGNO=@No order by FID limit 1", new SqlParameter("@No", track.ContainerNo ?? "")).Tables[0];
                if (dt.Rows.Count == 0 || string.IsNullOrWhiteSpace(track.TrackName))
                {
                    // Throws on the first bad track, with its 1-based position; the batch only
                    // runs after the loop, so none of the tracks is written.
                    throw new Exception(string.Format("第{0}条轨迹：柜号{1}不存在或轨迹为空", i + 1, track.ContainerNo));
                }
                // The container id goes into the SQL as a number, the rest as index-suffixed
                // parameters; @U is shared.
                sql.AppendFormat("insert into T_SAL_CONTAINER_T(FCONTAINERID,FTRACKNAME,FTRACKENNAME,FLOCATION,FREMARKS,FCREATEDATE,FCREATERID) values({0},@N{1},@E{1},@L{1},@R{1},@D{1},@U);", dt.Rows[0][0].ToLong(), i);
                parameters.Add(new SqlParameter("@N" + i, track.TrackName));
                parameters.Add(new SqlParameter("@E" + i, (object)track.TrackEnName ?? DBNull.Value));
                parameters.Add(new SqlParameter("@L" + i, (object)track.Location ?? DBNull.Value));
                parameters.Add(new SqlParameter("@R" + i, track.Remarks ?? ""));
                parameters.Add(new SqlParameter("@D" + i, TrackDate(track.TrackDate)));
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 导入轨迹：Excel 列 运单号、轨迹（轨迹节点名称或轨迹内容）、轨迹时间、备注；有一行的运单号不存在则整批不导入
        /// </summary>
        public static bool BatchAddTrack(UserSession userSession, ImportWayBillModel model)
        {
            // The path is the configured import folder plus the given relative path. A blank
            // FilePath, a path that resolves outside the import folder, or a missing file is all
            // rejected.
            string filePath = fileoperate.LocalPath(string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), model.FilePath));
            if (string.IsNullOrWhiteSpace(model.FilePath) || !fileoperate.InImportFolder(filePath) || !File.Exists(filePath))
            {
                throw new Exception("上传文件没找到");
            }
            DataTable dt = ExcelHelper.ReadExcelFileAll(filePath, 0);
            // These three columns are required; 备注 is optional and read only if present.
            foreach (string column in new[] { "运单号", "轨迹", "轨迹时间" })
            {
                if (!dt.Columns.Contains(column))
                {
                    throw new Exception("模板缺少列：" + column);
                }
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                DataRow row = dt.Rows[r];
                DataTable waybill = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number order by FID limit 1", new SqlParameter("@Number", row["运单号"].ToString().Trim())).Tables[0];
                if (waybill.Rows.Count == 0 || string.IsNullOrWhiteSpace(row["轨迹"].ToString()))
                {
                    // r + 2 gives the sheet row: the header is row 1, so data row 0 is row 2.
                    throw new Exception(string.Format("第{0}行：运单号{1}不存在或轨迹为空", r + 2, row["运单号"]));
                }
                string i = r.ToString();
                // If the track text equals a node's FNAME, the node id is stored and TrackName
                // stays null, so queries show the node's names; otherwise the text is saved as
                // free text.
                DataTable node = SqlHelper.Query("select FID from T_BD_SUPPORTINFO where FNAME=@Name order by FID limit 1", new SqlParameter("@Name", row["轨迹"].ToString().Trim())).Tables[0];
                SupportTrackModel track = new SupportTrackModel
                {
                    TrackId = node.Rows.Count > 0 ? node.Rows[0][0].ToLong() : (long?)null,
                    TrackName = node.Rows.Count > 0 ? null : row["轨迹"].ToString().Trim(),
                    Remarks = dt.Columns.Contains("备注") ? row["备注"].ToString() : "",
                    CreateDate = row["轨迹时间"].ToString(),
                    CreaterId = model.CreaterId
                };
                sql.Append(InsertTrack("T_SAL_WAYBILL_T", waybill.Rows[0][0].ToLong(), track, i, parameters));
            }
            // A sheet with no data rows returns false without a database call.
            return sql.Length > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 按运单号查询收件信息；没有该运单返回 null
        /// </summary>
        public static RecipientInfo QueryRecipientInfo(RecipientInfo model)
        {
            // When several waybills share the number, the lowest FID wins; none gives null.
            return Transformation.DataTableToList<RecipientInfo>(SqlHelper.Query(@"select FNUMBER Number,FConsignees Consignees,FTEL Tel,FAddress Address,FPostcode Postcode,FSTATUS Status
 from T_SAL_WAYBILL where FNUMBER=@Number order by FID limit 1", new SqlParameter("@Number", (model.Number ?? "").Trim())).Tables[0]).FirstOrDefault();
        }

        /// <summary>
        /// 按运单号（逗号分隔）查询签收图片；没有图片返回 null
        /// </summary>
        public static List<WaybillPhotoModel> GetWaybillSignImage(WaybillPhotoModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Numbers are split on every SplitNumbers separator, not only commas.
            string numbers = InList("N", SplitNumbers(model.Number), parameters);
            List<WaybillPhotoModel> list = Transformation.DataTableToList<WaybillPhotoModel>(SqlHelper.Query(string.Format(@"select f.FID Id,w.FID WayBillId,w.FNUMBER Number,f.TYPE Type,f.FILENAME FileName,f.FILEURL FileUrl
 from T_BD_FILE f join T_SAL_WAYBILL w on w.FID=f.TABLEDATAID where f.TYPE='SignFor' and w.FNUMBER in {0} order by w.FNUMBER,f.FID", numbers), parameters.ToArray()).Tables[0]);
            // No images yields null rather than an empty list, so callers must check for null.
            return list.Count == 0 ? null : list;
        }
    }
}
