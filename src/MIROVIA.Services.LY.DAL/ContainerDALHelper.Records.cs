/*
 * Data-access routines for containers: attaching waybills or single boxes (volume rows) to a
 * container, rolling box totals up to waybills and containers, editing container fee rows,
 * reporting gross margin, recording tracks, writing Excel exports and notifying a partner system
 * over HTTP. Each method builds SQL text, splices in a comma id list from CommonDALHelper.IdList
 * where a set of ids is involved, and runs it through SqlHelper as one batch, so the statements of
 * a batch share their parameters. T_SAL_CONTAINER_W links containers to whole waybills and
 * T_SAL_CONTAINER_V links them to single boxes; the waiting-box query, pre-loading and volume
 * copying all read these links. The exports share WriteContainerExcel, and both partner pushes
 * share PostPartner and the static partnerClient.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子：通过标记、装柜、体积、费用、毛利、轨迹、报关单、报表、推送合作方
    /// </summary>
    public static partial class ContainerDALHelper
    {
        /// <summary>
        /// One HttpClient is shared by every PostPartner call for the life of the process; the
        /// 30-second timeout bounds each partner request, and a request that exceeds it fails the
        /// calling push before its flag is updated.
        /// </summary>
        private static readonly HttpClient partnerClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        #region 装柜
        /// <summary>
        /// 运单装柜：运单关联到柜子，状态改为已装柜
        /// </summary>
        public static bool RelationContainerWaybill(ContainerModel containerModel, UserSession userSession)
        {
            // The raw WayBillIds string is wrapped in a one-element array for IdList, and the
            // result is spliced into both the check and the insert/update batch below.
            string ids = CommonDALHelper.IdList(new[] { containerModel.WayBillIds });
            // A null Id is sent as 0 for this existence check.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FID=@Id", new SqlParameter("@Id", containerModel.Id ?? 0)).Tables[0].Rows.Count == 0)
            {
                throw new Exception("柜子不存在");
            }
            // Any selected waybill already linked to any container, this one included, stops the
            // whole call before anything is written; the message lists their numbers.
            DataTable loaded = SqlHelper.Query(string.Format("select a.FNUMBER from T_SAL_CONTAINER_W w join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where w.FWAYBILLID in ({0})", ids)).Tables[0];
            if (loaded.Rows.Count > 0)
            {
                throw new Exception("运单已装柜：" + string.Join(",", loaded.Rows.Cast<DataRow>().Select(r => r[0])));
            }
            // Both statements run as one batch over the same id list: the insert links only ids
            // that exist in T_SAL_WAYBILL, and the update marks those waybills as loaded. The
            // result is true when the batch reports any affected rows, and CreaterId, when set, is
            // used as modifier instead of the session user.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) select @Id,FID from T_SAL_WAYBILL where FID in ({0});
                update T_SAL_WAYBILL set FSTATUS='已装柜',FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0});", ids),
                new SqlParameter("@Id", containerModel.Id), new SqlParameter("@UserId", containerModel.CreaterId ?? userSession.UserId)) > 0;
        }

        /// <summary>
        /// 查询待装柜运单的箱（未装入任何柜子）
        /// </summary>
        public static List<V_WayBillModel> QueryWaitShipWayBillVolume(V_WayBillModel model, UserSession userSession)
        {
            // A box qualifies when no container holds it by box and its waybill is not linked to a
            // container as a whole; a waybill linked through T_SAL_CONTAINER_W that also has box
            // rows in T_SAL_CONTAINER_V still shows its remaining boxes. Each result row is one
            // box, with the waybill fields repeated and VolumeIds holding that single box id.
            StringBuilder sql = new StringBuilder(@"select a.FID Id,a.FNUMBER Number,a.FSTATUS Status,a.FGOODSNAME GoodsName,a.FMARKS Marks,v.FID VolumeIds,v.FQTY Qty,v.FWEIGHT Weight,v.FVOLUME Volume
                from T_SAL_WAYBILL a join T_SAL_WAYBILL_V v on v.FWAYBILLID=a.FID
                where not exists(select 1 from T_SAL_CONTAINER_V cv where cv.FVOLUMEID=v.FID)
                and not exists(select 1 from T_SAL_CONTAINER_W w where w.FWAYBILLID=a.FID and not exists(select 1 from T_SAL_CONTAINER_V cv where cv.FWAYBILLID=a.FID))");
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Optional filters are appended only when set; Number matches as a substring.
            if (model.SalerId.HasValue)
            {
                sql.Append(" and a.FSALERID=@SalerId");
                parameters.Add(new SqlParameter("@SalerId", model.SalerId));
            }
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                sql.Append(" and a.FNUMBER like @Number");
                parameters.Add(new SqlParameter("@Number", "%" + model.Number + "%"));
            }
            // Ordering by waybill, then box, keeps each waybill's boxes together for the caller.
            sql.Append(" order by a.FID,v.FID");
            return CommonDALHelper.QueryList<V_WayBillModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 查询所选运单中所选的箱（预装柜）
        /// </summary>
        public static List<V_WayBillModel> QueryWaitLoadingWayBillVolume(List<string> ids, List<string> volumeIds)
        {
            // Both id filters must match, so a box id belonging to a waybill not in ids is
            // dropped; the rows have the same shape as QueryWaitShipWayBillVolume, one per box.
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(string.Format(@"select a.FID Id,a.FNUMBER Number,a.FGOODSNAME GoodsName,a.FMARKS Marks,v.FID VolumeIds,v.FQTY Qty,v.FWEIGHT Weight,v.FVOLUME Volume
                from T_SAL_WAYBILL a join T_SAL_WAYBILL_V v on v.FWAYBILLID=a.FID where a.FID in ({0}) and v.FID in ({1}) order by a.FID,v.FID",
                CommonDALHelper.IdList(ids), CommonDALHelper.IdList(volumeIds))).Tables[0]);
        }

        /// <summary>
        /// 预装柜（按箱）：新建柜子，所选的箱装入柜子，柜子的件数、重量、体积为这些箱的合计
        /// </summary>
        public static bool EstimatedContainerToVolume(ContainerModel containerModel, UserSession userSession)
        {
            // The result is compared with "null" below, which the code treats as no box selected.
            string volumeIds = CommonDALHelper.IdList(new[] { containerModel.VolumeIds });
            if (string.IsNullOrWhiteSpace(containerModel.InsideNO) || volumeIds == "null")
            {
                throw new Exception("请填写柜号并选择运单的箱");
            }
            // Any selected box already in some container rejects the whole request before the new
            // container row is created.
            if (SqlHelper.Query(string.Format("select 1 from T_SAL_CONTAINER_V where FVOLUMEID in ({0})", volumeIds)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("所选的箱已装柜");
            }
            // The batch creates the container with status 预装柜, links each box, links each distinct
            // waybill once, and finally sets the container's quantity, weight and volume to the
            // sums over the chosen boxes. Every later statement reaches the new row through
            // currval of the container sequence, so the statements must stay in this order within
            // one batch. For example, boxes of 3, 2 and 5 pieces give a container FQTY of 10.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO,FLOADINGDATE,FSTATUS,FCREATERID,FCREATEDATE,FCOMPANYID) values(@InsideNO,@LadingNO,@LoadingDate,'预装柜',@UserId,getdate(),@Company);
                insert into T_SAL_CONTAINER_V(FCONTAINERID,FWAYBILLID,FVOLUMEID) select currval('t_sal_container_fid_seq'),FWAYBILLID,FID from T_SAL_WAYBILL_V where FID in ({0});
                insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) select distinct currval('t_sal_container_fid_seq'),FWAYBILLID from T_SAL_WAYBILL_V where FID in ({0});
                update T_SAL_CONTAINER set FQTY=s.Qty,FWEIGHT=s.Weight,FVOLUME=s.Volume from (select sum(FQTY) Qty,sum(FWEIGHT) Weight,sum(FVOLUME) Volume from T_SAL_WAYBILL_V where FID in ({0})) s
                where FID=currval('t_sal_container_fid_seq');", volumeIds),
                new SqlParameter("@InsideNO", containerModel.InsideNO), new SqlParameter("@LadingNO", (object)containerModel.LadingNO ?? DBNull.Value),
                new SqlParameter("@LoadingDate", string.IsNullOrWhiteSpace(containerModel.LoadingDate) ? (object)DBNull.Value : Convert.ToDateTime(containerModel.LoadingDate)),
                new SqlParameter("@UserId", containerModel.CreaterId ?? userSession.UserId), new SqlParameter("@Company", (object)userSession.Company ?? DBNull.Value)) > 0;
        }

        /// <summary>
        /// 复制运单体积信息到确认体积：柜内运单的箱写入确认体积（替换原有），运单的确认体积、重量为其合计
        /// </summary>
        public static bool CopyWayBillVolumeToContainer(UserSession userSession, ContainerModel containerModel)
        {
            // The scope is every waybill in container Id; when WayBillIds is given it is narrowed
            // to those waybills that are also in the container. The same predicate text is reused
            // by all three statements below.
            string where = string.Format("FWAYBILLID in (select FWAYBILLID from T_SAL_CONTAINER_W where FCONTAINERID=@Id{0})",
                string.IsNullOrWhiteSpace(containerModel.WayBillIds) ? "" : " and FWAYBILLID in (" + CommonDALHelper.IdList(new[] { containerModel.WayBillIds }) + ")");
            // Existing confirmed-volume rows of the scoped waybills are deleted before the box
            // rows are copied, so rerunning replaces rather than duplicates them. The update then
            // sets each waybill's confirmed volume and weight to the sum of its boxes; a waybill
            // with no box rows is neither cleared, copied nor updated.
            return SqlHelper.ExecuteSQL(string.Format(@"delete from T_SAL_WAYBILLCONFIRMVOLUME where WayBillId in (select FWAYBILLID from T_SAL_WAYBILL_V where {0});
                insert into T_SAL_WAYBILLCONFIRMVOLUME(WayBillId,Length,Width,Height,Volume,Weight,QTY,Remarks,GoodsName,CreaterId)
                select FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FGOODSNAME,@UserId from T_SAL_WAYBILL_V where {0} order by FID;
                update T_SAL_WAYBILL w set FCONFIRMVOLUME=s.Volume,FCONFIRMWEIGHT=s.Weight from (select FWAYBILLID,sum(FVOLUME) Volume,sum(FWEIGHT) Weight from T_SAL_WAYBILL_V where {0} group by FWAYBILLID) s
                where w.FID=s.FWAYBILLID;", where),
                new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 复制运单体积信息到柜子体积：柜子的件数、重量、体积为柜内运单的合计
        /// </summary>
        public static bool CopyWayBillVolumeToContainerVolume(UserSession userSession, ContainerModel containerModel)
        {
            // Totals come from the header columns of all waybills linked to the container, not
            // from box rows. The s.Total>0 guard leaves an empty container's figures untouched,
            // and the call then returns false.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER set FQTY=s.Qty,FWEIGHT=s.Weight,FVOLUME=s.Volume,FMODIFIERID=@UserId,FMODIFYDATE=getdate()
                from (select sum(a.FQTY) Qty,sum(a.FWEIGHT) Weight,sum(a.FVOLUME) Volume,count(1) Total from T_SAL_CONTAINER_W w join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where w.FCONTAINERID=@Id) s
                where FID=@Id and s.Total>0", new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 修改柜子体积、重量、件数
        /// </summary>
        public static bool ModifyContainerVolume(ContainerModel containerModel, UserSession userSession)
        {
            // A null Volume, Weight or Qty keeps the stored value through isnull, so callers can
            // change one figure alone; ModifierId is written as given, with no fallback to the
            // session user.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER set FVOLUME=isnull(@Volume,FVOLUME),FWEIGHT=isnull(@Weight,FWEIGHT),FQTY=isnull(@Qty,FQTY),FMODIFIERID=@ModifierId,FMODIFYDATE=@ModifyDate where FID=@Id",
                new SqlParameter("@Volume", (object)containerModel.Volume ?? DBNull.Value), new SqlParameter("@Weight", (object)containerModel.Weight ?? DBNull.Value),
                new SqlParameter("@Qty", (object)containerModel.Qty ?? DBNull.Value), new SqlParameter("@ModifierId", containerModel.ModifierId),
                new SqlParameter("@ModifyDate", Convert.ToDateTime(containerModel.ModifyDate)), new SqlParameter("@Id", containerModel.Id ?? 0)) > 0;
        }
        #endregion

        #region 费用
        /// <summary>
        /// 添加柜子费用
        /// </summary>
        public static bool AddContainerExpense(ContainerExpenseModel model)
        {
            // Selecting from T_SAL_CONTAINER means nothing is inserted, and false is returned,
            // when ContainerId matches no container. A missing exchange rate is stored as 1.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FFEETYPEID,FAMOUNT,FEXCHANGERATE,FCURRENCYID,FSERVIECEID,FMODE,FREMARKS)
                select FID,@FeeTypeId,@Amount,isnull(@ExchangeRate,1),@CurrencyId,@ServieceId,@Mode,@Remarks from T_SAL_CONTAINER where FID=@ContainerId", ExpenseParameters(model)) > 0;
        }

        /// <summary>
        /// 修改柜子费用（已付款的不能修改）
        /// </summary>
        public static bool ModifyContainerExpense(ContainerExpenseModel model)
        {
            // Rows with a nonzero FSUPPLIERID are skipped by the where clause, so editing one
            // returns false rather than throwing. A null exchange rate or mode keeps the stored
            // value, while the other fields are overwritten, nulls included.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER_FEE set FFEETYPEID=@FeeTypeId,FAMOUNT=@Amount,FEXCHANGERATE=isnull(@ExchangeRate,FEXCHANGERATE),FCURRENCYID=@CurrencyId,
                FSERVIECEID=@ServieceId,FMODE=isnull(@Mode,FMODE),FREMARKS=@Remarks where FID=@Id and isnull(FSUPPLIERID,0)=0", ExpenseParameters(model)) > 0;
        }

        /// <summary>
        /// 删除柜子费用：已付款的费用不能删除
        /// </summary>
        public static bool DeleteContainerExpense(UserSession userSession, ContainerExpenseModel model)
        {
            // The check runs before the delete and throws for a row with a nonzero FSUPPLIERID; a
            // missing row passes the check and the delete then returns false.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER_FEE where FID=@Id and isnull(FSUPPLIERID,0)>0", new SqlParameter("@Id", model.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("已付款的费用不能删除");
            }
            return SqlHelper.ExecuteSQL("delete from T_SAL_CONTAINER_FEE where FID=@Id", new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 批量修改柜子费用：所选柜子的每项费用（按费用类型）有则改金额，无则添加；已付款的不改
        /// </summary>
        public static bool UpdateContainerCost(UserSession userSession, ContainerCostCollectionModel model)
        {
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            string ids = CommonDALHelper.IdList(new[] { model.ContainerIds });
            int i = 0;
            // Each fee item adds an update and an insert with its own parameter suffix, so item 0
            // uses @A0, @R0, @C0, @T0 and @M0, item 1 uses @A1 and so on; a null collection adds
            // nothing.
            foreach (ContainerExpenseModel cost in model.CostCollection ?? new List<ContainerExpenseModel>())
            {
                // The update skips rows with a nonzero FSUPPLIERID; the insert adds the fee only
                // to containers that have no row of that fee type at all, so a container whose fee
                // of this type has a supplier keeps it unchanged and gets no second row.
                sql.AppendFormat(@"update T_SAL_CONTAINER_FEE set FAMOUNT=@A{0},FEXCHANGERATE=isnull(@R{0},FEXCHANGERATE),FCURRENCYID=isnull(@C{0},FCURRENCYID)
                    where FCONTAINERID in ({1}) and FFEETYPEID=@T{0} and isnull(FSUPPLIERID,0)=0;
                    insert into T_SAL_CONTAINER_FEE(FCONTAINERID,FFEETYPEID,FAMOUNT,FEXCHANGERATE,FCURRENCYID,FMODE)
                    select c.FID,@T{0},@A{0},isnull(@R{0},1),@C{0},isnull(@M{0},'FK') from T_SAL_CONTAINER c where c.FID in ({1})
                    and not exists(select 1 from T_SAL_CONTAINER_FEE f where f.FCONTAINERID=c.FID and f.FFEETYPEID=@T{0});", i, ids);
                // A null amount is written as 0; a null rate becomes 1 on insert and leaves the
                // rate as it is on update, and a null mode is inserted as 'FK'.
                parameters.Add(new SqlParameter("@A" + i, (object)cost.Amount ?? 0m));
                parameters.Add(new SqlParameter("@R" + i, (object)cost.ExchangeRate ?? DBNull.Value));
                parameters.Add(new SqlParameter("@C" + i, (object)cost.CurrencyId ?? DBNull.Value));
                parameters.Add(new SqlParameter("@T" + i, (object)cost.FeeTypeId ?? DBNull.Value));
                // i is incremented only on this last parameter, after all five names of the
                // current item are built.
                parameters.Add(new SqlParameter("@M" + i++, (object)cost.Mode ?? DBNull.Value));
            }
            // The check follows the loop because i counts the items; an empty fee list or no
            // containers throws before any SQL runs.
            if (i == 0 || ids == "null")
            {
                throw new Exception("请选择柜子和费用");
            }
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// Builds the full parameter set used by both the add and modify statements, each of which
        /// uses only the names it contains; a null Id or ContainerId becomes 0 and other nulls
        /// become DBNull.
        /// </summary>
        private static SqlParameter[] ExpenseParameters(ContainerExpenseModel model)
        {
            return new[] { new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@ContainerId", model.ContainerId ?? 0),
                new SqlParameter("@FeeTypeId", (object)model.FeeTypeId ?? DBNull.Value), new SqlParameter("@Amount", (object)model.Amount ?? DBNull.Value),
                new SqlParameter("@ExchangeRate", (object)model.ExchangeRate ?? DBNull.Value), new SqlParameter("@CurrencyId", (object)model.CurrencyId ?? DBNull.Value),
                new SqlParameter("@ServieceId", (object)model.ServieceId ?? DBNull.Value), new SqlParameter("@Mode", (object)model.Mode ?? DBNull.Value),
                new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value) };
        }

        /// <summary>
        /// 柜子毛利明细：每项付款费用一行（折算金额），附柜内运单应收合计；返回总行数
        /// </summary>
        public static List<ContainerGrossModel> QueryContainerGross(ContainerGrossModel model, out int count)
        {
            // Each row is one fee of the container: its amount times the exchange rate (1 when
            // null), rounded to 2 places, so 100 at rate 7.1 gives 710.00. The ACTUALPAYMENT sum
            // over all the container's waybill fees repeats on every fee row of that container.
            // Fees with mode 'SK' are left out, a null mode counting as 'FK', and both figures
            // come back as text.
            StringBuilder sql = new StringBuilder(@"select c.FID ContainerId,c.FINSIDENO INSIDENO,to_char(c.FLOADINGDATE,'YYYY-MM-DD') LOADINGDATE,t.FNAME FEETYPENAME,
                round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)::text AMOUNT,
                isnull((select sum(e.FACTUALPAYMENT) from T_SAL_CONTAINER_W w join T_SAL_WAYBILL_FEE e on e.FWAYBILLID=w.FWAYBILLID where w.FCONTAINERID=c.FID),0)::text ACTUALPAYMENT
                from T_SAL_CONTAINER c join T_SAL_CONTAINER_FEE f on f.FCONTAINERID=c.FID left join T_BD_SUPPORTINFO t on t.FID=f.FFEETYPEID where isnull(f.FMODE,'FK')<>'SK'");
            List<SqlParameter> parameters = new List<SqlParameter>();
            if (!string.IsNullOrWhiteSpace(model.INSIDENO))
            {
                sql.Append(" and c.FINSIDENO like @InsideNO");
                parameters.Add(new SqlParameter("@InsideNO", "%" + model.INSIDENO + "%"));
            }
            if (model.ContainerId.HasValue)
            {
                sql.Append(" and c.FID=@ContainerId");
                parameters.Add(new SqlParameter("@ContainerId", model.ContainerId));
            }
            if (!string.IsNullOrWhiteSpace(model.StartDate))
            {
                sql.Append(" and c.FLOADINGDATE>=@StartDate");
                parameters.Add(new SqlParameter("@StartDate", Convert.ToDateTime(model.StartDate)));
            }
            // The end bound is the day after EndDate with a strict comparison, so any loading time
            // on the end day is included.
            if (!string.IsNullOrWhiteSpace(model.EndDate))
            {
                sql.Append(" and c.FLOADINGDATE<@EndDate");
                parameters.Add(new SqlParameter("@EndDate", Convert.ToDateTime(model.EndDate).AddDays(1)));
            }
            sql.Append(" order by c.FID desc,f.FID");
            List<ContainerGrossModel> list = CommonDALHelper.QueryList<ContainerGrossModel>(sql.ToString(), parameters);
            // count is just the number of rows returned; no paging is applied.
            count = list.Count;
            return list;
        }
        #endregion

        #region 轨迹
        /// <summary>
        /// 柜子批量添加轨迹：每个柜子一条，柜内每票运单一条
        /// </summary>
        public static bool BacthAddContainerTrack(SupportTrackModel model, UserSession userSession)
        {
            // The track's name and English name are read once and copied into every inserted row,
            // so the stored records keep the names as they were at this call.
            string ids = CommonDALHelper.IdList(new[] { model.ContainerIds });
            DataTable track = SqlHelper.Query("select FNAME,FENAME from T_BD_SUPPORTINFO where FID=@Id", new SqlParameter("@Id", model.TrackId ?? 0)).Tables[0];
            // No containers or an unknown TrackId throws before any insert.
            if (ids == "null" || track.Rows.Count == 0)
            {
                throw new Exception("请选择柜子和轨迹");
            }
            // One track row goes to each selected container and one to each waybill linked to
            // those containers; only the waybill rows store the English name. All rows share one
            // date, which is the current time when TrackDate is blank.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_CONTAINER_T(FCONTAINERID,FTRACKID,FTRACKNAME,FLOCATION,FREMARKS,FCREATERID,FCREATEDATE)
                select FID,@TrackId,@Name,@Location,@Remarks,@UserId,@Date from T_SAL_CONTAINER where FID in ({0});
                insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FTRACKNAME,FTRACKENNAME,FLOCATION,FREMARKS,FCREATERID,FCREATEDATE)
                select FWAYBILLID,@TrackId,@Name,@EName,@Location,@Remarks,@UserId,@Date from T_SAL_CONTAINER_W where FCONTAINERID in ({0});", ids),
                new SqlParameter("@TrackId", model.TrackId), new SqlParameter("@Name", track.Rows[0]["FNAME"]), new SqlParameter("@EName", track.Rows[0]["FENAME"]),
                new SqlParameter("@Location", (object)model.Location ?? DBNull.Value), new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value),
                new SqlParameter("@UserId", model.CreaterId ?? userSession.UserId),
                new SqlParameter("@Date", string.IsNullOrWhiteSpace(model.TrackDate) ? DateTime.Now : Convert.ToDateTime(model.TrackDate))) > 0;
        }
        #endregion

        #region 导出
        /// <summary>
        /// 报关单：柜内运单的申报品名、数量、金额（逐行）
        /// </summary>
        public static string CustomsClearanceForm(UserSession userSession, ContainerModel containerModel)
        {
            // One row per declaration line of each waybill in the container; the inner join leaves
            // out waybills without declaration lines.
            return WriteContainerExcel("CustomsClearance", "报关单", @"select a.FNUMBER 运单号,d.GoodsName 品名,d.EName 英文品名,d.HsCode 海关编码,d.Qty 数量,d.UnitPrice 单价,d.Amount 金额
                from T_SAL_CONTAINER_W w join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID join T_SAL_WAYBILLDECLARE d on d.WayBillId=a.FID where w.FCONTAINERID=@Id order by a.FNUMBER,d.Id", containerModel.Id);
        }

        /// <summary>
        /// 报关单（ELROREL、泛亚）：按海关编码、品名汇总
        /// </summary>
        public static string CustomsClearanceForm_WQ(UserSession userSession, ContainerModel containerModel)
        {
            // Declaration lines of all waybills in the container are summed per HS code, name and
            // English name, so two waybills declaring the same goods merge into one row.
            return WriteContainerExcel("CustomsClearance_WQ", "报关单", @"select d.HsCode 海关编码,d.GoodsName 品名,d.EName 英文品名,sum(d.Qty) 数量,sum(d.Amount) 金额
                from T_SAL_CONTAINER_W w join T_SAL_WAYBILLDECLARE d on d.WayBillId=w.FWAYBILLID where w.FCONTAINERID=@Id group by d.HsCode,d.GoodsName,d.EName order by d.HsCode,d.GoodsName", containerModel.Id);
        }

        /// <summary>
        /// 报关单（顺意达）：每票运单一行，件数、毛重、体积与申报金额
        /// </summary>
        public static string CustomsClearanceForm_GALDEVEL(UserSession userSession, ContainerModel containerModel)
        {
            // The declared amount is a per-waybill subquery, so a waybill without declaration
            // lines still appears, with a null amount.
            return WriteContainerExcel("CustomsClearance_GALDEVEL", "报关单", @"select a.FNUMBER 运单号,a.FGOODSNAME 品名,a.FQTY 件数,a.FWEIGHT 毛重,a.FVOLUME 体积,
                (select sum(d.Amount) from T_SAL_WAYBILLDECLARE d where d.WayBillId=a.FID) 申报金额
                from T_SAL_CONTAINER_W w join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where w.FCONTAINERID=@Id order by a.FNUMBER", containerModel.Id);
        }

        /// <summary>
        /// 导出柜子运单数据
        /// </summary>
        public static string ExportWaybillData(UserSession userSession, ContainerModel containerModel)
        {
            // The left join on customer keeps waybills whose customer row is missing, with a null
            // customer name.
            return WriteContainerExcel("ContainerWaybill", "柜子运单", @"select c.FINSIDENO 柜号,a.FNUMBER 运单号,cu.FNAME 客户,a.FMARKS 唛头,a.FGOODSNAME 品名,a.FQTY 件数,a.FWEIGHT 重量,a.FVOLUME 体积
                from T_SAL_CONTAINER c join T_SAL_CONTAINER_W w on w.FCONTAINERID=c.FID join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=a.FCUSTOMERID
                where c.FID=@Id order by a.FNUMBER", containerModel.Id);
        }

        private const string CabinetReportFrom = @" from T_SAL_CONTAINER c where c.FLOADINGDATE>=@StartDate and c.FLOADINGDATE<@EndDate ";

        /// <summary>
        /// Shared per-container subqueries: waybill count, receivable from waybill fees, and cost
        /// from fee rows at their rate (1 when null) excluding mode 'SK'. Each is wrapped in count
        /// or isnull, so an empty container yields 0 and the margin subtraction stays defined.
        /// </summary>
        private const string CabinetFigures = @"(select count(1) from T_SAL_CONTAINER_W w where w.FCONTAINERID=c.FID) 票数,
                (select isnull(sum(e.FACTUALPAYMENT),0) from T_SAL_CONTAINER_W w join T_SAL_WAYBILL_FEE e on e.FWAYBILLID=w.FWAYBILLID where w.FCONTAINERID=c.FID) 应收,
                (select isnull(sum(round(f.FAMOUNT*isnull(f.FEXCHANGERATE,1),2)),0) from T_SAL_CONTAINER_FEE f where f.FCONTAINERID=c.FID and isnull(f.FMODE,'FK')<>'SK') 费用";

        /// <summary>
        /// 导出柜子报表：装柜日期内每个柜子的票数、体积、重量、应收、费用与毛利
        /// </summary>
        public static string ExportCabinetReport(UserSession userSession, ContainerModel containerModel)
        {
            // The inner select is wrapped so the margin can be computed from its column aliases;
            // id is passed as null and the date range comes from containerModel.
            return WriteContainerExcel("CabinetReport", "柜子报表", @"select 柜号,装柜日期,票数,件数,重量,体积,应收,费用,应收-费用 毛利 from (select c.FINSIDENO 柜号,to_char(c.FLOADINGDATE,'YYYY-MM-DD') 装柜日期,
                c.FQTY 件数,c.FWEIGHT 重量,c.FVOLUME 体积," + CabinetFigures + CabinetReportFrom + ") r order by 装柜日期,柜号", null, containerModel);
        }

        /// <summary>
        /// 导出柜子月报表：按装柜月份汇总柜数、票数、应收、费用与毛利
        /// </summary>
        public static string ExportCabinetMonthlyReport(UserSession userSession, ContainerModel containerModel)
        {
            // Containers are grouped by the year-month of their loading date; two containers with
            // receivables 500 and 300 and costs 200 and 100 give one month row with a margin of
            // 500.
            return WriteContainerExcel("CabinetMonthlyReport", "柜子月报表", @"select 月份,count(1) 柜数,sum(票数) 票数,sum(应收) 应收,sum(费用) 费用,sum(应收)-sum(费用) 毛利 from (select to_char(c.FLOADINGDATE,'YYYY-MM') 月份," + CabinetFigures + CabinetReportFrom + ") r group by 月份 order by 月份", null, containerModel);
        }

        /// <summary>
        /// 查询结果写入导出目录的 Excel，返回文件地址；没有数据时报错
        /// </summary>
        private static string WriteContainerExcel(string prefix, string title, string sql, long? id, ContainerModel dates = null)
        {
            // @Id is always added, as 0 when id is null, even for queries that do not use it.
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@Id", id ?? 0) };
            if (dates != null)
            {
                // Blank dates fall back to wide bounds, and a given end date is moved one day
                // forward so the strict comparison still includes the whole end day.
                parameters.Add(new SqlParameter("@StartDate", string.IsNullOrWhiteSpace(dates.StartDate) ? new DateTime(1900, 1, 1) : Convert.ToDateTime(dates.StartDate)));
                parameters.Add(new SqlParameter("@EndDate", string.IsNullOrWhiteSpace(dates.EndDate) ? new DateTime(9999, 1, 1) : Convert.ToDateTime(dates.EndDate).AddDays(1)));
            }
            DataTable dt = SqlHelper.Query(sql, parameters.ToArray()).Tables[0];
            // An empty result throws, so no empty file is written.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的数据");
            }
            // The name joins the prefix, a timestamp to the millisecond and six hex characters of
            // a new Guid, so two exports in the same millisecond still get different names. The
            // configured path is returned, while the file itself is written to the path
            // fileoperate.LocalPath maps it to.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx";
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(url), title, dt, new List<string>());
            return url;
        }
        #endregion

        #region 推送合作方
        /// <summary>
        /// 推送新增柜子（柜号、提单号、装柜日期与柜内运单）到合作方系统（YH:BaseAddress），记下已推送
        /// </summary>
        public static bool AddContainerToYH(ContainerModels containerModels)
        {
            // The container is looked up by inside number; the left joins give one row per linked
            // waybill, or a single row with null waybill fields for an empty container.
            DataTable dt = SqlHelper.Query(@"select c.FID,c.FINSIDENO,c.FLADINGNO,to_char(c.FLOADINGDATE,'YYYY-MM-DD') FLOADINGDATE,a.FNUMBER,a.FQTY,a.FWEIGHT,a.FVOLUME
                from T_SAL_CONTAINER c left join T_SAL_CONTAINER_W w on w.FCONTAINERID=c.FID left join T_SAL_WAYBILL a on a.FID=w.FWAYBILLID where c.FINSIDENO=@InsideNO order by a.FNUMBER",
                new SqlParameter("@InsideNO", containerModels.Container.InsideNO ?? "")).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("柜子不存在");
            }
            // Header fields come from the first row; rows with a null waybill number are filtered
            // out, so an empty container is sent with an empty WayBills list.
            PostPartner("/container/add", new
            {
                InsideNO = dt.Rows[0]["FINSIDENO"], LadingNO = dt.Rows[0]["FLADINGNO"], LoadingDate = dt.Rows[0]["FLOADINGDATE"],
                WayBills = dt.Rows.Cast<DataRow>().Where(r => !(r["FNUMBER"] is DBNull)).Select(r => new { Number = r["FNUMBER"], Qty = r["FQTY"], Weight = r["FWEIGHT"], Volume = r["FVOLUME"] })
            });
            // The flag is set only after PostPartner returns, since PostPartner throws on a
            // rejected call; the update uses the FID from the query rather than the inside number.
            return SqlHelper.ExecuteSQL("update T_SAL_CONTAINER set FISPUSH_YH=1 where FID=@Id", new SqlParameter("@Id", dt.Rows[0]["FID"])) > 0;
        }

        /// <summary>
        /// 推送删除柜子到合作方系统，记下未推送
        /// </summary>
        public static bool DeleteContainerToYH(ContainerModels containerModels)
        {
            // The partner is told first, so a nonzero reply code throws and leaves the local flag
            // unchanged. The container is not looked up locally before the request is sent.
            PostPartner("/container/delete", new { InsideNO = containerModels.Container.InsideNO });
            return SqlHelper.ExecuteSQL("update T_SAL_CONTAINER set FISPUSH_YH=0 where FINSIDENO=@InsideNO", new SqlParameter("@InsideNO", containerModels.Container.InsideNO ?? "")) > 0;
        }

        /// <summary>
        /// Posts the body as UTF-8 JSON to the configured base address plus path, blocking on
        /// .Result, and expects a JSON reply whose code field is 0; any other code throws with the
        /// reply's msg field as the message.
        /// </summary>
        private static void PostPartner(string path, object body)
        {
            // A trailing slash on the base address is trimmed so the path, which starts with '/',
            // does not produce a double slash; a missing setting leaves just the path.
            string url = (ConfigHelper.GetConfigValue("YH:BaseAddress") ?? "").TrimEnd('/') + path;
            using (HttpResponseMessage response = partnerClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result)
            {
                // The reply body is parsed whatever the HTTP status, so a reply that is not JSON
                // makes JObject.Parse throw.
                JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                if (answer.Value<int>("code") != 0)
                {
                    throw new Exception(answer.Value<string>("msg"));
                }
            }
        }
        #endregion
    }
}
