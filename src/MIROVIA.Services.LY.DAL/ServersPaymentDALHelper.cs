/*
 * Data access for suppliers ("servers") and the payables owed to them, through SQL against the
 * server, payable, container-fee and waybill tables. A server can be listed, added if its name is
 * unique among active servers, edited, and deleted only when nothing references it. Waybill costs
 * move through three steps. First the cost is set through SetCost, either directly or by splitting
 * a container total by volume. Next GeneratePaymentInfo turns costs into payable lines. Finally
 * the lines are audited, after which edits and deletes skip them. Listing queries combine a fixed
 * SELECT with PaymentConditions filters and the Paged helper, which reads the total from a
 * window-count column.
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
using MIROVIA.Services.LY.Model.Payment;
using MIROVIA.Services.LY.Model.WayBill;
using MIROVIA.Services.LY.Model.Container;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 服务商、应付明细、柜子应付与分摊、应付对账单、付款记录与核销
    /// </summary>
    public static partial class ServersPaymentDALHelper
    {
        #region 服务商
        /// <summary>
        /// 查询服务商（未禁用，按编码、名称关键字）
        /// </summary>
        public static List<object> QueryServers(ServersModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Forbidden servers are never listed.
            StringBuilder sql = new StringBuilder("select Id,Number,Name,Contact,Tel,Address,Remarks,CompanyId,ForbidStatus,CreaterId,CreateDate,ModifierId,ModifyDate from T_AP_SERVERS where ForbidStatus=0");
            if (model.Id > 0) { sql.Append(" and Id=@Id"); parameters.Add(P("@Id", model.Id)); }
            // The keyword is matched as a substring of either the number or the name, and is not
            // trimmed.
            if (!string.IsNullOrWhiteSpace(model.Keywords)) { sql.Append(" and (Number like @Key or Name like @Key)"); parameters.Add(P("@Key", "%" + model.Keywords + "%")); }
            return CommonDALHelper.QueryList<ServersModel>(sql.Append(" order by Id").ToString(), parameters).Cast<object>().ToList();
        }

        /// <summary>
        /// 新增服务商：名称不能重复
        /// </summary>
        public static bool AddServers(ServersModel model)
        {
            if (string.IsNullOrWhiteSpace(model.Name))
            {
                throw new Exception("请输入服务商名称");
            }
            // Names are compared after trimming and only against active servers, so a forbidden
            // server's name can be reused.
            if (SqlHelper.Query("select 1 from T_AP_SERVERS where Name=@Name and ForbidStatus=0", P("@Name", model.Name.Trim())).Tables[0].Rows.Count > 0)
            {
                throw new Exception("服务商名称已存在");
            }
            return SqlHelper.ExecuteSQL(@"insert into T_AP_SERVERS(Number,Name,Contact,Tel,Address,Remarks,CompanyId,CreaterId) values(@Number,@Name,@Contact,@Tel,@Address,@Remarks,@CompanyId,@CreaterId)",
                P("@Number", model.Number), P("@Name", model.Name.Trim()), P("@Contact", model.Contact), P("@Tel", model.Tel), P("@Address", model.Address), P("@Remarks", model.Remarks),
                P("@CompanyId", model.CompanyId), P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改服务商
        /// </summary>
        public static bool ModifyServers(ServersModel model)
        {
            // A null Number or Name keeps the stored value, but Contact, Tel, Address and Remarks
            // are always overwritten, even with null. A missing Id becomes 0, updates nothing and
            // returns false.
            return SqlHelper.ExecuteSQL(@"update T_AP_SERVERS set Number=isnull(@Number,Number),Name=isnull(@Name,Name),Contact=@Contact,Tel=@Tel,Address=@Address,Remarks=@Remarks,
                ModifierId=@ModifierId,ModifyDate=now() where Id=@Id", P("@Number", model.Number), P("@Name", model.Name), P("@Contact", model.Contact), P("@Tel", model.Tel),
                P("@Address", model.Address), P("@Remarks", model.Remarks), P("@ModifierId", model.ModifierId), P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除服务商：已有应付或付款记录的不能删除
        /// </summary>
        public static bool DeleteServers(UserSession userSession, ServersModel model)
        {
            // Any payable, receipt or non-'SK' container fee for this server blocks deletion; a
            // null mode counts as 'FK'.
            if (SqlHelper.Query(@"select 1 from T_AP_PAYMENT where ServersId=@Id union all select 1 from T_AP_RECEIPT where ServersId=@Id union all
                select 1 from T_SAL_CONTAINER_FEE where FSERVIECEID=@Id and isnull(FMODE,'FK')<>'SK'", P("@Id", model.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("服务商已有应付或付款记录，不能删除");
            }
            return SqlHelper.ExecuteSQL("delete from T_AP_SERVERS where Id=@Id", P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 各服务商未生成对账单的运单应付：票数、已审核/未审核票数、金额（本位币）
        /// </summary>
        public static List<ServersModel> QueryServersFreightCount(UserSession userSession, ServersModel serversModel)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Only lines with StatementId=0 are counted. Waybills are counted distinctly, so
            // several lines on one waybill count once. A waybill with both audited and unaudited
            // lines is counted in both columns. Each line's amount is Amount×ExchangeRate rounded
            // to 2 places before summing.
            StringBuilder sql = new StringBuilder(@"select s.Id,s.Number,s.Name,count(distinct p.WayBillId) WayBillCount,count(distinct case when p.AuditStatus=1 then p.WayBillId end) AuditedCount,
 count(distinct case when p.AuditStatus=0 then p.WayBillId end) UnAuditedCount,sum(round(p.Amount*p.ExchangeRate,2)) TotalAmount
 from T_AP_PAYMENT p join T_AP_SERVERS s on s.Id=p.ServersId where p.StatementId=0");
            if (serversModel.Id > 0) { sql.Append(" and s.Id=@Id"); parameters.Add(P("@Id", serversModel.Id)); }
            if (!string.IsNullOrWhiteSpace(serversModel.Name)) { sql.Append(" and s.Name like @Name"); parameters.Add(P("@Name", "%" + serversModel.Name.Trim() + "%")); }
            return CommonDALHelper.QueryList<ServersModel>(sql.Append(" group by s.Id,s.Number,s.Name order by s.Id").ToString(), parameters);
        }

        /// <summary>
        /// 各服务商的柜子付款费用：柜数、已审核/未审核柜数、金额（本位币）
        /// </summary>
        public static List<ServersFeightCount> QueryContainerServersFreightCount(UserSession userSession, ServersModel serversModel)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Same counting rules per container; a null exchange rate counts as 1.
            StringBuilder sql = new StringBuilder(@"select s.Id ServersId,s.Name ServersName,count(distinct f.FCONTAINERID) ContainerCount,count(distinct case when f.FAUDITSTATUS=1 then f.FCONTAINERID end) AuditedCount,
 count(distinct case when f.FAUDITSTATUS=0 then f.FCONTAINERID end) UnAuditedCount,sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)) TotalAmount
 from T_SAL_CONTAINER_FEE f join T_AP_SERVERS s on s.Id=f.FSERVIECEID where isnull(f.FMODE,'FK')<>'SK'");
            if (serversModel.Id > 0) { sql.Append(" and s.Id=@Id"); parameters.Add(P("@Id", serversModel.Id)); }
            return CommonDALHelper.QueryList<ServersFeightCount>(sql.Append(" group by s.Id,s.Name order by s.Id").ToString(), parameters);
        }
        #endregion

        #region 运单应付
        /// <summary>
        /// 应付明细（服务商、费用类型、币别、对账单）
        /// </summary>
        private const string PaymentSql = @"select p.Id,p.WayBillId,w.FNUMBER Number,p.ServersId,s.Name ServersName,p.ExpenseTypeId,e.FNAME ExpenseTypeName,p.CurrencyId,cy.FNAME CurrencyName,p.ExchangeRate,
 p.Amount,p.ReturnAmount,p.UnitPrice,p.ChargeVolume,p.WriteOffAmount,p.AuditStatus,p.StatementId,st.Number StatementNumber,p.SourceId,p.Remarks,p.CreateDate
 from T_AP_PAYMENT p left join T_SAL_WAYBILL w on w.FID=p.WayBillId left join T_AP_SERVERS s on s.Id=p.ServersId left join T_BD_SUPPORTINFO e on e.FID=p.ExpenseTypeId
 left join T_BD_CURRENCY cy on cy.FID=p.CurrencyId left join T_AP_STATEMENT st on st.Id=p.StatementId ";

        /// <summary>
        /// 运单应付合计（本位币）
        /// </summary>
        private const string WayBillPaymentSql = @"select w.FID WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,w.FSALERID SalerId,w.FWEIGHT Weight,w.FVOLUME Volume,
 k.FTOTALAMOUNT Cost,x.TotalAmount,x.WriteOffAmount,x.TotalAmount-x.WriteOffAmount UnWriteOffAmount,x.AuditStatus,
 case when x.WayBillId is null then '未生成' else '已生成' end PaymentStatus,w.FCREATEDATE CreateDate,count(*) over() TotalCount
 from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_C k on k.FWAYBILLID=w.FID
 left join (select p.WayBillId,sum(round(p.Amount*p.ExchangeRate,2)) TotalAmount,sum(p.WriteOffAmount) WriteOffAmount,min(p.AuditStatus) AuditStatus from T_AP_PAYMENT p where p.WayBillId is not null{0} group by p.WayBillId) x on x.WayBillId=w.FID
 where 1=1";

        /// <summary>
        /// 运单应付的查询条件（客户、业务员、客服、服务商、单号、日期）
        /// </summary>
        private static string PaymentConditions(StringBuilder sql, List<SqlParameter> parameters, WaybillPaymentModel model)
        {
            // Waybill filters are appended to sql. The server filter is returned separately
            // because it has to sit inside the payable subquery, but its parameter still goes into
            // the shared list.
            string inner = "";
            if (model.CustomerId != null) { sql.Append(" and w.FCUSTOMERID=@CustomerId"); parameters.Add(P("@CustomerId", model.CustomerId)); }
            if (model.SalerId != null) { sql.Append(" and w.FSALERID=@SalerId"); parameters.Add(P("@SalerId", model.SalerId)); }
            if (model.CustServiceId != null) { sql.Append(" and w.FCUSTSERVICEID=@CustServiceId"); parameters.Add(P("@CustServiceId", model.CustServiceId)); }
            if (model.ServersId != null) { inner = " and p.ServersId=@ServersId"; parameters.Add(P("@ServersId", model.ServersId)); }
            if (!string.IsNullOrWhiteSpace(model.Number)) { sql.Append(" and w.FNUMBER like @Number"); parameters.Add(P("@Number", "%" + model.Number.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { sql.Append(" and w.FCREATEDATE>=@StartDate"); parameters.Add(P("@StartDate", model.StartDate.ToDate())); }
            // The end date is moved a day forward and compared with "<", so the whole end day is
            // included.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { sql.Append(" and w.FCREATEDATE<@EndDate"); parameters.Add(P("@EndDate", model.EndDate.ToDate().AddDays(1))); }
            return inner;
        }

        /// <summary>
        /// 按 page/limit 分页查询，count 为总条数（TotalCount 列）
        /// </summary>
        private static List<T> Paged<T>(string sql, List<SqlParameter> parameters, BaseModel model, ref int count) where T : new()
        {
            // Paging applies only when a model is given with positive page and limit. Example:
            // page 3 with limit 20 appends "limit 20 offset 40".
            if (model != null && model.page > 0 && model.limit > 0)
            {
                sql += string.Format(" limit {0} offset {1}", model.limit, (model.page - 1) * model.limit);
            }
            DataTable dt = SqlHelper.Query(sql, parameters.ToArray()).Tables[0];
            // The total comes from the first row's TotalCount, so the query must select that
            // window column. An empty result, including a page past the end, gives 0.
            count = dt.Rows.Count > 0 ? dt.Rows[0]["TotalCount"].ToInt() : 0;
            return Transformation.DataTableToList<T>(dt);
        }

        /// <summary>
        /// 查询运单的应付运费：运单成本、应付合计、是否已生成应付（PaymentStatus：未生成/已生成），分页
        /// </summary>
        public static List<WaybillPaymentModel> QueryWayBillFreight(UserSession userSession, WaybillPaymentModel waybillPayment, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder where = new StringBuilder();
            string inner = PaymentConditions(where, parameters, waybillPayment);
            // The server filter fills the {0} slot inside the payable subquery, and the waybill
            // filters follow the outer "where 1=1".
            StringBuilder sql = new StringBuilder(string.Format(WayBillPaymentSql, inner)).Append(where);
            // With a server chosen, only waybills that have payables for that server remain.
            // Without this, the left join would still keep the other waybills with null totals.
            if (waybillPayment.ServersId != null) { sql.Append(" and x.WayBillId is not null"); }
            // "未生成" keeps waybills with no payable lines in the subquery and "已生成" keeps those
            // with some; any other value does not filter.
            if (waybillPayment.PaymentStatus == "未生成") { sql.Append(" and x.WayBillId is null"); }
            else if (waybillPayment.PaymentStatus == "已生成") { sql.Append(" and x.WayBillId is not null"); }
            return Paged<WaybillPaymentModel>(sql.Append(" order by w.FID desc").ToString(), parameters, waybillPayment, ref count);
        }

        /// <summary>
        /// 查询未核销完的运单应付（已审核）
        /// </summary>
        public static List<WaybillPaymentModel> QueryUnverifiedWayBillPayment(UserSession userSession, WaybillPaymentModel waybillPayment)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder where = new StringBuilder();
            // Putting the audit filter inside the subquery means the totals cover audited lines
            // only.
            string inner = PaymentConditions(where, parameters, waybillPayment) + " and p.AuditStatus=1";
            int count = 0;
            // A null model skips paging, so every match is returned and the count is discarded.
            // The TotalAmount>WriteOffAmount test also drops waybills without audited lines,
            // because a comparison with null is never true.
            return Paged<WaybillPaymentModel>(new StringBuilder(string.Format(WayBillPaymentSql, inner)).Append(where).Append(" and x.TotalAmount>x.WriteOffAmount order by w.FID").ToString(), parameters, null, ref count);
        }

        /// <summary>
        /// 导入应付明细：Excel 列 运单号、服务商、金额、备注
        /// </summary>
        public static bool ImportPaymentInfo(ImportWayBillModel importWayBill, UserSession userSession)
        {
            // The relative upload path is appended to the configured import folder. The file must
            // lie inside that folder and exist before it is read.
            string filepath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), importWayBill.FilePath);
            if (string.IsNullOrWhiteSpace(importWayBill.FilePath) || !fileoperate.InImportFolder(filepath) || !File.Exists(fileoperate.LocalPath(filepath)))
            {
                throw new Exception("上传文件没找到");
            }
            DataTable dt = new DataTable();
            ExcelHeper.ReadExcelFile(filepath, ref dt);
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { P("@UserId", importWayBill.CreaterId ?? userSession.UserId) };
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Cells are read by header name, so the sheet must have the 运单号, 服务商 and 金额
                // columns; 备注 is optional.
                string number = dt.Rows[i]["运单号"].ToString().Trim(), servers = dt.Rows[i]["服务商"].ToString().Trim();
                DataTable w = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number", P("@Number", number)).Tables[0];
                DataTable s = SqlHelper.Query("select Id from T_AP_SERVERS where Name=@Name and ForbidStatus=0", P("@Name", servers)).Tables[0];
                if (w.Rows.Count == 0 || s.Rows.Count == 0)
                {
                    // The first unknown waybill or server aborts the whole import before any
                    // insert. The reported row number is the index plus 2, so the first data row
                    // is reported as row 2.
                    throw new Exception(string.Format("第{0}行{1}不存在", i + 2, w.Rows.Count == 0 ? "运单号" + number : "服务商" + servers));
                }
                // Waybill and server ids come from the lookups above and are inlined. Amount and
                // remark are per-row parameters @A{i} and @R{i}. The currency is the CNY entry
                // with the lowest FID.
                sql.AppendFormat(@"insert into T_AP_PAYMENT(WayBillId,ServersId,CurrencyId,Amount,Remarks,CreaterId) values({0},{1},(select FID from T_BD_CURRENCY where FNUMBER='CNY' order by FID limit 1),@A{2},@R{2},@UserId);",
                    w.Rows[0][0], s.Rows[0][0], i);
                parameters.Add(P("@A" + i, dt.Rows[i]["金额"].ToDecimal()));
                parameters.Add(P("@R" + i, dt.Columns.Contains("备注") ? dt.Rows[i]["备注"].ToString() : null));
            }
            // An empty sheet returns false without executing anything; otherwise all inserts are
            // sent in one ExecuteSQL call.
            return dt.Rows.Count > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 批量修改应付明细的金额、已返金额、备注（已审核的不改）
        /// </summary>
        public static HttpResponseModel BatchModifyPaymentInfo(BatchPayments batchPayment, UserSession userSession)
        {
            // A null Amount, ReturnAmount or Remarks keeps the stored value; only unaudited lines
            // change.
            return BatchModify(batchPayment, userSession, @"update T_AP_PAYMENT set Amount=isnull(@A{0},Amount),ReturnAmount=isnull(@B{0},ReturnAmount),Remarks=isnull(@R{0},Remarks),
                ModifierId=@UserId,ModifyDate=now() where Id=@I{0} and AuditStatus=0;");
        }

        /// <summary>
        /// 批量修改柜子付款费用的金额、已返金额、备注（已审核的不改）
        /// </summary>
        public static HttpResponseModel BatchModifyContainerPaymentInfo(BatchPayments batchPayments, UserSession userSession)
        {
            // Same rules for container fees, which also skips 'SK'-mode fees.
            return BatchModify(batchPayments, userSession, @"update T_SAL_CONTAINER_FEE set FAMOUNT=isnull(@A{0},FAMOUNT),FRETURNAMOUNT=isnull(@B{0},FRETURNAMOUNT),FREMARKS=isnull(@R{0},FREMARKS)
                where FID=@I{0} and FAUDITSTATUS=0 and isnull(FMODE,'FK')<>'SK';");
        }

        private static HttpResponseModel BatchModify(BatchPayments batch, UserSession userSession, string format)
        {
            HttpResponseModel response = new HttpResponseModel { code = HttpResponseCode.Fail };
            List<PaymentInfoModel> list = (batch.PaymentCollection ?? new List<PaymentInfoModel>()).Where(x => x.Id > 0).ToList();
            if (list.Count == 0)
            {
                response.msg = "没有要保存的应付！";
                return response;
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { P("@UserId", userSession.UserId) };
            for (int i = 0; i < list.Count; i++)
            {
                sql.AppendFormat(format, i);
                parameters.AddRange(new[] { P("@A" + i, list[i].Amount), P("@B" + i, list[i].ReturnAmount), P("@R" + i, list[i].Remarks), P("@I" + i, list[i].Id) });
            }
            int rows = SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray());
            // Success depends only on the affected row count from ExecuteSQL, so a partly applied
            // batch still reports success along with that count.
            response.code = rows > 0 ? HttpResponseCode.Success : HttpResponseCode.Fail;
            response.msg = rows > 0 ? string.Format("保存成功{0}条！", rows) : "保存失败，应付已审核或不存在！";
            return response;
        }

        /// <summary>
        /// 批量返回设置运费：各运单的成本运费写入运单成本
        /// </summary>
        public static bool BatchBackSetFreight(BatchWaybillVolumeModel batchWaybillVolumeModel, UserSession userSession)
        {
            // Entries without a waybill id or a freight value are ignored.
            List<WayBillFreightModel> list = (batchWaybillVolumeModel.WayBillCollection ?? new List<WayBillFreightModel>()).Where(x => x.WayBillId > 0 && x.Freight != null).ToList();
            return SetCost(list.Select(x => new KeyValuePair<long, decimal>(x.WayBillId.Value, x.Freight.Value)).ToList(), userSession);
        }

        /// <summary>
        /// 整柜返回设置运费：总运费按体积分摊到所选运单（尾差计入最后一票），写入运单成本
        /// </summary>
        public static bool BatchBackSetFreightByFCL(BatchWaybillVolumeModel batchWaybillVolumeModel, UserSession userSession)
        {
            // A result of "null" from IdList means nothing was selected.
            string ids = CommonDALHelper.IdList((batchWaybillVolumeModel.WayBillCollection ?? new List<WayBillFreightModel>()).Select(x => x.WayBillId.ToString()));
            if (ids == "null" || batchWaybillVolumeModel.TotalFreight == null)
            {
                throw new Exception("请选择运单并输入总运费");
            }
            DataTable dt = SqlHelper.Query(string.Format("select FID,isnull(FVOLUME,0) FVOLUME from T_SAL_WAYBILL where FID in ({0}) order by FID", ids)).Tables[0];
            // Each waybill's share follows its volume over the total volume; a missing volume
            // counts as 0.
            decimal total = batchWaybillVolumeModel.TotalFreight.Value, volume = dt.Rows.Cast<DataRow>().Sum(r => r["FVOLUME"].ToDecimal()), used = 0;
            List<KeyValuePair<long, decimal>> list = new List<KeyValuePair<long, decimal>>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Rows are ordered by FID, so the waybill with the highest id absorbs the
                // rounding. Example: 100 over volumes 1, 1 and 1 gives 33.33, 33.33 and
                // 100−66.66=33.34. With a total volume of zero the split is equal, and a single
                // waybill gets the whole total.
                decimal share = i == dt.Rows.Count - 1 ? total - used : Math.Round(volume == 0 ? total / dt.Rows.Count : total * dt.Rows[i]["FVOLUME"].ToDecimal() / volume, 2);
                used += share;
                list.Add(new KeyValuePair<long, decimal>(Convert.ToInt64(dt.Rows[i]["FID"]), share));
            }
            return SetCost(list, userSession);
        }

        private static bool SetCost(List<KeyValuePair<long, decimal>> list, UserSession userSession)
        {
            if (list.Count == 0)
            {
                throw new Exception("没有要设置的运费");
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { P("@UserId", userSession.UserId) };
            for (int i = 0; i < list.Count; i++)
            {
                sql.AppendFormat(@"update T_SAL_WAYBILL_C set FTOTALAMOUNT=@F{0} where FWAYBILLID={1} and FAUDITSTATUS=0;
 insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT,FCREATERID,FCREATEDATE) select {1},@F{0},@UserId,now() where not exists(select 1 from T_SAL_WAYBILL_C where FWAYBILLID={1});", i, list[i].Key);
                parameters.Add(P("@F" + i, list[i].Value));
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 生成应付明细：所选运单中有成本且未生成应付的，按运单成本生成一条应付，服务商为运单成本渠道的供应商
        /// </summary>
        public static bool GeneratePaymentInfo(BatchWaybillModel batchWaybillModel, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(batchWaybillModel.WaybillIds);
            if (ids == "null")
            {
                throw new Exception("请选择运单");
            }
            // Inserts one CNY payable line per selected waybill with a nonzero cost total. The
            // server is the lowest-id active server whose name equals the channel supplier's name,
            // or null if none matches. Waybills that already have a payable with a null SourceId
            // are skipped, so repeated calls do not add duplicates.
            string sql = string.Format(@"insert into T_AP_PAYMENT(WayBillId,ServersId,CurrencyId,Amount,UnitPrice,ChargeVolume,CreaterId)
 select k.FWAYBILLID,(select s.Id from T_AP_SERVERS s where s.Name=cs.FSUPPLIERNAME and s.ForbidStatus=0 order by s.Id limit 1),(select FID from T_BD_CURRENCY where FNUMBER='CNY' order by FID limit 1),
 k.FTOTALAMOUNT,k.FUNITPRICE,k.FCHARGEVOLUME,@UserId
 from T_SAL_WAYBILL_C k join T_SAL_WAYBILL w on w.FID=k.FWAYBILLID left join T_BD_CHANNEL_SUPPLIER cs on cs.FID=w.FCHANNELSUPPLIERID
 where k.FWAYBILLID in ({0}) and isnull(k.FTOTALAMOUNT,0)<>0 and not exists(select 1 from T_AP_PAYMENT p where p.WayBillId=k.FWAYBILLID and p.SourceId is null)", ids);
            // Zero inserted rows means every selected waybill was skipped.
            if (SqlHelper.ExecuteSQL(sql, P("@UserId", userSession.UserId)) == 0)
            {
                throw new Exception("所选运单已生成应付或没有成本");
            }
            return true;
        }

        /// <summary>
        /// 批量审核所选运单的应付明细
        /// </summary>
        public static bool BatchAuditPayment(BatchWaybillModel batchWaybillModel, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(batchWaybillModel.WaybillIds);
            // Audits every unaudited line of the selected waybills; an empty selection returns
            // false.
            return ids != "null" && SqlHelper.ExecuteSQL(string.Format("update T_AP_PAYMENT set AuditStatus=1,AuditorId=@UserId,AuditDate=now() where WayBillId in ({0}) and AuditStatus=0", ids),
                P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 根据运单Id查询运单的应付明细
        /// </summary>
        public static WaybillPaymentDetails QueryWayBillPaymentById(UserSession userSession, string wayBillId)
        {
            // A non-numeric id becomes 0 and fails the existence check.
            DataTable dt = SqlHelper.Query("select FID,FNUMBER from T_SAL_WAYBILL where FID=@Id", P("@Id", IdOf(wayBillId))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            List<PaymentInfoModel> list = CommonDALHelper.QueryList<PaymentInfoModel>(PaymentSql + "where p.WayBillId=@Id order by p.Id", new List<SqlParameter> { P("@Id", IdOf(wayBillId)) });
            // TotalAmount rounds each line to 2 places separately; a null amount counts as 0 and a
            // null rate as 1.
            return new WaybillPaymentDetails { WayBillId = IdOf(wayBillId), Number = dt.Rows[0]["FNUMBER"].ToString(), TotalAmount = list.Sum(x => Math.Round((x.Amount ?? 0) * (x.ExchangeRate ?? 1), 2)), PaymentCollection = list };
        }

        /// <summary>
        /// 删除应付明细：已审核或已生成对账单的不能删除
        /// </summary>
        public static bool DeletePaymentInfo(PaymentInfoModel paymentInfoModel, UserSession userSession)
        {
            // Only unaudited lines that are not yet on a statement are deleted.
            if (SqlHelper.ExecuteSQL("delete from T_AP_PAYMENT where Id=@Id and AuditStatus=0 and StatementId=0", P("@Id", paymentInfoModel.Id ?? 0)) == 0)
            {
                throw new Exception("应付不存在，或已审核、已生成对账单");
            }
            return true;
        }

        /// <summary>
        /// 保存应付明细：有 Id 时修改（已审核的不能改），否则新增
        /// </summary>
        public static bool SavePaymentInfo(PaymentInfoModel m, UserSession userSession)
        {
            // The same parameter array serves both the update and the insert; a null rate becomes
            // 1 and null amounts become 0.
            SqlParameter[] ps = { P("@Id", m.Id ?? 0), P("@WayBillId", m.WayBillId), P("@ServersId", m.ServersId), P("@ExpenseTypeId", m.ExpenseTypeId), P("@CurrencyId", m.CurrencyId),
                P("@ExchangeRate", m.ExchangeRate ?? 1), P("@Amount", m.Amount ?? 0), P("@ReturnAmount", m.ReturnAmount ?? 0), P("@UnitPrice", m.UnitPrice), P("@ChargeVolume", m.ChargeVolume),
                P("@Remarks", m.Remarks), P("@UserId", userSession.UserId) };
            // A positive Id means update; a null or zero Id means insert.
            if (m.Id > 0)
            {
                // Every field is overwritten from the model, so nulls clear UnitPrice,
                // ChargeVolume, Remarks and the other nullable fields.
                if (SqlHelper.ExecuteSQL(@"update T_AP_PAYMENT set ServersId=@ServersId,ExpenseTypeId=@ExpenseTypeId,CurrencyId=@CurrencyId,ExchangeRate=@ExchangeRate,Amount=@Amount,ReturnAmount=@ReturnAmount,
                    UnitPrice=@UnitPrice,ChargeVolume=@ChargeVolume,Remarks=@Remarks,ModifierId=@UserId,ModifyDate=now() where Id=@Id and AuditStatus=0", ps) == 0)
                {
                    throw new Exception("应付不存在或已审核");
                }
                return true;
            }
            // Only new lines require a waybill and a server.
            if (m.WayBillId == null || m.ServersId == null)
            {
                throw new Exception("请选择运单和服务商");
            }
            return SqlHelper.ExecuteSQL(@"insert into T_AP_PAYMENT(WayBillId,ServersId,ExpenseTypeId,CurrencyId,ExchangeRate,Amount,ReturnAmount,UnitPrice,ChargeVolume,Remarks,CreaterId)
                values(@WayBillId,@ServersId,@ExpenseTypeId,@CurrencyId,@ExchangeRate,@Amount,@ReturnAmount,@UnitPrice,@ChargeVolume,@Remarks,@UserId)", ps) > 0;
        }

        /// <summary>
        /// 获取计费值：海运按体积，其它为实重与体积重（体积×1000000/6000）中大者；传入重量、体积时用传入的
        /// </summary>
        public static HttpResponseModel GetChargeVolume(WayBillModel objWayBill, UserSession userSession)
        {
            // A channel passed by the caller overrides the waybill's own channel when looking up
            // the transport type; a missing Id becomes 0.
            DataTable dt = SqlHelper.Query(@"select w.FWEIGHT,w.FVOLUME,c.FTRANSPORTTYPE from T_SAL_WAYBILL w left join T_BD_SHIPPINGCHANNELENTRY c on c.FID=isnull(@ChannelId,w.FSHIPPINGCHANNELID) where w.FID=@Id",
                P("@Id", objWayBill.Id ?? 0), P("@ChannelId", objWayBill.ShippingChannelId)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return new HttpResponseModel { code = HttpResponseCode.Fail, msg = "运单不存在" };
            }
            // A positive weight or volume passed by the caller overrides the stored value.
            decimal weight = objWayBill.Weight > 0 ? objWayBill.Weight.Value : dt.Rows[0]["FWEIGHT"].ToDecimal();
            decimal volume = objWayBill.Volume > 0 ? objWayBill.Volume.Value : dt.Rows[0]["FVOLUME"].ToDecimal();
            // The waybill counts as sea freight when the transport type text contains "海".
            bool marine = dt.Rows[0]["FTRANSPORTTYPE"].ToString().Contains("海");
            // Non-sea freight uses the larger of the actual weight and the volumetric weight,
            // volume×1000000/6000. Example: a volume of 0.5 gives 83.33, so a weight of 60 is
            // charged at 83.33.
            decimal charge = marine ? volume : Math.Max(weight, Math.Round(volume * 1000000 / 6000, 2));
            return new HttpResponseModel { code = HttpResponseCode.Success, data = new WayBillModel { Id = objWayBill.Id, Weight = weight, Volume = volume, ChargeVolume = charge } };
        }

        /// <summary>
        /// 批量修改运单的归属客服
        /// </summary>
        public static bool BatchUpdateCustServiceId(BatchWaybillModel batchWaybillModel, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(batchWaybillModel.WaybillIds);
            // An empty selection returns false; CustServiceId is written as given, null included.
            return ids != "null" && SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FCUSTSERVICEID=@CustServiceId,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", ids),
                P("@CustServiceId", batchWaybillModel.CustServiceId), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 批量修改应付明细的币别、汇率（已审核的不改）
        /// </summary>
        public static bool BatchUpdateExchangeRate(BatchReceivableExchangeRate model, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(model.Ids);
            // Rejects an empty selection and a missing or non-positive rate.
            if (ids == "null" || model.ExchangeRate == null || model.ExchangeRate <= 0)
            {
                throw new Exception("请选择应付并输入汇率");
            }
            // A null CurrencyId keeps the stored currency; audited lines are not changed.
            return SqlHelper.ExecuteSQL(string.Format("update T_AP_PAYMENT set ExchangeRate=@Rate,CurrencyId=isnull(@CurrencyId,CurrencyId),ModifierId=@UserId,ModifyDate=now() where Id in ({0}) and AuditStatus=0", ids),
                P("@Rate", model.ExchangeRate), P("@CurrencyId", model.CurrencyId), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// Returns 0 for null, blank or non-numeric input, and that id matches no row in the
        /// callers' lookups.
        /// </summary>
        private static long IdOf(string id)
        {
            long value;
            return long.TryParse(id, out value) ? value : 0;
        }
        #endregion
    }
}
