/*
 * Reads waybills and their related rows, handles group (combined) waybills and their collection
 * write-offs, and writes statement spreadsheets and label files. Most waybill reads go through one
 * shared select, and the list filters come from a where-builder paired with a parameter-builder
 * that always supplies every parameter, even ones the condition does not use. A group main waybill
 * is tied to its member waybills through their FCOMBINENO column, which holds the main waybill's
 * id as text. Group write-off reads the main and member balances first and then sends one SQL
 * batch. That batch inserts a receipt and adds per-waybill updates that refer back to it through
 * the receipt sequence's current value. Exports and labels take a comma-separated id selection or
 * the shared filters, and hand the resulting rows to the Excel or label writers.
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
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：按Id/单号查询、H5查询、拼团运单与拼团核销、对账单导出、标签
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 查询
        /// <summary>
        /// The aliases match the model property names used by DataTableToList. Left joins keep
        /// waybills that have no customer or fee row, and their fee columns come back NULL. Callers
        /// add " where " plus a condition, and that condition may carry order by or limit.
        /// QueryWayBillbyH5NewOptimize also rewrites this text's only "select " to add a window
        /// count.
        /// </summary>
        private const string WayBillSelect = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,
            w.FVOLUME Volume,w.FCREATEDATE CreateDate,w.FMARKS Marks,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,f.FTOTALAMOUNT TotalAmount,f.FACTUALPAYMENT ActualPayment,
            f.FWRITEOFFAMOUNT WriteOffAmount,w.FDELIVERYCOMPANYFEE DeliveryCompanyFee
            from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID";

        /// <summary>
        /// Turns any value into a long by parsing its text; null becomes "" and anything unparsable
        /// gives 0. For example, "42" gives 42 and "4a" gives 0, so a bad id is queried as 0.
        /// </summary>
        private static long Num(object value)
        {
            long result;
            return long.TryParse("" + value, out result) ? result : 0;
        }

        /// <summary>
        /// The where text is put in as-is after the shared select, so it may end with order by,
        /// limit or offset.
        /// </summary>
        private static List<V_WayBillModel> QueryWayBills(string where, params SqlParameter[] parameters)
        {
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(WayBillSelect + " where " + where, parameters).Tables[0]);
        }

        /// <summary>
        /// 运单所含快递
        /// </summary>
        public static List<WayBillExpressModel> QueryWayBillExpressById(string id, UserSession userSession)
        {
            // Rows come from the link table, so each linked express appears once per link, ordered
            // by link id. A non-numeric id is queried as 0.
            return Transformation.DataTableToList<WayBillExpressModel>(SqlHelper.Query(@"select we.FID Id,we.FWAYBILLID WayBillId,e.FID ExpressId,e.FEXPRESSNO ExpressNO,e.FSTATUS Status,e.FPCS Pcs,
                e.FWEIGHT Weight,e.FSTORAGEDATE StorageDate from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=@Id order by we.FID",
                P("@Id", Num(id))).Tables[0]);
        }

        /// <summary>
        /// 运单申报明细
        /// </summary>
        public static List<WayBillDeclareModel> QueryWayBillDeclareById(string id, UserSession userSession)
        {
            // The inner join to the waybill adds its number to each declaration line, and lines
            // are returned in the order they were entered.
            return Transformation.DataTableToList<WayBillDeclareModel>(SqlHelper.Query(@"select d.Id,d.WayBillId,w.FNUMBER Number,d.GoodsName,d.EName,d.HsCode,d.Qty,d.UnitPrice,d.Amount,d.CreaterId
                from T_SAL_WAYBILLDECLARE d join T_SAL_WAYBILL w on w.FID=d.WayBillId where d.WayBillId=@Id order by d.Id", P("@Id", Num(id))).Tables[0]);
        }

        /// <summary>
        /// 按运单号查询运单详情（含货物）；没有时返回空
        /// </summary>
        public static V_WayBillModel QueryWayBillDetailByNumber(string number, UserSession userSession)
        {
            // A null number is treated as empty and surrounding spaces are trimmed. If several
            // waybills share a number, only the one with the highest FID is returned.
            V_WayBillModel model = QueryWayBills("w.FNUMBER=@Number order by w.FID desc limit 1", P("@Number", (number ?? "").Trim())).FirstOrDefault();
            if (model != null)
            {
                // Boxes are loaded only for a found waybill. The id is passed as text because
                // QueryVolumes takes a comma-separated list.
                model.Volumes = QueryVolumes(model.Id.ToString());
            }
            return model;
        }

        /// <summary>
        /// Takes a comma-separated id list and puts it straight into the in clause. When IdList
        /// yields "", the text null is used so the SQL stays valid, and the query then matches no
        /// rows and returns an empty list.
        /// </summary>
        private static List<WayBillVolumeModel> QueryVolumes(string wayBillIds)
        {
            return Transformation.DataTableToList<WayBillVolumeModel>(SqlHelper.Query(string.Format(@"select FID Id,FWAYBILLID WayBillId,FLENGTH Length,FWIDTH Width,FHEIGHT Height,FVOLUME Volume,
                FWEIGHT Weight,FQTY QTY,FREMARKS Remarks,FGOODSNAME GoodsName from T_SAL_WAYBILL_V where FWAYBILLID in ({0}) order by FWAYBILLID,FID", IdList(wayBillIds) == "" ? "null" : IdList(wayBillIds))).Tables[0]);
        }

        /// <summary>
        /// 代收货款运单（FISPAYMENT_D=1）
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillPayment(V_WayBillModel model)
        {
            // The fixed condition keeps only cash-on-delivery waybills, and the optional filters
            // are added on top of it.
            return QueryWayBills(WayBillWhere("w.FISPAYMENT_D=1", model) + " order by w.FID desc", WayBillParameters(model));
        }

        /// <summary>
        /// Adds each filter only when its model field is not blank, and always begins with " and ",
        /// so the base condition must be a full predicate such as "1=1". The parameter names here
        /// must stay in line with WayBillParameters.
        /// </summary>
        private static string WayBillWhere(string where, V_WayBillModel model)
        {
            StringBuilder sql = new StringBuilder(where);
            if (!string.IsNullOrWhiteSpace(model.CustomerId)) sql.Append(" and w.FCUSTOMERID=@CustomerId");
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.Append(" and w.FNUMBER like @Number");
            if (!string.IsNullOrWhiteSpace(model.Status)) sql.Append(" and w.FSTATUS=@Status");
            if (!string.IsNullOrWhiteSpace(model.StartDate)) sql.Append(" and w.FCREATEDATE>=@StartDate");
            if (!string.IsNullOrWhiteSpace(model.EndDate)) sql.Append(" and w.FCREATEDATE<@EndDate");
            return sql.ToString();
        }

        /// <summary>
        /// Builds all five parameters every time, whether or not the where text uses them. Number
        /// is wrapped for a partial match, so "AB" becomes "%AB%". EndDate is moved one day forward
        /// so that the strict "&lt;" still includes every time on the chosen end day. A non-numeric
        /// CustomerId becomes 0.
        /// </summary>
        private static SqlParameter[] WayBillParameters(V_WayBillModel model)
        {
            return new[] { P("@CustomerId", Num(model.CustomerId)), P("@Number", "%" + (model.Number ?? "").Trim() + "%"), P("@Status", model.Status),
                P("@StartDate", model.StartDate.ToDate()), P("@EndDate", model.EndDate.ToDate().AddDays(1)) };
        }

        /// <summary>
        /// H5 运单查询（分页），totalCount 为总条数
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillbyH5NewOptimize(V_WayBillModel model, ref int totalCount, UserSession userSession)
        {
            // The fixed parameters are copied into a list so the two paging values can be added.
            List<SqlParameter> parameters = WayBillParameters(model).ToList();
            parameters.Add(P("@Limit", model.limit));
            // page is 1-based. For example, page 3 with limit 20 gives offset 40, and page 1 gives
            // offset 0.
            parameters.Add(P("@Offset", (model.page - 1) * model.limit));
            // count(1) over() is worked out before limit and offset, so every returned row carries
            // the total number of matching waybills, not the page size.
            DataTable dt = SqlHelper.Query(WayBillSelect.Replace("select ", "select count(1) over() TotalCount,") + " where " + WayBillWhere("1=1", model)
                + " order by w.FID desc limit @Limit offset @Offset", parameters.ToArray()).Tables[0];
            // When the page is past the last row, no row comes back, so totalCount is reported as
            // 0 even if earlier pages have matches.
            totalCount = dt.Rows.Count > 0 ? dt.Rows[0]["TotalCount"].ToInt() : 0;
            return Transformation.DataTableToList<V_WayBillModel>(dt);
        }

        /// <summary>
        /// H5 拼团运单：客户开的或参加的拼团主运单，件数、重量、体积为参团运单合计
        /// </summary>
        public static List<V_WayBillModel> QueryGroupWayBillbyH5(V_WayBillModel model)
        {
            // m is the group main waybill and w are its members, matched by comparing FCOMBINENO
            // with m's id cast to text. Quantity, weight and volume are sums over the members
            // only. A main waybill with no members still appears, through the left join, with NULL
            // sums.
            StringBuilder sql = new StringBuilder(@"select m.FID Id,m.FNUMBER Number,m.FCUSTOMERID CustomerId,c.FNAME CustomerName,m.FSTATUS Status,m.FCREATEDATE CreateDate,m.FConsignees Consignees,
                m.FTEL Tel,m.FAddress Address,sum(w.FQTY) Qty,sum(w.FWEIGHT) Weight,sum(w.FVOLUME) Volume
                from T_SAL_WAYBILL m left join T_BD_CUSTOMER c on c.FID=m.FCUSTOMERID left join T_SAL_WAYBILL w on w.FCOMBINENO=m.FID::varchar where m.FISCOMBINE=1");
            // With a customer filter, a group is listed if that customer owns the main waybill or
            // any of its member waybills.
            if (!string.IsNullOrWhiteSpace(model.CustomerId)) sql.Append(" and (m.FCUSTOMERID=@CustomerId or exists(select 1 from T_SAL_WAYBILL j where j.FCOMBINENO=m.FID::varchar and j.FCUSTOMERID=@CustomerId))");
            if (!string.IsNullOrWhiteSpace(model.Number)) sql.Append(" and m.FNUMBER like @Number");
            // Grouping by main id gives one row per group main waybill, newest first.
            sql.Append(" group by m.FID,c.FNAME order by m.FID desc");
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(sql.ToString(), WayBillParameters(model)).Tables[0]);
        }
        #endregion

        #region 拼团运单
        /// <summary>
        /// 拼团主运单详情及参团运单
        /// </summary>
        public static V_WayBillModel QueryGroupWayBillDetailById(string id)
        {
            // Loads the main waybill by numeric id, and a non-numeric id is queried as 0. Members
            // are then read with the same shared select, so each one also carries its own fee
            // columns.
            V_WayBillModel model = QueryWayBills("w.FID=@Id", P("@Id", Num(id))).FirstOrDefault();
            if (model != null)
            {
                // Members store the main id as text, so the id is passed as a string.
                model.GroupWayBills = QueryWayBills("w.FCOMBINENO=@Id order by w.FID", P("@Id", model.Id.ToString()));
            }
            return model;
        }

        /// <summary>
        /// 拼团主运单详情、参团运单及各参团运单的货物（箱）
        /// </summary>
        public static V_WayBillModel QueryGroupWayBillDetailById_dy(string id)
        {
            // This returns the members' boxes, not the main waybill's own. If there are no
            // members, the joined list is empty and QueryVolumes returns no rows.
            V_WayBillModel model = QueryGroupWayBillDetailById(id);
            if (model != null)
            {
                model.Volumes = QueryVolumes(string.Join(",", model.GroupWayBills.Select(w => w.Id)));
            }
            return model;
        }

        /// <summary>
        /// 按参团运单的货物重建拼团主运单的货物（箱），件数、重量、体积取合计
        /// </summary>
        public static void AddWayBillVolumeByMainId(string id, UserSession userSession)
        {
            // Runs as one batch in three steps, and the order matters. First it clears the main
            // waybill's boxes, but only when members exist. Then it copies each member's boxes
            // onto the main waybill, putting the member's number in FREMARKS. Finally it sets the
            // main waybill's quantity, weight and volume to the sums of those new boxes. The
            // "having count(1)>0" makes the sum subquery return no row when nothing was copied, so
            // the totals are then left unchanged.
            string sql = @"delete from T_SAL_WAYBILL_V where FWAYBILLID=@Id and exists(select 1 from T_SAL_WAYBILL where FCOMBINENO=@Id::varchar);
                insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FUNITWEIGHT,FREMARKS,FGOODSNAME)
                select @Id,v.FLENGTH,v.FWIDTH,v.FHEIGHT,v.FVOLUME,v.FWEIGHT,v.FQTY,v.FUNITWEIGHT,w.FNUMBER,v.FGOODSNAME from T_SAL_WAYBILL_V v join T_SAL_WAYBILL w on w.FID=v.FWAYBILLID
                where w.FCOMBINENO=@Id::varchar order by w.FID,v.FID;
                update T_SAL_WAYBILL m set FQTY=s.Qty,FWEIGHT=s.Weight,FVOLUME=s.Volume,FMODIFIERID=@UserId,FMODIFYDATE=now()
                from (select sum(FQTY) Qty,sum(FWEIGHT) Weight,sum(FVOLUME) Volume from T_SAL_WAYBILL_V where FWAYBILLID=@Id having count(1)>0) s
                where m.FID=@Id and exists(select 1 from T_SAL_WAYBILL where FCOMBINENO=@Id::varchar)";
            // A result of zero or less is reported as "not a group main waybill, or members have
            // no boxes".
            if (SqlHelper.ExecuteSQL(sql, P("@Id", Num(id)), P("@UserId", userSession.UserId)) <= 0)
            {
                throw new Exception("不是拼团主运单或参团运单没有货物");
            }
        }

        /// <summary>
        /// 拼团核销明细：主运单及参团运单的应收、已核销、未核销
        /// </summary>
        public static DataTable QueryGroupWayBillDetailForWriteOffById(string id)
        {
            // Returns the main waybill and its members. Ordering by "w.FID<>@Id" puts the main
            // waybill first, because false sorts before true, and the members follow in id order.
            // Missing fee rows show as 0. For example, a total of 100 with 30 written off gives 70
            // unwritten.
            return SqlHelper.Query(@"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,coalesce(f.FTOTALAMOUNT,0) TotalAmount,coalesce(f.FWRITEOFFAMOUNT,0) WriteOffAmount,
                coalesce(f.FTOTALAMOUNT,0)-coalesce(f.FWRITEOFFAMOUNT,0) UnWriteOffAmount,coalesce(f.FWRITEOFFSTATUS,0) WriteOffStatus
                from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID
                where w.FID=@Id or w.FCOMBINENO=@Id::varchar order by w.FID<>@Id,w.FID", P("@Id", Num(id))).Tables[0];
        }

        /// <summary>
        /// 修改拼团运单的应收（运费、应收合计、实付、备注；未传的不改）
        /// </summary>
        public static void UpdateWayBillFeeGroupInfo(WayBillFeeDetailsModel item)
        {
            // coalesce keeps the stored value for any parameter that arrives as NULL. A null
            // WayBillId is sent as 0, which matches no fee row and raises the error.
            if (SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL_FEE set FFREIGHT=coalesce(@Freight,FFREIGHT),FTOTALAMOUNT=coalesce(@TotalAmount,FTOTALAMOUNT),
                FACTUALPAYMENT=coalesce(@ActualPayment,FACTUALPAYMENT),FREMARKS=coalesce(@Remarks,FREMARKS),FMODIFYDATE=now() where FWAYBILLID=@WayBillId",
                P("@Freight", item.Freight), P("@TotalAmount", item.TotalAmount), P("@ActualPayment", item.ActualPayment), P("@Remarks", item.Remarks), P("@WayBillId", item.WayBillId ?? 0)) <= 0)
            {
                throw new Exception("运单没有应收");
            }
        }

        /// <summary>
        /// 拼团收款并核销：新增已审核水单，按主运单、参团运单的顺序以水单金额（缺省为未核销合计）核销各单应收
        /// </summary>
        public static HttpResponseModel AddReceiptAndWriteOffForGroup(ReceiptModel receiptModel, UserSession userSession)
        {
            // The result starts as failed, so each early return carries Fail together with its
            // message.
            HttpResponseModel result = new HttpResponseModel { code = HttpResponseCode.Fail };
            DataTable dt = QueryGroupWayBillDetailForWriteOffById(receiptModel.WayBillId.ToString());
            // Rows with a negative balance (overpaid) count as 0, so they do not reduce what is
            // due. For example, balances of 70, -10 and 30 give 100.
            decimal unpaid = dt.Rows.Cast<DataRow>().Sum(r => Math.Max(r["UnWriteOffAmount"].ToDecimal(), 0));
            if (unpaid <= 0)
            {
                result.msg = "没有需要核销的运单！";
                return result;
            }
            // With no amount given, the receipt covers everything still unpaid. left is the part
            // of the receipt not yet used and goes down as rows are written off.
            decimal amount = receiptModel.Amount ?? unpaid, left = amount;
            if (amount <= 0)
            {
                result.msg = "收款金额必须大于0！";
                return result;
            }
            // The receipt is inserted already audited, and its paid date defaults to the current
            // time. It must stay the first statement of the batch, because the later statements
            // use its sequence value.
            StringBuilder sql = new StringBuilder(@"insert into T_AR_RECEIPT(FNUMBER,FCUSTOMERID,FAMOUNT,FPAIDDATE,FAUDITSTATUS,FREMARKS,FCOMPANYID,FCREATERID,FCREATEDATE)
                values(@Number,@CustomerId,@Amount,coalesce(@PaidDate,now()),1,@Remarks,@CompanyId,@UserId,now());");
            // A blank receipt number becomes "SK" plus the current time to the millisecond. With
            // no customer given, the first row's customer is used, and the query ordering makes
            // that the main waybill.
            List<SqlParameter> parameters = new List<SqlParameter> { P("@Number", string.IsNullOrWhiteSpace(receiptModel.Number) ? "SK" + DateTime.Now.ToString("yyyyMMddHHmmssfff") : receiptModel.Number),
                P("@CustomerId", receiptModel.CustomerId ?? Num(dt.Rows[0]["CustomerId"])), P("@Amount", amount), P("@PaidDate", receiptModel.PaidDate.IsEmpty() ? null : (object)receiptModel.PaidDate.ToDate()),
                P("@Remarks", receiptModel.Remarks), P("@CompanyId", receiptModel.CompanyId), P("@UserId", userSession.UserId) };
            // Amounts are spread in row order, main waybill first. For example, a receipt of 80
            // over balances of 70 and 30 writes off 70 and then 10. Any amount beyond the total
            // balance is not applied to any row, but the receipt still keeps the full amount.
            foreach (DataRow row in dt.Rows)
            {
                decimal writeOff = Math.Min(left, Math.Max(row["UnWriteOffAmount"].ToDecimal(), 0));
                if (writeOff <= 0)
                {
                    continue;
                }
                left -= writeOff;
                // The current parameter count gives each row unique parameter names. For example,
                // with 7 fixed parameters the first row uses @A7, @W7 and @C7, and the next uses
                // @A10, because each row adds three.
                int i = parameters.Count;
                // For each row, this raises the written-off amount, sets status 2 when it reaches
                // the total or 1 otherwise, links the waybill to the receipt, and records the
                // write-off as type 'Group'. currval only refers to the receipt inserted earlier
                // when the whole text runs in the single Query call below.
                sql.AppendFormat(@"update T_SAL_WAYBILL_FEE set FWRITEOFFAMOUNT=coalesce(FWRITEOFFAMOUNT,0)+@A{0},FWRITEOFFSTATUS=case when coalesce(FWRITEOFFAMOUNT,0)+@A{0}>=FTOTALAMOUNT then 2 else 1 end,
                    FWRITEOFFDATE=now() where FWAYBILLID=@W{0};
                    insert into T_SAL_WAYBILL_R(FWAYBILLID,FRECEIPTID) values(@W{0},currval(pg_get_serial_sequence('t_ar_receipt','fid')));
                    insert into T_AR_WRITEOFFRECORDS(FSRCID,FSRCTYPE,FCUSTOMERID,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FRECEIPTID,FCREATERID)
                    values(@W{0},'WayBill',@C{0},@A{0},'Group',currval(pg_get_serial_sequence('t_ar_receipt','fid')),@UserId);", i);
                parameters.Add(P("@A" + i, writeOff));
                parameters.Add(P("@W" + i, Num(row["Id"])));
                parameters.Add(P("@C" + i, row["CustomerId"]));
            }
            // The last statement selects the new receipt id, which becomes the result's data.
            sql.Append("select currval(pg_get_serial_sequence('t_ar_receipt','fid'));");
            result.data = SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0].Rows[0][0];
            result.code = HttpResponseCode.Success;
            result.msg = "核销成功！";
            return result;
        }

        /// <summary>
        /// 拼团反核销：作废水单，退回它核销的各单应收；返回错误信息（成功为空）
        /// </summary>
        public static string CancelReceiptAndWriteOffForGroup(ReceiptModel receiptModel, UserSession userSession)
        {
            // A missing Id is queried as 0, which gives the "not found" message.
            DataTable dt = SqlHelper.Query("select FCANCELSTATUS from T_AR_RECEIPT where FID=@Id", P("@Id", receiptModel.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return "水单不存在！";
            }
            // A cancel status of 1 means this receipt has already been reversed.
            if (dt.Rows[0][0].ToInt() == 1)
            {
                return "该水单已反核销！";
            }
            // The order matters. First, each waybill's write-off is reduced by the sum of this
            // receipt's records that are still active (FDISABLESTATUS=0); the status falls to 1 if
            // some write-off remains, or 0 if none does. Only then are those records disabled and
            // the receipt marked as cancelled. Disabling the records first would leave nothing to
            // reverse.
            SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL_FEE f set FWRITEOFFAMOUNT=f.FWRITEOFFAMOUNT-r.Amount,FWRITEOFFSTATUS=case when f.FWRITEOFFAMOUNT-r.Amount>0 then 1 else 0 end
                from (select FSRCID,sum(FWRITEOFFAMOUNT) Amount from T_AR_WRITEOFFRECORDS where FRECEIPTID=@Id and FDISABLESTATUS=0 group by FSRCID) r where f.FWAYBILLID=r.FSRCID;
                update T_AR_WRITEOFFRECORDS set FDISABLESTATUS=1 where FRECEIPTID=@Id;
                update T_AR_RECEIPT set FCANCELSTATUS=1,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id", P("@Id", receiptModel.Id ?? 0), P("@UserId", userSession.UserId));
            // An empty string means the reversal succeeded.
            return "";
        }
        #endregion

        #region 对账单导出
        /// <summary>
        /// {0} takes extra columns, each starting with a comma, and goes just before the total
        /// column. The Chinese aliases become the column names of the DataTable sent to the export.
        /// The text ends after the joins with a space, so a where or join clause can follow.
        /// </summary>
        private const string StatementSelect = @"select w.FNUMBER 运单号,to_char(w.FCREATEDATE,'YYYY-MM-DD') 日期,c.FNAME 客户,w.FMARKS 唛头,w.FGOODSNAME 品名,w.FQTY 件数,w.FWEIGHT 重量,w.FVOLUME 体积,
            f.FCHARGEVOLUME 计费量,f.FUNITPRICE 单价,f.FFREIGHT 运费{0},f.FTOTALAMOUNT 应收合计
            from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID ";

        /// <summary>
        /// 对账单（运单、计费、应收，末行合计）写入导出目录，返回文件地址；没有运单时报错
        /// </summary>
        private static string WriteStatement(string prefix, string title, string extraColumns, string where, SqlParameter[] parameters, List<BankAccountModel> bankAccounts = null)
        {
            // The where argument is appended directly after the from clause, so it may also begin
            // with extra joins. Rows are ordered by creation time and then by id.
            DataTable dt = SqlHelper.Query(string.Format(StatementSelect, extraColumns) + where + " order by w.FCREATEDATE,w.FID", parameters).Tables[0];
            return WriteExcel(prefix, title, dt, bankAccounts);
        }

        /// <summary>
        /// Raises an error when there are no rows. The file name joins the prefix, a timestamp to
        /// the millisecond and the first six hex characters of a new Guid, so exports made in the
        /// same millisecond still get different names.
        /// </summary>
        private static string WriteExcel(string prefix, string title, DataTable dt, List<BankAccountModel> bankAccounts)
        {
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的运单");
            }
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/" + prefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx";
            // The file is written to the path that fileoperate.LocalPath returns for the url,
            // while the url itself is returned. Each bank account becomes one text line, "BankName
            // AccountName Account", and a null list gives no lines.
            ExcelHeper.ExportAccountStatement(fileoperate.LocalPath(url), title, dt,
                (bankAccounts ?? new List<BankAccountModel>()).Select(b => string.Format("{0} {1} {2}", b.BankName, b.AccountName, b.Account)).ToList());
            return url;
        }

        /// <summary>
        /// "1=1" gives WayBillWhere a predicate that its " and ..." filters can follow.
        /// </summary>
        private static string StatementWhere(V_WayBillModel model)
        {
            return " where " + WayBillWhere("1=1", model);
        }

        /// <summary>
        /// 导出运单明细（每箱一行）
        /// </summary>
        public static string ExportWaybillDetails(UserSession userSession, V_WayBillModel model)
        {
            // The inner join to the boxes leaves out waybills that have no boxes and gives one row
            // per box.
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER 运单号,c.FNAME 客户,w.FGOODSNAME 品名,v.FLENGTH 长,v.FWIDTH 宽,v.FHEIGHT 高,v.FQTY 件数,v.FWEIGHT 重量,v.FVOLUME 体积
                from T_SAL_WAYBILL w join T_SAL_WAYBILL_V v on v.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID" + StatementWhere(model) + " order by w.FID,v.FID",
                WayBillParameters(model)).Tables[0];
            return WriteExcel("WaybillDetails", "运单明细", dt, null);
        }

        /// <summary>
        /// 导出对账单（客户、日期）
        /// </summary>
        public static string ExportStatement(UserSession userSession, ExportWaybill model)
        {
            // Only the customer and dates are copied across, so the other waybill filters cannot
            // apply to this export.
            V_WayBillModel query = new V_WayBillModel { CustomerId = model.CustomerId, StartDate = model.StartDate, EndDate = model.EndDate };
            return WriteStatement("Statement", "对账单", ",f.FACTUALPAYMENT 实付", StatementWhere(query), WayBillParameters(query));
        }

        /// <summary>
        /// Shared by the customer-specific statement variants, which differ only in file prefix and
        /// extra columns, and which all use the same list filters.
        /// </summary>
        private static string AccountStatement(V_WayBillModel model, string prefix, string extraColumns)
        {
            return WriteStatement(prefix, "对账单", extraColumns, StatementWhere(model), WayBillParameters(model));
        }

        /// <summary>
        /// 对账单（通用）
        /// </summary>
        public static string ExportAccountStatement(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement", "");
        }

        /// <summary>
        /// 对账单（银合）：加收件人、电话、地址
        /// </summary>
        public static string ExportAccountStatement_YH(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_YH", ",w.FConsignees 收件人,w.FTEL 电话,w.FAddress 地址");
        }

        /// <summary>
        /// 对账单（JB）：加所含快递单号
        /// </summary>
        public static string ExportAccountStatement_JB(UserSession userSession, V_WayBillModel model)
        {
            // The express numbers linked to each waybill are joined into one comma-separated cell,
            // in express id order.
            return AccountStatement(model, "AccountStatement_JB", ",(select string_agg(e.FEXPRESSNO,',' order by e.FID) from T_SAL_WAYBILL_E we join T_SAL_DELIVERYEXPRESS e on e.FID=we.FEXPRESSID where we.FWAYBILLID=w.FID) 快递单号");
        }

        /// <summary>
        /// 对账单（旭晨、铭盛、利昇）：加税金、杂费
        /// </summary>
        public static string ExportAccountStatement_XC(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_XC", ",f.FTAX 税金,f.FEXTRASAMOUNT 杂费");
        }

        /// <summary>
        /// 对账单（大猫）：加派送费、包装费
        /// </summary>
        public static string ExportAccountStatement_HM(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_HM", ",f.FDELIVERYCHARGE 派送费,f.FPACKINGCHARGE 包装费");
        }

        /// <summary>
        /// 对账单（闽菲、正奇）：加柜号
        /// </summary>
        public static string ExportAccountStatement_MF(UserSession userSession, V_WayBillModel model)
        {
            // A waybill in several containers gets all their numbers in one comma-separated cell.
            return AccountStatement(model, "AccountStatement_MF", ",(select string_agg(t.FINSIDENO,',') from T_SAL_CONTAINER_W cw join T_SAL_CONTAINER t on t.FID=cw.FCONTAINERID where cw.FWAYBILLID=w.FID) 柜号");
        }

        /// <summary>
        /// 对账单（扬城、菲立扬、顺意达）：加实付、已核销
        /// </summary>
        public static string ExportAccountStatement_YC(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_YC", ",f.FACTUALPAYMENT 实付,f.FWRITEOFFAMOUNT 已核销");
        }

        /// <summary>
        /// 对账单（八通）：加运输方式
        /// </summary>
        public static string ExportAccountStatement_BT(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_BT", ",(select s.FNAME from T_BD_SUPPORTINFO s where s.FID=w.FSHIPPINGMETHODID) 运输方式");
        }

        /// <summary>
        /// 对账单（大管家）：加客户单号
        /// </summary>
        public static string ExportAccountStatement_DGJ(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_DGJ", ",w.FCUSTNUMER 客户单号");
        }

        /// <summary>
        /// 对账单（好线鹿）：加备注
        /// </summary>
        public static string ExportAccountStatement_hxl(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_hxl", ",w.FREMARKS 备注");
        }

        /// <summary>
        /// 对账单（陆特）：加清关费
        /// </summary>
        public static string ExportAccountStatement_LuTe(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_LuTe", ",f.FCUSTOMSCLEARANCEFEE 清关费");
        }

        /// <summary>
        /// 对账单（亚泽）：加保险费
        /// </summary>
        public static string ExportAccountStatement_Yaze(UserSession userSession, V_WayBillModel model)
        {
            return AccountStatement(model, "AccountStatement_Yaze", ",f.FINSURANCECOST 保险费");
        }

        /// <summary>
        /// 所选运单（BillId）的对账单（KY）
        /// </summary>
        public static string ExportAccountStatement_FS_KY(UserSession userSession, V_WayBillModel model)
        {
            // An empty BillId selection becomes "in (null)", which returns no rows, so WriteExcel
            // raises its "nothing to export" error.
            return WriteStatement("AccountStatement_KY", "对账单", ",f.FACTUALPAYMENT 实付", string.Format(" where w.FID in ({0})", IdList(model.BillId) == "" ? "null" : IdList(model.BillId)), new SqlParameter[0]);
        }

        /// <summary>
        /// 所选运单的对账单，末尾列出收款银行账户
        /// </summary>
        public static string ExportSelectedAccountStatement(UserSession userSession, BatchWaybillModel batchWaybillModel, List<BankAccountModel> bankAccounts)
        {
            return WriteStatement("SelectedAccountStatement", "对账单", ",f.FACTUALPAYMENT 实付", " where w.FID in (" + SelectedIds(batchWaybillModel) + ")", new SqlParameter[0], bankAccounts);
        }

        /// <summary>
        /// A null id list is treated as empty. An empty result becomes the text null, so the in
        /// clause stays valid and matches nothing.
        /// </summary>
        private static string SelectedIds(BatchWaybillModel batchWaybillModel)
        {
            string ids = IdList(string.Join(",", batchWaybillModel.WaybillIds ?? new List<string>()));
            return ids == "" ? "null" : ids;
        }

        /// <summary>
        /// 所选运单的清关单（申报明细），末尾列出收款银行账户
        /// </summary>
        public static string ExportSelectedAccountStatement_QingGuan(UserSession userSession, BatchWaybillModel batchWaybillModel, List<BankAccountModel> bankAccounts)
        {
            // Gives one row per declaration line of each selected waybill, and waybills with no
            // declarations do not appear.
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FNUMBER 运单号,w.FMARKS 唛头,d.GoodsName 品名,d.EName 英文品名,d.HsCode 海关编码,d.Qty 数量,d.UnitPrice 单价,d.Amount 金额
                from T_SAL_WAYBILL w join T_SAL_WAYBILLDECLARE d on d.WayBillId=w.FID where w.FID in ({0}) order by w.FID,d.Id", SelectedIds(batchWaybillModel))).Tables[0];
            return WriteExcel("QingGuan", "清关单", dt, bankAccounts);
        }

        /// <summary>
        /// 柜子（ContainerId）内运单的对账单（闽菲报柜单）
        /// </summary>
        public static string ExportAccountStatementByContainer_MF(UserSession userSession, V_WayBillModel model)
        {
            // The where argument starts with joins to the container link table, so only waybills
            // in this container are listed. A null ContainerId is sent as 0.
            return WriteStatement("AccountStatementByContainer", "报柜单", ",t.FINSIDENO 柜号", "join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=w.FID join T_SAL_CONTAINER t on t.FID=cw.FCONTAINERID where t.FID=@ContainerId",
                new[] { P("@ContainerId", model.ContainerId ?? 0) });
        }
        #endregion

        #region 标签
        /// <summary>
        /// The port name comes through a left join, so waybills with no port still print, with a
        /// blank port.
        /// </summary>
        private static DataTable PrintWayBills(string ids)
        {
            ids = IdList(ids);
            return SqlHelper.Query(string.Format(@"select w.FID Id,w.FNUMBER Number,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FPostcode Postcode,w.FQTY Qty,w.FWEIGHT Weight,
                w.FMARKS Marks,w.FGOODSNAME GoodsName,p.FNAME PortName from T_SAL_WAYBILL w left join T_BD_SUPPORTINFO p on p.FID=w.FPORTID where w.FID in ({0}) order by w.FID", ids == "" ? "null" : ids)).Tables[0];
        }

        /// <summary>
        /// Each waybill becomes one six-line face sheet of number, consignee and phone, address,
        /// postcode, quantity and weight, and goods.
        /// </summary>
        private static IEnumerable<string[]> FaceSheets(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => new[] { "" + r["Number"], "To: " + r["Consignees"] + " " + r["Tel"], "" + r["Address"], "Postcode: " + r["Postcode"],
                "Qty: " + r["Qty"] + "  Weight: " + r["Weight"], "Goods: " + r["GoodsName"] });
        }

        /// <summary>
        /// Makes one label per piece, numbered "i/qty". For example, quantity 3 gives 1/3, 2/3 and
        /// 3/3. A quantity of 0, a negative one, or one that is not a number still gives one label,
        /// "1/1". withMarks puts the shipping marks on the second line.
        /// </summary>
        private static IEnumerable<string[]> PackageLabels(DataTable dt, bool withMarks)
        {
            return dt.Rows.Cast<DataRow>().SelectMany(r =>
            {
                int qty = Math.Max(r["Qty"].ToInt(), 1);
                return Enumerable.Range(1, qty).Select(i => withMarks
                    ? new[] { "" + r["Number"], "" + r["Marks"], "" + r["PortName"], i + "/" + qty }
                    : new[] { "" + r["Number"], "" + r["PortName"], i + "/" + qty });
            });
        }

        /// <summary>
        /// 运单面单（KEC），返回文件地址
        /// </summary>
        public static string GetPrintDataKEC(UserSession userSession, string id)
        {
            return WriteLabelPdf("KEC", FaceSheets(PrintWayBills(id)));
        }

        /// <summary>
        /// 批量运单面单（COMONE），每票一页
        /// </summary>
        public static string BatchGetPrintDataCOMONE(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            return WriteLabelPdf("COMONE", FaceSheets(PrintWayBills(SelectedIds(batchWaybillModel))));
        }

        /// <summary>
        /// 海运大包标签：每件一页（运单号、目的地、第几件/共几件）；运单不存在时返回空
        /// </summary>
        public static string DownloadHYPackageLabel(UserSession userSession, WayBillModel wayBillModel)
        {
            // Only this label download checks for a missing waybill and returns null before
            // writing a file.
            DataTable dt = PrintWayBills(wayBillModel.Id.ToString());
            return dt.Rows.Count == 0 ? null : WriteLabelPdf("HYPackage", PackageLabels(dt, false));
        }

        /// <summary>
        /// 海运大包标签（WD）：每件一页，加唛头
        /// </summary>
        public static string DownloadHYPackageLabel_wd(UserSession userSession, string id)
        {
            return WriteLabelPdf("HYPackage_WD", PackageLabels(PrintWayBills(id), true));
        }

        /// <summary>
        /// 批量海运大包标签（WD）
        /// </summary>
        public static string BatchDownloadHYPackageLabel_WD(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            return WriteLabelPdf("HYPackage_WD", PackageLabels(PrintWayBills(SelectedIds(batchWaybillModel)), true));
        }

        /// <summary>
        /// 批量海运大包标签
        /// </summary>
        public static string BatchDownloadHYPackageLabel(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            return WriteLabelPdf("HYPackage", PackageLabels(PrintWayBills(SelectedIds(batchWaybillModel)), false));
        }
        #endregion
    }
}
