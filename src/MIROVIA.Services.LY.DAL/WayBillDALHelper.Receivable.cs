/*
 * Manages per-waybill receivables and the statements that group them for a customer. Receivables
 * are created from a waybill's fee total or entered by hand. They can be edited or deleted only
 * while unaudited and not on a statement, and they are then audited. CreateStatement accepts only
 * audited, unlinked receivables of a single customer; it inserts a statement and links them
 * through T_AR_STATEMENTRECEIVABLE. A statement moves between the to-be-verified and verified
 * states, and it can be withdrawn, unlinking its receivables, only while it is not verified. List
 * queries share ReceivableConditions and PagedList, and the exports share StatementDetails and one
 * sheet writer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：应收单、对账单及其导出、销售渠道
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 运单应收明细（币别、费用类型、所在对账单）
        /// </summary>
        private const string ReceivableSql = @"select r.FID Id,r.FWAYBILLID WayBillId,w.FNUMBER Number,w.FNUMBER WayBillNumber,r.FCONTAINERID ContainerId,ct.FINSIDENO InsideNO,r.FCUSTOMERID CustomerId,c.FNAME CustomerName,
 r.FCURRENCYID CurrencyId,cy.FNAME CurrencyName,cy.FNUMBER CurrencyNumber,r.FEXPENSETYPEID ExpenseTypeId,e.FNAME ExpenseTypeName,isnull(r.FAMOUNT,0) Amount,isnull(r.FWRITEOFFAMOUNT,0) WriteOffAmount,
 r.FREMARKS Remarks,s.FREMARKS BillRemarks,r.FAUDITSTATUS AuditStatus,isnull(sr.FSTATEMENTID,0) StatementId,s.FNUMBER StatementNumber
 from T_AR_RECEIVABLE r left join T_SAL_WAYBILL w on w.FID=r.FWAYBILLID left join T_SAL_CONTAINER ct on ct.FID=r.FCONTAINERID left join T_BD_CUSTOMER c on c.FID=r.FCUSTOMERID
 left join T_BD_CURRENCY cy on cy.FID=r.FCURRENCYID left join T_BD_SUPPORTINFO e on e.FID=r.FEXPENSETYPEID
 left join T_AR_STATEMENTRECEIVABLE sr on sr.FRECEIVABLEID=r.FID left join T_AR_STATEMENT s on s.FID=sr.FSTATEMENTID ";

        /// <summary>
        /// 查询运单对账信息：对账单列表（客户、状态、单号、日期），分页
        /// </summary>
        public static List<WaybillReceivableModel> QueryWayBillStatement(UserSession userSession, WaybillReceivableModel model, out int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The written-off amount is a subquery summing the linked receivables. count(*) over()
            // is worked out before paging, so every row carries the total match count.
            StringBuilder sql = new StringBuilder(@"select s.FID StatementId,s.FNUMBER StatementNumber,s.FCUSTOMERID CustomerId,c.FNAME CustomerName,s.FAMOUNT TotalAmount,
 (select sum(r.FWRITEOFFAMOUNT) from T_AR_RECEIVABLE r join T_AR_STATEMENTRECEIVABLE sr on sr.FRECEIVABLEID=r.FID where sr.FSTATEMENTID=s.FID) WriteOffAmount,
 s.FSTATUS Status,s.FREMARKS Remarks,s.FCREATEDATE CreateDate,count(*) over() TotalCount
 from T_AR_STATEMENT s left join T_BD_CUSTOMER c on c.FID=s.FCUSTOMERID where 1=1");
            // Column names are passed in so the same filters apply to the statement's customer and
            // creation date, and to the customer's salesperson.
            ReceivableConditions(sql, parameters, model, "s.FCUSTOMERID", "c.FSALERID", "s.FCREATEDATE");
            if (!string.IsNullOrWhiteSpace(model.Status)) { sql.Append(" and s.FSTATUS=@Status"); parameters.Add(P("@Status", model.Status)); }
            if (!string.IsNullOrWhiteSpace(model.StatementNumber)) { sql.Append(" and s.FNUMBER like @StatementNumber"); parameters.Add(P("@StatementNumber", "%" + model.StatementNumber.Trim() + "%")); }
            return PagedList(sql.Append(" order by s.FID desc"), parameters, model, out count);
        }

        /// <summary>
        /// 查询运单运费信息：运单的运费、应收合计及是否已生成应收，分页
        /// </summary>
        public static List<WaybillReceivableModel> QueryWayBillFreight(UserSession userSession, WaybillReceivableModel model, out int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The inner join to the fee table lists only waybills that have a fee row.
            // ReceivableStatus reports whether any receivable already exists for the waybill.
            StringBuilder sql = new StringBuilder(@"select w.FID WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,f.FFREIGHT Freight,f.FTOTALAMOUNT TotalAmount,f.FREMARKS Remarks,w.FCREATEDATE CreateDate,
 case when exists(select 1 from T_AR_RECEIVABLE r where r.FWAYBILLID=w.FID) then '已生成' else '未生成' end ReceivableStatus,count(*) over() TotalCount
 from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where 1=1");
            ReceivableConditions(sql, parameters, model, "w.FCUSTOMERID", "w.FSALERID", "w.FCREATEDATE");
            if (!string.IsNullOrWhiteSpace(model.Number)) { sql.Append(" and w.FNUMBER like @Number"); parameters.Add(P("@Number", "%" + model.Number.Trim() + "%")); }
            return PagedList(sql.Append(" order by w.FID desc"), parameters, model, out count);
        }

        /// <summary>
        /// 查询客户应收运费：每个客户已审核未对账的运单票数和总金额
        /// </summary>
        public static List<WaybillReceivableModel> QueryCustoemrFreightCount(UserSession userSession, CustomerModel customerModel)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Only audited receivables that belong to a waybill and are on no statement are
            // counted. The count is of distinct waybills, so a waybill with several receivables
            // counts once.
            StringBuilder sql = new StringBuilder(@"select r.FCUSTOMERID CustomerId,c.FNAME CustomerName,count(distinct r.FWAYBILLID) WayBillCount,sum(r.FAMOUNT) TotalAmount
 from T_AR_RECEIVABLE r join T_BD_CUSTOMER c on c.FID=r.FCUSTOMERID
 where r.FWAYBILLID is not null and r.FAUDITSTATUS=1 and not exists(select 1 from T_AR_STATEMENTRECEIVABLE sr where sr.FRECEIVABLEID=r.FID)");
            if (customerModel.Id != null) { sql.Append(" and r.FCUSTOMERID=@CustomerId"); parameters.Add(P("@CustomerId", customerModel.Id)); }
            if (customerModel.SaleerId != null) { sql.Append(" and c.FSALERID=@SalerId"); parameters.Add(P("@SalerId", customerModel.SaleerId)); }
            if (!string.IsNullOrWhiteSpace(customerModel.Name)) { sql.Append(" and c.FNAME like @Name"); parameters.Add(P("@Name", "%" + customerModel.Name.Trim() + "%")); }
            sql.Append(" group by r.FCUSTOMERID,c.FNAME order by r.FCUSTOMERID");
            return Transformation.DataTableToList<WaybillReceivableModel>(SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 生成应收信息：所选运单中有应收合计且未生成应收的，按运单应收合计生成一条“运费”应收（币别人民币）
        /// </summary>
        public static bool GenerateReceivableInfo(BatchWaybillModel batchWaybillModel, UserSession userSession)
        {
            // An empty selection is recognised by the returned text being "null".
            string ids = CommonDALHelper.IdList(batchWaybillModel.WaybillIds);
            if (ids == "null")
            {
                throw new Exception("请选择运单");
            }
            // Waybills with a zero total, or that already have any receivable, are skipped, so
            // running this again creates no duplicates. The customer comes from the waybill,
            // falling back to the fee row. The currency is the lowest-id row numbered CNY, and any
            // existing write-off amount is carried over.
            string sql = string.Format(@"insert into T_AR_RECEIVABLE(FWAYBILLID,FCUSTOMERID,FCURRENCYID,FEXPENSETYPEID,FAMOUNT,FWRITEOFFAMOUNT,FREMARKS,FCREATERID,FCREATEDATE)
 select f.FWAYBILLID,coalesce(w.FCUSTOMERID,f.FCUSTOMERID),(select FID from T_BD_CURRENCY where FNUMBER='CNY' order by FID limit 1),(select FID from T_BD_SUPPORTINFO where FNUMBER='YSYF' limit 1),
 f.FTOTALAMOUNT,coalesce(f.FWRITEOFFAMOUNT,0),f.FREMARKS,@UserId,now()
 from T_SAL_WAYBILL_FEE f join T_SAL_WAYBILL w on w.FID=f.FWAYBILLID
 where f.FWAYBILLID in ({0}) and coalesce(f.FTOTALAMOUNT,0)<>0 and not exists(select 1 from T_AR_RECEIVABLE r where r.FWAYBILLID=f.FWAYBILLID)", ids);
            // Zero inserted rows means every selected waybill was skipped.
            if (SqlHelper.ExecuteSQL(sql, P("@UserId", userSession.UserId)) == 0)
            {
                throw new Exception("所选运单已生成应收或没有应收金额");
            }
            return true;
        }

        /// <summary>
        /// 批量审核所选运单的应收单
        /// </summary>
        public static bool BatchAuditReceivable(BatchWaybillModel batchWaybillModel, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(batchWaybillModel.WaybillIds);
            // Only unaudited receivables change. It returns false when nothing is selected or
            // nothing was waiting to be audited.
            return ids != "null" && SqlHelper.ExecuteSQL(string.Format("update T_AR_RECEIVABLE set FAUDITSTATUS=1,FAUDITORID=@UserId,FAUDITDATE=now() where FWAYBILLID in ({0}) and FAUDITSTATUS=0", ids),
                P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 根据运单Id查询运单的应收单
        /// </summary>
        public static List<ReceivableInfoModel> QueryWayBillReceivableById(UserSession userSession, string wayBillId)
        {
            // The shared receivable select left-joins the statement link, so StatementId is 0 for
            // a receivable on no statement. A non-numeric waybill id is queried as 0.
            return Transformation.DataTableToList<ReceivableInfoModel>(SqlHelper.Query(ReceivableSql + "where r.FWAYBILLID=@WayBillId order by r.FID", P("@WayBillId", IdOf(wayBillId))).Tables[0]);
        }

        /// <summary>
        /// 删除应收信息：已审核或已生成对账单的不能删除
        /// </summary>
        public static bool DeleteReceivableInfo(ReceivableInfoModel receivableInfoModel, UserSession userSession)
        {
            // The conditions sit in the delete itself, so zero affected rows covers three cases:
            // not found, already audited, or already on a statement.
            if (SqlHelper.ExecuteSQL("delete from T_AR_RECEIVABLE r where r.FID=@Id and r.FAUDITSTATUS=0 and not exists(select 1 from T_AR_STATEMENTRECEIVABLE sr where sr.FRECEIVABLEID=r.FID)",
                P("@Id", receivableInfoModel.Id)) == 0)
            {
                throw new Exception("应收不存在、已审核或已生成对账单");
            }
            return true;
        }

        /// <summary>
        /// 保存应收信息：无Id时为运单新增一条应收，有Id时修改未审核的应收
        /// </summary>
        public static bool SaveReceivableInfo(ReceivableInfoModel receivableInfoModel, UserSession userSession)
        {
            // One parameter array serves both the insert and the update, and each statement uses
            // only the names it needs.
            SqlParameter[] parameters = { P("@Id", receivableInfoModel.Id), P("@WayBillId", receivableInfoModel.WayBillId), P("@CurrencyId", receivableInfoModel.CurrencyId),
                P("@ExpenseTypeId", receivableInfoModel.ExpenseTypeId), P("@Amount", receivableInfoModel.Amount), P("@Remarks", receivableInfoModel.Remarks), P("@UserId", userSession.UserId) };
            if (receivableInfoModel.Id == null)
            {
                // The customer is taken from the waybill by the select. An unknown WayBillId
                // inserts nothing and returns false rather than raising an error. New receivables
                // start with nothing written off.
                return SqlHelper.ExecuteSQL(@"insert into T_AR_RECEIVABLE(FWAYBILLID,FCUSTOMERID,FCURRENCYID,FEXPENSETYPEID,FAMOUNT,FWRITEOFFAMOUNT,FREMARKS,FCREATERID,FCREATEDATE)
 select FID,FCUSTOMERID,@CurrencyId,@ExpenseTypeId,@Amount,0,@Remarks,@UserId,now() from T_SAL_WAYBILL where FID=@WayBillId", parameters) > 0;
            }
            // The same guard as delete applies, and the waybill of an existing receivable is not
            // changed.
            if (SqlHelper.ExecuteSQL(@"update T_AR_RECEIVABLE r set FCURRENCYID=@CurrencyId,FEXPENSETYPEID=@ExpenseTypeId,FAMOUNT=@Amount,FREMARKS=@Remarks,FMODIFIERID=@UserId,FMODIFYDATE=now()
 where r.FID=@Id and r.FAUDITSTATUS=0 and not exists(select 1 from T_AR_STATEMENTRECEIVABLE sr where sr.FRECEIVABLEID=r.FID)", parameters) == 0)
            {
                throw new Exception("应收不存在、已审核或已生成对账单");
            }
            return true;
        }

        /// <summary>
        /// 生成对账单：所选应收须已审核、未对账且属同一客户
        /// </summary>
        public static bool GenerateStatementInfo(BatchReceivable batchReceivable, UserSession userSession)
        {
            return CreateStatement(batchReceivable, userSession) > 0;
        }

        /// <summary>
        /// 生成对账单并导出，返回导出的文件
        /// </summary>
        public static string GenerateStatementInfoAndExport(BatchReceivable batchReceivable, UserSession userSession)
        {
            // The statement is created first, and its new id is what gets exported.
            return ExportAccountStatement_LK(userSession, new WaybillReceivableModel { StatementId = CreateStatement(batchReceivable, userSession) });
        }

        /// <summary>
        /// 新建对账单及其应收明细，返回对账单Id
        /// </summary>
        private static long CreateStatement(BatchReceivable batchReceivable, UserSession userSession)
        {
            // Duplicates are removed so the row count can be compared with the number of ids. For
            // example, ids 5, 5, 7 become 5, 7, and two rows are expected.
            List<long> receivableIds = (batchReceivable.ReceivableIds ?? new List<long>()).Distinct().ToList();
            string ids = string.Join(",", receivableIds);
            if (ids == "")
            {
                throw new Exception("请选择应收");
            }
            DataTable dt = SqlHelper.Query(string.Format(@"select r.FID,r.FCUSTOMERID,r.FAMOUNT,r.FAUDITSTATUS,(select count(*) from T_AR_STATEMENTRECEIVABLE sr where sr.FRECEIVABLEID=r.FID) StatementCount
 from T_AR_RECEIVABLE r where r.FID in ({0})", ids)).Tables[0];
            // Fewer rows than ids means at least one id does not exist.
            if (dt.Rows.Count != receivableIds.Count) throw new Exception("应收不存在");
            if (dt.Select("FAUDITSTATUS<>1").Length > 0) throw new Exception("应收未审核");
            if (dt.Select("StatementCount>0").Length > 0) throw new Exception("应收已生成对账单");
            // Customer ids are compared as text, so NULL customers count as one value.
            if (dt.Rows.Cast<DataRow>().Select(r => r["FCUSTOMERID"].ToString()).Distinct().Count() > 1) throw new Exception("所选应收不属于同一客户");
            // The amount is the sum of the selected receivables, and the statement starts as to be
            // verified. "returning FID" gives the new id.
            long statementId = Convert.ToInt64(SqlHelper.Query(@"insert into T_AR_STATEMENT(FCUSTOMERID,FBANKACCOUNTID,FREMARKS,FAMOUNT,FSTATUS,FCREATERID,FCREATEDATE) values(@CustomerId,@BankAccountId,@Remarks,@Amount,@Status,@UserId,now()) returning FID",
                P("@CustomerId", dt.Rows[0]["FCUSTOMERID"]), P("@BankAccountId", batchReceivable.BankAccountId), P("@Remarks", batchReceivable.Remarks),
                P("@Amount", dt.Rows.Cast<DataRow>().Sum(r => r["FAMOUNT"].ToDecimal())), P("@Status", WriteOffStatus.ToBeVerified), P("@UserId", userSession.UserId)).Tables[0].Rows[0][0]);
            // The number depends on the new id, so it is set after the insert. For example, id 123
            // gives "DZ", the current yyyymmdd, then "000123". The same batch then links each
            // selected receivable to the statement.
            SqlHelper.ExecuteSQL(string.Format(@"update T_AR_STATEMENT set FNUMBER='DZ'||to_char(now(),'YYYYMMDD')||lpad(FID::text,6,'0') where FID={0};
 insert into T_AR_STATEMENTRECEIVABLE(FSTATEMENTID,FRECEIVABLEID) select {0},FID from T_AR_RECEIVABLE where FID in ({1});", statementId, ids));
            return statementId;
        }

        /// <summary>
        /// 查询未核销的运单应收：每张运单应收合计大于已核销金额的
        /// </summary>
        public static List<WaybillReceivableModel> QueryUnverifiedWayBillReceivable(UserSession userSession, WaybillReceivableModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Amounts are summed per waybill and customer. The unwritten part is the total minus
            // the write-offs, with NULL write-offs counted as 0.
            StringBuilder sql = new StringBuilder(@"select w.FID WayBillId,w.FNUMBER Number,r.FCUSTOMERID CustomerId,c.FNAME CustomerName,sum(r.FAMOUNT) TotalAmount,sum(coalesce(r.FWRITEOFFAMOUNT,0)) WriteOffAmount,
 sum(r.FAMOUNT)-sum(coalesce(r.FWRITEOFFAMOUNT,0)) UnWriteOffAmount,min(w.FCREATEDATE) CreateDate
 from T_AR_RECEIVABLE r join T_SAL_WAYBILL w on w.FID=r.FWAYBILLID left join T_BD_CUSTOMER c on c.FID=r.FCUSTOMERID where 1=1");
            ReceivableConditions(sql, parameters, model, "r.FCUSTOMERID", "w.FSALERID", "w.FCREATEDATE");
            if (!string.IsNullOrWhiteSpace(model.Number)) { sql.Append(" and w.FNUMBER like @Number"); parameters.Add(P("@Number", "%" + model.Number.Trim() + "%")); }
            // having keeps only waybills that still have a balance. For example, a total of 100
            // with 100 written off is left out.
            sql.Append(" group by w.FID,w.FNUMBER,r.FCUSTOMERID,c.FNAME having sum(r.FAMOUNT)>sum(coalesce(r.FWRITEOFFAMOUNT,0)) order by w.FID");
            return Transformation.DataTableToList<WaybillReceivableModel>(SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 运单关联销售渠道
        /// </summary>
        public static bool RelateSalesChannel(UserSession userSession, WayBillModels wayBillModels)
        {
            // The selector picks the channel id for each waybill. The template's {0} marks the
            // per-waybill suffix of the @V and @W parameter names.
            return RelateWayBills(userSession, wayBillModels, w => w.SalesChannelId,
                "update T_SAL_WAYBILL set FSALESCHANNELID=@V{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@W{0};");
        }

        /// <summary>
        /// 撤回对账单：删除未确认的对账单，其应收回到未对账
        /// </summary>
        public static bool WithdrawStatement(WaybillReceivableDetails waybillReceivableDetails, UserSession userSession)
        {
            DataTable dt = SqlHelper.Query("select FSTATUS from T_AR_STATEMENT where FID=@Id", P("@Id", waybillReceivableDetails.StatementId)).Tables[0];
            if (dt.Rows.Count == 0) throw new Exception("对账单不存在");
            // A verified statement cannot be withdrawn, and every other status can be.
            if (dt.Rows[0]["FSTATUS"].ToString() == WriteOffStatus.Verified) throw new Exception("对账单已确认，不能撤回");
            // Links are deleted before the statement, so its receivables become free for a new
            // statement. It returns true when any row was removed.
            return SqlHelper.ExecuteSQL("delete from T_AR_STATEMENTRECEIVABLE where FSTATEMENTID=@Id;delete from T_AR_STATEMENT where FID=@Id;", P("@Id", waybillReceivableDetails.StatementId)) > 0;
        }

        /// <summary>
        /// 客户对账确认（待确认→已确认）或退回待确认（已确认→待确认）
        /// </summary>
        public static bool VerifyStatement(WaybillReceivableModel waybillReceivable, UserSession userSession)
        {
            // Only the two statement states are accepted; any other requested status returns false
            // without a database call.
            if (waybillReceivable.Status != WriteOffStatus.Verified && waybillReceivable.Status != WriteOffStatus.ToBeVerified)
            {
                return false;
            }
            // @From is the opposite of the requested state, so the update happens only from the
            // expected state. For example, asking for Verified changes a statement only if it is
            // currently ToBeVerified, and otherwise it returns false.
            return SqlHelper.ExecuteSQL("update T_AR_STATEMENT set FSTATUS=@Status,FVERIFIERID=@UserId,FVERIFYDATE=now() where FID=@Id and FSTATUS=@From",
                P("@Status", waybillReceivable.Status), P("@UserId", userSession.UserId), P("@Id", waybillReceivable.StatementId),
                P("@From", waybillReceivable.Status == WriteOffStatus.Verified ? WriteOffStatus.ToBeVerified : WriteOffStatus.Verified)) > 0;
        }

        /// <summary>
        /// 根据Id查询对账单及其应收明细、收款账户
        /// </summary>
        public static WaybillReceivableDetails QueryWayBillStatementById(UserSession userSession, string statementId)
        {
            WaybillReceivableDetails details = StatementDetails(IdOf(statementId));
            // The bank account id is read from the statement. A missing statement gives "0" as the
            // id list.
            details.BankAccountList = ReceiptDALHelper.QueryBankAccount(new BankAccountModel { Ids = SqlHelper.Query("select FBANKACCOUNTID from T_AR_STATEMENT where FID=@Id", P("@Id", IdOf(statementId))).Tables[0]
                .Rows.Cast<DataRow>().Select(r => r[0].ToString()).FirstOrDefault() ?? "0" }, userSession);
            return details;
        }

        /// <summary>
        /// 对账单头及其应收明细（运单号、费用类型、币别、金额）
        /// </summary>
        private static WaybillReceivableDetails StatementDetails(long statementId)
        {
            DataTable dt = SqlHelper.Query(@"select s.FID StatementId,s.FNUMBER StatementNumber,s.FCUSTOMERID CustomerId,c.FNAME CustomerName,s.FSTATUS Status,s.FAMOUNT TotalAmount,s.FREMARKS Remarks,s.FCREATEDATE CreateDate
 from T_AR_STATEMENT s left join T_BD_CUSTOMER c on c.FID=s.FCUSTOMERID where s.FID=@Id", P("@Id", statementId)).Tables[0];
            // When the statement is not found, an empty details object is used, so its StatementId
            // stays null and exporters can detect this.
            WaybillReceivableDetails details = Transformation.DataTableToList<WaybillReceivableDetails>(dt).FirstOrDefault() ?? new WaybillReceivableDetails();
            // The receivables are those linked to the statement, ordered by waybill number and
            // then id.
            details.ReceivableList = Transformation.DataTableToList<ReceivableInfoModel>(SqlHelper.Query(ReceivableSql + "where sr.FSTATEMENTID=@Id order by w.FNUMBER,r.FID", P("@Id", statementId)).Tables[0]);
            return details;
        }

        /// <summary>
        /// 导出对账单（Excel）：对账单头和每条应收一行，返回文件路径
        /// </summary>
        public static string ExportAccountStatement_LK(UserSession userSession, WaybillReceivableModel model)
        {
            WaybillReceivableDetails details = StatementForExport(userSession, model);
            string[] titles = { "运单号", "费用类型", "币别", "金额", "已核销金额", "备注" };
            // Each receivable becomes one row, and its values must stay in the same order as
            // titles.
            IEnumerable<object[]> rows = details.ReceivableList.Select(r => new object[] { r.Number, r.ExpenseTypeName, r.CurrencyName, r.Amount, r.WriteOffAmount, r.Remarks });
            return WriteStatement(details, titles, rows);
        }

        /// <summary>
        /// 导出对账单（志通、六象）：每张运单一行（品名、件数、重量、体积、应收合计），返回文件路径
        /// </summary>
        public static string ExportAccountStatement_YS(UserSession userSession, WaybillReceivableModel model)
        {
            WaybillReceivableDetails details = StatementForExport(userSession, model);
            // The receivables are summed per waybill, and the select's column order must match
            // titles, because ItemArray is written positionally.
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER,w.FGOODSNAME,w.FQTY,w.FWEIGHT,w.FVOLUME,sum(r.FAMOUNT) Amount from T_AR_STATEMENTRECEIVABLE sr join T_AR_RECEIVABLE r on r.FID=sr.FRECEIVABLEID
 join T_SAL_WAYBILL w on w.FID=r.FWAYBILLID where sr.FSTATEMENTID=@Id group by w.FID,w.FNUMBER,w.FGOODSNAME,w.FQTY,w.FWEIGHT,w.FVOLUME order by w.FNUMBER", P("@Id", details.StatementId)).Tables[0];
            string[] titles = { "运单号", "品名", "件数", "重量", "体积", "应收合计" };
            return WriteStatement(details, titles, dt.Rows.Cast<DataRow>().Select(r => r.ItemArray));
        }

        /// <summary>
        /// 要导出的对账单：不存在或没有应收时报错
        /// </summary>
        private static WaybillReceivableDetails StatementForExport(UserSession userSession, WaybillReceivableModel model)
        {
            WaybillReceivableDetails details = StatementDetails(model.StatementId ?? 0);
            // This covers both a statement that was not found (null StatementId) and one with no
            // linked receivables.
            if (details.StatementId == null || details.ReceivableList.Count == 0)
            {
                throw new Exception("对账单不存在或没有应收");
            }
            return details;
        }

        /// <summary>
        /// 写对账单 Excel：表头（单号、客户、状态、合计）、标题行和明细行
        /// </summary>
        private static string WriteStatement(WaybillReceivableDetails details, string[] titles, IEnumerable<object[]> rows)
        {
            string localPath;
            // The file name holds the statement number and a timestamp to the millisecond.
            // ExportFile returns the path for the caller and gives the local path to write to.
            string path = ExportFile(string.Format("Statement_{0}_{1:yyyyMMddHHmmssfff}.xlsx", details.StatementNumber, DateTime.Now), out localPath);
            object[][] header = { new object[] { "对账单号", details.StatementNumber }, new object[] { "客户", details.CustomerName },
                new object[] { "状态", details.Status }, new object[] { "合计", details.TotalAmount } };
            // The sheet holds the four header rows, then the column titles, then the detail rows,
            // in that order.
            WriteSheet(localPath, "对账单", header.Concat(new[] { titles.Cast<object>().ToArray() }).Concat(rows));
            return path;
        }

        /// <summary>
        /// 运单应收查询的公共条件：客户、业务员、日期
        /// </summary>
        private static void ReceivableConditions(StringBuilder sql, List<SqlParameter> parameters, WaybillReceivableModel model, string customerColumn, string salerColumn, string dateColumn)
        {
            // The column names are written into the SQL, and the values go in as parameters.
            if (model.CustomerId != null) { sql.AppendFormat(" and {0}=@CustomerId", customerColumn); parameters.Add(P("@CustomerId", model.CustomerId)); }
            if (model.SalerId != null) { sql.AppendFormat(" and {0}=@SalerId", salerColumn); parameters.Add(P("@SalerId", model.SalerId)); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { sql.AppendFormat(" and {0}>=@StartDate", dateColumn); parameters.Add(P("@StartDate", model.StartDate.ToDate())); }
            // The end date is moved one day forward so that "<" still includes every time on the
            // chosen end day.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { sql.AppendFormat(" and {0}<@EndDate", dateColumn); parameters.Add(P("@EndDate", model.EndDate.ToDate().AddDays(1))); }
        }

        /// <summary>
        /// 字符串Id转长整型，非数字为0
        /// </summary>
        private static long IdOf(string id)
        {
            long value;
            // Gives 0 for null, empty or non-numeric text. For example, "12" gives 12 and "x"
            // gives 0.
            return long.TryParse(id, out value) ? value : 0;
        }

        /// <summary>
        /// 按 page/limit 分页查询，count 为总条数
        /// </summary>
        private static List<WaybillReceivableModel> PagedList(StringBuilder sql, List<SqlParameter> parameters, WaybillReceivableModel model, out int count)
        {
            // Paging applies only when page and limit are both positive; otherwise all rows are
            // returned. For example, page 2 with limit 10 gives offset 10.
            if (model.page > 0 && model.limit > 0)
            {
                sql.AppendFormat(" limit {0} offset {1}", model.limit, (model.page - 1) * model.limit);
            }
            DataTable dt = SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0];
            // The total comes from the TotalCount window column of the first row, so an empty page
            // reports 0.
            count = dt.Rows.Count > 0 ? dt.Rows[0]["TotalCount"].ToInt() : 0;
            return Transformation.DataTableToList<WaybillReceivableModel>(dt);
        }
    }
}
