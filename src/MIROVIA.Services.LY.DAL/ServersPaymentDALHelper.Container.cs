/*
 * Handles the payables side: statements built from T_AP_PAYMENT rows, container payment fees in
 * T_SAL_CONTAINER_FEE, sharing those fees by volume over waybills in T_SAL_CONTAINER_DISTRIBUTION,
 * and container maintenance and export. Fee queries leave out rows whose FMODE is 'SK', treating a
 * null mode as 'FK'. ContainerCostSharing sets FAUDITSTATUS to 1 on the fees, which makes
 * ModifyContainerExpense and DeleteContainerExpense refuse them. UnShare, used by cancel and
 * BackConfirmContainer, deletes the shares and resets the flag to 0 unless a fee is written off.
 * SQL text uses PostgreSQL functions such as now(), to_char and currval, and values are bound
 * through P.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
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
    /// 应付对账单、柜子应付与费用分摊、柜子
    /// </summary>
    public static partial class ServersPaymentDALHelper
    {
        #region 应付对账单
        /// <summary>
        /// 查询应付对账单（服务商、状态、单号、日期；业务员只看含其客户运单的），分页
        /// </summary>
        public static List<WaybillPaymentModel> QueryWayBillStatement(UserSession userSession, WaybillPaymentModel model, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // WriteOffAmount sums write-offs over the statement's payments. count(*) over() puts
            // the count of all matching rows on every row before paging, so the total survives
            // Paged cutting out one page.
            StringBuilder sql = new StringBuilder(@"select st.Id StatementId,st.Number StatementNumber,st.ServersId,s.Name ServersName,st.Amount TotalAmount,
 (select sum(p.WriteOffAmount) from T_AP_PAYMENT p where p.StatementId=st.Id) WriteOffAmount,st.Status,st.Remarks,st.CreateDate,count(*) over() TotalCount
 from T_AP_STATEMENT st left join T_AP_SERVERS s on s.Id=st.ServersId where 1=1");
            if (model.ServersId != null) { sql.Append(" and st.ServersId=@ServersId"); parameters.Add(P("@ServersId", model.ServersId)); }
            // A saler sees a statement when at least one of its payments belongs to a waybill of
            // theirs, even if other payments belong to other salers.
            if (model.SalerId != null) { sql.Append(" and exists(select 1 from T_AP_PAYMENT p join T_SAL_WAYBILL w on w.FID=p.WayBillId where p.StatementId=st.Id and w.FSALERID=@SalerId)"); parameters.Add(P("@SalerId", model.SalerId)); }
            if (!string.IsNullOrWhiteSpace(model.Status)) { sql.Append(" and st.Status=@Status"); parameters.Add(P("@Status", model.Status)); }
            // The statement number is trimmed and matched anywhere in Number, since both ends get
            // a % wildcard.
            if (!string.IsNullOrWhiteSpace(model.StatementNumber)) { sql.Append(" and st.Number like @Number"); parameters.Add(P("@Number", "%" + model.StatementNumber.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { sql.Append(" and st.CreateDate>=@StartDate"); parameters.Add(P("@StartDate", model.StartDate.ToDate())); }
            // The end date is inclusive by day: an end date D becomes "< D + 1 day", so everything
            // created during D still matches.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { sql.Append(" and st.CreateDate<@EndDate"); parameters.Add(P("@EndDate", model.EndDate.ToDate().AddDays(1))); }
            return Paged<WaybillPaymentModel>(sql.Append(" order by st.Id desc").ToString(), parameters, model, ref count);
        }

        /// <summary>
        /// 生成应付对账单：所选应付须已审核、未生成对账单、属于同一服务商
        /// </summary>
        public static bool GenerateStatementInfo(BatchPayment batchPayment, UserSession userSession)
        {
            // The selected ids are turned into a list by IdList and written straight into the in
            // clause of both the select and the later update.
            string ids = CommonDALHelper.IdList(batchPayment.PaymentIds);
            // Each payment's amount is converted at its exchange rate and rounded to 2 places
            // first; for example, 100 at rate 7.1234 gives 712.34.
            DataTable dt = SqlHelper.Query(string.Format("select Id,ServersId,AuditStatus,StatementId,round(Amount*ExchangeRate,2) Amount from T_AP_PAYMENT where Id in ({0})", ids)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("请选择应付明细");
            }
            // Every selected payment must have AuditStatus 1 and a StatementId of 0 or less. A
            // single row that fails rejects the whole batch.
            if (dt.Rows.Cast<DataRow>().Any(r => r["AuditStatus"].ToInt() != 1 || Convert.ToInt64(r["StatementId"]) > 0))
            {
                throw new Exception("所选应付须已审核且未生成对账单");
            }
            // Providers are compared as strings, so a null ServersId reads as "" and counts as a
            // provider of its own.
            if (dt.Rows.Cast<DataRow>().Select(r => r["ServersId"].ToString()).Distinct().Count() > 1)
            {
                throw new Exception("所选应付须属于同一服务商");
            }
            // The number is "YF" plus a timestamp down to milliseconds. The update links the
            // payments through currval on the statement table's sequence, so it must run in the
            // same batch, right after the insert, to pick up the new statement's id.
            string sql = string.Format(@"insert into T_AP_STATEMENT(Number,ServersId,Amount,Status,Remarks,CreaterId) values('YF'||to_char(now(),'YYYYMMDDHH24MISSMS'),@ServersId,@Amount,@Status,@Remarks,@UserId);
 update T_AP_PAYMENT set StatementId=currval(pg_get_serial_sequence('T_AP_STATEMENT','id')) where Id in ({0});", ids);
            // The statement amount is the sum of the per-payment rounded amounts, and every new
            // statement starts as ToBeVerified. The method returns true when the batch reports
            // affected rows.
            return SqlHelper.ExecuteSQL(sql, P("@ServersId", dt.Rows[0]["ServersId"]), P("@Amount", dt.Rows.Cast<DataRow>().Sum(r => r["Amount"].ToDecimal())),
                P("@Status", WriteOffStatus.ToBeVerified), P("@Remarks", batchPayment.Remarks), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 对账单确认（已确认）或退回待确认
        /// </summary>
        public static bool VerifyStatement(WaybillPaymentModel waybillPayment, UserSession userSession)
        {
            // Only Verified or ToBeVerified are accepted as targets; any other value returns false
            // without touching the database.
            if (waybillPayment.Status != WriteOffStatus.Verified && waybillPayment.Status != WriteOffStatus.ToBeVerified)
            {
                return false;
            }
            // "Status<>@Status" turns a repeat into a no-op, so zero rows means the statement is
            // missing or already in that status, and the method throws. The id comes from
            // StatementId, else Id, else 0.
            if (SqlHelper.ExecuteSQL("update T_AP_STATEMENT set Status=@Status,VerifierId=@UserId,VerifyDate=now() where Id=@Id and Status<>@Status",
                P("@Status", waybillPayment.Status), P("@UserId", userSession.UserId), P("@Id", waybillPayment.StatementId ?? waybillPayment.Id ?? 0)) == 0)
            {
                throw new Exception("对账单不存在或已是" + waybillPayment.Status);
            }
            return true;
        }

        /// <summary>
        /// 撤回对账单：已确认或已有核销的不能撤回；其应付回到未生成对账单
        /// </summary>
        public static bool WithdrawStatement(WaybillPaymentDetails waybillPaymentDetails, UserSession userSession)
        {
            // A null StatementId becomes 0, which matches no statement and leads to the "does not
            // exist" error.
            long id = waybillPaymentDetails.StatementId ?? 0;
            DataTable dt = SqlHelper.Query("select Status,(select isnull(sum(WriteOffAmount),0) from T_AP_PAYMENT where StatementId=@Id) WriteOff from T_AP_STATEMENT where Id=@Id", P("@Id", id)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("对账单不存在");
            }
            // Withdrawal is refused once the statement is Verified or any of its payments has a
            // nonzero write-off.
            if (dt.Rows[0]["Status"].ToString() == WriteOffStatus.Verified || dt.Rows[0]["WriteOff"].ToDecimal() != 0)
            {
                throw new Exception("对账单已确认或已核销，不能撤回");
            }
            // Payments are unlinked (StatementId 0) before the statement row is deleted. This
            // returns them to the pool that GenerateStatementInfo accepts.
            return SqlHelper.ExecuteSQL("update T_AP_PAYMENT set StatementId=0 where StatementId=@Id; delete from T_AP_STATEMENT where Id=@Id;", P("@Id", id)) > 0;
        }

        /// <summary>
        /// 修改对账单的银行账户
        /// </summary>
        public static bool ModifyStatementAccount(StatementAccount statementAccount, UserSession userSession)
        {
            // The statement is matched by Number rather than Id, and the method returns false when
            // no statement has that number.
            return SqlHelper.ExecuteSQL("update T_AP_STATEMENT set BankAccountId=@BankAccountId where Number=@Number",
                P("@BankAccountId", statementAccount.BankAccountId), P("@Number", statementAccount.StatementNumber)) > 0;
        }

        /// <summary>
        /// 根据对账单Id查询对账单及其应付明细
        /// </summary>
        public static WaybillPaymentDetails QueryWayBillStatementById(UserSession userSession, string statementId)
        {
            // TotalAmount is the amount stored when the statement was generated, not recalculated
            // from the current payments.
            DataTable dt = SqlHelper.Query("select Number,Status,Amount from T_AP_STATEMENT where Id=@Id", P("@Id", IdOf(statementId))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("对账单不存在");
            }
            return new WaybillPaymentDetails
            {
                StatementId = IdOf(statementId), StatementNumber = dt.Rows[0]["Number"].ToString(), Status = dt.Rows[0]["Status"].ToString(), TotalAmount = dt.Rows[0]["Amount"].ToDecimal(),
                PaymentCollection = CommonDALHelper.QueryList<PaymentInfoModel>(PaymentSql + "where p.StatementId=@Id order by p.Id", new List<SqlParameter> { P("@Id", IdOf(statementId)) })
            };
        }
        #endregion

        #region 柜子应付、费用分摊
        /// <summary>
        /// 柜子付款费用（T_SAL_CONTAINER_FEE 中非收款的）
        /// </summary>
        private const string ContainerPaymentSql = @"select f.FID Id,f.FCONTAINERID ContainerId,c.FINSIDENO InsideNO,f.FSERVIECEID ServersId,s.Name ServersName,f.FFEETYPEID ExpenseTypeId,e.FNAME ExpenseTypeName,
 f.FCURRENCYID CurrencyId,cy.FNAME CurrencyName,isnull(f.FEXCHANGERATE,1) ExchangeRate,f.FAMOUNT Amount,f.FRETURNAMOUNT ReturnAmount,f.FWRITEOFFAMOUNT WriteOffAmount,f.FAUDITSTATUS AuditStatus,f.FREMARKS Remarks
 from T_SAL_CONTAINER_FEE f join T_SAL_CONTAINER c on c.FID=f.FCONTAINERID left join T_AP_SERVERS s on s.Id=f.FSERVIECEID left join T_BD_SUPPORTINFO e on e.FID=f.FFEETYPEID
 left join T_BD_CURRENCY cy on cy.FID=f.FCURRENCYID where isnull(f.FMODE,'FK')<>'SK'";

        /// <summary>
        /// 查询柜子的费用分摊状态（已分摊/未分摊）与付款费用合计，分页
        /// </summary>
        public static List<NewContainerModel> QueryCostShareStatusContainer(UserSession userSession, WaybillPaymentModel model, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // TotalAmount per container sums each payment fee converted and rounded to 2 places.
            // ShareStatus is '已分摊' as soon as any distribution row exists. The whole select is
            // wrapped in a subquery so ShareStatus can be filtered by name.
            StringBuilder sql = new StringBuilder(@"select * from (select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,c.FLOADINGDATE LoadingDate,c.FSTATUS Status,
 (select count(*) from T_SAL_CONTAINER_W cw where cw.FCONTAINERID=c.FID) WayBillCount,
 (select sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)) from T_SAL_CONTAINER_FEE f where f.FCONTAINERID=c.FID and isnull(f.FMODE,'FK')<>'SK') TotalAmount,
 case when exists(select 1 from T_SAL_CONTAINER_DISTRIBUTION d where d.ContainerId=c.FID) then '已分摊' else '未分摊' end ShareStatus
 from T_SAL_CONTAINER c where isnull(c.FFORBIDSTATUS,0)=0");
            if (model.ContainerId != null) { sql.Append(" and c.FID=@ContainerId"); parameters.Add(P("@ContainerId", model.ContainerId)); }
            if (!string.IsNullOrWhiteSpace(model.InsideNO)) { sql.Append(" and c.FINSIDENO like @InsideNO"); parameters.Add(P("@InsideNO", "%" + model.InsideNO.Trim() + "%")); }
            if (model.SalerId != null) { sql.Append(" and exists(select 1 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=c.FID and w.FSALERID=@SalerId)"); parameters.Add(P("@SalerId", model.SalerId)); }
            if (model.CustServiceId != null) { sql.Append(" and exists(select 1 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=c.FID and w.FCUSTSERVICEID=@CustServiceId)"); parameters.Add(P("@CustServiceId", model.CustServiceId)); }
            sql.Append(") x where 1=1");
            // model.Status is compared with the ShareStatus text, so only '已分摊' or '未分摊' can
            // match.
            if (!string.IsNullOrWhiteSpace(model.Status)) { sql.Append(" and x.ShareStatus=@ShareStatus"); parameters.Add(P("@ShareStatus", model.Status)); }
            sql.Append(" order by x.Id desc");
            List<NewContainerModel> list = CommonDALHelper.QueryList<NewContainerModel>(sql.ToString(), parameters);
            // count is the number of all matches, and paging happens in memory. For example, page
            // 2 with limit 20 skips 20 rows and takes 20, while page or limit 0 returns the whole
            // list.
            count = list.Count;
            return model.page > 0 && model.limit > 0 ? list.Skip((model.page - 1) * model.limit).Take(model.limit).ToList() : list;
        }

        /// <summary>
        /// 柜子费用分摊：柜子付款费用合计按体积分摊到柜内运单（尾差计入最后一票），并锁定（审核）柜子付款费用
        /// </summary>
        public static WaybillPaymentModel ContainerCostSharing(UserSession userSession, WaybillPaymentModel model)
        {
            // A null ContainerId becomes 0, which matches no container.
            long id = model.ContainerId ?? 0;
            DataTable fee = SqlHelper.Query("select c.FINSIDENO,(select sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)) from T_SAL_CONTAINER_FEE f where f.FCONTAINERID=c.FID and isnull(f.FMODE,'FK')<>'SK') Amount from T_SAL_CONTAINER c where c.FID=@Id",
                P("@Id", id)).Tables[0];
            // Rejects a missing container, and a container whose payment fee total comes to 0.
            if (fee.Rows.Count == 0 || fee.Rows[0]["Amount"].ToDecimal() == 0)
            {
                throw new Exception("柜子不存在或没有付款费用");
            }
            // Waybills are taken in FID order, and the last one in this order absorbs the rounding
            // remainder. Null weight and volume are read as 0.
            DataTable dt = SqlHelper.Query("select w.FID,isnull(w.FWEIGHT,0) FWEIGHT,isnull(w.FVOLUME,0) FVOLUME from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=@Id order by w.FID", P("@Id", id)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("柜内没有运单");
            }
            // total is the container's fee sum, volume is the sum of waybill volumes, and used is
            // the running total of shares already assigned.
            decimal total = fee.Rows[0]["Amount"].ToDecimal(), volume = dt.Rows.Cast<DataRow>().Sum(r => r["FVOLUME"].ToDecimal()), used = 0;
            // Old shares are deleted first, so sharing again replaces the distribution instead of
            // duplicating it.
            StringBuilder sql = new StringBuilder("delete from T_SAL_CONTAINER_DISTRIBUTION where ContainerId=@Id;");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Shares are proportional to volume, rounded to 2 places, and the last waybill
                // takes total minus used, so shares always add up to total. For example, total 100
                // over volumes 1, 1, 1 gives 33.33, 33.33 and 33.34. If all volumes are 0, the
                // split is even by count and gives the same 33.33, 33.33, 33.34.
                decimal share = i == dt.Rows.Count - 1 ? total - used : Math.Round(volume == 0 ? total / dt.Rows.Count : total * dt.Rows[i]["FVOLUME"].ToDecimal() / volume, 2);
                used += share;
                // Invariant culture keeps '.' as the decimal separator in the generated SQL
                // regardless of the server's locale.
                sql.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "insert into T_SAL_CONTAINER_DISTRIBUTION(ContainerId,WayBillId,Weight,Volume,Amount,CreaterId) values(@Id,{0},{1},{2},{3},@UserId);",
                    dt.Rows[i]["FID"], dt.Rows[i]["FWEIGHT"].ToDecimal(), dt.Rows[i]["FVOLUME"].ToDecimal(), share);
            }
            // Locking sets FAUDITSTATUS to 1 on the container's payment fees. The delete, the
            // inserts and this update all go out as one ExecuteSQL call.
            sql.Append("update T_SAL_CONTAINER_FEE set FAUDITSTATUS=1 where FCONTAINERID=@Id and isnull(FMODE,'FK')<>'SK';");
            SqlHelper.ExecuteSQL(sql.ToString(), P("@Id", id), P("@UserId", userSession.UserId));
            // Status uses the same '已分摊' text that QueryCostShareStatusContainer reports.
            return new WaybillPaymentModel { ContainerId = id, InsideNO = fee.Rows[0]["FINSIDENO"].ToString(), TotalAmount = total, Status = "已分摊" };
        }

        /// <summary>
        /// 取消柜子费用分摊：已有核销的不能取消；删除分摊并解锁柜子付款费用
        /// </summary>
        public static WaybillPaymentModel CancelContainerCostSharing(UserSession userSession, WaybillPaymentModel model)
        {
            // UnShare throws on any refusal, so reaching the return means the shares were removed.
            UnShare(model.ContainerId ?? 0);
            return new WaybillPaymentModel { ContainerId = model.ContainerId, Status = "未分摊" };
        }

        private static void UnShare(long id)
        {
            // Any fee of the container with a nonzero write-off blocks cancelling; this check does
            // not filter on FMODE.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER_FEE where FCONTAINERID=@Id and FWRITEOFFAMOUNT<>0", P("@Id", id)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜子付款费用已核销，不能取消");
            }
            // Deletes the shares and unlocks the payment fees in one call, and throws when
            // ExecuteSQL reports no affected rows.
            if (SqlHelper.ExecuteSQL("delete from T_SAL_CONTAINER_DISTRIBUTION where ContainerId=@Id; update T_SAL_CONTAINER_FEE set FAUDITSTATUS=0 where FCONTAINERID=@Id and isnull(FMODE,'FK')<>'SK';", P("@Id", id)) == 0)
            {
                throw new Exception("柜子没有分摊");
            }
        }

        /// <summary>
        /// 查询柜子费用分摊详情：各运单的重量、体积、分摊金额
        /// </summary>
        public static ContainerCostShareInfo QueryContainerCostSharingDetail(UserSession userSession, long? containerId)
        {
            // A null containerId becomes 0 here, which matches no container and throws.
            DataTable c = SqlHelper.Query("select FINSIDENO from T_SAL_CONTAINER where FID=@Id", P("@Id", containerId ?? 0)).Tables[0];
            if (c.Rows.Count == 0)
            {
                throw new Exception("柜子不存在");
            }
            List<WaybillPaymentModel> list = CommonDALHelper.QueryList<WaybillPaymentModel>(@"select d.WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,cu.FNAME CustomerName,d.Weight,d.Volume,d.Amount TotalAmount
 from T_SAL_CONTAINER_DISTRIBUTION d join T_SAL_WAYBILL w on w.FID=d.WayBillId left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID where d.ContainerId=@Id order by d.Id", new List<SqlParameter> { P("@Id", containerId) });
            // Totals are summed from the stored share rows, with null values counted as 0.
            return new ContainerCostShareInfo { ContainerId = containerId, InsideNO = c.Rows[0][0].ToString(), TotalAmount = list.Sum(x => x.TotalAmount ?? 0),
                TotalWeight = list.Sum(x => x.Weight ?? 0), TotalVolume = list.Sum(x => x.Volume ?? 0), WayBillCollection = list };
        }

        /// <summary>
        /// 根据柜子Id查询柜子付款费用
        /// </summary>
        public static List<PaymentInfoModel> QueryContainerPaymentById(UserSession userSession, string containerId)
        {
            // The condition is appended to ContainerPaymentSql's where clause, so 'SK' fees stay
            // excluded.
            return CommonDALHelper.QueryList<PaymentInfoModel>(ContainerPaymentSql + " and f.FCONTAINERID=@Id order by f.FID", new List<SqlParameter> { P("@Id", IdOf(containerId)) });
        }

        /// <summary>
        /// 查询柜子应付：每柜付款费用合计、已核销、未审核时为 0（服务商、客户、业务员、柜号）
        /// </summary>
        public static List<WaybillPaymentModel> QueryContainerWayBillFreight(UserSession userSession, WaybillPaymentModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The inner join gives one row only for containers that have payment fees.
            // UnWriteOffAmount is total minus write-off, and AuditStatus is the minimum over the
            // fees, so it is 0 while any fee is still unaudited.
            StringBuilder sql = new StringBuilder(@"select c.FID ContainerId,c.FINSIDENO InsideNO,sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)) TotalAmount,sum(f.FWRITEOFFAMOUNT) WriteOffAmount,
 sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2))-sum(f.FWRITEOFFAMOUNT) UnWriteOffAmount,min(f.FAUDITSTATUS) AuditStatus,c.FCREATEDATE CreateDate
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_FEE f on f.FCONTAINERID=c.FID and isnull(f.FMODE,'FK')<>'SK' where 1=1");
            // The provider filter applies to fee rows, so the totals then cover only that
            // provider's fees.
            if (model.ServersId != null) { sql.Append(" and f.FSERVIECEID=@ServersId"); parameters.Add(P("@ServersId", model.ServersId)); }
            if (model.ContainerId != null) { sql.Append(" and c.FID=@ContainerId"); parameters.Add(P("@ContainerId", model.ContainerId)); }
            if (!string.IsNullOrWhiteSpace(model.InsideNO)) { sql.Append(" and c.FINSIDENO like @InsideNO"); parameters.Add(P("@InsideNO", "%" + model.InsideNO.Trim() + "%")); }
            if (model.CustomerId != null) { sql.Append(" and exists(select 1 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=c.FID and w.FCUSTOMERID=@CustomerId)"); parameters.Add(P("@CustomerId", model.CustomerId)); }
            if (model.SalerId != null) { sql.Append(" and exists(select 1 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=c.FID and w.FSALERID=@SalerId)"); parameters.Add(P("@SalerId", model.SalerId)); }
            // Results are grouped per container, and there is no paging.
            return CommonDALHelper.QueryList<WaybillPaymentModel>(sql.Append(" group by c.FID,c.FINSIDENO,c.FCREATEDATE order by c.FID desc").ToString(), parameters);
        }

        /// <summary>
        /// 柜子添加付款费用（服务商、费用类型、币别、汇率、金额）
        /// </summary>
        public static bool AddContainerExpense(ContainerExpenseV2Model m)
        {
            // Container, provider and amount are required; expense type, currency and remarks may
            // be null.
            if (m.ContainerId == null || m.ServersId == null || m.Amount == null)
            {
                throw new Exception("请选择柜子、服务商并输入金额");
            }
            // The insert selects from T_SAL_CONTAINER, so an unknown container inserts nothing and
            // the method returns false. The exchange rate defaults to 1 and the mode is 'FK'.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FFEETYPEID,FAMOUNT,FEXCHANGERATE,FCURRENCYID,FSERVIECEID,FMODE,FREMARKS)
                select FID,@ExpenseTypeId,@Amount,@ExchangeRate,@CurrencyId,@ServersId,'FK',@Remarks from T_SAL_CONTAINER where FID=@ContainerId",
                P("@ExpenseTypeId", m.ExpenseTypeId), P("@Amount", m.Amount), P("@ExchangeRate", m.ExchangeRate ?? 1), P("@CurrencyId", m.CurrencyId), P("@ServersId", m.ServersId),
                P("@Remarks", m.Remarks), P("@ContainerId", m.ContainerId)) > 0;
        }

        /// <summary>
        /// 修改柜子付款费用：已审核（已分摊）的不能改
        /// </summary>
        public static bool ModifyContainerExpense(ContainerExpenseV2Model m)
        {
            // Null inputs keep existing values through isnull, except FREMARKS, which is always
            // overwritten, even with null. Only unaudited, non-'SK' fees can be changed, so shared
            // fees give zero rows and the method throws.
            if (SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER_FEE set FFEETYPEID=isnull(@ExpenseTypeId,FFEETYPEID),FAMOUNT=isnull(@Amount,FAMOUNT),FEXCHANGERATE=isnull(@ExchangeRate,FEXCHANGERATE),
                FCURRENCYID=isnull(@CurrencyId,FCURRENCYID),FSERVIECEID=isnull(@ServersId,FSERVIECEID),FREMARKS=@Remarks where FID=@Id and FAUDITSTATUS=0 and isnull(FMODE,'FK')<>'SK'",
                P("@ExpenseTypeId", m.ExpenseTypeId), P("@Amount", m.Amount), P("@ExchangeRate", m.ExchangeRate), P("@CurrencyId", m.CurrencyId), P("@ServersId", m.ServersId),
                P("@Remarks", m.Remarks), P("@Id", m.Id ?? 0)) == 0)
            {
                throw new Exception("费用不存在或已分摊");
            }
            return true;
        }

        /// <summary>
        /// 删除柜子付款费用：已审核（已分摊）的不能删
        /// </summary>
        public static bool DeleteContainerExpense(UserSession userSession, ContainerExpenseV2Model m)
        {
            // The same guard as modify: shared (audited) or 'SK' fees are not deleted, and the
            // method throws instead.
            if (SqlHelper.ExecuteSQL("delete from T_SAL_CONTAINER_FEE where FID=@Id and FAUDITSTATUS=0 and isnull(FMODE,'FK')<>'SK'", P("@Id", m.Id ?? 0)) == 0)
            {
                throw new Exception("费用不存在或已分摊");
            }
            return true;
        }

        /// <summary>
        /// 柜子回退核计：取消费用分摊、解锁付款费用，柜子回到已确认
        /// </summary>
        public static bool BackConfirmContainer(UserSession userSession, ContainerModel cm)
        {
            // UnShare runs first. If it throws, FISCONFIRM is left unchanged, and otherwise the
            // container is set back to 1.
            UnShare(cm.Id ?? 0);
            return SqlHelper.ExecuteSQL("update T_SAL_CONTAINER set FISCONFIRM=1,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id", P("@UserId", userSession.UserId), P("@Id", cm.Id ?? 0)) > 0;
        }
        #endregion

        #region 柜子
        /// <summary>
        /// 查询柜子（柜号、日期、状态、客户、业务员），含票数、件数、重量、体积，分页
        /// </summary>
        public static List<ContainerModel> QueryContainer(ContainerModel model, ref int count, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Subquery x aggregates waybill count, quantity, weight and volume per container. The
            // left join leaves these null for empty containers. LoadingDate is returned as
            // YYYY-MM-DD text.
            StringBuilder sql = new StringBuilder(@"select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,to_char(c.FLOADINGDATE,'YYYY-MM-DD') LoadingDate,c.FSTATUS Status,c.FISCONFIRM IsConfirm,c.FREMARKS Remarks,
 x.WayBillCount,x.Qty,x.Weight,x.Volume,count(*) over() TotalCount
 from T_SAL_CONTAINER c left join (select cw.FCONTAINERID,count(*) WayBillCount,sum(w.FQTY) Qty,sum(w.FWEIGHT) Weight,sum(w.FVOLUME) Volume from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID group by cw.FCONTAINERID) x on x.FCONTAINERID=c.FID
 where isnull(c.FFORBIDSTATUS,0)=0");
            if (model.Id != null) { sql.Append(" and c.FID=@Id"); parameters.Add(P("@Id", model.Id)); }
            if (!string.IsNullOrWhiteSpace(model.InsideNO)) { sql.Append(" and c.FINSIDENO like @InsideNO"); parameters.Add(P("@InsideNO", "%" + model.InsideNO.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.Status)) { sql.Append(" and c.FSTATUS=@Status"); parameters.Add(P("@Status", model.Status)); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { sql.Append(" and c.FLOADINGDATE>=@StartDate"); parameters.Add(P("@StartDate", model.StartDate.ToDate())); }
            // The end date is inclusive by day, the same as in the statement query.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { sql.Append(" and c.FLOADINGDATE<@EndDate"); parameters.Add(P("@EndDate", model.EndDate.ToDate().AddDays(1))); }
            if (model.CustomerId != null) { sql.Append(" and exists(select 1 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=c.FID and w.FCUSTOMERID=@CustomerId)"); parameters.Add(P("@CustomerId", model.CustomerId)); }
            if (model.SalerId != null) { sql.Append(" and exists(select 1 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FCONTAINERID=c.FID and w.FSALERID=@SalerId)"); parameters.Add(P("@SalerId", model.SalerId)); }
            return Paged<ContainerModel>(sql.Append(" order by c.FID desc").ToString(), parameters, model, ref count);
        }

        /// <summary>
        /// 查询柜子详情及柜内运单（可按客户Id过滤）
        /// </summary>
        public static V_ContainerModel QueryContainerDetail(string id, string customerIds, UserSession userSession)
        {
            List<V_ContainerModel> list = CommonDALHelper.QueryList<V_ContainerModel>(@"select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,to_char(c.FLOADINGDATE,'YYYY-MM-DD') LoadingDate,c.FSTATUS Status,
 c.FISCONFIRM IsConfirm,c.FREMARKS Remarks,c.FCOMPANYID CompanyId from T_SAL_CONTAINER c where c.FID=@Id", new List<SqlParameter> { P("@Id", IdOf(id)) });
            if (list.Count == 0)
            {
                throw new Exception("柜子不存在");
            }
            // customerIds goes through IdList; an empty result means no customer filter at all.
            string customers = IdList(customerIds);
            list[0].WayBillCollection = CommonDALHelper.QueryList<V_WayBillModel>(string.Format(@"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID::varchar CustomerId,cu.FNAME CustomerName,w.FSTATUS Status,w.FGOODSNAME GoodsName,
 w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,w.FMARKS Marks,w.FCOMPANYID CompanyId,w.FSALERID SalerId from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID
 left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID where cw.FCONTAINERID=@Id{0} order by w.FID", customers == "" ? "" : " and w.FCUSTOMERID in (" + customers + ")"), new List<SqlParameter> { P("@Id", IdOf(id)) });
            // WayBillCount counts the waybills left after the customer filter, not every waybill
            // in the container.
            list[0].WayBillCount = list[0].WayBillCollection.Count;
            return list[0];
        }

        /// <summary>
        /// 查询整柜详情（整柜扩展信息）
        /// </summary>
        public static ContainerZGExtendModel QueryZGContainerDetail(string id, UserSession userSession)
        {
            // The left join still returns the container when it has no extension row, with null
            // extension fields. An unknown container gives null.
            return CommonDALHelper.QueryList<ContainerZGExtendModel>(@"select e.FID Id,c.FID ContainerId,c.FINSIDENO InsideNO,e.FGOODSQTY GoodsQty,e.FGOODSNAME GoodsName,e.FCONTAINERLOADINGADDRESS ContainerLoadingAddress,
 e.FCONSIGNEEADDRESS ConsigneeAddress from T_SAL_CONTAINER c left join T_SAL_CONTAINER_ZG_EXTEND e on e.FCONTAINERID=c.FID where c.FID=@Id", new List<SqlParameter> { P("@Id", IdOf(id)) }).FirstOrDefault();
        }

        /// <summary>
        /// 新增柜子：柜号不能重复，返回柜子Id
        /// </summary>
        public static int AddContainer(NewContainerModel m)
        {
            // The number check runs before the insert. m.Id is normally null here, so the check
            // compares against every enabled container.
            CheckInsideNO(m);
            // "returning FID" hands back the new id in the same round trip, and Status defaults to
            // '未装柜' when none is given.
            DataTable dt = SqlHelper.Query(@"insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO,FEXTERNALNO,FDESTINATIONPORT,FCABINETTYPE,FLOADINGDATE,FESTIMATEDARRIVALDATE,FSTATUS,FREMARKS,FCREATERID,FCREATEDATE)
                values(@InsideNO,@LadingNO,@ExternalNO,@DestinationPort,@CabinetType,@LoadingDate,@EstimatedArrivalDate,isnull(@Status,'未装柜'),@Remarks,@CreaterId,now()) returning FID", ContainerParameters(m)).Tables[0];
            return dt.Rows[0][0].ToInt();
        }

        /// <summary>
        /// 修改柜子：柜号不能与其它柜子重复
        /// </summary>
        public static bool ModifyContainer(NewContainerModel m, UserSession userSession)
        {
            CheckInsideNO(m);
            // Status keeps its stored value when null, but every other listed column is
            // overwritten, even with null. @UserId is appended to the shared parameter set.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER set FINSIDENO=@InsideNO,FLADINGNO=@LadingNO,FEXTERNALNO=@ExternalNO,FDESTINATIONPORT=@DestinationPort,FCABINETTYPE=@CabinetType,
                FLOADINGDATE=@LoadingDate,FESTIMATEDARRIVALDATE=@EstimatedArrivalDate,FSTATUS=isnull(@Status,FSTATUS),FREMARKS=@Remarks,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id",
                ContainerParameters(m).Concat(new[] { P("@UserId", userSession.UserId) }).ToArray()) > 0;
        }

        private static void CheckInsideNO(NewContainerModel m)
        {
            if (string.IsNullOrWhiteSpace(m.InsideNO))
            {
                throw new Exception("请输入柜号");
            }
            // Compares the trimmed number with enabled containers other than this one, so saving a
            // container under its own number passes.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FINSIDENO=@InsideNO and FID<>@Id and isnull(FFORBIDSTATUS,0)=0", P("@InsideNO", m.InsideNO.Trim()), P("@Id", m.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜号已存在");
            }
        }

        private static SqlParameter[] ContainerParameters(NewContainerModel m)
        {
            // InsideNO is trimmed, relying on CheckInsideNO having rejected empty numbers first.
            // Blank date strings become null instead of being parsed.
            return new[] { P("@Id", m.Id ?? 0), P("@InsideNO", m.InsideNO.Trim()), P("@LadingNO", m.LadingNO), P("@ExternalNO", m.ExternalNO), P("@DestinationPort", m.DestinationPort), P("@CabinetType", m.CabinetType),
                P("@LoadingDate", string.IsNullOrWhiteSpace(m.LoadingDate) ? (object)null : m.LoadingDate.ToDate()), P("@EstimatedArrivalDate", string.IsNullOrWhiteSpace(m.EstimatedArrivalDate) ? (object)null : m.EstimatedArrivalDate.ToDate()),
                P("@Status", m.Status), P("@Remarks", m.Remarks), P("@CreaterId", m.CreaterId) };
        }

        /// <summary>
        /// 导出派送单：柜内运单按唛头、客户排列（唛头、运单号、客户、收件人、电话、地址、件数、重量、体积），写入导出目录，返回文件
        /// </summary>
        public static string ExportSendListToMarks_ZT(UserSession userSession, ContainerModel containerModel)
        {
            // The Chinese column aliases become the sheet headers. Rows are ordered by marks, then
            // customer name, then waybill.
            DataTable dt = SqlHelper.Query(@"select w.FMARKS 唛头,w.FNUMBER 运单号,cu.FNAME 客户,w.FConsignees 收件人,w.FTEL 电话,w.FAddress 地址,w.FQTY 件数,w.FWEIGHT 重量,w.FVOLUME 体积
 from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID where cw.FCONTAINERID=@Id order by w.FMARKS,cu.FNAME,w.FID",
                P("@Id", containerModel.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("柜内没有可导出的运单");
            }
            // The container number is read only to build the sheet title.
            DataTable c = SqlHelper.Query("select FINSIDENO from T_SAL_CONTAINER where FID=@Id", P("@Id", containerModel.Id ?? 0)).Tables[0];
            return WriteExcel("SendList", "派送单 " + c.Rows[0][0], dt);
        }

        /// <summary>
        /// 把表写入导出目录下的 .xlsx，返回其路径
        /// </summary>
        private static string WriteExcel(string prefix, string title, DataTable dt)
        {
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的数据");
            }
            // The file name joins the prefix, a millisecond timestamp and 6 hex characters of a
            // new GUID, so two exports in the same millisecond still get different names. The URL
            // form is returned, and fileoperate.LocalPath maps it to a disk path for writing.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx";
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(url), title, dt, new List<string>());
            return url;
        }
        #endregion
    }
}
