/*
 * Handles the office side of arrived parcels stored in T_SAL_DELIVERYEXPRESS: forecasting and
 * importing parcel numbers, editing, deleting, returning and rejecting them, linking them to
 * customers, shipping marks and group-buying groups, splitting one parcel into child parcels,
 * querying, and exporting or printing. Most methods are thin wrappers that build a WHERE fragment
 * or id list and hand it to a few shared private helpers (AddForecast, DeleteExpressWhere,
 * SetExpressStatus, SplitExpress, ExpressWhere/QueryExpressList,
 * WriteExpressExcel/WriteExpressPdf). Parcel numbers pass through UpdateExpressNO before they are
 * checked or stored, and batch reads go back through QueryExpressBatch, so results reflect what
 * was actually written. Errors are raised as exceptions with user-facing messages, except
 * EditExpress, which returns a response model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 到货快递：办公室作业（预报导入、修改删除退回、客户与分组拆分、查询、导出打印）
    /// </summary>
    public static partial class ExpressDALHelper
    {
        #region 预报与导入
        /// <summary>
        /// 新增一个预报快递（待入库）；快递单号已存在时报错
        /// </summary>
        private static void AddForecast(string expressNo, long? customerId, int? pcs, decimal? weight, UserSession userSession)
        {
            // The value returned by UpdateExpressNO is what gets both checked for duplicates and
            // stored; if it comes back empty the forecast is refused.
            expressNo = UpdateExpressNO(expressNo, userSession);
            if (expressNo == "") throw new Exception("快递单号不能为空");
            // Duplicate check runs on the whole table regardless of status or company, so a number
            // already used anywhere blocks the insert.
            if (SqlHelper.Query("select 1 from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo", new SqlParameter("@ExpressNo", expressNo)).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("快递单号{0}已存在", expressNo));
            }
            // New rows start as pending stock with the forecast flag set; a null piece count
            // becomes 1 for both FPCS and FQTY, and null customer, company or weight are stored as
            // database NULL.
            SqlHelper.ExecuteSQL(@"insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FCOMPANYID,FSTATUS,FPCS,FQTY,FWEIGHT,FISFORECAST,FCREATERID) values(@ExpressNo,@CustomerId,@CompanyId,'待入库',@Pcs,@Pcs,@Weight,1,@UserId)",
                new SqlParameter("@ExpressNo", expressNo), new SqlParameter("@CustomerId", (object)customerId ?? DBNull.Value), new SqlParameter("@CompanyId", (object)userSession.Company ?? DBNull.Value),
                new SqlParameter("@Pcs", pcs ?? 1), new SqlParameter("@Weight", (object)weight ?? DBNull.Value), new SqlParameter("@UserId", userSession.UserId));
        }

        /// <summary>
        /// 批量的快递单号：ExpressCollection，或 ExpressList 的单号
        /// </summary>
        private static List<string> BatchExpressNOs(BatchExpressModel model)
        {
            // ExpressCollection wins whenever it is non-null, even if empty; only otherwise are
            // numbers taken from ExpressList, preferring ExpressNO over ExpressNo on each item.
            IEnumerable<string> nos = model.ExpressCollection ?? (model.ExpressList ?? new List<ExpressModel>()).Select(e => e.ExpressNO ?? e.ExpressNo);
            // Numbers are normalized with no session, empties dropped and duplicates removed, so
            // ["A1","A1",""] yields a single entry if normalization keeps A1 unchanged.
            return nos.Select(n => UpdateExpressNO(n, null)).Where(n => n != "").Distinct().ToList();
        }

        /// <summary>
        /// 预报快递：记在 CustomerId 名下，任一单号已存在则报错
        /// </summary>
        public static bool ExpressForcast(UserSession userSession, BatchExpressModel model)
        {
            // Every number goes through AddForecast one at a time, so a duplicate in the middle
            // throws after earlier numbers were already inserted.
            List<string> nos = BatchExpressNOs(model);
            if (nos.Count == 0) throw new Exception("请填写快递单号");
            foreach (string no in nos) AddForecast(no, model.CustomerId, null, null, userSession);
            return true;
        }

        /// <summary>
        /// 快递批量入库：未入库的（含预报待入库的）入库，已入库的改写客户、货架；返回入库后的快递
        /// </summary>
        public static List<ExpressModel> BatchAddExpress(UserSession userSession, BatchExpressModel model)
        {
            foreach (string no in BatchExpressNOs(model))
            {
                ExpressModel express = new ExpressModel { ExpressNO = no, CustomerId = model.CustomerId, ShelfNO = model.ShelfNO, Remarks = model.Remarks, CreaterId = userSession.UserId };
                // A number that exists with any status other than pending stock is modified in
                // place; a number that does not exist yet, or exists only as a pending forecast,
                // goes to AddExpress.
                if (QueryExpressBatch(new BatchExpressModel { ExpressCollection = new List<string> { no } }).Exists(e => e.Status != ExpressStatus.Waitstock)) ModifyExpress(express, userSession);
                else AddExpress(express, userSession);
            }
            // The batch is re-read by number so the caller sees the stored state after insert or
            // update.
            return QueryExpressBatch(new BatchExpressModel { ExpressCollection = BatchExpressNOs(model) });
        }

        /// <summary>
        /// 快递批量转团：把单号对应的快递归入拼团 GroupId，返回转团的快递
        /// </summary>
        public static List<ExpressModel> BatchAddGroupExpress(UserSession userSession, BatchExpressModel model)
        {
            // The group must exist first; a null GroupId is looked up as 0.
            CheckGroup(model.GroupId);
            // any(@Nos) matches the column against each element of the array parameter, so one
            // statement updates every number in the batch.
            SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FGROUPID=@GroupId,FMODIFIERID=@UserId,FMODIFYDATE=now() where FEXPRESSNO=any(@Nos)",
                new SqlParameter("@GroupId", model.GroupId), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Nos", BatchExpressNOs(model).ToArray()));
            // Only parcels whose group now equals the target are returned, so numbers that were
            // not in the table drop out of the result.
            return QueryExpressBatch(new BatchExpressModel { ExpressCollection = BatchExpressNOs(model) }).Where(e => e.GroupId == model.GroupId).ToList();
        }

        /// <summary>
        /// 批量预报（各行带客户编号、件数、重量）：已存在的单号跳过，返回新预报的快递
        /// </summary>
        public static List<ExpressModel> BatchForecastExpress(UserSession userSession, BatchExpressModel model)
        {
            List<string> added = new List<string>();
            foreach (ExpressModel item in model.ExpressList ?? new List<ExpressModel>())
            {
                // Per-row numbers are normalized with the caller's session, unlike BatchExpressNOs
                // which passes none.
                string no = UpdateExpressNO(item.ExpressNO ?? item.ExpressNo, userSession);
                // Empty numbers and numbers that already exist are skipped silently instead of
                // failing the batch.
                if (no == "" || QueryExpressBatch(new BatchExpressModel { ExpressCollection = new List<string> { no } }).Count > 0) continue;
                long? customerId = item.CustomerId ?? model.CustomerId;
                // A customer number on the row overrides the row or batch customer id; if it
                // matches no customer, the default value of the selected Id is used rather than
                // the earlier id.
                if (!string.IsNullOrWhiteSpace(item.CustomerNumber)) customerId = CustomerDALHelper.QueryCustomerNumber(new CustomerModel { Number = item.CustomerNumber }, userSession).Select(c => c.Id).FirstOrDefault();
                AddForecast(no, customerId, item.Pcs, item.Weight, userSession);
                added.Add(no);
            }
            // Only newly inserted numbers are re-read; an empty batch returns an empty list
            // without querying.
            return added.Count == 0 ? new List<ExpressModel>() : QueryExpressBatch(new BatchExpressModel { ExpressCollection = added });
        }

        /// <summary>
        /// 导入预报前的校验（快递单号、客户编号、件数、重量）
        /// </summary>
        public static List<BatchForecastExpressModel> CheckForecastExpressData(UserSession userSession, ImportDataModel importDataModel)
        {
            // Delegates to the same validation that InportExpressData runs, so the preview and the
            // real import apply identical rules.
            return CheckForecastExpressData_DGJ(userSession, importDataModel);
        }

        /// <summary>
        /// 导入预报：全部行校验通过才写入
        /// </summary>
        public static bool InportExpressData(UserSession userSession, ImportDataModel importDataModel)
        {
            // Validation runs over every row before anything is written.
            List<BatchForecastExpressModel> list = CheckForecastExpressData_DGJ(userSession, importDataModel);
            List<BatchForecastExpressModel> failed = list.Where(x => !x.IsPass).ToList();
            // Any failing row aborts the whole import, with each failure shown as number plus
            // message joined by a full-width semicolon; nothing is inserted in that case.
            if (failed.Count > 0) throw new Exception(string.Join("；", failed.Select(x => x.ExpressNo + x.Msg)));
            foreach (BatchForecastExpressModel item in list) AddForecast(item.ExpressNo, item.CustomerId, item.Pcs, item.Weight, userSession);
            // Returns false when the file had no rows, true otherwise.
            return list.Count > 0;
        }
        #endregion

        #region 修改、删除、退回
        /// <summary>
        /// 修改快递信息：已出货的快递不能修改
        /// </summary>
        public static HttpResponseModel EditExpress(ExpressModel model, UserSession userSession)
        {
            // The current record is loaded first to check existence and status before any write.
            ExpressModel old = QueryExpressById(model.Id, userSession);
            if (old == null) return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "快递不存在" };
            if (old.Status == ExpressStatus.Shipped) return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "快递已出货，不能修改" };
            bool ok = ModifyExpress(model, userSession);
            // The response carries the record re-read after the update, so callers see the saved
            // values.
            return new HttpResponseModel { code = ok ? HttpResponseCode.Success : HttpResponseCode.Fail, msg = ok ? "修改成功" : "修改失败", data = QueryExpressById(model.Id, userSession) };
        }

        /// <summary>
        /// 按条件把快递移入回收站（已出货的不删）
        /// </summary>
        private static bool DeleteExpressWhere(UserSession userSession, string where, params SqlParameter[] parameters)
        {
            // The caller's condition is appended after the shipped filter, so shipped parcels can
            // never be selected here; where must be a valid SQL condition using the given
            // parameters.
            DataTable dt = SqlHelper.Query("select FID from T_SAL_DELIVERYEXPRESS where FSTATUS is distinct from '已出货' and " + where, parameters).Tables[0];
            // Throws both when the parcel is missing and when it is filtered out (shipped, not
            // owned by the caller, or of another type).
            if (dt.Rows.Count == 0) throw new Exception("没有可删除的快递");
            // Matching FIDs are joined into a comma list and passed to BachDeleteExpress_New,
            // which does the actual move to the recycle bin.
            return BachDeleteExpress_New(userSession, new Conditions { ids = string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r[0].ToString())) });
        }

        /// <summary>
        /// 删除快递（移入回收站）
        /// </summary>
        public static bool DeleteExpress(UserSession userSession, ExpressModel model)
        {
            // A null Id is sent as 0.
            return DeleteExpressWhere(userSession, "FID=@Id", new SqlParameter("@Id", (object)model.Id ?? 0));
        }

        /// <summary>
        /// 收件员删除自己录入的快递
        /// </summary>
        public static bool ExpressmanDeleteExpress(UserSession userSession, ExpressModel model)
        {
            // Extra condition restricts deletion to rows whose creator is the current user.
            return DeleteExpressWhere(userSession, "FID=@Id and FCREATERID=@UserId", new SqlParameter("@Id", (object)model.Id ?? 0), new SqlParameter("@UserId", userSession.UserId));
        }

        /// <summary>
        /// 删除传统快递
        /// </summary>
        public static bool DelTraditionalExpress(UserSession userSession, ExpressModel model)
        {
            return DeleteExpressWhere(userSession, "FID=@Id and FEXPRESSTYPE='传统快递'", new SqlParameter("@Id", (object)model.Id ?? 0));
        }

        /// <summary>
        /// 改快递状态（已出货的不改），写操作日志
        /// </summary>
        private static bool SetExpressStatus(UserSession userSession, string ids, string status, string where = "")
        {
            // The comma-separated ids are run through CommonDALHelper.IdList and the result is
            // formatted straight into the IN clause.
            string idList = CommonDALHelper.IdList(new[] { ids });
            // Shipped rows are excluded; the optional where text is appended verbatim and must
            // start with " and".
            bool ok = SqlHelper.ExecuteSQL(string.Format("update T_SAL_DELIVERYEXPRESS set FSTATUS=@Status,FMODIFIERID=@UserId,FMODIFYDATE=now() where FSTATUS is distinct from '已出货' and FID in ({0}){1}", idList, where),
                new SqlParameter("@Status", status), new SqlParameter("@UserId", userSession.UserId)) > 0;
            // When at least one row changed, a log entry is written for every id in the list, with
            // the new status as both action and payload.
            if (ok) foreach (string id in idList.Split(',')) WriteExpressLog(userSession, id.ToLong(), status, new { Status = status });
            return ok;
        }

        /// <summary>
        /// 退回快递
        /// </summary>
        public static bool ReturnExpress(UserSession userSession, ExpressModel model)
        {
            return SetExpressStatus(userSession, model.Id.ToString(), ExpressStatus.Returned);
        }

        /// <summary>
        /// 退回传统快递
        /// </summary>
        public static bool ReturnTraditionExpress(UserSession userSession, ExpressModel model)
        {
            // Restricts the return to traditional-type parcels via the extra condition.
            return SetExpressStatus(userSession, model.Id.ToString(), ExpressStatus.Returned, " and FEXPRESSTYPE='传统快递'");
        }

        /// <summary>
        /// 拒收快递（Ids 逗号分隔）
        /// </summary>
        public static bool RejectExpress(UserSession userSession, BatchExpressModel model)
        {
            return SetExpressStatus(userSession, model.Ids, ExpressStatus.Rejected);
        }
        #endregion

        #region 客户、唛头、分组、拆分
        /// <summary>
        /// 快递关联客户
        /// </summary>
        public static bool ExpresssRelateCustomer(UserSession userSession, ExpressModel model)
        {
            // Single-parcel form reuses the batch path with a one-element id list.
            return ExpresssBatchRelateCustomer(userSession, new BatchExpressModel { Ids = model.Id.ToString(), CustomerId = model.CustomerId });
        }

        /// <summary>
        /// 批量快递关联客户（客户须存在）
        /// </summary>
        public static bool ExpresssBatchRelateCustomer(UserSession userSession, BatchExpressModel model)
        {
            // The customer must exist before any parcel is touched; a null CustomerId is looked up
            // as 0.
            if (SqlHelper.Query("select 1 from T_BD_CUSTOMER where FID=@Id", new SqlParameter("@Id", (object)model.CustomerId ?? 0)).Tables[0].Rows.Count == 0) throw new Exception("客户不存在");
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_DELIVERYEXPRESS set FCUSTOMERID=@CustomerId,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", CommonDALHelper.IdList(new[] { model.Ids })),
                new SqlParameter("@CustomerId", model.CustomerId), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 到货快递关联唛头：快递归到唛头的客户
        /// </summary>
        public static bool RelateShippingMarks(UserSession userSession, RelExpressModel model)
        {
            // Only shipping marks with FFORBIDSTATUS=0 are accepted; a null mark is searched as an
            // empty string.
            DataTable dt = SqlHelper.Query("select FCUSTOMERID from T_BD_SHIPPINGMARKS where FNUMBER=@Marks and FFORBIDSTATUS=0", new SqlParameter("@Marks", model.ShippingMarks ?? "")).Tables[0];
            if (dt.Rows.Count == 0) throw new Exception("唛头不存在");
            // The parcels take both the mark and the customer from the first matching mark row; a
            // null id list becomes an empty array, which updates nothing and returns false.
            return SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FSHIPPINGMARKS=@Marks,FCUSTOMERID=@CustomerId,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=any(@Ids)",
                new SqlParameter("@Marks", model.ShippingMarks), new SqlParameter("@CustomerId", dt.Rows[0][0]), new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Ids", (model.ExpressIds ?? new List<long>()).ToArray())) > 0;
        }

        /// <summary>
        /// 拼团须存在
        /// </summary>
        private static void CheckGroup(long? groupId)
        {
            // Shared existence check for group-buying groups, used before any group assignment.
            if (SqlHelper.Query("select 1 from T_SAL_GROUPBUYING where FID=@Id", new SqlParameter("@Id", (object)groupId ?? 0)).Tables[0].Rows.Count == 0) throw new Exception("拼团不存在");
        }

        /// <summary>
        /// 设置快递的分组（拼团）
        /// </summary>
        public static bool SetGroup(UserSession userSession, BatchExpressModel model)
        {
            CheckGroup(model.GroupId);
            // Returns true when at least one parcel row was updated.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_DELIVERYEXPRESS set FGROUPID=@GroupId,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", CommonDALHelper.IdList(new[] { model.Ids })),
                new SqlParameter("@GroupId", model.GroupId), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 快递批量转团
        /// </summary>
        public static bool BatchTurnGroup(UserSession userSession, ExpressIdModel model)
        {
            // Id list is converted to the comma form SetGroup expects; a null list becomes an
            // empty string.
            return SetGroup(userSession, new BatchExpressModel { GroupId = model.GroupId, Ids = string.Join(",", model.ExpressIds ?? new List<long>()) });
        }

        /// <summary>
        /// 把快递拆成几个子快递（单号为 原单号-序号），各子快递的件数、重量取各部分，原快递的减去拆出的
        /// </summary>
        private static bool SplitExpress(long? id, List<ExpressVModel> parts, UserSession userSession)
        {
            // The parent is loaded first so its piece count can bound the split.
            ExpressModel parent = QueryExpressById(id, userSession);
            if (parent == null) throw new Exception("快递不存在");
            if (parts == null || parts.Count == 0) throw new Exception("请填写拆分的包裹");
            // Parts with no QTY count as 1 and a parent with no Pcs counts as 1; for example parts
            // of 2 and 2 against a parent of 3 pieces is refused.
            if (parts.Sum(p => p.QTY ?? 1) > (parent.Pcs ?? 1)) throw new Exception("拆分的件数超过快递件数");
            // The number of existing children sets the next suffix, so repeated splits keep
            // numbering on instead of reusing suffixes.
            long times = QueryExpresssSplitTimes(id.Value);
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", id.Value), new SqlParameter("@UserId", userSession.UserId) };
            for (int i = 0; i < parts.Count; i++)
            {
                // Each child copies the parent's number, customer, company, stock, status, shelf
                // and storage date, points FPARENTID at the parent, and gets the part's pieces,
                // weight and volume.
                sql.AppendFormat(@"insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FCOMPANYID,FSTOCKID,FSTATUS,FPCS,FQTY,FWEIGHT,FVOLUME,FSHELFNO,FSTORAGEDATE,FPARENTID,FCREATERID)
 select FEXPRESSNO||'-'||@No{0},FCUSTOMERID,FCOMPANYID,FSTOCKID,FSTATUS,@Pcs{0},@Pcs{0},@Weight{0},@Volume{0},FSHELFNO,FSTORAGEDATE,FID,@UserId from T_SAL_DELIVERYEXPRESS where FID=@Id;", i);
                // Suffixes continue from the existing child count: with 2 children already and two
                // new parts, the new numbers end in -3 and -4; missing weight or volume become 0.
                parameters.AddRange(new[] { new SqlParameter("@No" + i, (times + i + 1).ToString()), new SqlParameter("@Pcs" + i, parts[i].QTY ?? 1), new SqlParameter("@Weight" + i, (object)parts[i].Weight ?? 0m), new SqlParameter("@Volume" + i, (object)parts[i].Volume ?? 0m) });
            }
            // The parent keeps the remainder, clamped at zero by greatest; e.g. 5 pieces split
            // into 2 and 1 leaves the parent with 2.
            sql.Append("update T_SAL_DELIVERYEXPRESS set FPCS=greatest(FPCS-@Pcs,0),FQTY=greatest(FQTY-@Pcs,0),FWEIGHT=greatest(FWEIGHT-@Weight,0),FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id;");
            parameters.Add(new SqlParameter("@Pcs", parts.Sum(p => p.QTY ?? 1)));
            parameters.Add(new SqlParameter("@Weight", parts.Sum(p => p.Weight ?? 0)));
            // All inserts and the parent update are sent as one batch of statements in a single
            // call.
            bool ok = SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
            // The split is logged with the parts list whether or not the statement reported
            // changed rows.
            WriteExpressLog(userSession, id, "快递拆分", parts);
            return ok;
        }

        /// <summary>
        /// 快递包裹拆分（按传入的各部分）
        /// </summary>
        public static bool ExpressSplitting(ExpressSplitModel model, UserSession userSession)
        {
            // The caller chooses the parts; they are not required to match the parcel's stored
            // boxes.
            return SplitExpress(model.Id, model.VolumeCollection, userSession);
        }

        /// <summary>
        /// 快递已拆分的次数（子快递数）
        /// </summary>
        public static long QueryExpresssSplitTimes(long id)
        {
            // Counts every row whose FPARENTID is this parcel, which is what SplitExpress uses to
            // number new children.
            return Convert.ToInt64(SqlHelper.Query("select count(1) from T_SAL_DELIVERYEXPRESS where FPARENTID=@Id", new SqlParameter("@Id", id)).Tables[0].Rows[0][0]);
        }

        /// <summary>
        /// 按快递的各箱拆分（每箱一个子快递）
        /// </summary>
        public static bool SplitExpressDetail(ExpressModel model, UserSession userSession)
        {
            // Looks up by Id when it is positive, otherwise by number, which throws if the number
            // is unknown.
            ExpressModel express = model.Id > 0 ? QueryExpressById(model.Id, userSession) : QueryExpressByExpressNO(model.ExpressNO);
            // A single-box parcel cannot be split because each stored box becomes its own child.
            if (express.VolumeCollection.Count < 2) throw new Exception(string.Format("订单{0}不足两箱，不能拆分", express.ExpressNO));
            // The resolved number is written back onto the caller's model.
            model.ExpressNO = express.ExpressNO;
            return SplitExpress(express.Id, express.VolumeCollection, userSession);
        }
        #endregion

        #region 查询
        /// <summary>
        /// 到货快递的通用条件（单号、客户、状态、货架、业务员、图片数、拼团）
        /// </summary>
        private static string ExpressWhere(ExpressModel model, List<SqlParameter> parameters)
        {
            // Each filter is added only when set, and every clause begins with " and", so the
            // fragment must follow a query that already has a WHERE; aliases e (parcel) and c
            // (customer) are assumed.
            StringBuilder where = new StringBuilder();
            string no = model.ExpressNO ?? model.ExpressNo;
            // Parcel number is matched as a trimmed substring, so "123" also finds "A1234".
            if (!string.IsNullOrWhiteSpace(no)) { where.Append(" and e.FEXPRESSNO like @ExpressNO"); parameters.Add(new SqlParameter("@ExpressNO", "%" + no.Trim() + "%")); }
            // CustomerId, SaleerId and GroupId filters apply only for positive values, so 0 or
            // null means no filter.
            if (model.CustomerId > 0) { where.Append(" and e.FCUSTOMERID=@CustomerId"); parameters.Add(new SqlParameter("@CustomerId", model.CustomerId)); }
            if (!string.IsNullOrWhiteSpace(model.Status)) { where.Append(" and e.FSTATUS=@Status"); parameters.Add(new SqlParameter("@Status", model.Status)); }
            if (!string.IsNullOrWhiteSpace(model.ShelfNO)) { where.Append(" and e.FSHELFNO=@ShelfNO"); parameters.Add(new SqlParameter("@ShelfNO", model.ShelfNO)); }
            if (model.SaleerId > 0) { where.Append(" and c.FSALERID=@SaleerId"); parameters.Add(new SqlParameter("@SaleerId", model.SaleerId)); }
            // FIMAGECOUNT filters only when non-null, so 0 is a real filter here.
            if (model.FIMAGECOUNT != null) { where.Append(" and e.FIMAGECOUNT=@ImageCount"); parameters.Add(new SqlParameter("@ImageCount", model.FIMAGECOUNT)); }
            if (model.GroupId > 0) { where.Append(" and e.FGROUPID=@GroupId"); parameters.Add(new SqlParameter("@GroupId", model.GroupId)); }
            // One keyword pattern is searched across parcel number, customer number and customer
            // name, e.g. "AB" becomes "%AB%".
            if (!string.IsNullOrWhiteSpace(model.Keywords)) { where.Append(" and (e.FEXPRESSNO like @Keywords or c.FNUMBER like @Keywords or c.FNAME like @Keywords)"); parameters.Add(new SqlParameter("@Keywords", "%" + model.Keywords.Trim() + "%")); }
            return where.ToString();
        }

        /// <summary>
        /// Appends the condition fragment and an ordering tail to ExpressFields and maps the rows
        /// to ExpressModel; the default tail lists newest parcels first.
        /// </summary>
        private static List<ExpressModel> QueryExpressList(string where, List<SqlParameter> parameters, string tail = " order by e.FID desc")
        {
            return Transformation.DataTableToList<ExpressModel>(SqlHelper.Query(ExpressFields + where + tail, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 首页的到货快递列表
        /// </summary>
        public static List<ExpressModel> QueryExpress_Index(ExpressModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return QueryExpressList(ExpressWhere(model, parameters), parameters);
        }

        /// <summary>
        /// 到货快递分页查询（分页在库里做），count 为总行数
        /// </summary>
        public static List<ExpressModel> QueryExpressSpeed(ExpressModel model, out int count, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string where = ExpressWhere(model, parameters);
            // The count query rebuilds its parameters as new SqlParameter objects because the
            // originals are passed again to the page query below; "where 1=1" lets the " and"
            // fragment attach.
            count = Convert.ToInt32(SqlHelper.Query("select count(1) from T_SAL_DELIVERYEXPRESS e left join T_BD_CUSTOMER c on c.FID=e.FCUSTOMERID where 1=1" + where, parameters.Select(p => new SqlParameter(p.ParameterName, p.Value)).ToArray()).Tables[0].Rows[0][0]);
            int limit = model.limit > 0 ? model.limit : 20;
            // A missing limit means 20 per page and pages below 1 are treated as page 1; page 3
            // with limit 20 gives offset 40.
            return QueryExpressList(where, parameters, string.Format(" order by e.FID desc limit {0} offset {1}", limit, (Math.Max(model.page, 1) - 1) * limit));
        }

        /// <summary>
        /// 拼团的到货快递
        /// </summary>
        public static List<ExpressModel> QueryGroupExpress(ExpressModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Adds a condition so only parcels that belong to some group are listed.
            return QueryExpressList(ExpressWhere(model, parameters) + " and e.FGROUPID is not null", parameters);
        }

        /// <summary>
        /// 按ID查询快递（含各箱）；没有时为空
        /// </summary>
        public static ExpressModel QueryExpressById(long? id, UserSession userSession)
        {
            // A null id is queried as 0; no match returns null and the box query is skipped.
            ExpressModel model = QueryExpressList(" and e.FID=@Id", new List<SqlParameter> { new SqlParameter("@Id", (object)id ?? 0) }).FirstOrDefault();
            if (model != null)
            {
                // Box rows come from the child table T_SAL_DELIVERYEXPRESS_V in insertion order,
                // which SplitExpressDetail relies on when splitting box by box.
                model.VolumeCollection = Transformation.DataTableToList<ExpressVModel>(SqlHelper.Query("select FID Id,FEXPRESSID ExpressId,FQTY QTY,FLENGTH Length,FWIDTH Width,FHEIGHT Height,FWEIGHT Weight,FVOLUME Volume,FISFULLVOLUME IsFullVolume from T_SAL_DELIVERYEXPRESS_V where FEXPRESSID=@Id order by FID", new SqlParameter("@Id", id)).Tables[0]);
            }
            return model;
        }

        /// <summary>
        /// 按快递单号查询快递；没有时报错
        /// </summary>
        public static ExpressModel QueryExpressByExpressNO(string expressNO)
        {
            // Exact match on the trimmed number, unlike the substring match in ExpressWhere.
            ExpressModel model = QueryExpressList(" and e.FEXPRESSNO=@ExpressNO", new List<SqlParameter> { new SqlParameter("@ExpressNO", (expressNO ?? "").Trim()) }).FirstOrDefault();
            if (model == null) throw new Exception(string.Format("快递单号{0}不存在", expressNO));
            // Reloads by Id so the returned model also carries its box list.
            return QueryExpressById(model.Id, null);
        }

        /// <summary>
        /// 申请出货详情：所选快递
        /// </summary>
        public static List<ExpressModel> QueryApplyforShipmentDetail(List<string> ids)
        {
            // Ids are normalized by IdList and listed in ascending FID order.
            return QueryExpressList(string.Format(" and e.FID in ({0})", CommonDALHelper.IdList(ids)), new List<SqlParameter>(), " order by e.FID");
        }

        /// <summary>
        /// 按一批快递单号查询
        /// </summary>
        public static List<ExpressModel> QueryExpressBatch(BatchExpressModel model)
        {
            // Blank and whitespace-only numbers are dropped after trimming; an empty batch sends
            // an empty array and returns no rows.
            List<string> nos = (model.ExpressCollection ?? new List<string>()).Select(n => (n ?? "").Trim()).Where(n => n != "").ToList();
            return QueryExpressList(" and e.FEXPRESSNO=any(@Nos)", new List<SqlParameter> { new SqlParameter("@Nos", nos.ToArray()) }, " order by e.FID");
        }

        /// <summary>
        /// 已打包（已关联运单）的快递
        /// </summary>
        public static List<ExpressModel> QueryExpressPacked(ExpressModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Packed means at least one row in the waybill link table points at the parcel.
            return QueryExpressList(ExpressWhere(model, parameters) + " and exists(select 1 from T_SAL_WAYBILL_E we where we.FEXPRESSID=e.FID)", parameters);
        }

        /// <summary>
        /// 未认领（无客户）的快递
        /// </summary>
        public static List<UnknowExpressNOModel> QueryUnknownExpress(ExpressModel model)
        {
            // Only parcels with no customer are listed; a null number searches with "%%", which
            // lists all unclaimed parcels.
            return Transformation.DataTableToList<UnknowExpressNOModel>(SqlHelper.Query("select FID Id,FEXPRESSNO ExpressNO,FWEIGHT Weight,FSTORAGEDATE StorageDate,FSHELFNO ShelfNO from T_SAL_DELIVERYEXPRESS where FCUSTOMERID is null and FEXPRESSNO like @ExpressNO order by FID desc",
                new SqlParameter("@ExpressNO", "%" + (model.ExpressNO ?? model.ExpressNo) + "%")).Tables[0]);
        }

        /// <summary>
        /// 大件快递
        /// </summary>
        public static List<V_LargeExpressModel> QueryLargeExpress(LargeExpressModel model)
        {
            // A null or 0 CustomerId disables the customer filter through the (@CustomerId=0 or
            // ...) test; a null ExpressNO gives "%%" and matches every number.
            return Transformation.DataTableToList<V_LargeExpressModel>(SqlHelper.Query(@"select l.*,c.FNUMBER CustomerNumber,c.FNAME CustomerName from T_SAL_LARGEEXPRESS l left join T_BD_CUSTOMER c on c.FID=l.CustomerId
 where l.ExpressNO like @ExpressNO and (@CustomerId=0 or l.CustomerId=@CustomerId) order by l.Id desc", new SqlParameter("@ExpressNO", "%" + model.ExpressNO + "%"), new SqlParameter("@CustomerId", (object)model.CustomerId ?? 0)).Tables[0]);
        }

        /// <summary>
        /// 到货快递的操作日志
        /// </summary>
        public static List<V_OperationLogModel> QueryExpressOperateLog(V_OperationLogModel model)
        {
            // Fixes the table name so the shared log query returns only parcel entries; the
            // caller's model is changed in place.
            model.TableName = "T_SAL_DELIVERYEXPRESS";
            return CommonDALHelper.QueryOperateLog(model);
        }

        /// <summary>
        /// 各状态的快递数（客户登录时只数本人的）
        /// </summary>
        public static List<HomePageModel> QueryExpressCount(ExpressModel model, UserSession userSession)
        {
            // Groups by status name; a null or 0 CustomerId counts across all customers.
            return Transformation.DataTableToList<HomePageModel>(SqlHelper.Query("select FSTATUS Name,count(1) Count from T_SAL_DELIVERYEXPRESS where (@CustomerId=0 or FCUSTOMERID=@CustomerId) group by FSTATUS order by FSTATUS",
                new SqlParameter("@CustomerId", (object)model.CustomerId ?? 0)).Tables[0]);
        }
        #endregion

        #region 导出与打印
        /// <summary>
        /// 表写成 Excel（首行为标题），存在导出目录，返回文件路径
        /// </summary>
        private static string WriteExpressExcel(string prefix, string[] titles, DataTable dt)
        {
            // An empty table is refused before any file is created.
            if (dt.Rows.Count == 0) throw new Exception("没有可导出的快递");
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(prefix);
            // Row 0 holds the titles and rows 1 to n hold data, hence the inclusive bound and the
            // i - 1 offset below.
            for (int i = 0; i <= dt.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(i);
                // Columns are read by position, so the query's column order must match the titles
                // array.
                for (int j = 0; j < titles.Length; j++)
                {
                    object value = i == 0 ? titles[j] : dt.Rows[i - 1][j];
                    // Integer and decimal values become numeric cells; dates are written as
                    // formatted text and everything else as its string form, so a database NULL
                    // becomes an empty cell.
                    if (value is int || value is long || value is decimal) row.CreateCell(j).SetCellValue(Convert.ToDouble(value));
                    else row.CreateCell(j).SetCellValue(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString());
                }
            }
            // The millisecond timestamp keeps files from successive exports apart; the returned
            // value is the configured export path, while the file is written at its local
            // equivalent.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xlsx";
            string path = fileoperate.LocalPath(url);
            // Creates the export folder if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path)) workbook.Write(stream);
            return url;
        }

        /// <summary>
        /// 导出所选快递（ids 逗号分隔）
        /// </summary>
        public static string ExportExpress(UserSession userSession, string ids)
        {
            return WriteExpressExcel("Express", new[] { "快递单号", "客户编号", "客户名称", "状态", "件数", "重量", "体积", "货架号", "入库日期" },
                SqlHelper.Query(string.Format(@"select e.FEXPRESSNO,c.FNUMBER,c.FNAME,e.FSTATUS,e.FPCS,e.FWEIGHT,e.FVOLUME,e.FSHELFNO,e.FSTORAGEDATE from T_SAL_DELIVERYEXPRESS e left join T_BD_CUSTOMER c on c.FID=e.FCUSTOMERID
 where e.FID in ({0}) order by e.FID", CommonDALHelper.IdList(new[] { ids }))).Tables[0]);
        }

        /// <summary>
        /// 导出派送清单：所选快递按客户、货架排列
        /// </summary>
        public static string ExportDeliveryList(UserSession userSession, BatchExpressModel model)
        {
            // Ids take precedence; without them the parcels are chosen by the batch numbers, and
            // @Nos is passed in both cases.
            string where = string.IsNullOrWhiteSpace(model.Ids) ? "e.FEXPRESSNO=any(@Nos)" : string.Format("e.FID in ({0})", CommonDALHelper.IdList(new[] { model.Ids }));
            // Rows are ordered by customer number, then shelf, then FID, which groups each
            // customer's parcels by shelf.
            return WriteExpressExcel("DeliveryList", new[] { "客户编号", "客户名称", "货架号", "快递单号", "件数", "重量" },
                SqlHelper.Query(@"select c.FNUMBER,c.FNAME,e.FSHELFNO,e.FEXPRESSNO,e.FPCS,e.FWEIGHT from T_SAL_DELIVERYEXPRESS e left join T_BD_CUSTOMER c on c.FID=e.FCUSTOMERID where " + where + " order by c.FNUMBER,e.FSHELFNO,e.FID",
                    new SqlParameter("@Nos", BatchExpressNOs(model).ToArray())).Tables[0]);
        }

        /// <summary>
        /// 快递的文字页 PDF，存在导出目录，返回文件路径
        /// </summary>
        private static string WriteExpressPdf(string prefix, ExpressModel e, params string[] extra)
        {
            // The file name combines the prefix, parcel number and a millisecond timestamp.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + e.ExpressNO + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".pdf";
            string path = fileoperate.LocalPath(url);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Fixed lines for number, customer, shelf, pieces and weight come first, followed by
            // any extra lines the caller passes.
            WayBillDALHelper.WriteTextPdf(path, new[] { "快递单号：" + e.ExpressNO, "客户：" + e.CustomerNumber + " " + e.CustomerName, "货架号：" + e.ShelfNO, "件数：" + e.Pcs, "重量：" + e.Weight }.Concat(extra));
            return url;
        }

        /// <summary>
        /// 下载快递标签：每个快递一个 PDF，打印次数加一
        /// </summary>
        public static List<Express_LABELModel> DownloadExpressLabel(UserSession userSession, List<long> expressIds)
        {
            List<Express_LABELModel> list = new List<Express_LABELModel>();
            // Ids are converted to strings for QueryApplyforShipmentDetail, so labels come out in
            // ascending FID order and unknown ids are skipped.
            foreach (ExpressModel e in QueryApplyforShipmentDetail((expressIds ?? new List<long>()).Select(i => i.ToString()).ToList()))
            {
                list.Add(new Express_LABELModel { ExpressId = e.Id, ExpressNO = e.ExpressNO, CustomerNumber = e.CustomerNumber, ShelfNO = e.ShelfNO, FileName = WriteExpressPdf("ExpressLabel", e) });
                // Each parcel's print count is bumped right after its PDF is written.
                SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FPRINTCOUNT=FPRINTCOUNT+1 where FID=@Id", new SqlParameter("@Id", e.Id));
            }
            // The check runs after the loop, so an empty or all-unknown id list throws only at the
            // end.
            if (list.Count == 0) throw new Exception("没有可打印的快递");
            return list;
        }

        /// <summary>
        /// 打印快递面单 PDF（按快递单号），返回文件路径并记在快递上
        /// </summary>
        public static string SDExpressPdfPrint(ExpressModel model)
        {
            // An unknown number throws here before any file is written.
            ExpressModel e = QueryExpressByExpressNO(model.ExpressNO);
            string url = WriteExpressPdf("SDExpress", e, "状态：" + e.Status, "入库日期：" + e.StorageDate);
            // The file path is saved on the parcel and its print count incremented in the same
            // statement.
            SqlHelper.ExecuteSQL("update T_SAL_DELIVERYEXPRESS set FPDF=@Pdf,FPRINTCOUNT=FPRINTCOUNT+1 where FID=@Id", new SqlParameter("@Pdf", url), new SqlParameter("@Id", e.Id));
            return url;
        }
        #endregion
    }
}
