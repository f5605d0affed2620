/*
 * Reads and writes container records and the waybills linked to them through T_SAL_CONTAINER_W.
 * The areas covered are filtered and paged lists, create and edit with an inside-number uniqueness
 * check, detail views, pre-loading waybills into a container, confirmation flags, track rows,
 * receivables, in-stock dwell statistics and Excel exports. The list queries start from the shared
 * select constants. Helpers such as ContainerWhere and DwellWhere append " and ..." clauses and
 * add the matching SqlParameters to the same list in one step, so the SQL text and that list must
 * be built together and passed together. The exports feed a DataTable to WriteContainerExcel,
 * which returns the file address.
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
using MIROVIA.Services.LY.Model.Container;
using MIROVIA.Services.LY.Model.WayBill;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 柜子：柜子资料、预装柜、确认、轨迹、应收运费、在库时效、发票与派送单
    /// </summary>
    public static partial class ContainerDALHelper
    {
        #region 柜子资料
        /// <summary>
        /// Ends in "where 1=1" so that filter helpers can append " and ..." clauses directly.
        /// WayBillCount is a correlated count of link rows in T_SAL_CONTAINER_W.
        /// QueryNewContainerDetail edits this text with Replace on " from T_SAL_CONTAINER c", so
        /// that exact substring must stay unchanged.
        /// </summary>
        private const string NewContainerSelect = @"select c.FID Id,c.FINSIDENO InsideNO,c.FLADINGNO LadingNO,c.FCMHC CMHC,c.FCABINETTYPE CabinetType,t.FNAME CabinetTypeName,c.FEXTERNALNO ExternalNO,
 c.FDESTINATIONPORT DestinationPort,c.FLOADINGDATE LoadingDate,c.FSTARTDATE StartDate,c.FESTIMATEDARRIVALDATE EstimatedArrivalDate,c.FARRIVALDATE ArrivalDate,c.FSTATUS Status,
 c.FFORBIDSTATUS ForbidStatus,c.FISCONFIRM IsConfirm,c.FDELIVER Deliver,c.FREMARKS Remarks,c.FCREATERID CreaterId,c.FCREATEDATE CreateDate,
 (select count(1) from T_SAL_CONTAINER_W w where w.FCONTAINERID=c.FID) WayBillCount
 from T_SAL_CONTAINER c left join T_BD_SUPPORTINFO t on t.FID=c.FCABINETTYPE where 1=1";

        /// <summary>
        /// Ends after the fee join with a trailing space and no where clause, so callers append
        /// either a join or a "where ...". Because the fee table is left joined, a waybill appears
        /// once for each matching fee row and once with null fee columns when it has none.
        /// </summary>
        private const string ContainerWayBillSelect = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,cu.FNAME CustomerName,w.FCOMPANYID CompanyId,w.FSALERID SalerId,w.FSTATUS Status,w.FGOODSNAME GoodsName,
 w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,w.FMARKS Marks,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FCREATEDATE CreateDate,w.FSTORAGEDATE StorageDate,f.FFREIGHT Freight,f.FTOTALAMOUNT TotalAmount
 from T_SAL_WAYBILL w left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID ";

        /// <summary>
        /// A blank string becomes DBNull.Value, so the column is written as SQL NULL. Anything else
        /// goes through ToDate. Only blankness is checked here.
        /// </summary>
        private static object DateOrNull(string date)
        {
            return string.IsNullOrWhiteSpace(date) ? (object)DBNull.Value : date.ToDate();
        }

        /// <summary>
        /// 柜子查询条件：柜号、提单号、状态、派送商、装柜日期
        /// </summary>
        private static string ContainerWhere(ContainerModel model, List<SqlParameter> parameters)
        {
            // Each non-blank filter adds its clause and its parameter together. The parameter
            // names are fixed, so calling this twice into the same list would add the same names
            // twice.
            StringBuilder where = new StringBuilder();
            // Trimmed and wrapped in % on both sides, so "AB" matches any inside number that
            // contains AB.
            if (!string.IsNullOrWhiteSpace(model.InsideNO)) { where.Append(" and c.FINSIDENO like @InsideNO"); parameters.Add(new SqlParameter("@InsideNO", "%" + model.InsideNO.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.LadingNO)) { where.Append(" and c.FLADINGNO like @LadingNO"); parameters.Add(new SqlParameter("@LadingNO", "%" + model.LadingNO.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.Status)) { where.Append(" and c.FSTATUS=@Status"); parameters.Add(new SqlParameter("@Status", model.Status)); }
            // Deliver arrives as a string and is compared as a number via ToLong.
            if (!string.IsNullOrWhiteSpace(model.Deliver)) { where.Append(" and c.FDELIVER=@Deliver"); parameters.Add(new SqlParameter("@Deliver", model.Deliver.ToLong())); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { where.Append(" and c.FLOADINGDATE>=@StartDate"); parameters.Add(new SqlParameter("@StartDate", model.StartDate.ToDate())); }
            // The end date is moved forward one day and compared with a strict less-than, so
            // loading times at any hour of the end day are included.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { where.Append(" and c.FLOADINGDATE<@EndDate"); parameters.Add(new SqlParameter("@EndDate", model.EndDate.ToDate().AddDays(1))); }
            return where.ToString();
        }

        /// <summary>
        /// 查询柜子，分页，count 为总条数
        /// </summary>
        public static List<ContainerModel> QueryContainer(ContainerModel containerModel, ref int count, UserSession userSession)
        {
            // The count runs on the same filtered SQL wrapped in a subquery, before ordering and
            // paging are added. count is therefore the total number of matches, not the page size.
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = NewContainerSelect + ContainerWhere(containerModel, parameters);
            count = SqlHelper.Query("select count(1) from (" + sql + ") a", parameters.ToArray()).Tables[0].Rows[0][0].ToInt();
            sql += " order by c.FID desc";
            // Paging applies only when both page and limit are positive; otherwise every match is
            // returned. For example, page 3 with limit 20 gives "limit 20 offset 40".
            if (containerModel.page > 0 && containerModel.limit > 0)
            {
                sql += string.Format(" limit {0} offset {1}", containerModel.limit, (containerModel.page - 1) * containerModel.limit);
            }
            return Transformation.DataTableToList<ContainerModel>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 查询柜子（新版），全部返回，由调用方分页
        /// </summary>
        public static List<NewContainerModel> QueryNewContainer(ContainerModel containerModel, UserSession userSession)
        {
            // Uses the same filters and ordering as QueryContainer, but with no count and no
            // paging.
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = NewContainerSelect + ContainerWhere(containerModel, parameters) + " order by c.FID desc";
            return Transformation.DataTableToList<NewContainerModel>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 各状态的柜子数
        /// </summary>
        public static object QueryContainerStatus(ContainerModel containerModel, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Only Deliver and InsideNO are copied into the filter model, so status and
            // loading-date filters on the input do not narrow these per-status counts.
            string sql = "select c.FSTATUS Status,count(1) ContainerCount from T_SAL_CONTAINER c where 1=1" + ContainerWhere(new ContainerModel { Deliver = containerModel.Deliver, InsideNO = containerModel.InsideNO }, parameters) + " group by c.FSTATUS order by c.FSTATUS";
            // Returns the raw DataTable with Status and ContainerCount columns, typed as object.
            return SqlHelper.Query(sql, parameters.ToArray()).Tables[0];
        }

        /// <summary>
        /// One parameter set shared by the insert, the full update and the date update; each
        /// statement uses only the names it mentions. A null Id becomes 0, and each date goes
        /// through DateOrNull, so a blank date is stored as NULL.
        /// </summary>
        private static SqlParameter[] NewContainerParameters(NewContainerModel model, UserSession userSession)
        {
            return new[] { new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@InsideNO", model.InsideNO), new SqlParameter("@LadingNO", model.LadingNO), new SqlParameter("@CMHC", model.CMHC),
                new SqlParameter("@CabinetType", model.CabinetType), new SqlParameter("@ExternalNO", model.ExternalNO), new SqlParameter("@DestinationPort", model.DestinationPort),
                new SqlParameter("@LoadingDate", DateOrNull(model.LoadingDate)), new SqlParameter("@StartDate", DateOrNull(model.StartDate)), new SqlParameter("@EstimatedArrivalDate", DateOrNull(model.EstimatedArrivalDate)),
                new SqlParameter("@ArrivalDate", DateOrNull(model.ArrivalDate)), new SqlParameter("@Deliver", model.Deliver), new SqlParameter("@Remarks", model.Remarks), new SqlParameter("@UserId", userSession.UserId) };
        }

        /// <summary>
        /// 新增柜子；柜号不能重复
        /// </summary>
        public static bool AddNewContainer(NewContainerModel containerModel, UserSession userSession)
        {
            // The inside number is required on create, and is also the key used for the duplicate
            // check below.
            if (string.IsNullOrWhiteSpace(containerModel.InsideNO))
            {
                throw new Exception("柜号不能为空");
            }
            // Rejects the create if any container, including a forbidden one, already has this
            // exact inside number.
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FINSIDENO=@InsideNO", new SqlParameter("@InsideNO", containerModel.InsideNO)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜号" + containerModel.InsideNO + "已存在");
            }
            // New containers start with status '未装柜'. The creation time comes from the database
            // getdate(), not from the caller.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_CONTAINER(FINSIDENO,FLADINGNO,FCMHC,FCABINETTYPE,FEXTERNALNO,FDESTINATIONPORT,FLOADINGDATE,FSTARTDATE,FESTIMATEDARRIVALDATE,FARRIVALDATE,FDELIVER,FREMARKS,FSTATUS,FCREATERID,FCREATEDATE)
 values(@InsideNO,@LadingNO,@CMHC,@CabinetType,@ExternalNO,@DestinationPort,@LoadingDate,@StartDate,@EstimatedArrivalDate,@ArrivalDate,@Deliver,@Remarks,'未装柜',@UserId,getdate())", NewContainerParameters(containerModel, userSession)) > 0;
        }

        /// <summary>
        /// 修改柜子资料；柜号不能与其他柜子重复
        /// </summary>
        public static bool ModifyNewContainer(NewContainerModel containerModel, UserSession userSession)
        {
            // Excludes the container's own row with FID<>@Id, so saving without changing the
            // inside number passes. A null inside number is checked as "".
            if (SqlHelper.Query("select 1 from T_SAL_CONTAINER where FINSIDENO=@InsideNO and FID<>@Id", new SqlParameter("@InsideNO", containerModel.InsideNO ?? ""), new SqlParameter("@Id", containerModel.Id ?? 0)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("柜号" + containerModel.InsideNO + "已存在");
            }
            // Dates, status, confirm and forbid flags are not touched here. Dates are changed only
            // through ModifyContainerDate.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER set FINSIDENO=@InsideNO,FLADINGNO=@LadingNO,FCMHC=@CMHC,FCABINETTYPE=@CabinetType,FEXTERNALNO=@ExternalNO,FDESTINATIONPORT=@DestinationPort,
 FDELIVER=@Deliver,FREMARKS=@Remarks,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id", NewContainerParameters(containerModel, userSession)) > 0;
        }

        /// <summary>
        /// 修改柜子的装柜、开船、预计到港、到港日期
        /// </summary>
        public static bool ModifyContainerDate(NewContainerModel containerModel, UserSession userSession)
        {
            // All four dates are written every time, so a date left blank in the model clears the
            // stored value to NULL.
            return SqlHelper.ExecuteSQL(@"update T_SAL_CONTAINER set FLOADINGDATE=@LoadingDate,FSTARTDATE=@StartDate,FESTIMATEDARRIVALDATE=@EstimatedArrivalDate,FARRIVALDATE=@ArrivalDate,
 FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id", NewContainerParameters(containerModel, userSession)) > 0;
        }

        /// <summary>
        /// Appends a join (hence the trailing space in ContainerWayBillSelect) and returns the
        /// container's waybills ordered by number.
        /// </summary>
        private static List<V_WayBillModel> ContainerWayBills(long containerId)
        {
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(ContainerWayBillSelect + "join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=w.FID where cw.FCONTAINERID=@Id order by w.FNUMBER",
                new SqlParameter("@Id", containerId)).Tables[0]);
        }

        /// <summary>
        /// 柜子详情（新版）及柜内运单
        /// </summary>
        public static V_NewContainerModel QueryNewContainerDetail(string id)
        {
            // Replace adds a CreaterName column and a staff join into the shared select before the
            // id filter. When no container has that id, FirstOrDefault gives null and no waybills
            // are loaded.
            V_NewContainerModel model = Transformation.DataTableToList<V_NewContainerModel>(SqlHelper.Query(NewContainerSelect.Replace(" from T_SAL_CONTAINER c", ",s.FNAME CreaterName from T_SAL_CONTAINER c left join T_BD_STAFF s on s.FID=c.FCREATERID")
                + " and c.FID=@Id", new SqlParameter("@Id", id.ToLong())).Tables[0]).FirstOrDefault();
            if (model != null)
            {
                // Id is nullable in the model but is filled from FID, which the row just matched.
                model.WayBillCollection = ContainerWayBills(model.Id.Value);
            }
            return model;
        }

        /// <summary>
        /// 柜子详情及柜内运单（按Id或柜号）
        /// </summary>
        public static V_ContainerModel QueryContainerDetail(string id, string insideNO)
        {
            // Matches on id or inside number. When the two point to different containers, there is
            // no order by, so which row FirstOrDefault takes depends on the database.
            V_ContainerModel model = Transformation.DataTableToList<V_ContainerModel>(SqlHelper.Query(NewContainerSelect + " and (c.FID=@Id or c.FINSIDENO=@InsideNO)",
                new SqlParameter("@Id", id.ToLong()), new SqlParameter("@InsideNO", insideNO ?? "")).Tables[0]).FirstOrDefault();
            if (model != null)
            {
                model.WayBillCollection = ContainerWayBills(model.Id.Value);
            }
            return model;
        }

        /// <summary>
        /// 禁用/反禁用柜子
        /// </summary>
        public static bool ForbiddenContainer(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // Delegates the forbid and unforbid toggle to the shared helper, naming this table and
            // its key column.
            return CommonDALHelper.Forbidden("T_SAL_CONTAINER", "FID", userSession, forbiddenModel);
        }

        /// <summary>
        /// 批量修改柜型
        /// </summary>
        public static bool BatchModifyCabinetType(UserSession userSession, BatchCabinetType batchCabinetType)
        {
            // The single Ids string is wrapped in an array and turned by CommonDALHelper.IdList
            // into the text of the in list. Only the cabinet type and modifier fields change.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FCABINETTYPE=@CabinetType,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0})", CommonDALHelper.IdList(new[] { batchCabinetType.Ids })),
                new SqlParameter("@CabinetType", batchCabinetType.CabinetType), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 预装柜
        /// <summary>
        /// 待装柜运单：已入库且未装入任何柜子
        /// </summary>
        public static List<V_WayBillModel> QueryWaitShipWayBill(V_WayBillModel model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // A waybill qualifies only when its status is '已入库' and it has no link row in any
            // container.
            StringBuilder sql = new StringBuilder(ContainerWayBillSelect + "where w.FSTATUS='已入库' and not exists(select 1 from T_SAL_CONTAINER_W cw where cw.FWAYBILLID=w.FID)");
            // SalerId is tested for null, while the other filters are skipped when blank.
            if (model.SalerId != null) { sql.Append(" and w.FSALERID=@SalerId"); parameters.Add(new SqlParameter("@SalerId", model.SalerId)); }
            if (!string.IsNullOrWhiteSpace(model.CustomerId)) { sql.Append(" and w.FCUSTOMERID=@CustomerId"); parameters.Add(new SqlParameter("@CustomerId", model.CustomerId.ToLong())); }
            if (!string.IsNullOrWhiteSpace(model.Number)) { sql.Append(" and w.FNUMBER like @Number"); parameters.Add(new SqlParameter("@Number", "%" + model.Number.Trim() + "%")); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { sql.Append(" and w.FSTORAGEDATE>=@StartDate"); parameters.Add(new SqlParameter("@StartDate", model.StartDate.ToDate())); }
            // Same inclusive end-day rule as ContainerWhere, applied here to the storage date.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { sql.Append(" and w.FSTORAGEDATE<@EndDate"); parameters.Add(new SqlParameter("@EndDate", model.EndDate.ToDate().AddDays(1))); }
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(sql.Append(" order by w.FID").ToString(), parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 按运单Id查询预装柜的运单
        /// </summary>
        public static List<V_WayBillModel> QueryWaitLoadingWayBill(List<string> listWayBillIds)
        {
            // Takes the ids as they come, with no status or container filter, so waybills already
            // in a container are returned too.
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(ContainerWayBillSelect + string.Format("where w.FID in ({0}) order by w.FID", CommonDALHelper.IdList(listWayBillIds))).Tables[0]);
        }

        /// <summary>
        /// 预装柜：把运单装入柜子（已在其他柜子的运单不能再装），柜子状态改为预装柜
        /// </summary>
        public static bool EstimatedContainer(ContainerModel containerModel, UserSession userSession)
        {
            // A null WayBillCollection is treated as empty. Ids are read from each item's Id.
            string ids = CommonDALHelper.IdList((containerModel.WayBillCollection ?? new List<ContainerWaybillModel>()).Select(w => "" + w.Id));
            // Before anything is written, any requested waybill that is already linked to a
            // different container stops the whole call. The error lists those waybill numbers.
            DataTable loaded = SqlHelper.Query(string.Format("select w.FNUMBER from T_SAL_CONTAINER_W cw join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID where cw.FWAYBILLID in ({0}) and cw.FCONTAINERID<>@Id", ids),
                new SqlParameter("@Id", containerModel.Id ?? 0)).Tables[0];
            if (loaded.Rows.Count > 0)
            {
                throw new Exception("运单" + string.Join(",", loaded.Rows.Cast<DataRow>().Select(r => r[0])) + "已装入其他柜子");
            }
            // The insert skips waybills that already have any link row, so sending the same
            // waybills again for the same container adds nothing. The status becomes '预装柜' only if
            // the container then has at least one link. Both statements run in one ExecuteSQL
            // call, and the modifier is taken from containerModel.CreaterId.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_CONTAINER_W(FCONTAINERID,FWAYBILLID) select c.FID,w.FID from T_SAL_CONTAINER c join T_SAL_WAYBILL w on w.FID in ({0})
 where c.FID=@Id and not exists(select 1 from T_SAL_CONTAINER_W cw where cw.FWAYBILLID=w.FID);
 update T_SAL_CONTAINER set FSTATUS='预装柜',FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id and exists(select 1 from T_SAL_CONTAINER_W where FCONTAINERID=@Id);", ids),
                new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@UserId", containerModel.CreaterId)) > 0;
        }
        #endregion

        #region 确认柜子
        /// <summary>
        /// 批量确认柜子（未禁用的）
        /// </summary>
        public static bool BatchConfirmContainer(UserSession userSession, ContainerModel cm)
        {
            // Ids and the single Id are merged into one in list. Forbidden containers
            // (FFORBIDSTATUS other than 0) are left unconfirmed; already confirmed ones are simply
            // updated again.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FISCONFIRM=1,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0}) and FFORBIDSTATUS=0", CommonDALHelper.IdList(new[] { cm.Ids, "" + cm.Id })),
                new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 回退柜子确认状态（已确认的）
        /// </summary>
        public static bool BackConfirmContainer(UserSession userSession, ContainerModel cm)
        {
            // Only containers with FISCONFIRM=1 are reset, so the result is false when none of the
            // listed containers was confirmed.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_CONTAINER set FISCONFIRM=0,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0}) and FISCONFIRM=1", CommonDALHelper.IdList(new[] { cm.Ids, "" + cm.Id })),
                new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 柜子轨迹
        /// <summary>
        /// 按柜号给柜内每票运单添加轨迹（轨迹节点取自 T_BD_SUPPORTINFO）
        /// </summary>
        public static bool BatchAddContainerTrackByInsideNO(UserSession userSession, InsideNOCollectionModel insideNOCollectionModel)
        {
            // Inserts one track row for each waybill linked to each container whose inside number
            // is in @InsideNOs. The name and English name are copied from the T_BD_SUPPORTINFO row
            // @TrackId. An unknown TrackId yields no rows and a false result. Existing rows are
            // not checked, so running it twice adds the rows twice.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATERID,FCREATEDATE,FTRACKNAME,FTRACKENNAME,FREMARKS)
 select cw.FWAYBILLID,s.FID,@UserId,getdate(),s.FNAME,s.FENAME,@Remarks from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_BD_SUPPORTINFO s on s.FID=@TrackId
 where c.FINSIDENO=any(@InsideNOs)", new SqlParameter("@UserId", userSession.UserId), new SqlParameter("@Remarks", insideNOCollectionModel.Remarks ?? ""),
                new SqlParameter("@TrackId", insideNOCollectionModel.TrackId ?? 0), new SqlParameter("@InsideNOs", (insideNOCollectionModel.InsideNOCollection ?? new List<string>()).ToArray())) > 0;
        }

        /// <summary>
        /// 按柜号删除柜内运单的该轨迹
        /// </summary>
        public static bool BatchDelContainerTrackByInsideNO(UserSession userSession, InsideNOCollectionModel insideNOCollectionModel)
        {
            // Removes only rows of this one track id, and only for waybills linked to the named
            // containers. Other tracks on those waybills stay.
            return SqlHelper.ExecuteSQL(@"delete from T_SAL_WAYBILL_T where FTRACKID=@TrackId and FWAYBILLID in
 (select cw.FWAYBILLID from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID where c.FINSIDENO=any(@InsideNOs))",
                new SqlParameter("@TrackId", insideNOCollectionModel.TrackId ?? 0), new SqlParameter("@InsideNOs", (insideNOCollectionModel.InsideNOCollection ?? new List<string>()).ToArray())) > 0;
        }
        #endregion

        #region 应收与运费
        /// <summary>
        /// 运单运费（全部返回，由调用方分页）
        /// </summary>
        public static List<WaybillReceivableModel> QueryWayBillFreight(UserSession userSession, WaybillReceivableModel waybillReceivable)
        {
            // The filter fields are copied into a fresh model, so no paging values reach
            // WayBillDALHelper and the total it reports is discarded.
            int count;
            return WayBillDALHelper.QueryWayBillFreight(userSession, new WaybillReceivableModel { CustomerId = waybillReceivable.CustomerId, SalerId = waybillReceivable.SalerId,
                StartDate = waybillReceivable.StartDate, EndDate = waybillReceivable.EndDate, Number = waybillReceivable.Number }, out count);
        }

        /// <summary>
        /// 客户已审核未对账的运单票数及金额
        /// </summary>
        public static List<CustomerFeightCount> QueryCustoemrFreightCount(UserSession userSession, CustomerModel customerModel)
        {
            // Reshapes the waybill-side result into CustomerFeightCount, carrying the four fields
            // over unchanged.
            return WayBillDALHelper.QueryCustoemrFreightCount(userSession, customerModel)
                .Select(r => new CustomerFeightCount { CustomerId = r.CustomerId, CustomerName = r.CustomerName, WayBillCount = r.WayBillCount, TotalAmount = r.TotalAmount }).ToList();
        }

        /// <summary>
        /// 柜子的应收单：柜子本身的及柜内运单的
        /// </summary>
        public static List<ReceivableInfoModel> QueryContainerReceivableById(UserSession userSession, string id)
        {
            // Includes receivables attached directly to the container and those on any waybill
            // linked to it; left joins keep container-level rows whose waybill is null. Null
            // amounts and write-offs become 0. Number and WayBillNumber carry the same value.
            return Transformation.DataTableToList<ReceivableInfoModel>(SqlHelper.Query(@"select r.FID Id,r.FWAYBILLID WayBillId,w.FNUMBER Number,w.FNUMBER WayBillNumber,r.FCONTAINERID ContainerId,
 r.FCUSTOMERID CustomerId,c.FNAME CustomerName,r.FCURRENCYID CurrencyId,r.FEXPENSETYPEID ExpenseTypeId,e.FNAME ExpenseTypeName,isnull(r.FAMOUNT,0) Amount,isnull(r.FWRITEOFFAMOUNT,0) WriteOffAmount,r.FREMARKS Remarks,r.FAUDITSTATUS AuditStatus
 from T_AR_RECEIVABLE r left join T_SAL_WAYBILL w on w.FID=r.FWAYBILLID left join T_BD_CUSTOMER c on c.FID=r.FCUSTOMERID left join T_BD_SUPPORTINFO e on e.FID=r.FEXPENSETYPEID
 where r.FCONTAINERID=@Id or r.FWAYBILLID in (select FWAYBILLID from T_SAL_CONTAINER_W where FCONTAINERID=@Id) order by w.FNUMBER,r.FID", new SqlParameter("@Id", id.ToLong())).Tables[0]);
        }

        /// <summary>
        /// 批量保存柜内运单应收的运费及备注
        /// </summary>
        public static HttpResponseModel BatchModifyReceivableInfo(BatchReceivables batchReceivables, UserSession userSession)
        {
            // Delegates unchanged to the waybill helper.
            return WayBillDALHelper.BatchModifyReceivableInfo(batchReceivables, userSession);
        }
        #endregion

        #region 在库时效
        /// <summary>
        /// Days is the loading date minus the storage date, counted in whole calendar days after
        /// the ::date casts. For example, storage on the 3rd and loading on the 10th gives Days 7,
        /// and with a limit of 5 IsOverdue is 1. A customer with no T_SAL_TIMESTATISTICS row has a
        /// NULL LimitDays, so the comparison is not true and IsOverdue is 0. Rows lacking either
        /// date are excluded.
        /// </summary>
        private const string DwellSelect = @"select w.FCUSTOMERID CustomerId,cu.FNAME CustomerName,w.FNUMBER Number,c.FINSIDENO InsideNO,w.FSTORAGEDATE StorageDate,c.FLOADINGDATE LoadingDate,
 (c.FLOADINGDATE::date-w.FSTORAGEDATE::date) Days,t.Days LimitDays,case when c.FLOADINGDATE::date-w.FSTORAGEDATE::date>t.Days then 1 else 0 end IsOverdue
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID
 left join T_SAL_TIMESTATISTICS t on t.CustomerId=w.FCUSTOMERID where w.FSTORAGEDATE is not null and c.FLOADINGDATE is not null";

        /// <summary>
        /// Unlike ContainerWhere, the inside number here must match exactly after trimming. The
        /// date range filters on the loading date, with the end day included.
        /// </summary>
        private static string DwellWhere(TimeStatisticsModel model, List<SqlParameter> parameters)
        {
            StringBuilder where = new StringBuilder();
            if (model.CustomerId != null) { where.Append(" and w.FCUSTOMERID=@CustomerId"); parameters.Add(new SqlParameter("@CustomerId", model.CustomerId)); }
            if (!string.IsNullOrWhiteSpace(model.InsideNO)) { where.Append(" and c.FINSIDENO=@InsideNO"); parameters.Add(new SqlParameter("@InsideNO", model.InsideNO.Trim())); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { where.Append(" and c.FLOADINGDATE>=@StartDate"); parameters.Add(new SqlParameter("@StartDate", model.StartDate.ToDate())); }
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { where.Append(" and c.FLOADINGDATE<@EndDate"); parameters.Add(new SqlParameter("@EndDate", model.EndDate.ToDate().AddDays(1))); }
            return where.ToString();
        }

        /// <summary>
        /// Counts the full filtered SQL first, then pages in the same way as QueryContainer: only
        /// when page and limit are both positive.
        /// </summary>
        private static List<TimeStatisticsModel> PagedDwell(string sql, List<SqlParameter> parameters, TimeStatisticsModel model, ref int count)
        {
            count = SqlHelper.Query("select count(1) from (" + sql + ") a", parameters.ToArray()).Tables[0].Rows[0][0].ToInt();
            if (model.page > 0 && model.limit > 0)
            {
                sql += string.Format(" limit {0} offset {1}", model.limit, (model.page - 1) * model.limit);
            }
            return Transformation.DataTableToList<TimeStatisticsModel>(SqlHelper.Query(sql, parameters.ToArray()).Tables[0]);
        }

        /// <summary>
        /// 运单在库时效：入库到装柜的天数，超出客户在库时效的标记超时
        /// </summary>
        public static List<TimeStatisticsModel> TimeStatistics(TimeStatisticsModel timeModel, UserSession userSession, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Detail rows, newest loading date first, then by waybill number.
            return PagedDwell(DwellSelect + DwellWhere(timeModel, parameters) + " order by c.FLOADINGDATE desc,w.FNUMBER", parameters, timeModel, ref count);
        }

        /// <summary>
        /// 按客户汇总在库时效：票数、平均及最长在库天数、超时票数
        /// </summary>
        public static List<TimeStatisticsModel> TimeStatisticsTable(TimeStatisticsModel timeModel, UserSession userSession, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Groups the detail rows per customer. Days becomes the average rounded to 2 places,
            // and IsOverdue becomes the number of overdue waybills. Since the count from
            // PagedDwell runs on this grouped SQL, count is the number of customers, not waybills.
            string sql = string.Format(@"select a.CustomerId,a.CustomerName,count(1) WayBillCount,round(avg(a.Days),2) Days,max(a.Days) MaxDays,max(a.LimitDays) LimitDays,sum(a.IsOverdue) IsOverdue,max(t.Remarks) Remarks
 from ({0}) a left join T_SAL_TIMESTATISTICS t on t.CustomerId=a.CustomerId group by a.CustomerId,a.CustomerName order by a.CustomerId", DwellSelect + DwellWhere(timeModel, parameters));
            return PagedDwell(sql, parameters, timeModel, ref count);
        }

        /// <summary>
        /// 保存客户在库时效（天）
        /// </summary>
        public static bool ModifyTimeStatistics(TimeStatisticsModel timeModel, UserSession userSession)
        {
            // Both the customer and the limit in days are required, because the upsert keys on
            // CustomerId.
            if (timeModel.CustomerId == null || timeModel.LimitDays == null)
            {
                throw new Exception("客户和在库时效不能为空");
            }
            // Inserts a row, or on a conflict on CustomerId overwrites Days, Remarks and the
            // modifier fields. This relies on the database having a unique constraint on
            // CustomerId.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_TIMESTATISTICS(CustomerId,Days,Remarks,ModifierId,ModifyDate) values(@CustomerId,@Days,@Remarks,@UserId,getdate())
 on conflict(CustomerId) do update set Days=excluded.Days,Remarks=excluded.Remarks,ModifierId=excluded.ModifierId,ModifyDate=excluded.ModifyDate",
                new SqlParameter("@CustomerId", timeModel.CustomerId), new SqlParameter("@Days", timeModel.LimitDays), new SqlParameter("@Remarks", timeModel.Remarks ?? ""), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 发票、运费清单与派送单
        /// <summary>
        /// 写 Excel 到导出目录，返回文件地址；没有数据时报错
        /// </summary>
        private static string WriteContainerExcel(string prefix, string title, DataTable dt)
        {
            // An empty result throws before any file is created, so callers never receive an
            // address for an empty sheet.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的运单");
            }
            // The name is the prefix, a millisecond timestamp and 6 hex characters of a new GUID.
            // The returned address is relative to the configured export path, while
            // fileoperate.LocalPath maps it to the disk path that ExcelHeper writes.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx";
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(url), title, dt, new List<string>());
            return url;
        }

        /// <summary>
        /// 发票：运单的申报品名、数量、单价、金额；折扣价按运单实际申报货值与申报货值之比折算
        /// </summary>
        private static string WriteInvoice(string prefix, string title, string where, bool discount, params SqlParameter[] parameters)
        {
            // With discount, each price is scaled by actual declared value divided by total
            // declared value. A zero total becomes NULL through nullif, so coalesce falls back to
            // 1. For example, 800 / 1000 gives 0.8, turning a unit price of 12.5 into 10.00.
            string rate = discount ? "coalesce(w.FACTUALDECLAREDVALUE/nullif(w.FTOTALDECLAREDVALUE,0),1)" : "1";
            // One row per declaration line. The caller's where text is placed as is, so any
            // parameters it names must be passed in parameters.
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FNUMBER 运单号,d.GoodsName 品名,d.EName 英文品名,d.HsCode 海关编码,d.Qty 数量,round(d.UnitPrice*{0},2) 单价,round(d.Amount*{0},2) 金额
 from T_SAL_WAYBILL w join T_SAL_WAYBILLDECLARE d on d.WayBillId=w.FID where {1} order by w.FNUMBER,d.Id", rate, where), parameters).Tables[0];
            return WriteContainerExcel(prefix, title, dt);
        }

        /// <summary>
        /// Builds the in-list text from the Id of each selected waybill.
        /// </summary>
        private static string WayBillIds(List<V_WayBillModel> wayBillModelList)
        {
            return CommonDALHelper.IdList(wayBillModelList.Select(w => "" + w.Id));
        }

        /// <summary>
        /// 导所选运单的发票
        /// </summary>
        public static string ExportInvoice_Quasadex(UserSession userSession, List<V_WayBillModel> wayBillModelList)
        {
            // Plain invoice for the selected waybills, with no discount rate.
            return WriteInvoice("Invoice", "INVOICE", string.Format("w.FID in ({0})", WayBillIds(wayBillModelList)), false);
        }

        /// <summary>
        /// 导所选运单的发票，discount 为折扣价
        /// </summary>
        public static string ExportInvoice_Pelvolin(UserSession userSession, List<V_WayBillModel> wayBillModelList, bool discount)
        {
            // The discount flag picks both the file prefix and title and the price scaling in
            // WriteInvoice.
            return WriteInvoice(discount ? "DiscountInvoice" : "Invoice", discount ? "INVOICE(DISCOUNT)" : "INVOICE", string.Format("w.FID in ({0})", WayBillIds(wayBillModelList)), discount);
        }

        /// <summary>
        /// 整柜导发票（折扣价）
        /// </summary>
        public static string ExportTotalInvoice_Pelvolin(UserSession userSession, ContainerModel containerModel)
        {
            // Covers every waybill linked to the container matched by id or inside number, always
            // with the discount rate applied.
            return WriteInvoice("TotalInvoice", "INVOICE " + containerModel.InsideNO, "w.FID in (select cw.FWAYBILLID from T_SAL_CONTAINER_W cw join T_SAL_CONTAINER c on c.FID=cw.FCONTAINERID where c.FID=@Id or c.FINSIDENO=@InsideNO)",
                true, new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@InsideNO", containerModel.InsideNO ?? ""));
        }

        /// <summary>
        /// 柜子运费清单：柜内运单的计费量、单价、运费，type 区分清单样式
        /// </summary>
        public static string ExportAccountStatement_LuTe(UserSession userSession, NewContainerModel containerModel, string type)
        {
            // Left joins keep waybills without a customer or fee row, and their fee columns stay
            // empty. The container is matched by id or inside number.
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER 运单号,cu.FNAME 客户,w.FMARKS 唛头,w.FGOODSNAME 品名,w.FQTY 件数,w.FWEIGHT 重量,w.FVOLUME 体积,f.FCHARGEVOLUME 计费量,f.FUNITPRICE 单价,f.FFREIGHT 运费
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID
 where c.FID=@Id or c.FINSIDENO=@InsideNO order by w.FNUMBER", new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@InsideNO", containerModel.InsideNO ?? "")).Tables[0];
            // type only changes the file-name prefix; the columns are the same for every type.
            return WriteContainerExcel("AccountStatement_LuTe_" + type, "运费清单 " + containerModel.InsideNO, dt);
        }

        /// <summary>
        /// 派送单汇总：柜内运单的收件人、地址、件重体
        /// </summary>
        public static string ExportDeliveryNote(UserSession userSession, ContainerModel containerModel)
        {
            // One row per linked waybill, with the receiver, phone and address used for delivery.
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER 运单号,cu.FNAME 客户,w.FMARKS 唛头,w.FConsignees 收件人,w.FTEL 电话,w.FAddress 地址,w.FQTY 件数,w.FWEIGHT 重量,w.FVOLUME 体积
 from T_SAL_CONTAINER c join T_SAL_CONTAINER_W cw on cw.FCONTAINERID=c.FID join T_SAL_WAYBILL w on w.FID=cw.FWAYBILLID left join T_BD_CUSTOMER cu on cu.FID=w.FCUSTOMERID
 where c.FID=@Id or c.FINSIDENO=@InsideNO order by w.FNUMBER", new SqlParameter("@Id", containerModel.Id ?? 0), new SqlParameter("@InsideNO", containerModel.InsideNO ?? "")).Tables[0];
            // Throws through WriteContainerExcel when the container has no linked waybills.
            return WriteContainerExcel("DeliveryNote", "派送单汇总 " + containerModel.InsideNO, dt);
        }
        #endregion
    }
}
