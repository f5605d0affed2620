/*
 * Reads and updates waybill rows through SQL text run by SqlHelper. It serves the list and detail
 * screens, address and status edits, confirmed volumes, expense lines, pushing orders to outside
 * carriers and scanning group-buy orders out of the warehouse. The five waybill searches all go
 * through QueryWayBillRows, which builds one filtered FROM clause and returns a page of rows plus
 * a count over the same clause; the detail methods call back into QueryWayBill by Id. The
 * confirmed-volume edits share SumConfirmVolumeSql, so the waybill totals are rebuilt in the same
 * batch as the line change. Every carrier push shares PushToCarrier for loading, posting and
 * writing back the tracking number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json.Linq;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：查询、详情、确认体积、地址、代理费用、截单、转单推送、拼团拣货与出库
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 查询
        /// <summary>
        /// Shared select list for every waybill search. It refers to the w, c and f aliases, so any
        /// query using it needs the customer and fee joins that QueryWayBillRows always adds.
        /// Callers append extra columns after it, starting with a comma.
        /// </summary>
        private const string WayBillColumns = @"w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
 w.FCREATEDATE CreateDate,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FPostcode Postcode,w.FMARKS Marks,w.FTRACKNO TrackNo,w.FSALERID SalerId,w.FCONFIRMVOLUME ConfirmVolume,
 w.FCONFIRMWEIGHT ConfirmWeight,w.FMODIFYDATE ModifyDate,f.FTOTALAMOUNT TotalAmount,f.FACTUALPAYMENT ActualPayment,f.FFREIGHT Freight,f.FUNITPRICE UnitPrice,f.FCHARGEVOLUME ChargeVolume";

        /// <summary>
        /// 运单查询：按 Id、单号/跟踪号、客户、状态、业务员、客服、创建日期、关键字
        /// </summary>
        public static List<V_WayBillModel> QueryWayBill(UserSession userSession, V_WayBillModel model)
        {
            // Returns every matching row with no paging; userSession plays no part in the query.
            return Transformation.DataTableToList<V_WayBillModel>(QueryWayBillRows(model, "", "", false).Tables[0]);
        }

        /// <summary>
        /// 运单查询（分页在数据库中做），totalCount 为总条数
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillSpeed(UserSession userSession, V_WayBillModel model, out int totalCount)
        {
            // Paging is forced on here, so model.page and model.limit decide the page; a page
            // value below 1 is treated as page 1.
            DataSet ds = QueryWayBillRows(model, "", "", true);
            // The second result table holds the unpaged count over the same filters, so totalCount
            // is the full number of matches, not the page size.
            totalCount = ds.Tables[1].Rows[0][0].ToInt();
            return Transformation.DataTableToList<V_WayBillModel>(ds.Tables[0]);
        }

        /// <summary>
        /// 拼团运单（拼团的主运单）查询
        /// </summary>
        public static List<V_WayBillModel> QueryGroupWayBill(UserSession userSession, V_WayBillModel model)
        {
            // The inner join keeps only waybills that have a group-buying row and adds its group
            // number as an extra column.
            return Transformation.DataTableToList<V_WayBillModel>(QueryWayBillRows(model, ",g.FGROUPNUMBER GroupNumber", " join T_SAL_GROUPBUYING g on g.FWAYBILLID=w.FID", false).Tables[0]);
        }

        /// <summary>
        /// 修改运费用的运单查询：有应收的运单及其运费、单价、计费重，分页
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillUpdateFreight(UserSession userSession, V_WayBillModel model, out int count)
        {
            // The inner join on the fee table's own FID drops waybills without a fee row. Paging
            // applies only when page and limit are both positive; otherwise all rows come back and
            // count equals their number.
            DataSet ds = QueryWayBillRows(model, "", " join T_SAL_WAYBILL_FEE fe on fe.FID=f.FID", model.page > 0 && model.limit > 0);
            count = ds.Tables[1].Rows[0][0].ToInt();
            return Transformation.DataTableToList<V_WayBillModel>(ds.Tables[0]);
        }

        /// <summary>
        /// 代理费用查询：有代理费用明细的运单及明细合计
        /// </summary>
        public static List<V_WayBillModel> QueryAgencyWayBillFee(UserSession userSession, V_WayBillModel model)
        {
            // Expense details are summed per waybill before the join, so each waybill appears once
            // with its total in ExpenseAmount. Waybills with no detail lines are left out.
            return Transformation.DataTableToList<V_WayBillModel>(QueryWayBillRows(model, ",x.ExpenseAmount",
                " join (select WayBillId,sum(Amount) ExpenseAmount from T_SAL_WAYBILLEXPENSEDETAILS group by WayBillId) x on x.WayBillId=w.FID", false).Tables[0]);
        }

        /// <summary>
        /// 运单行（第一张表）与总条数（第二张表）
        /// </summary>
        private static DataSet QueryWayBillRows(V_WayBillModel model, string columns, string join, bool paging)
        {
            // Each filter below appends an AND clause and its parameter together, so the WHERE
            // text and the parameter list stay in step; an empty model matches every waybill
            // through where 1=1.
            List<SqlParameter> ps = new List<SqlParameter>();
            string where = "";
            long customerId;
            if (model.Id > 0) { where += " and w.FID=@Id"; ps.Add(P("@Id", model.Id)); }
            // The trimmed number is matched as a substring of either the waybill number or the
            // tracking number, e.g. 123 finds both A123 and a tracking number 91234.
            if (!string.IsNullOrWhiteSpace(model.Number)) { where += " and (w.FNUMBER like @Number or w.FTRACKNO like @Number)"; ps.Add(P("@Number", "%" + model.Number.Trim() + "%")); }
            // CustomerId arrives as a string; a value that does not parse as a long is ignored
            // rather than used as a filter.
            if (long.TryParse(model.CustomerId, out customerId)) { where += " and w.FCUSTOMERID=@CustomerId"; ps.Add(P("@CustomerId", customerId)); }
            if (!string.IsNullOrWhiteSpace(model.Status)) { where += " and w.FSTATUS=@Status"; ps.Add(P("@Status", model.Status)); }
            if (model.SalerId > 0) { where += " and w.FSALERID=@SalerId"; ps.Add(P("@SalerId", model.SalerId)); }
            if (model.CustServiceId > 0) { where += " and c.FCUSTSERVICEID=@CustServiceId"; ps.Add(P("@CustServiceId", model.CustServiceId)); }
            if (!string.IsNullOrWhiteSpace(model.StartDate)) { where += " and w.FCREATEDATE>=@StartDate::timestamp"; ps.Add(P("@StartDate", model.StartDate)); }
            // Casting to a date and adding one day makes the end day inclusive: every time on the
            // end day falls before midnight of the following day.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) { where += " and w.FCREATEDATE<@EndDate::date+1"; ps.Add(P("@EndDate", model.EndDate)); }
            if (!string.IsNullOrWhiteSpace(model.Keywords)) { where += " and (w.FNUMBER like @Keywords or c.FNAME like @Keywords or w.FConsignees like @Keywords)"; ps.Add(P("@Keywords", "%" + model.Keywords.Trim() + "%")); }
            // The same FROM and WHERE text is reused for the count query, so the count always
            // agrees with the filters applied to the rows.
            string from = " from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID" + join + " where 1=1" + where;
            // Rows come newest id first. With paging, offset is (max(page,1)-1)*limit, e.g. page 3
            // and limit 20 give limit 20 offset 40.
            string sql = "select " + WayBillColumns + columns + from + " order by w.FID desc"
                + (paging ? string.Format(" limit {0} offset {1}", model.limit, (Math.Max(model.page, 1) - 1) * model.limit) : "") + ";select count(1)" + from;
            return SqlHelper.Query(sql, ps.ToArray());
        }

        /// <summary>
        /// 运单详情：运单、应收与货物（箱）明细
        /// </summary>
        public static V_WayBillModel QueryWayBillDetailById(string id, UserSession userSession)
        {
            // An unreadable id or a missing waybill gives null, and then the box lines are not
            // queried.
            V_WayBillModel model = QueryWayBillBaseDetailById(id, userSession);
            if (model != null)
            {
                model.Volumes = QueryWayBillVolumeById(id, userSession);
            }
            return model;
        }

        /// <summary>
        /// 运单详情（含申报明细）
        /// </summary>
        public static V_WayBillModel QueryWayBillDetailById_Dy(string id, UserSession userSession)
        {
            // Builds on the full detail, so a missing waybill returns null before declarations are
            // read. Declaration rows come in Id order with the waybill number joined on.
            V_WayBillModel model = QueryWayBillDetailById(id, userSession);
            if (model != null)
            {
                model.Declares = Transformation.DataTableToList<WayBillDeclareModel>(SqlHelper.Query("select d.*,w.FNUMBER Number from T_SAL_WAYBILLDECLARE d join T_SAL_WAYBILL w on w.FID=d.WayBillId where d.WayBillId=@Id order by d.Id",
                    P("@Id", model.Id)).Tables[0]);
            }
            return model;
        }

        /// <summary>
        /// 运单基本信息；没有该运单返回 null
        /// </summary>
        public static V_WayBillModel QueryWayBillBaseDetailById(string id, UserSession userSession)
        {
            long wayBillId;
            // A non-numeric, zero or negative id returns null without touching the database.
            if (!long.TryParse(id, out wayBillId) || wayBillId <= 0)
            {
                return null;
            }
            // Reuses the search with only Id set, so the detail carries exactly the columns of the
            // list view.
            return QueryWayBill(userSession, new V_WayBillModel { Id = wayBillId }).FirstOrDefault();
        }

        /// <summary>
        /// 运单货物（箱）明细
        /// </summary>
        public static List<WayBillVolumeModel> QueryWayBillVolumeById(string id, UserSession userSession)
        {
            // LongOf turns an unreadable id into 0, so a bad id gives a lookup with 0 rather than
            // an exception.
            return Transformation.DataTableToList<WayBillVolumeModel>(SqlHelper.Query("select * from T_SAL_WAYBILL_V where FWAYBILLID=@Id order by FID", P("@Id", LongOf(id))).Tables[0]);
        }

        /// <summary>
        /// 运单确认体积明细
        /// </summary>
        public static List<WayBillVolumeModel> QueryWayBillConfirmVolumeById(string id, UserSession userSession)
        {
            // Confirmed-volume lines live in their own table keyed by WayBillId, separate from the
            // declared boxes in T_SAL_WAYBILL_V, and come back in Id order.
            return Transformation.DataTableToList<WayBillVolumeModel>(SqlHelper.Query("select * from T_SAL_WAYBILLCONFIRMVOLUME where WayBillId=@Id order by Id", P("@Id", LongOf(id))).Tables[0]);
        }
        #endregion

        #region 修改
        /// <summary>
        /// 修改运单：只改传入的项；运单在读出后已被他人修改（修改时间不同）时不改，返回 false
        /// </summary>
        public static bool ModifyWayBill(WayBillModel model, UserSession userSession)
        {
            // Each coalesce keeps the stored column when its parameter reaches SQL as null, so
            // only supplied fields change. The WHERE also requires the stored modify time,
            // formatted to whole seconds, to equal the ModifyDate the caller read. If someone
            // edited the row in between, that time has changed, no row matches and the method
            // returns false. Truncating the new time to seconds keeps the comparison exact for the
            // next reader, and a never-modified row matches an empty ModifyDate.
            string sql = @"update T_SAL_WAYBILL set FConsignees=coalesce(@Consignees,FConsignees),FTEL=coalesce(@Tel,FTEL),FAddress=coalesce(@Address,FAddress),FPostcode=coalesce(@Postcode,FPostcode),
 FSTATE=coalesce(@State,FSTATE),FCITY=coalesce(@City,FCITY),FAREA=coalesce(@Area,FAREA),FRECEVECOMPANY=coalesce(@ReceveCompany,FRECEVECOMPANY),FGOODSNAME=coalesce(@GoodsName,FGOODSNAME),
 FQTY=coalesce(@QTY::int,FQTY),FWEIGHT=coalesce(@Weight::numeric,FWEIGHT),FVOLUME=coalesce(@Volume::numeric,FVOLUME),FMARKS=coalesce(@Marks,FMARKS),FREMARKS=coalesce(@Remarks,FREMARKS),FBILLREMARKS=coalesce(@BillRemarks,FBILLREMARKS),
 FSHIPPINGMETHODID=coalesce(@ShippingMethodId::bigint,FSHIPPINGMETHODID),FSHIPPINGCHANNELID=coalesce(@ShippingChannelId::bigint,FSHIPPINGCHANNELID),FCHANNELSUPPLIERID=coalesce(@ChannelSupplierId::bigint,FCHANNELSUPPLIERID),
 FPORTID=coalesce(@PortId::bigint,FPORTID),FGOODSNATUREID=coalesce(@GoodsNatureId::bigint,FGOODSNATUREID),FSALERID=coalesce(@SalerId::int,FSALERID),FPAYMENTMETHOD=coalesce(@PaymentMethod,FPAYMENTMETHOD),
 FMODIFIERID=@ModifierId,FMODIFYDATE=date_trunc('second',getdate())
 where FID=@Id and coalesce(to_char(FMODIFYDATE,'YYYY-MM-DD HH24:MI:SS'),'')=coalesce(@ModifyDate,'')";
            // Id falls back to 0 and ModifyDate to an empty string when absent, so a missing Id
            // updates no row.
            return SqlHelper.ExecuteSQL(sql, P("@Consignees", model.Consignees), P("@Tel", model.Tel), P("@Address", model.Address), P("@Postcode", model.Postcode), P("@State", model.State),
                P("@City", model.City), P("@Area", model.Area), P("@ReceveCompany", model.ReceveCompany), P("@GoodsName", model.GoodsName), P("@QTY", model.QTY), P("@Weight", model.Weight),
                P("@Volume", model.Volume), P("@Marks", model.Marks), P("@Remarks", model.Remarks), P("@BillRemarks", model.BillRemarks), P("@ShippingMethodId", model.ShippingMethodId),
                P("@ShippingChannelId", model.ShippingChannelId), P("@ChannelSupplierId", model.ChannelSupplierId), P("@PortId", model.PortId), P("@GoodsNatureId", model.GoodsNatureId),
                P("@SalerId", (int?)model.SalerId), P("@PaymentMethod", model.PaymentMethod), P("@ModifierId", model.ModifierId), P("@Id", model.Id ?? 0), P("@ModifyDate", model.ModifyDate ?? "")) > 0;
        }

        /// <summary>
        /// 批量修改运单地址：所选运单改为新的收件信息（未传的项不改）
        /// </summary>
        public static bool BatchModifyWayBillAddress(BatchWaybillAddress model)
        {
            // The address fields come from the single WayBills model and apply alike to every
            // selected id.
            WayBillModel w = model.WayBills;
            // There is no modify-time check here; FMODIFYDATE is set to the time the caller passed
            // in, not to the server time.
            string sql = string.Format(@"update T_SAL_WAYBILL set FConsignees=coalesce(@Consignees,FConsignees),FTEL=coalesce(@Tel,FTEL),FSTATE=coalesce(@State,FSTATE),FCITY=coalesce(@City,FCITY),
 FAREA=coalesce(@Area,FAREA),FAddress=coalesce(@Address,FAddress),FPostcode=coalesce(@Postcode,FPostcode),FRECEVECOMPANY=coalesce(@ReceveCompany,FRECEVECOMPANY),FMODIFIERID=@ModifierId,FMODIFYDATE=@ModifyDate::timestamp
 where FID in ({0})", CommonDALHelper.IdList(model.WaybillIds.Select(x => x.ToString())));
            // Convert.ToDateTime throws on unparsable text and turns a null string into
            // DateTime.MinValue, which is then written as the modify time.
            return SqlHelper.ExecuteSQL(sql, P("@Consignees", w.Consignees), P("@Tel", w.Tel), P("@State", w.State), P("@City", w.City), P("@Area", w.Area), P("@Address", w.Address),
                P("@Postcode", w.Postcode), P("@ReceveCompany", w.ReceveCompany), P("@ModifierId", w.ModifierId), P("@ModifyDate", Convert.ToDateTime(w.ModifyDate).ToString("yyyy-MM-dd HH:mm:ss"))) > 0;
        }

        /// <summary>
        /// 截单/反截单（客户接口令牌）：只改该客户的运单
        /// </summary>
        public static bool UpdateCompleteWayBillByApi(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // The customer is resolved from the trimmed token, so ids of other customers, or an
            // unknown token, match no rows and the method returns false. FISCOMPLETE takes
            // ForbidStatus as given, so one call covers both directions.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FISCOMPLETE=@ForbidStatus,FMODIFYDATE=getdate() where FID in ({0}) and FCUSTOMERID=(select FID from T_BD_CUSTOMER where FTOKEN=@Token)",
                CommonDALHelper.IdList(new[] { forbiddenModel.Ids })), P("@ForbidStatus", forbiddenModel.ForbidStatus), P("@Token", (forbiddenModel.Token ?? "").Trim())) > 0;
        }

        /// <summary>
        /// 运单处理完成：所选运单改为待发货
        /// </summary>
        public static bool WayBillProcessed(UserSession userSession, BatchWaybillModel model)
        {
            // Sets the status and packed date for every listed id whatever its current status,
            // recording the session user as modifier.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FSTATUS='待发货',FPACKEDDATE=getdate(),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0})",
                CommonDALHelper.IdList(model.WaybillIds)), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 仓库确认收货：待入库的运单改为已入库、记入库时间，并加“已入库”轨迹
        /// </summary>
        public static bool WayBillConfirmReceipt(BatchWaybillModel model, UserSession userSession)
        {
            // The id list is built once and spliced into both statements of the batch.
            string ids = CommonDALHelper.IdList(model.WaybillIds);
            // The trace insert runs before the status update because both pick only rows still in
            // 待入库; in the other order the insert would find no rows. The left join still inserts
            // trace rows, with null track fields, when the support-info entry is absent. coalesce
            // keeps an earlier storage date if one exists.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATERID,FCREATEDATE,FTRACKNAME)
 select w.FID,s.FID,@UserId,getdate(),s.FNAME from T_SAL_WAYBILL w left join T_BD_SUPPORTINFO s on s.FNUMBER='YDRK' where w.FID in ({0}) and w.FSTATUS='待入库';
 update T_SAL_WAYBILL set FSTATUS='已入库',FSTORAGEDATE=coalesce(FSTORAGEDATE,getdate()),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0}) and FSTATUS='待入库';", ids), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 确认体积
        /// <summary>
        /// {0} is spliced in as SQL text, either a parameter name or a subquery, and used three
        /// times. The aggregate subquery always yields one row, with nulls when there are no lines,
        /// so the exists test stops a waybill with no confirmed-volume lines from having its
        /// confirmed volume and weight wiped.
        /// </summary>
        private const string SumConfirmVolumeSql = @"update T_SAL_WAYBILL w set FCONFIRMVOLUME=s.Volume,FCONFIRMWEIGHT=s.Weight
 from (select sum(Volume) Volume,sum(Weight) Weight from T_SAL_WAYBILLCONFIRMVOLUME where WayBillId={0}) s where w.FID={0} and exists(select 1 from T_SAL_WAYBILLCONFIRMVOLUME where WayBillId={0});";

        /// <summary>
        /// 修改确认体积行（体积=长*宽*高/1000000*件数），重算运单确认体积、确认重量
        /// </summary>
        public static bool ModifyWayBillCVolume(WayBillVolumeModel model)
        {
            // An explicit Volume wins. Otherwise the volume is
            // length×width×height/1,000,000×quantity rounded to 4 places, with missing values
            // counted as 0, e.g. 50×40×30 with quantity 2 gives 60000/1000000×2 = 0.12.
            decimal volume = model.Volume ?? Math.Round((model.Length ?? 0) * (model.Width ?? 0) * (model.Height ?? 0) / 1000000m * (model.QTY ?? 0), 4);
            // The waybill id for the totals is looked up from the line's Id inside the same batch,
            // after the update, so the sums include the new values.
            return SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILLCONFIRMVOLUME set Length=@Length,Width=@Width,Height=@Height,Volume=@Volume,Weight=@Weight,QTY=@QTY,Remarks=@Remarks,GoodsName=@GoodsName where Id=@Id;"
                + string.Format(SumConfirmVolumeSql, "(select WayBillId from T_SAL_WAYBILLCONFIRMVOLUME where Id=@Id)"),
                P("@Length", model.Length ?? 0), P("@Width", model.Width ?? 0), P("@Height", model.Height ?? 0), P("@Volume", volume), P("@Weight", model.Weight ?? 0),
                P("@QTY", model.QTY ?? 0), P("@Remarks", model.Remarks ?? ""), P("@GoodsName", model.GoodsName ?? ""), P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 运单货物（箱）复制为确认体积（替换原有的确认体积行），重算运单确认体积、确认重量
        /// </summary>
        public static bool CopyWayBillVolume(UserSession userSession, WayBillVolumeModel model)
        {
            // Old confirmed lines are deleted only when the waybill has declared boxes, so a
            // waybill without boxes keeps its confirmed lines. The copy keeps box order and stamps
            // the session user as creator before the totals are recomputed.
            return SqlHelper.ExecuteSQL(@"delete from T_SAL_WAYBILLCONFIRMVOLUME where WayBillId=@WayBillId and exists(select 1 from T_SAL_WAYBILL_V where FWAYBILLID=@WayBillId);
 insert into T_SAL_WAYBILLCONFIRMVOLUME(WayBillId,Length,Width,Height,Volume,Weight,QTY,Remarks,GoodsName,CreaterId)
 select FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FGOODSNAME,@UserId from T_SAL_WAYBILL_V where FWAYBILLID=@WayBillId order by FID;"
                + string.Format(SumConfirmVolumeSql, "@WayBillId"), P("@WayBillId", model.WayBillId ?? 0), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 代理费用明细
        /// <summary>
        /// 新增运单费用明细（运单须存在）
        /// </summary>
        public static bool AddWayBillExpense(WayBillExpenseDetailsModel model)
        {
            // Inserting through a select on T_SAL_WAYBILL adds the line only when the waybill
            // exists; otherwise nothing is inserted and the method returns false. A missing name
            // or remarks becomes an empty string and a missing amount becomes 0.
            return SqlHelper.ExecuteSQL("insert into T_SAL_WAYBILLEXPENSEDETAILS(WayBillId,ExpenseName,Amount,Remarks) select FID,@ExpenseName,@Amount,@Remarks from T_SAL_WAYBILL where FID=@WayBillId",
                P("@ExpenseName", model.ExpenseName ?? ""), P("@Amount", model.Amount ?? 0), P("@Remarks", model.Remarks ?? ""), P("@WayBillId", model.WayBillId ?? 0)) > 0;
        }

        /// <summary>
        /// 修改运单费用明细
        /// </summary>
        public static bool ModifyWayBillExpense(WayBillExpenseDetailsModel model)
        {
            // A missing Id becomes 0; the result is true only when a line with that Id was
            // updated.
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILLEXPENSEDETAILS set ExpenseName=@ExpenseName,Amount=@Amount,Remarks=@Remarks where Id=@Id",
                P("@ExpenseName", model.ExpenseName ?? ""), P("@Amount", model.Amount ?? 0), P("@Remarks", model.Remarks ?? ""), P("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 删除运单费用明细
        /// </summary>
        public static bool DeleteWayBillExpense(UserSession userSession, WayBillExpenseDetailsModel model)
        {
            // Deletes by line Id alone; the owning waybill is not checked and userSession is not
            // used.
            return SqlHelper.ExecuteSQL("delete from T_SAL_WAYBILLEXPENSEDETAILS where Id=@Id", P("@Id", model.Id ?? 0)) > 0;
        }
        #endregion

        #region 转单推送
        /// <summary>
        /// 推送到蓝翼（LanYi:BaseAddress）
        /// </summary>
        public static bool PushWayBill_LY(V_WayBillModel model)
        {
            // The envelope wraps the loaded order with the caller's company name; this push
            // differs from the two other plain single-carrier pushes only in its config key.
            return PushToCarrier("LanYi:BaseAddress", "/order/create", model, w => new { model.CompanyName, Order = w });
        }

        /// <summary>
        /// 推送到志通（ZhiTong:BaseAddress）
        /// </summary>
        public static bool PushWayBill_ZT(V_WayBillModel model)
        {
            return PushToCarrier("ZhiTong:BaseAddress", "/order/create", model, w => new { model.CompanyName, Order = w });
        }

        /// <summary>
        /// 推送到易仓（Exteam:BaseAddress），带操作人
        /// </summary>
        public static bool PushWayBill_Exteam(V_WayBillModel model, UserSession userSession)
        {
            // This envelope also names the session user as Operator.
            return PushToCarrier("Exteam:BaseAddress", "/order/create", model, w => new { model.CompanyName, Operator = userSession.UserName, Order = w });
        }

        /// <summary>
        /// 推送到骏铭（JunMin:BaseAddress）
        /// </summary>
        public static bool PushWayBill_JunMin(V_WayBillModel model)
        {
            return PushToCarrier("JunMin:BaseAddress", "/order/create", model, w => new { model.CompanyName, Order = w });
        }

        /// <summary>
        /// 推送到转单服务商（YM:BaseAddress），带发件信息
        /// </summary>
        public static bool PushWayBill(V_WayBillModel model, object point)
        {
            // point is sent unchanged as the Sender part of the envelope.
            return PushToCarrier("YM:BaseAddress", "/order/create", model, w => new { model.CompanyName, Sender = point, Order = w });
        }

        /// <summary>
        /// 取转单服务商上的运单
        /// </summary>
        public static HttpResponseModel GetWayBill(V_WayBillModel model)
        {
            // The number comes from CarrierNumber, which falls back to a database lookup by Id.
            // The reply's code, msg and data are copied into the result without inspecting the
            // code.
            JObject answer = PostPlatform("YM:BaseAddress", "/order/get", new { model.CompanyName, Number = CarrierNumber(model) });
            return new HttpResponseModel { code = answer.Value<int>("code"), msg = answer.Value<string>("msg"), data = answer["data"] };
        }

        /// <summary>
        /// 取转单服务商给的跟踪号，写回运单
        /// </summary>
        public static HttpResponseModel GetWayBillTrack(V_WayBillModel model)
        {
            string number = CarrierNumber(model);
            JObject answer = PostPlatform("YM:BaseAddress", "/order/track", new { Number = number });
            HttpResponseModel result = new HttpResponseModel { code = answer.Value<int>("code"), msg = answer.Value<string>("msg"), data = answer["data"] };
            // Only a success code writes data.TrackNo onto the waybills with that number; any
            // other reply is returned unchanged and the database is left as it was.
            if (result.code == HttpResponseCode.Success)
            {
                SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo where FNUMBER=@Number", P("@TrackNo", (string)answer["data"]["TrackNo"]), P("@Number", number));
            }
            return result;
        }

        /// <summary>
        /// Parses an id string, giving 0 for anything that is not a valid long, including null.
        /// </summary>
        private static long LongOf(string id)
        {
            long value;
            return long.TryParse(id, out value) ? value : 0;
        }

        /// <summary>
        /// A supplied number is trimmed and used without checking the database. Only when it is
        /// blank is the number read by Id, and the method throws when no waybill matches.
        /// </summary>
        private static string CarrierNumber(V_WayBillModel model)
        {
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                return model.Number.Trim();
            }
            DataTable dt = SqlHelper.Query("select FNUMBER from T_SAL_WAYBILL where FID=@Id", P("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            return dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// 运单（收件信息、货物、箱）推送到服务商，服务商给的跟踪号写回运单并标记已推送
        /// </summary>
        private static bool PushToCarrier(string baseAddressKey, string path, V_WayBillModel model, Func<object, object> body)
        {
            // Two result sets: the waybill header fields, and its box lines in FID order. The
            // column aliases become the JSON property names sent to the carrier.
            DataSet ds = SqlHelper.Query(@"select FID Id,FNUMBER Number,FConsignees Consignees,FTEL Tel,FSTATE State,FCITY City,FAddress Address,FPostcode Postcode,FGOODSNAME GoodsName,FQTY Qty,FWEIGHT Weight,FVOLUME Volume
 from T_SAL_WAYBILL where FID=@Id;select FLENGTH Length,FWIDTH Width,FHEIGHT Height,FWEIGHT Weight,FQTY Qty from T_SAL_WAYBILL_V where FWAYBILLID=@Id order by FID", P("@Id", model.Id ?? 0));
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            // The header table is serialized to a JSON array and its single row taken as the order
            // object; the boxes array is attached to it as Boxes.
            JObject order = (JObject)JArray.FromObject(ds.Tables[0])[0];
            order["Boxes"] = JArray.FromObject(ds.Tables[1]);
            // body builds the carrier-specific envelope around the order. Any non-zero code in the
            // reply throws with the carrier's message, so nothing is written back on failure.
            JObject answer = PostPlatform(baseAddressKey, path, body(order));
            if (answer.Value<int>("code") != 0)
            {
                throw new Exception(answer.Value<string>("msg"));
            }
            // On success the tracking number from data.TrackNo is stored and FISPUSH is set to 1;
            // the return value reports whether that update touched the row.
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FISPUSH=1 where FID=@Id", P("@TrackNo", (string)answer["data"]["TrackNo"]), P("@Id", model.Id ?? 0)) > 0;
        }
        #endregion

        #region 拼团拣货与出库
        /// <summary>
        /// 拼团拣货标签：每个拼团主运单一页（拼团号、主运单、参团运单及各自货架、件数）；返回文件地址
        /// </summary>
        public static string ExportGroupPickingLabel(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            string ids = CommonDALHelper.IdList(batchWaybillModel.WaybillIds);
            // Members collects every waybill whose FCOMBINENO holds the main waybill's id as text.
            // Each appears as number, shelf and quantity (e.g. A1 S2 x3, with a blank shelf and 0
            // quantity for nulls), and entries are joined by ; in shelf then id order. The inner
            // join keeps only ids that have a group-buying row.
            DataTable dt = SqlHelper.Query(string.Format(@"select g.FGROUPNUMBER GroupNumber,w.FNUMBER Number,
 (select string_agg(m.FNUMBER||' '||coalesce(m.FSHELFNO,'')||' x'||coalesce(m.FQTY,0),';' order by m.FSHELFNO,m.FID) from T_SAL_WAYBILL m where m.FCOMBINENO=w.FID::varchar) Members
 from T_SAL_WAYBILL w join T_SAL_GROUPBUYING g on g.FWAYBILLID=w.FID where w.FID in ({0}) order by w.FID", ids)).Tables[0];
            // Each main waybill becomes one label: a GROUP line, a Main line, then one line per
            // member after splitting on ;. A null Members gives no member lines.
            return WriteLabelPdf("GroupPickingLabel", dt.Rows.Cast<DataRow>().Select(r => new[] { "GROUP " + r["GroupNumber"], "Main: " + r["Number"] }
                .Concat(("" + r["Members"]).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)).ToArray()));
        }

        /// <summary>
        /// 拼团扫描出库：按运单号或跟踪号出库（已出货、出货时间）；返回该拼团未出库的运单数
        /// </summary>
        public static HttpResponseModel PTScanningPicking(WayBillModel model, UserSession userSession)
        {
            HttpResponseModel result = new HttpResponseModel { code = HttpResponseCode.Fail };
            // Number takes priority over ExpressNo; the trimmed value is matched against either
            // the waybill number or the tracking number.
            string number = (model.Number ?? model.ExpressNo ?? "").Trim();
            // When several waybills match, the lowest FID is used.
            DataTable dt = SqlHelper.Query("select FID,FSTATUS,FCOMBINENO from T_SAL_WAYBILL where FNUMBER=@Number or FTRACKNO=@Number order by FID limit 1", P("@Number", number)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                result.msg = "未找到运单：" + number;
                return result;
            }
            // A waybill already in 已出货 is refused, so repeated scans do not overwrite the first
            // delivery time or picker.
            if ("" + dt.Rows[0]["FSTATUS"] == "已出货")
            {
                result.msg = "运单已出库：" + number;
                return result;
            }
            // Both statements run in one batch, and the count follows the update, so the
            // just-scanned waybill is no longer counted. GroupLeft is therefore how many waybills
            // sharing its FCOMBINENO still await shipping. For example, if three share the value,
            // one shipped earlier and this scan ships the second, GroupLeft is 1.
            DataTable left = SqlHelper.Query(@"update T_SAL_WAYBILL set FSTATUS='已出货',FDELIVERYDATE=getdate(),FPICKSTATUS=1,FPICKERID=@UserId,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id;
 select count(1) from T_SAL_WAYBILL where FCOMBINENO=@CombineNo and FSTATUS<>'已出货'", P("@Id", dt.Rows[0]["FID"]), P("@UserId", userSession.UserId), P("@CombineNo", "" + dt.Rows[0]["FCOMBINENO"])).Tables[0];
            result.code = HttpResponseCode.Success;
            result.msg = "出库成功！";
            // GroupLeft reaches 0 when this scan shipped the last waybill of its group.
            result.data = new { Number = number, GroupLeft = left.Rows[0][0].ToInt() };
            return result;
        }
        #endregion
    }
}
