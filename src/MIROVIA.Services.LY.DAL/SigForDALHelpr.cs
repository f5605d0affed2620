/*
 * Records and reads waybill sign-off. The three public entry points that sign a waybill all lead
 * into SignFor. SignFor finds the waybill id by number and builds one batch: a status update, an
 * optional replacement of the sign images in T_BD_FILE, and a track row in T_SAL_WAYBILL_T. It
 * then runs the batch, writes an operation log and, on request, pushes the result to a configured
 * endpoint. Reads go through QuerySignFor, which returns the rows and the total count in one round
 * trip. It takes the sign date from the newest track row named with the signed status, and joins
 * the images into one comma string that is split back into ImageUri.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text;
using log4net;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单签收：签收状态、签收备注、签收图片（T_BD_FILE，TYPE='SignFor'）、签收轨迹，租户要求时推送签收信息（appSettings SignForPush:BaseAddress）
    /// </summary>
    public static class SigForDALHelpr
    {
        /// <summary>
        /// Used only by PushSignFor, to record push failures.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// 运单的签收信息（按运单号）
        /// </summary>
        public static HttpResponseModel SelectSignForMsg(V_WayBillModel_SignFor model, UserSession userSession)
        {
            HttpResponseModel response = new HttpResponseModel { code = HttpResponseCode.Fail };
            int count;
            // With paging off, every match comes back unsliced and the count is ignored. Rows are
            // ordered by FID descending, so FirstOrDefault picks the newest waybill row with that
            // number.
            V_WayBillModel_SignFor signFor = QuerySignFor(" and w.FNUMBER=@Number", model, false, out count).FirstOrDefault();
            if (signFor == null)
            {
                response.msg = "运单不存在";
                return response;
            }
            response.code = HttpResponseCode.Success;
            response.data = signFor;
            return response;
        }

        /// <summary>
        /// 已签收运单的签收信息列表（运单号模糊查询，分页）
        /// </summary>
        public static HttpResponseModel QuerySignForMsg(V_WayBillModel_SignFor model, UserSession userSession)
        {
            int count;
            // QuerySignFor binds @Status to WayBillStatus.SignFor, so only signed waybills are
            // listed. The number filter is added only when a number is given, so a blank Number
            // lists every signed waybill.
            string where = " and w.FSTATUS=@Status" + (string.IsNullOrWhiteSpace(model.Number) ? "" : " and w.FNUMBER like '%'||@Number||'%'");
            List<V_WayBillModel_SignFor> list = QuerySignFor(where, model, true, out count);
            return new HttpResponseModel { code = HttpResponseCode.Success, data = list, count = count };
        }

        /// <summary>
        /// 签收信息完善提交
        /// </summary>
        public static HttpResponseModel InsertSignForMsg(V_WayBillModel_SignFor model, UserSession userSession)
        {
            // Follows the same path as the other sign entry points; only the operation-log type
            // text differs.
            return SignFor(model, userSession, "签收信息完善InsertSignForMsg");
        }

        /// <summary>
        /// 登记签收/补签收
        /// </summary>
        public static HttpResponseModel InsertWaybillSignForMsg(V_WayBillModel_SignFor model, UserSession userSession)
        {
            return SignFor(model, userSession, "运单登记签收InsertWaybillSignForMsg");
        }

        /// <summary>
        /// 派送扫描自动签收：已签收的运单不再签收
        /// </summary>
        public static HttpResponseModel DeliveryScan(V_WayBillModel_SignFor model, UserSession userSession)
        {
            // When the waybill does not exist this check passes, and SignFor reports the missing
            // waybill itself.
            DataTable dt = SqlHelper.Query("select FSTATUS from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", model.Number ?? "")).Tables[0];
            if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString() == WayBillStatus.SignFor)
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = string.Format("运单{0}已签收", model.Number) };
            }
            return SignFor(model, userSession, "派送扫描签收DeliveryScan");
        }

        private static List<V_WayBillModel_SignFor> QuerySignFor(string where, V_WayBillModel_SignFor model, bool paging, out int count)
        {
            // Example: limit 20 and page 3 give " limit 20 offset 40". A page of 0 or less counts
            // as 1. A limit of 0 or less, or paging off, drops the clause so all rows come back.
            string page = paging && model.limit > 0 ? string.Format(" limit {0} offset {1}", model.limit, (Math.Max(model.page, 1) - 1) * model.limit) : "";
            // The second statement counts with the same filter but no limit, so count is the full
            // match total whatever the page. SignDate is the newest track row named with the
            // signed status, which is the track that SignFor writes.
            string sql = string.Format(@"select w.FID Id,w.FNUMBER Number,w.FSTATUS Status,w.FSIGNREMARKS SignRemarks,
                (select max(t.FCREATEDATE) from T_SAL_WAYBILL_T t where t.FWAYBILLID=w.FID and t.FTRACKNAME=@Status) SignDate,
                (select string_agg(f.FILEURL,',' order by f.FID) from T_BD_FILE f where f.TABLEDATAID=w.FID and f.TYPE='SignFor' and f.FORTABLE='T_SAL_WAYBILL') FileUrl
                from T_SAL_WAYBILL w where 1=1{0} order by w.FID desc{1};
                select count(1) from T_SAL_WAYBILL w where 1=1{0};", where, page);
            DataSet ds = SqlHelper.Query(sql, new SqlParameter("@Number", model.Number ?? ""), new SqlParameter("@Status", WayBillStatus.SignFor));
            // Table 1 holds the count statement's single value; Table 0 holds the rows.
            count = Transformation.ToInt(ds.Tables[1].Rows[0][0]);
            List<V_WayBillModel_SignFor> list = Transformation.DataTableToList<V_WayBillModel_SignFor>(ds.Tables[0]);
            for (int i = 0; i < list.Count; i++)
            {
                // When a waybill has no images, string_agg yields DBNull, which becomes an empty
                // string, so ImageUri is an empty list rather than null.
                list[i].ImageUri = ds.Tables[0].Rows[i]["FileUrl"].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            return list;
        }

        /// <summary>
        /// 签收：改状态与签收备注，给了图片时以其替换原签收图片，写签收轨迹与操作日志；IsPush=1 时推送
        /// </summary>
        private static HttpResponseModel SignFor(V_WayBillModel_SignFor model, UserSession userSession, string operateType)
        {
            HttpResponseModel response = new HttpResponseModel { code = HttpResponseCode.Fail };
            DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", model.Number ?? "")).Tables[0];
            // The lookup binds a null number as "", so a blank or unknown number fails here with a
            // message instead of throwing.
            if (string.IsNullOrWhiteSpace(model.Number) || dt.Rows.Count == 0)
            {
                response.msg = string.Format("运单{0}不存在", model.Number);
                return response;
            }
            // If several waybills share the number, the first returned row's FID is used.
            long id = Convert.ToInt64(dt.Rows[0][0]);
            // Null remarks are bound as DBNull so that coalesce keeps the existing FSIGNREMARKS;
            // the track row written below then gets an empty string.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", id), new SqlParameter("@Status", WayBillStatus.SignFor),
                new SqlParameter("@SignRemarks", (object)model.SignRemarks ?? DBNull.Value), new SqlParameter("@UserId", userSession.UserId) };
            StringBuilder sql = new StringBuilder("update T_SAL_WAYBILL set FSTATUS=@Status,FSIGNREMARKS=coalesce(@SignRemarks,FSIGNREMARKS),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id;");
            // Only a non-empty list replaces the images; a null or empty ImageUri leaves the
            // existing sign images untouched.
            if (model.ImageUri != null && model.ImageUri.Count > 0)
            {
                sql.Append("delete from T_BD_FILE where TABLEDATAID=@Id and TYPE='SignFor' and FORTABLE='T_SAL_WAYBILL';");
                for (int i = 0; i < model.ImageUri.Count; i++)
                {
                    // Each insert gets index-suffixed parameters, so two images use
                    // @FileName0/@FileUrl0 and @FileName1/@FileUrl1 without clashing.
                    sql.AppendFormat("insert into T_BD_FILE(TABLEDATAID,FORTABLE,TYPE,FILENAME,FILEURL) values(@Id,'T_SAL_WAYBILL','SignFor',@FileName{0},@FileUrl{0});", i);
                    // The file name is the text after the last '/': "a/b/c.jpg" gives "c.jpg". A
                    // string with no '/' gives LastIndexOf -1, so the whole string is kept.
                    parameters.Add(new SqlParameter("@FileName" + i, model.ImageUri[i].Substring(model.ImageUri[i].LastIndexOf('/') + 1)));
                    parameters.Add(new SqlParameter("@FileUrl" + i, model.ImageUri[i]));
                }
            }
            // The track name is the signed status, which is what the SignDate subquery in
            // QuerySignFor looks for.
            sql.Append("insert into T_SAL_WAYBILL_T(FWAYBILLID,FCREATERID,FCREATEDATE,FREMARKS,FTRACKNAME) values(@Id,@UserId,getdate(),coalesce(@SignRemarks,''),@Status);");
            // Update, image replacement and track insert go to the database as one command text.
            SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray());
            // The log is written only after the batch succeeds; JsonData holds the image list as
            // sent, and a null list serializes as "null".
            CommonDALHelper.WriteOperateLog(new OperationLogModel
            {
                UserId = userSession.UserId,
                BillId = id,
                TableName = DBTableName.WAYBILL,
                OperateDate = DateTime.Now.ToString(),
                OperateType = operateType,
                Contents = string.Format("{0}运单签收", model.Number),
                JsonData = JsonConvert.SerializeObject(model.ImageUri)
            });
            response.code = HttpResponseCode.Success;
            // Success is settled before the push runs, and the push only appends its outcome to
            // the message, so a failed push still returns Success.
            response.msg = "签收成功" + (model.IsPush == 1 ? PushSignFor(id, model) : "");
            return response;
        }

        /// <summary>
        /// 推送签收信息给租户的对接系统，成功后标记运单已推送（FISPUSH=1）
        /// </summary>
        private static string PushSignFor(long id, V_WayBillModel_SignFor model)
        {
            try
            {
                // Posts JSON to the configured base address plus "/signfor". Trailing slashes are
                // trimmed first, so "base/" and "base" both give "base/signfor".
                using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string body = JsonConvert.SerializeObject(new { number = model.Number, status = WayBillStatus.SignFor, signRemarks = model.SignRemarks, imageUri = model.ImageUri ?? new List<string>() });
                    JObject answer = JObject.Parse(client.UploadString((ConfigHelper.GetConfigValue("SignForPush:BaseAddress") ?? "").TrimEnd('/') + "/signfor", body));
                    // FISPUSH is set only after the reply has parsed as JSON; an HTTP error status
                    // throws WebException before this line.
                    SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FISPUSH=1 where FID=@Id", new SqlParameter("@Id", id));
                    // If the reply has no receiptNo, the indexer gives null and the message ends
                    // right after the colon.
                    return "，已推送：" + answer["receiptNo"];
                }
            }
            catch (WebException ex)
            {
                // Only network or HTTP errors and unparsable replies are turned into message text;
                // any other exception reaches the caller after the sign batch has already been
                // committed.
                logger.Error(string.Format("签收推送失败 {0}: {1}", model.Number, ex.Message));
                return "，推送失败：" + ex.Message;
            }
            catch (JsonReaderException ex)
            {
                logger.Error(string.Format("签收推送失败 {0}: {1}", model.Number, ex.Message));
                return "，推送失败：" + ex.Message;
            }
        }
    }
}
