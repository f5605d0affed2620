/*
 * Waybill operations for entering, updating and charging shipments: creating waybills with their
 * expresses, refreshing express numbers, splitting boxes into a new waybill, setting cost and
 * receivable freight, and pushing waybills to external platforms. Batch changes are built as one
 * SQL text with indexed parameters (@E0, @N0, @E1, ...) and sent in a single ExecuteSQL call.
 * Platform calls go through PostPlatform on the shared platformClient and run before any local
 * write; a non-zero code in the answer throws, so the database is left untouched.
 * SetReceivableFreightSql is the shared template for both receivable-freight updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.WayBill;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：导入、刷新单号、拆分、运费与应收、推送平台
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// One client is shared by every PostPlatform call instead of one per request; each call
        /// gets the 30-second timeout.
        /// </summary>
        private static readonly HttpClient platformClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 改运单应收的运费：合计随运费的增减而增减
        /// </summary>
        private const string SetReceivableFreightSql = " update T_SAL_WAYBILL_FEE set FTOTALAMOUNT=isnull(FTOTALAMOUNT,0)-isnull(FFREIGHT,0)+{1},FFREIGHT={1},FREMARKS=isnull({2},FREMARKS),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FWAYBILLID={0};";

        /// <summary>
        /// 新增运单：如操作员录单写运单及其箱（AddWayBillByOperator），所选快递（ExpressCollection）关联到运单
        /// </summary>
        public static bool AddWayBill(UserSession userSession, WayBillModel model)
        {
            // A null collection is treated as empty. Each express uses ExpressNO and falls back to
            // ExpressNo, and Trim throws if both are null.
            List<ExpressModel> expresses = model.ExpressCollection ?? new List<ExpressModel>();
            // Every express is checked before anything is written, so if one check throws, no
            // waybill is created.
            expresses.ForEach(e => CheckExpressFree((e.ExpressNO ?? e.ExpressNo).Trim()));
            model.CreaterId = userSession.UserId;
            // Writes the waybill and its boxes and returns the new id, which the steps below need.
            long id = AddWayBillByOperator(userSession, model);
            // Sets the fields the operator entry does not write; the id is passed as an int.
            SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FSTATE=@State,FCITY=@City,FAREA=@Area,FPAYMENTMETHOD=@PaymentMethod,FISUNPACK=@IsUnpack,FSTOCKID=@StockId where FID=@Id",
                new SqlParameter("@State", model.State), new SqlParameter("@City", model.City), new SqlParameter("@Area", model.Area), new SqlParameter("@PaymentMethod", model.PaymentMethod),
                new SqlParameter("@IsUnpack", model.IsUnpack.ToInt()), new SqlParameter("@StockId", model.STOCKID), new SqlParameter("@Id", (int)id));
            // Expresses can only be linked once the waybill id exists.
            expresses.ForEach(e => AppendExpress(id, (e.ExpressNO ?? e.ExpressNo).Trim(), e.Weight, null));
            // Failures surface as exceptions, so the method returns true whenever it completes.
            return true;
        }

        /// <summary>
        /// 代购家刷新快递单号：表的第一列为运单号、第二列为快递单号；先推送代购家平台（DGJ:BaseAddress），平台接收后写入运单，返回更新的运单数
        /// </summary>
        public static int RefreshExpress_DGJ(DataTable dt, long? userId, UserSession userSession, string token)
        {
            // Columns are read by position and trimmed; a row with either value blank is dropped.
            List<RefreshExpressList> list = dt.Rows.Cast<DataRow>().Select(dr => new RefreshExpressList { OrderNo = dr[0].ToString().Trim(), ExpressNo = dr[1].ToString().Trim() })
                .Where(x => x.OrderNo != "" && x.ExpressNo != "").ToList();
            // With nothing to refresh, the platform is not called.
            if (list.Count == 0)
            {
                return 0;
            }
            JObject answer = PostPlatform("DGJ:BaseAddress", "/dgj/express/refresh", new { token, list });
            // A non-zero code aborts before any waybill is updated, carrying the platform's
            // message.
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception("代购家平台：" + answer.Value<string>("msg"));
            }
            StringBuilder sql = new StringBuilder();
            // A null userId is recorded as modifier 0.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@UserId", userId ?? 0) };
            for (int i = 0; i < list.Count; i++)
            {
                // One update per row with its own parameters: two rows give @E0/@N0 and @E1/@N1. A
                // number that matches no waybill updates nothing.
                sql.AppendFormat(" update T_SAL_WAYBILL set FDELIVERYEXPRESSNO=@E{0},FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FNUMBER=@N{0};", i);
                parameters.Add(new SqlParameter("@E" + i, list[i].ExpressNo));
                parameters.Add(new SqlParameter("@N" + i, list[i].OrderNo));
            }
            // Returns the value ExecuteSQL reports for the whole batch.
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// 接口按运单号查询客户（userSession.UserId）的运单及轨迹；该客户没有该运单返回 null
        /// </summary>
        public static V_WayBillModelDTO QueryWayBillDetailByNumber_ByApi(string number, UserSession userSession)
        {
            // Restricting to the session user's own waybills means another customer's number is
            // treated as not found; "order by FID limit 1" takes the earliest when a number
            // repeats.
            DataTable dt = SqlHelper.Query("select FID Id,FNUMBER Number,FSTATUS Status,FGOODSNAME GoodsName,FQTY Qty,FWEIGHT Weight,FVOLUME Volume,FCREATEDATE CreateDate from T_SAL_WAYBILL where FNUMBER=@Number and FCUSTOMERID=@CustomerId order by FID limit 1",
                new SqlParameter("@Number", number ?? ""), new SqlParameter("@CustomerId", userSession.UserId)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            V_WayBillModelDTO model = Transformation.DataTableToList<V_WayBillModelDTO>(dt)[0];
            // The track name comes from T_BD_SUPPORTINFO and falls back to the row's own
            // FTRACKNAME when the left join finds no match; newest tracks come first, with FID
            // breaking ties.
            model.Tracks = Transformation.DataTableToList<WayBillTrackModel>(SqlHelper.Query(@"select t.FCREATEDATE CreateDate,isnull(s.FNAME,t.FTRACKNAME) TrackName,t.FDESCRIPTION Description
 from T_SAL_WAYBILL_T t left join T_BD_SUPPORTINFO s on s.FID=t.FTRACKID where t.FWAYBILLID=@Id order by t.FCREATEDATE desc,t.FID desc", new SqlParameter("@Id", dt.Rows[0]["Id"])).Tables[0]);
            return model;
        }

        /// <summary>
        /// 拆分运单：所选的箱（VolumeIds）移到新运单（原单号-序号），两单的件数、重量、体积按箱重算
        /// </summary>
        public static bool SplitWayBillDetail(V_WayBillModel model, UserSession userSession)
        {
            if (model.Id == null || string.IsNullOrWhiteSpace(model.VolumeIds))
            {
                throw new Exception("请选择要拆分的箱！");
            }
            // A non-numeric entry makes Convert.ToInt64 throw.
            List<long> ids = model.VolumeIds.Split(',').Select(x => Convert.ToInt64(x.Trim())).ToList();
            List<long> boxes = SqlHelper.Query("select FID from T_SAL_WAYBILL_V where FWAYBILLID=@Id", new SqlParameter("@Id", model.Id)).Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])).ToList();
            // Counts this waybill's boxes that were chosen; with boxes {1,2,3} and ids {2,9},
            // chosen is 1 and 9 is ignored.
            int chosen = boxes.Count(ids.Contains);
            // At least one box must stay on each waybill: none chosen or all chosen is refused.
            if (chosen == 0 || chosen == boxes.Count)
            {
                throw new Exception(chosen == 0 ? "所选的箱不属于该运单！" : "不能拆出运单的全部箱！");
            }
            long newId = getWaybillId();
            // The new number is the original plus "-" plus one more than the count of existing
            // "number-..." waybills, so A100 with A100-1 already present gives A100-2. Header
            // columns are copied, only this waybill's chosen boxes are moved, and quantity, weight
            // and volume are re-summed from the boxes for both waybills. The ids were parsed as
            // longs, so only digits and commas reach the IN list.
            string sql = string.Format(@"insert into T_SAL_WAYBILL(FID,FNUMBER,FCUSTOMERID,FCOMPANYID,FSTATUS,FGOODSNAME,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FGOODSNATUREID,FPORTID,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FSTOCKID,FCREATERID,FCREATEDATE)
 select {0},FNUMBER||'-'||(select count(1)+1 from T_SAL_WAYBILL b where b.FNUMBER like a.FNUMBER||'-%'),FCUSTOMERID,FCOMPANYID,FSTATUS,FGOODSNAME,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FGOODSNATUREID,FPORTID,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FSTOCKID,@UserId,getdate()
 from T_SAL_WAYBILL a where FID=@Id;
 update T_SAL_WAYBILL_V set FWAYBILLID={0} where FWAYBILLID=@Id and FID in ({1});
 update T_SAL_WAYBILL w set FQTY=s.Qty,FWEIGHT=s.Weight,FVOLUME=s.Volume,FMODIFIERID=@UserId,FMODIFYDATE=getdate()
 from (select FWAYBILLID,sum(FQTY) Qty,sum(FWEIGHT) Weight,sum(FVOLUME) Volume from T_SAL_WAYBILL_V where FWAYBILLID in (@Id,{0}) group by FWAYBILLID) s where w.FID=s.FWAYBILLID;", newId, string.Join(",", ids));
            return SqlHelper.ExecuteSQL(sql, new SqlParameter("@Id", model.Id), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 批量下单后把运单推送到平台（Platform:BaseAddress），写回平台给的跟踪号并标记已推送
        /// </summary>
        public static bool BatchSynchronousPushData(BatchWaybillModelDatabase model)
        {
            if (model.WayBillIds == null || model.WayBillIds.Count == 0)
            {
                throw new Exception("请选择运单");
            }
            // The ids are formatted straight into the IN list; these columns become the JSON body
            // sent to the platform.
            DataTable dt = SqlHelper.Query(string.Format("select FNUMBER Number,FConsignees Consignees,FTEL Tel,FAddress Address,FGOODSNAME GoodsName,FQTY Qty,FWEIGHT Weight from T_SAL_WAYBILL where FID in ({0}) order by FID",
                string.Join(",", model.WayBillIds))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            // The DataTable is serialized as the request body.
            JObject answer = PostPlatform("Platform:BaseAddress", "/platform/waybill/push", dt);
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception(answer.Value<string>("msg"));
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            int i = 0;
            // Each returned item is matched back to the waybill by its Number and gets its
            // TrackNo, and the waybill is marked as pushed.
            foreach (JToken item in answer["data"])
            {
                sql.AppendFormat(" update T_SAL_WAYBILL set FISPUSH=1,FTRACKNO=@T{0} where FNUMBER=@N{0};", i);
                parameters.Add(new SqlParameter("@T" + i, item.Value<string>("TrackNo")));
                parameters.Add(new SqlParameter("@N" + i++, item.Value<string>("Number")));
            }
            // With no returned items, nothing is written and the method returns false.
            return i > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 设置运单成本（T_SAL_WAYBILL_C），没有则新增
        /// </summary>
        public static bool SetWaybillMoney(SetWayBillMoneyModel model, UserSession userSession)
        {
            if (model.WayBillId == null || model.Money == null)
            {
                throw new Exception("运单Id和成本金额不能为空");
            }
            // Only one of the two statements can touch a row: the update when a cost row exists,
            // otherwise the insert when the waybill exists. Zero rows in total means the waybill
            // is missing.
            int rows = SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL_C set FTOTALAMOUNT=@Money where FWAYBILLID=@WayBillId;
 insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT) select FID,@Money from T_SAL_WAYBILL a where FID=@WayBillId and not exists (select 1 from T_SAL_WAYBILL_C c where c.FWAYBILLID=a.FID);",
                new SqlParameter("@Money", model.Money), new SqlParameter("@WayBillId", model.WayBillId));
            if (rows == 0)
            {
                throw new Exception(string.Format("运单Id:{0}不存在", model.WayBillId));
            }
            return true;
        }

        /// <summary>
        /// 批量返回设置运费：按运单号写各运单的应付运费（T_SAL_WAYBILL_FEE.FCOSTFREIGHT）
        /// </summary>
        public static bool BatchBackSetFreight(BatchWaybillVolumeModel model, UserSession userSession)
        {
            List<WayBillFreightModel> list = model.WayBillCollection ?? new List<WayBillFreightModel>();
            // Every entry needs a Freight; an empty or partly empty batch is refused as a whole.
            if (list.Count == 0 || list.Any(x => x.Freight == null))
            {
                throw new Exception("运单及运费不能为空");
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@UserId", userSession.UserId) };
            for (int i = 0; i < list.Count; i++)
            {
                // Matches by number through a subquery, so every waybill carrying that number gets
                // the cost freight.
                sql.AppendFormat(" update T_SAL_WAYBILL_FEE set FCOSTFREIGHT=@F{0},FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FWAYBILLID in (select FID from T_SAL_WAYBILL where FNUMBER=@N{0});", i);
                parameters.Add(new SqlParameter("@F" + i, list[i].Freight));
                parameters.Add(new SqlParameter("@N" + i, list[i].Number));
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 整柜（FCL）返回设置运费：整柜运费 TotalFreight 按各运单体积占比分摊为应付运费
        /// </summary>
        public static bool BatchBackSetFreightByFCL(BatchWaybillVolumeModel model, UserSession userSession)
        {
            List<WayBillFreightModel> list = model.WayBillCollection ?? new List<WayBillFreightModel>();
            if (list.Count == 0 || model.TotalFreight == null)
            {
                throw new Exception("运单及整柜运费不能为空");
            }
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Total", model.TotalFreight) };
            // Builds the placeholder list "@N0,@N1,..."; the same list is used for the total and
            // for the rows to update.
            string numbers = string.Join(",", list.Select((x, i) => "@N" + i));
            parameters.AddRange(list.Select((x, i) => new SqlParameter("@N" + i, x.Number)));
            // Each waybill's share is the total times its volume over the summed volume, rounded
            // to 2 places: a total of 1000 over volumes 2 and 3 gives 400 and 600. t.Volume>0
            // avoids division by zero; when the volume sum is zero nothing is updated and the
            // method returns false.
            string sql = string.Format(@"update T_SAL_WAYBILL_FEE f set FCOSTFREIGHT=round(@Total*a.FVOLUME/t.Volume,2),FMODIFIERID=@UserId,FMODIFYDATE=getdate()
 from T_SAL_WAYBILL a,(select sum(FVOLUME) Volume from T_SAL_WAYBILL where FNUMBER in ({0})) t where f.FWAYBILLID=a.FID and a.FNUMBER in ({0}) and t.Volume>0", numbers);
            return SqlHelper.ExecuteSQL(sql, parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 获取计费值（体积）：有确认体积取确认体积，否则取各箱体积之和，再否则取运单体积
        /// </summary>
        public static HttpResponseModel GetChargeVolume(WayBillModel model, UserSession userSession)
        {
            // The response starts as a failure and is switched only when the waybill is found.
            HttpResponseModel response = new HttpResponseModel { code = HttpResponseCode.Fail };
            // coalesce picks the confirmed volume, then the sum of the box volumes, then the
            // waybill's own volume.
            DataTable dt = SqlHelper.Query(@"select FNUMBER Number,coalesce(FCONFIRMVOLUME,(select sum(v.FVOLUME) from T_SAL_WAYBILL_V v where v.FWAYBILLID=a.FID),FVOLUME) ChargeVolume
 from T_SAL_WAYBILL a where FID=@Id", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                response.msg = "运单不存在！";
                return response;
            }
            response.code = HttpResponseCode.Success;
            response.msg = "获取计费值成功";
            // When all three are null the charge volume is reported as 0.
            response.data = dt.Rows[0]["ChargeVolume"] is DBNull ? 0 : dt.Rows[0]["ChargeVolume"];
            return response;
        }

        /// <summary>
        /// 同行查询运费：该客户的这些运单的应收
        /// </summary>
        public static List<WayBillFeeInfoModel> QueryWayBillFeeInfo(QueryWaybillFeeInfo model, CustomerModel customerModel)
        {
            // One parameter per number, plus the customer restriction, so numbers of other
            // customers' waybills are not returned.
            List<SqlParameter> parameters = model.WayBillNumbers.Select((x, i) => new SqlParameter("@N" + i, x)).ToList();
            parameters.Add(new SqlParameter("@CustomerId", customerModel.Id));
            string sql = string.Format(@"select a.FNUMBER Number,f.FCHARGEVOLUME ChargeVolume,f.FUNITPRICE UnitPrice,f.FFREIGHT Freight,f.FTOTALAMOUNT TotalAmount,f.FPAYMENTSTATUS PaymentStatus
 from T_SAL_WAYBILL a join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=a.FID where a.FCUSTOMERID=@CustomerId and a.FNUMBER in ({0}) order by a.FNUMBER",
                string.Join(",", model.WayBillNumbers.Select((x, i) => "@N" + i)));
            return Transformation.DataTableToList<WayBillFeeInfoModel>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 批量账单导入：Excel（运单号、运费）改运单应收的运费；有不存在的运单号则整批不导入
        /// </summary>
        public static bool ImportReceivableInfo(ImportWayBillModel model, UserSession userSession)
        {
            // The file path is the configured import folder followed by the uploaded relative
            // path.
            string filepath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), model.FilePath);
            // A blank path, a path that fileoperate.InImportFolder rejects, or a file that does
            // not exist locally is reported as not found.
            if (string.IsNullOrWhiteSpace(model.FilePath) || !fileoperate.InImportFolder(filepath) || !File.Exists(fileoperate.LocalPath(filepath)))
            {
                throw new Exception("上传文件没找到");
            }
            DataTable dt = new DataTable();
            // The sheet is expected to have columns named 运单号 and 运费.
            ExcelHeper.ReadExcelFile(filepath, ref dt);
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@UserId", model.CreaterId ?? userSession.UserId) };
            // Every row is looked up before anything is written, so one unknown number stops the
            // whole import.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                string number = dt.Rows[i]["运单号"].ToString();
                DataTable fee = SqlHelper.Query("select f.FWAYBILLID from T_SAL_WAYBILL_FEE f join T_SAL_WAYBILL a on a.FID=f.FWAYBILLID where a.FNUMBER=@Number", new SqlParameter("@Number", number)).Tables[0];
                if (fee.Rows.Count == 0)
                {
                    // Reports the spreadsheet row: i + 2 because the header is row 1, so i = 0 is
                    // 第2行.
                    throw new Exception(string.Format("第{0}行运单号{1}没有应收", i + 2, number));
                }
                // The waybill id from the lookup is put into the text, the freight goes in as a
                // parameter, and the remarks value "null::varchar" makes isnull keep the existing
                // FREMARKS. The total becomes total − old freight + new freight, so 150 with
                // freight 100 set to 120 becomes 170.
                sql.AppendFormat(SetReceivableFreightSql, fee.Rows[0][0], "@F" + i, "null::varchar");
                parameters.Add(new SqlParameter("@F" + i, dt.Rows[i]["运费"].ToDecimal()));
            }
            // An empty sheet returns false without calling the database.
            return dt.Rows.Count > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 批量修改运单应收的运费及备注
        /// </summary>
        public static HttpResponseModel BatchModifyReceivableInfo(BatchReceivables batchReceivables, UserSession userSession)
        {
            HttpResponseModel response = new HttpResponseModel { code = HttpResponseCode.Fail };
            // Entries without a WayBillId or a Freight are dropped silently rather than refused.
            List<WayBillFreightModel> list = (batchReceivables.Receivables ?? new List<WayBillFreightModel>()).Where(x => x.WayBillId != null && x.Freight != null).ToList();
            if (list.Count == 0)
            {
                response.msg = "没有要保存的应收！";
                return response;
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@UserId", userSession.UserId) };
            for (int i = 0; i < list.Count; i++)
            {
                // Here every slot of the template is a parameter; a null Remarks is sent as
                // DBNull, so isnull keeps the existing remarks.
                sql.AppendFormat(SetReceivableFreightSql, "@W" + i, "@F" + i, "@R" + i);
                parameters.Add(new SqlParameter("@W" + i, list[i].WayBillId));
                parameters.Add(new SqlParameter("@F" + i, list[i].Freight));
                parameters.Add(new SqlParameter("@R" + i, (object)list[i].Remarks ?? DBNull.Value));
            }
            // The affected-row count decides the outcome; ids with no receivable row count as
            // nothing.
            response.count = SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray());
            response.code = response.count > 0 ? HttpResponseCode.Success : HttpResponseCode.Fail;
            response.msg = response.count > 0 ? "保存成功！" : "未找到运单应收！";
            return response;
        }

        /// <summary>
        /// 修改对账单的银行账户
        /// </summary>
        public static bool ModifyStatementAccount(StatementAccount statementAccount, UserSession userSession)
        {
            // A null statement number is sent as an empty string.
            return SqlHelper.ExecuteSQL("update T_AR_STATEMENT set FBANKACCOUNTID=@BankAccountId,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FNUMBER=@Number",
                new SqlParameter("@BankAccountId", statementAccount.BankAccountId), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Number", statementAccount.StatementNumber ?? "")) > 0;
        }

        /// <summary>
        /// 向外部平台（appSettings 中的基地址）POST JSON，返回平台的应答
        /// </summary>
        private static JObject PostPlatform(string baseAddressKey, string path, object body)
        {
            string url = (ConfigHelper.GetConfigValue(baseAddressKey) ?? "").TrimEnd('/') + path;
            // The call blocks on Result. Any HTTP status is accepted; the body is parsed as JSON
            // and callers judge success by its code field, and a body that is not JSON makes
            // JObject.Parse throw.
            using (HttpResponseMessage response = platformClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result)
            {
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
