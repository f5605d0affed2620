/*
 * Covers waybill holds and releases, payment state, cost and profit queries, freight trial,
 * shelving and measuring, pick-out and its reversal, cancel and delete, track-number changes,
 * pushing to outside services and exports. HoldIds and HoldWhere build the id lists and optional
 * filters most queries reuse, and UnpaidFee and ProfitSelect are shared SQL fragments. Deduction
 * status 1 is set and cleared automatically, while 2 and 3 are manual states that the batch check
 * leaves alone. The push methods send selected rows through PushWayBills, which writes returned
 * track numbers back to waybills matched by number.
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
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：扣货放货、付款状态、成本与利润、试算、上架测量、出库撤销、取消删除、改单号、推送、导出
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 未付款：应收未转已付款（FDEDUCTIONSTATUS：1 未付款自动扣货，2 手动扣货，3 手动放货）
        /// </summary>
        private const string UnpaidFee = "exists(select 1 from T_SAL_WAYBILL_FEE f where f.FWAYBILLID=w.FID and isnull(f.FPAYMENTSTATUS,'')<>'已付款' and isnull(f.FTOTALAMOUNT,0)>0)";

        /// <summary>
        /// Merges the ids text with the optional single Id; for example, ids "5,7" with Id 9 goes
        /// through IdList as "5,7,9". If IdList yields an empty string, "null" is returned, so "in
        /// (null)" matches no row.
        /// </summary>
        private static string HoldIds(string ids, long? id = null)
        {
            string list = IdList((ids ?? "") + "," + id);
            return list == "" ? "null" : list;
        }

        /// <summary>
        /// 运单查询条件：客户、运单号、业务员、状态、创建日期
        /// </summary>
        private static StringBuilder HoldWhere(List<SqlParameter> parameters, object customerId, string number, long? salerId, string status, string startDate, string endDate)
        {
            StringBuilder where = new StringBuilder();
            // A null or empty customer id is passed as null. Anything else is converted with ToInt
            // first.
            CommonDALHelper.AddFilter(where, parameters, "w.FCUSTOMERID", customerId == null || customerId.ToString() == "" ? null : (object)customerId.ToInt());
            CommonDALHelper.AddFilter(where, parameters, "w.FNUMBER", number);
            CommonDALHelper.AddFilter(where, parameters, "w.FSALERID", salerId);
            CommonDALHelper.AddFilter(where, parameters, "w.FSTATUS", status);
            CommonDALHelper.AddFilter(where, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(startDate) ? null : (object)startDate.ToDate(), ">=");
            // The end date is moved one day forward and compared with "<", so a record created at
            // any time on the end day is still included.
            CommonDALHelper.AddFilter(where, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(endDate) ? null : (object)endDate.ToDate().AddDays(1), "<");
            return where;
        }

        #region 扣货、放货、付款状态
        /// <summary>
        /// 查询未付款运单（包括扣货中的）
        /// </summary>
        public static List<V_WayBillModel> QueryUnpaidWayBill(UserSession userSession, V_WayBillModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            StringBuilder where = HoldWhere(parameters, model.CustomerId, model.Number, model.SalerId, model.Status, model.StartDate, model.EndDate);
            // The inner join leaves out waybills with no fee row, and cancelled waybills are
            // excluded. A waybill still on hold (status 1 or 2) is listed even after its fee is
            // paid.
            string sql = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID::varchar CustomerId,c.FNAME CustomerName,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
                w.FCREATEDATE CreateDate,f.FTOTALAMOUNT TotalAmount,f.FACTUALPAYMENT ActualPayment from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID
                where isnull(w.FSTATUS,'')<>'已取消' and (" + UnpaidFee + " or isnull(w.FDEDUCTIONSTATUS,0) in (1,2))" + where + " order by w.FID";
            return CommonDALHelper.QueryList<V_WayBillModel>(sql, parameters);
        }

        /// <summary>
        /// 批量更新扣货状态：未付款的运单扣货，已付款的放货；手动扣货、放货的不变
        /// </summary>
        public static bool BatchCheckDeductionState(UserSession userSession)
        {
            // Only rows in the automatic states 0 and 1 are touched, so manual holds (2) and
            // releases (3) survive. The last condition skips rows already in the right state, so
            // their modifier and modify date are left unchanged.
            string sql = string.Format(@"update T_SAL_WAYBILL w set FDEDUCTIONSTATUS=case when {0} then 1 else 0 end,FMODIFIERID=@UserId,FMODIFYDATE=getdate()
                where isnull(w.FDEDUCTIONSTATUS,0) in (0,1) and isnull(w.FSTATUS,'')<>'已取消' and isnull(w.FDEDUCTIONSTATUS,0)<>(case when {0} then 1 else 0 end)", UnpaidFee);
            // The update result is ignored, and the method always reports true.
            SqlHelper.ExecuteSQL(sql, P("@UserId", userSession.UserId));
            return true;
        }

        /// <summary>
        /// 手动扣货（Id 或 ids）
        /// </summary>
        public static bool WayBillWithholding_A(WayBillModel model)
        {
            return SetDeductionStatus(model, 2);
        }

        /// <summary>
        /// 手动放货（Id 或 ids）
        /// </summary>
        public static bool WayBillRelease_A(WayBillModel model)
        {
            return SetDeductionStatus(model, 3);
        }

        /// <summary>
        /// 扣货
        /// </summary>
        public static bool WayBillWithholding(WayBillModel model)
        {
            return SetDeductionStatus(model, 1);
        }

        /// <summary>
        /// 放货
        /// </summary>
        public static bool WayBillRelease(WayBillModel model)
        {
            return SetDeductionStatus(model, 0);
        }

        private static bool SetDeductionStatus(WayBillModel model, int status)
        {
            // With neither ids nor Id, the list becomes "in (null)" and the method returns false.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FDEDUCTIONSTATUS=@Status,FMODIFYDATE=getdate() where FID in ({0})", HoldIds(model.ids, model.Id)), P("@Status", status)) > 0;
        }

        /// <summary>
        /// 内部确认付款：应收转已付款（实付为空时取应收合计），自动扣货的放货
        /// </summary>
        public static bool WayBillPaid(BatchWaybillModel model, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(model.WaybillIds);
            // Fee rows already marked paid keep their payment date. FACTUALPAYMENT keeps any
            // stored amount and otherwise takes the total. Only automatic holds (1) are released,
            // so a manual hold (2) stays in place.
            string sql = string.Format(@"update T_SAL_WAYBILL_FEE set FPAYMENTSTATUS='已付款',FPAYMENTDATE=getdate(),FACTUALPAYMENT=isnull(FACTUALPAYMENT,FTOTALAMOUNT),FMODIFIERID=@UserId,FMODIFYDATE=getdate()
                where FWAYBILLID in ({0}) and isnull(FPAYMENTSTATUS,'')<>'已付款';
                update T_SAL_WAYBILL set FDEDUCTIONSTATUS=0 where FID in ({0}) and FDEDUCTIONSTATUS=1;", ids);
            return SqlHelper.ExecuteSQL(sql, P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 运单强制退回到待更新运费：未核销的应收退回未付款，清空付款信息，运单状态为待更新运费
        /// </summary>
        public static bool ReturnWayBillPaymentStatus(BatchWaybillModel model, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList(model.WaybillIds);
            // One active write-off record on any selected waybill stops the whole batch with an
            // exception before anything changes.
            if (SqlHelper.Query(string.Format("select 1 from T_AR_WRITEOFFRECORDS where FSRCID in ({0}) and FDISABLESTATUS=0", ids)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("运单已核销，不能退回");
            }
            // Payment details are cleared and the status is reset whatever state each selected
            // waybill was in.
            string sql = string.Format(@"update T_SAL_WAYBILL_FEE set FPAYMENTSTATUS='未付款',FPAYMENTDATE=null,FPAYMENTSERIALNO=null,FACTUALPAYMENT=null,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FWAYBILLID in ({0});
                update T_SAL_WAYBILL set FSTATUS='待更新运费',FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0});", ids);
            return SqlHelper.ExecuteSQL(sql, P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 成本、利润、试算
        private static decimal ChargeOf(bool marine, decimal weight, decimal volume)
        {
            // Marine charges by volume as given. Air charges by the larger of actual weight and
            // volume·1000000/6000, rounded to 2 places; for example, volume 0.12 and weight 15
            // gives max(15, 20.00) = 20.00.
            return marine ? volume : Math.Max(weight, Math.Round(volume * 1000000 / 6000, 2));
        }

        /// <summary>
        /// 渠道在有效期内、未禁用、品名相符的价目单价，没有时为 null
        /// </summary>
        private static decimal? PriceOf(string table, bool marine, long channelId, string goodsType, decimal charge, string orderBy)
        {
            // Goods-type rows apply only when they match; rows with no goods type apply to
            // everything. Air prices also need the charge to fall in the weight band, StartWeight
            // ≤ charge < EndWeight. When several rows qualify, orderBy decides which one "limit 1"
            // keeps.
            string sql = string.Format(@"select p.Price from {0} p where p.ChannelId=@ChannelId and p.ForbidStatus=0 and (p.BegDate is null or p.BegDate<=getdate()) and (p.EndDate is null or p.EndDate>=getdate())
                and (isnull(p.GoodsType,'')='' or p.GoodsType=@GoodsType){1} order by {2} limit 1", table, marine ? "" : " and isnull(p.StartWeight,0)<=@Charge and (p.EndWeight is null or p.EndWeight>@Charge)", orderBy);
            DataTable dt = SqlHelper.Query(sql, P("@ChannelId", channelId), P("@GoodsType", goodsType ?? ""), P("@Charge", charge)).Tables[0];
            // With no price row, null is returned, and TryFreight then leaves that channel out.
            return dt.Rows.Count == 0 ? (decimal?)null : dt.Rows[0][0].ToDecimal();
        }

        /// <summary>
        /// 运单成本查询
        /// </summary>
        public static List<V_WayBillModelCost> QueryWayBillCost(V_WayBillModelCost model, UserSession userSession)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // No status filter is applied here. The inner join returns only waybills that have a
            // cost row.
            StringBuilder where = HoldWhere(parameters, model.CustomerId, model.Number, model.SalerId, null, model.StartDate, model.EndDate);
            CommonDALHelper.AddFilter(where, parameters, "w.FID", model.WayBillId);
            CommonDALHelper.AddFilter(where, parameters, "w.FSHIPPINGCHANNELID", model.ShippingChannelId);
            string sql = @"select k.FID Id,w.FID WayBillId,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,w.FSALERID SalerId,w.FSHIPPINGCHANNELID ShippingChannelId,s.FNAME ShippingChannelName,
                k.FUNITPRICE UnitPrice,k.FCHARGEVOLUME ChargeVolume,k.FTOTALAMOUNT TotalAmount,k.FSUBMITSTATUS SubmitStatus,k.FAUDITSTATUS AuditStatus,w.FCREATEDATE CreateDate
                from T_SAL_WAYBILL_C k join T_SAL_WAYBILL w on w.FID=k.FWAYBILLID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_BD_SHIPPINGCHANNELENTRY s on s.FID=w.FSHIPPINGCHANNELID
                where 1=1" + where + " order by w.FID";
            return CommonDALHelper.QueryList<V_WayBillModelCost>(sql, parameters);
        }

        /// <summary>
        /// The left joins count a missing fee or cost row as 0. Profit is receivable minus cost, so
        /// a fee of 300 against a cost of 220 shows a profit of 80. Cancelled waybills are
        /// excluded, and callers append their filters after this WHERE.
        /// </summary>
        private const string ProfitSelect = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID::varchar CustomerId,c.FNAME CustomerName,w.FSALERID SalerId,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
            w.FCREATEDATE CreateDate,isnull(f.FTOTALAMOUNT,0) TotalAmount,isnull(k.FTOTALAMOUNT,0) CostAmount,isnull(f.FTOTALAMOUNT,0)-isnull(k.FTOTALAMOUNT,0) Profit
            from T_SAL_WAYBILL w left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_SAL_WAYBILL_C k on k.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID
            where isnull(w.FSTATUS,'')<>'已取消'";

        /// <summary>
        /// 运单收入成本利润查询（oblaria，不分页）
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillProfit_MF(UserSession userSession, V_WayBillModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            return CommonDALHelper.QueryList<V_WayBillModel>(ProfitSelect + HoldWhere(parameters, model.CustomerId, model.Number, model.SalerId, model.Status, model.StartDate, model.EndDate) + " order by w.FID", parameters);
        }

        /// <summary>
        /// 按柜毛利（oblaria）：每柜一行，Id 为柜子，Number 为柜号，Qty 为运单数，收入、成本、利润为柜内运单合计
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillProfitByContainer_MF(UserSession userSession, V_WayBillModel model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Filtered profit rows are grouped per container. A waybill in no container drops out
            // of the inner join, and one listed in two containers is counted in both.
            string sql = "select k.FID Id,k.FINSIDENO Number,count(1)::int Qty,sum(t.Weight) Weight,sum(t.Volume) Volume,sum(t.TotalAmount) TotalAmount,sum(t.CostAmount) CostAmount,sum(t.Profit) Profit from ("
                + ProfitSelect + HoldWhere(parameters, model.CustomerId, model.Number, model.SalerId, model.Status, model.StartDate, model.EndDate)
                + ") t join T_SAL_CONTAINER_W cw on cw.FWAYBILLID=t.Id join T_SAL_CONTAINER k on k.FID=cw.FCONTAINERID group by k.FID,k.FINSIDENO order by k.FID";
            return CommonDALHelper.QueryList<V_WayBillModel>(sql, parameters);
        }

        /// <summary>
        /// 运费试算：按重量、体积（和品名）对每个未禁用的渠道查价目（空运按重量段，海运按体积），有价目的渠道按运费排列
        /// </summary>
        public static List<TryFreightResultModel> TryFreight(WayBillModel model, int IsNeedCalOps, UserSession userSession)
        {
            // At least one of weight or volume must be positive; nulls count as 0.
            if ((model.Weight ?? 0) <= 0 && (model.Volume ?? 0) <= 0)
            {
                throw new Exception("请输入重量或体积");
            }
            // The goods-nature name becomes the goods-type filter. Without one, the filter is "",
            // which matches only price rows with no goods type.
            string goodsType = model.GoodsNatureId > 0 ? SqlHelper.Query("select FNAME from T_BD_SUPPORTINFO where FID=@Id", P("@Id", model.GoodsNatureId)).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()).FirstOrDefault() : "";
            // A null or 0 channel id tries every enabled channel, in FSEQ order.
            DataTable channels = SqlHelper.Query("select FID,FNAME,FTRANSPORTTYPE,isnull(FISONLINE,0) FISONLINE from T_BD_SHIPPINGCHANNELENTRY where FFORBIDSTATUS=0 and (@Id=0 or FID=@Id) order by FSEQ,FID",
                P("@Id", model.ShippingChannelId ?? 0)).Tables[0];
            List<TryFreightResultModel> list = new List<TryFreightResultModel>();
            foreach (DataRow row in channels.Rows)
            {
                // A channel is treated as sea freight when its transport type text contains "海";
                // every other channel uses the air price list and weight bands.
                bool marine = row["FTRANSPORTTYPE"].ToString().Contains("海");
                decimal charge = ChargeOf(marine, model.Weight ?? 0, model.Volume ?? 0);
                // "p.Id desc" makes the highest-id matching price row win.
                decimal? price = PriceOf(marine ? "T_BD_MARINEPRICELIST" : "T_BD_AIRPRICELIST", marine, row["FID"].ToInt(), goodsType, charge, "p.Id desc");
                if (price != null)
                {
                    // Freight is unit price times charge, rounded to 2 places; for example, 12.5 ×
                    // 20.00 = 250.00. TotalAmount is set to the same value.
                    decimal freight = Math.Round(price.Value * charge, 2);
                    list.Add(new TryFreightResultModel { ShippingChannelId = row["FID"].ToInt(), ShippingChannelName = row["FNAME"].ToString(), ChargeVolume = charge, UnitPrice = price,
                        Freight = freight, TotalAmount = freight, IsOnLine = row["FISONLINE"].ToString() });
                }
            }
            // The cheapest channel comes first.
            return list.OrderBy(x => x.Freight).ToList();
        }
        #endregion

        #region 上架、测量、货物图片、出库
        /// <summary>
        /// 运单上架：记货架号
        /// </summary>
        public static bool WayBillPutShelf(BatchWaybillDeclare model, UserSession userSession)
        {
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { P("@UserId", userSession.UserId) };
            int i = 0;
            foreach (WayBillDeclareModel item in model.DeclareCollection ?? new List<WayBillDeclareModel>())
            {
                // Because the batch runs only after the loop, one blank shelf number aborts the
                // whole request with nothing saved.
                if (string.IsNullOrWhiteSpace(item.ShelfNo))
                {
                    throw new Exception("请输入货架号");
                }
                sql.AppendFormat("update T_SAL_WAYBILL set FSHELFNO=@S{0},FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@W{0};", i);
                parameters.Add(P("@S" + i, item.ShelfNo));
                parameters.Add(P("@W" + i++, item.WayBillId ?? 0));
            }
            // An empty collection returns false without a database call.
            return i > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 测量完成：确认体积、重量取货物（箱）合计（没有箱时取提交的体积、重量），运单状态为已测量
        /// </summary>
        public static bool WayBillCompletedMeasure(WayBillModel model, UserSession userSession)
        {
            // Each confirmed value takes the sum of the waybill's box rows first. With no boxes
            // the sum is null, so the submitted value is used, and if that is also null the
            // waybill's own value stays. Cancelled waybills are not changed.
            string sql = @"update T_SAL_WAYBILL w set FCONFIRMVOLUME=coalesce((select sum(v.FVOLUME) from T_SAL_WAYBILL_V v where v.FWAYBILLID=w.FID),@Volume,w.FVOLUME),
                FCONFIRMWEIGHT=coalesce((select sum(v.FWEIGHT) from T_SAL_WAYBILL_V v where v.FWAYBILLID=w.FID),@Weight,w.FWEIGHT),FSTATUS='已测量',FMODIFIERID=@UserId,FMODIFYDATE=getdate()
                where w.FID=@Id and isnull(w.FSTATUS,'')<>'已取消'";
            return SqlHelper.ExecuteSQL(sql, P("@Id", model.Id ?? 0), P("@Volume", model.Volume), P("@Weight", model.Weight), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 更新运单货物（箱）的图片
        /// </summary>
        public static bool UpdateWaybillGoodsImage(UserSession userSession, WayBillVolumeModel model)
        {
            // A WayBillId of 0 or null skips the check that the box belongs to that waybill.
            return SqlHelper.ExecuteSQL("update T_SAL_WAYBILL_V set FIMAGEURL=@ImageUrl where FID=@Id and (@WayBillId=0 or FWAYBILLID=@WayBillId)",
                P("@ImageUrl", model.ImageUrl), P("@Id", model.Id ?? 0), P("@WayBillId", model.WayBillId ?? 0)) > 0;
        }

        /// <summary>
        /// 扫描出库：按运单号（或 Id）出库；扣货中、已取消或已出库的不能出库
        /// </summary>
        public static HttpResponseModel ScanningPicking(WayBillModel model, UserSession userSession)
        {
            HttpResponseModel hrm = new HttpResponseModel { code = HttpResponseCode.Fail };
            // The lookup matches either the number or the id. If both match different waybills,
            // the one with the lowest FID is used.
            DataTable dt = SqlHelper.Query("select FID,FNUMBER,isnull(FDEDUCTIONSTATUS,0) FDEDUCTIONSTATUS,isnull(FPICKSTATUS,0) FPICKSTATUS,FSTATUS from T_SAL_WAYBILL where FNUMBER=@Number or FID=@Id order by FID limit 1",
                P("@Number", model.Number ?? ""), P("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                hrm.msg = "运单不存在！";
                return hrm;
            }
            DataRow row = dt.Rows[0];
            // Only holds 1 and 2 block pick-out; a manual release (3) may leave.
            if (new[] { 1, 2 }.Contains(row["FDEDUCTIONSTATUS"].ToInt()))
            {
                hrm.msg = "运单已扣货，不能出库！";
            }
            else if (row["FSTATUS"].ToString() == "已取消" || row["FPICKSTATUS"].ToInt() == 1)
            {
                // A cancelled waybill is reported as cancelled before the already-picked check is
                // considered.
                hrm.msg = string.Format("运单{0}，不能出库！", row["FSTATUS"].ToString() == "已取消" ? "已取消" : "已出库");
            }
            else
            {
                // The update's result is not checked; success is reported once the checks pass.
                SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FPICKSTATUS=1,FPICKERID=@UserId,FDELIVERYDATE=getdate(),FSTATUS='已出库' where FID=@Id", P("@UserId", userSession.UserId), P("@Id", row["FID"].ToInt()));
                hrm.code = HttpResponseCode.Success;
                hrm.msg = "出库成功！";
                // The waybill number returned here is what ScanningPicking_ZALDAREN uses to find
                // the waybill for its outstock record.
                hrm.data = row["FNUMBER"].ToString();
            }
            return hrm;
        }

        /// <summary>
        /// 扫描出库（提拉线）：出库后生成出库单，返回出库单号
        /// </summary>
        public static HttpResponseModel ScanningPicking_ZALDAREN(WayBillModel model, UserSession userSession)
        {
            HttpResponseModel hrm = ScanningPicking(model, userSession);
            if (hrm.code == HttpResponseCode.Success)
            {
                // The outstock number is "CK", today's date as YYYYMMDD and the waybill id
                // zero-padded to 6 digits, so id 123 ends in 000123.
                hrm.data = SqlHelper.Query(@"insert into T_SAL_OUTSTOCK(Number,WayBillId,CreaterId,CreateDate) select 'CK'||to_char(now(),'YYYYMMDD')||lpad(FID::varchar,6,'0'),FID,@UserId,getdate()
                    from T_SAL_WAYBILL where FNUMBER=@Number returning Number", P("@Number", hrm.data), P("@UserId", userSession.UserId)).Tables[0].Rows[0][0].ToString();
            }
            return hrm;
        }

        /// <summary>
        /// 撤销出货：已出库的运单退回已入库，删除其出库单
        /// </summary>
        public static bool CancelShipmentWayBill(WayBillModel model, UserSession userSession)
        {
            // Only a picked waybill (FPICKSTATUS=1) can be reversed; anything else throws before
            // any change.
            if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FID=@Id and FPICKSTATUS=1", P("@Id", model.Id ?? 0)).Tables[0].Rows.Count == 0)
            {
                throw new Exception("运单未出货，不能撤销出货！");
            }
            // The waybill returns to "已入库" whatever status it had before picking, and its outstock
            // rows are removed in the same batch.
            return SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL set FPICKSTATUS=0,FPICKERID=null,FDELIVERYDATE=null,FSTATUS='已入库',FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id;
                delete from T_SAL_OUTSTOCK where WayBillId=@Id;", P("@Id", model.Id ?? 0), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 取消、删除、改单号、日志
        /// <summary>
        /// 取消订单（Id 或 ids）：已付款或已出库的不能取消
        /// </summary>
        public static bool CancelOrder(UserSession userSession, WayBillModel model)
        {
            string ids = HoldIds(model.ids, model.Id);
            // The whole selection is checked first, and any picked or paid waybill aborts the
            // request with all blocking numbers listed.
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FNUMBER from T_SAL_WAYBILL w where w.FID in ({0}) and (isnull(w.FPICKSTATUS,0)=1
                or exists(select 1 from T_SAL_WAYBILL_FEE f where f.FWAYBILLID=w.FID and f.FPAYMENTSTATUS='已付款'))", ids)).Tables[0];
            if (dt.Rows.Count > 0)
            {
                throw new Exception(string.Format("运单{0}已付款或已出库，不能取消", string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r[0]))));
            }
            // Waybills already cancelled are skipped, so a selection that was entirely cancelled
            // already returns false.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FSTATUS='已取消',FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0}) and isnull(FSTATUS,'')<>'已取消'", ids),
                P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 删除运单（Id 或 ids）：已付款的不能删除；运单整行移入回收站（T_SAL_DELETERECOVERYWAYBILL），记操作日志
        /// </summary>
        public static bool DeleteWayBill_New(UserSession userSession, WayBillModel model)
        {
            string ids = HoldIds(model.ids, model.Id);
            // A single paid fee row anywhere in the selection blocks the whole delete.
            if (SqlHelper.Query(string.Format("select 1 from T_SAL_WAYBILL_FEE where FWAYBILLID in ({0}) and FPAYMENTSTATUS='已付款'", ids)).Tables[0].Rows.Count > 0)
            {
                throw new Exception("运单已付款，不能删除");
            }
            // Each full waybill row is copied as JSONB into the recovery table before the delete
            // in the same batch. Child tables are not copied here.
            string sql = string.Format(@"insert into T_SAL_DELETERECOVERYWAYBILL(Id,DeleterId,Data) select FID,@UserId,to_jsonb(t) from T_SAL_WAYBILL t where FID in ({0});
                delete from T_SAL_WAYBILL where FID in ({0});", ids);
            // The log's BillId is the single Id (0 when only ids were given), and Contents records
            // the full id list.
            return CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = model.Id ?? 0, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(),
                OperateType = "删除运单", Contents = ids }, sql, new[] { P("@UserId", userSession.UserId) });
        }

        /// <summary>
        /// 修改柜号或者托运单号（FTRACKNO），记操作日志
        /// </summary>
        public static bool ChangeTrackNO(UserSession userSession, WayBillModel model)
        {
            // The value written to FTRACKNO comes from ExpressNo.
            return CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = model.Id, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(),
                OperateType = "修改单号", Contents = model.ExpressNo }, "update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id",
                new[] { P("@TrackNo", model.ExpressNo), P("@UserId", userSession.UserId), P("@Id", model.Id ?? 0) });
        }

        /// <summary>
        /// 修改子订单（拆出的运单，FSPLITID 为原运单）的快递单号，记操作日志
        /// </summary>
        public static bool ChangeSubOrderTrackNO(UserSession userSession, WayBillModel model)
        {
            // FSPLITID must be set, so only split-off waybills change; any other id updates
            // nothing.
            return CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = model.Id, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(),
                OperateType = "修改子订单单号", Contents = model.ExpressNo }, "update T_SAL_WAYBILL set FTRACKNO=@TrackNo,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@Id and FSPLITID is not null",
                new[] { P("@TrackNo", model.ExpressNo), P("@UserId", userSession.UserId), P("@Id", model.Id ?? 0) });
        }

        /// <summary>
        /// 查询订单（运单）的操作日志
        /// </summary>
        public static List<V_OperationLogModel> QueryOrderOperateLog(V_OperationLogModel model)
        {
            if (string.IsNullOrWhiteSpace(model.TableName))
            {
                // With no table name given, the log query defaults to waybill logs.
                model.TableName = DBTableName.WAYBILL;
            }
            return CommonDALHelper.QueryOperateLog(model);
        }
        #endregion

        #region 新增、推送、导出、标签
        /// <summary>
        /// 导入对账单：每行新增一张运单（客户取行上的或对账单的），运单号重复的不导入
        /// </summary>
        public static bool BatchAddWayBill(AccountStatementModel model, UserSession userSession)
        {
            List<WayBillModel> rows = model.Data ?? new List<WayBillModel>();
            // Every row is validated before any insert, so one blank number rejects the whole
            // import.
            if (rows.Count == 0 || rows.Any(r => string.IsNullOrWhiteSpace(r.Number)))
            {
                throw new Exception("运单号不能为空");
            }
            // The numbers are joined with newlines and split again in SQL, so a single parameter
            // can check them all against existing waybills.
            string numbers = string.Join(",", SqlHelper.Query("select FNUMBER from T_SAL_WAYBILL where FNUMBER = any(string_to_array(@Numbers,'\n'))", P("@Numbers", string.Join("\n", rows.Select(r => r.Number)))).Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
            if (numbers != "")
            {
                throw new Exception("运单号已存在：" + numbers);
            }
            foreach (WayBillModel row in rows)
            {
                // The defaults are written onto the caller's row objects before each AddWayBill
                // call.
                row.CustomerId = row.CustomerId ?? model.CustomerId;
                row.Status = row.Status ?? "待入库";
                AddWayBill(userSession, row);
            }
            return true;
        }

        /// <summary>
        /// 运单推送：运单和其申报品名推送到平台（Platform:BaseAddress），写回平台给的跟踪号并标记已推送
        /// </summary>
        public static bool BatchPushWaybill(BatchWaybillDeclare model, UserSession userSession)
        {
            // A null WayBillId enters the list as "0".
            string ids = CommonDALHelper.IdList((model.DeclareCollection ?? new List<WayBillDeclareModel>()).Select(d => (d.WayBillId ?? 0).ToString()));
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FNUMBER Number,w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,
                (select string_agg(d.GoodsName||'*'||d.Qty,',' order by d.Id) from T_SAL_WAYBILLDECLARE d where d.WayBillId=w.FID) Declares from T_SAL_WAYBILL w where w.FID in ({0}) order by w.FID", ids)).Tables[0];
            // In the set fragment, {0} becomes each reply item's index, so the first item writes
            // @T0 into FTRACKNO.
            return PushWayBills(dt, "Platform:BaseAddress", "/platform/waybill/push", "FISPUSH=1,FTRACKNO=@T{0}");
        }

        /// <summary>
        /// 批量推送运单到黑猫（TCat:BaseAddress）：收件人、电话、地址、件数、重量，写回黑猫托运单号
        /// </summary>
        public static bool BatchPushWaybill_TT(BatchWaybillDeclare model, UserSession userSession)
        {
            string ids = CommonDALHelper.IdList((model.DeclareCollection ?? new List<WayBillDeclareModel>()).Select(d => (d.WayBillId ?? 0).ToString()));
            DataTable dt = SqlHelper.Query(string.Format(@"select FNUMBER Number,FConsignees Consignees,FTEL Tel,FAddress Address,FPostcode Postcode,FQTY Qty,FWEIGHT Weight from T_SAL_WAYBILL
                where FID in ({0}) and isnull(FISPUSH_TT,0)=0 order by FID", ids)).Tables[0];
            return PushWayBills(dt, "TCat:BaseAddress", "/tcat/order/create", "FISPUSH_TT=1,FDELIVERYEXPRESSCOMPANY='黑猫',FDELIVERYEXPRESSNO=@T{0}");
        }

        private static bool PushWayBills(DataTable dt, string baseAddressKey, string path, string set)
        {
            if (dt.Rows.Count == 0)
            {
                // This throws before any request is sent when nothing was selected.
                throw new Exception("没有可推送的运单");
            }
            JObject answer = PostPlatform(baseAddressKey, path, dt);
            if (answer.Value<int>("code") != 0)
            {
                // A nonzero reply code aborts with the service's own message, and nothing is
                // written back.
                throw new Exception(answer.Value<string>("msg"));
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            int i = 0;
            foreach (JToken item in answer["data"])
            {
                // Each reply item updates the waybill whose FNUMBER equals the item's Number. An
                // item whose number matches no waybill changes nothing.
                sql.AppendFormat(" update T_SAL_WAYBILL set " + set + " where FNUMBER=@N{0};", i);
                parameters.Add(P("@T" + i, item.Value<string>("TrackNo")));
                parameters.Add(P("@N" + i++, item.Value<string>("Number")));
            }
            // An empty data array returns false.
            return i > 0 && SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 查询运单（导出用），分页时返回总数
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillExport(WayBillExportModel model, ref int count)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = ProfitSelect + HoldWhere(parameters, model.CustomerId, model.Number, model.SalerId, model.Status, model.StartDate, model.EndDate);
            // The count uses the same filters without paging. Fresh parameter copies are passed so
            // the objects in parameters are not attached to two commands.
            count = SqlHelper.Query("select count(1) from (" + sql + ") t", parameters.Select(p => P(p.ParameterName, p.Value)).ToArray()).Tables[0].Rows[0][0].ToInt();
            // Paging applies only when both page and limit are positive; page 3 with limit 50
            // gives offset 100.
            sql += " order by w.FID" + (model.page > 0 && model.limit > 0 ? string.Format(" limit {0} offset {1}", model.limit, (model.page - 1) * model.limit) : "");
            return CommonDALHelper.QueryList<V_WayBillModel>(sql, parameters);
        }

        /// <summary>
        /// 导出运单对账单（Excel，ExportFilePath 下），按所选运单或客户、日期；返回文件地址
        /// </summary>
        public static string LJLExportWaybill(UserSession userSession, ExportWaybill model)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // Only customer and date filters apply; selected ids narrow the result further when
            // given.
            StringBuilder where = HoldWhere(parameters, model.CustomerId, null, null, null, model.StartDate, model.EndDate);
            if (!string.IsNullOrWhiteSpace(model.ids))
            {
                where.AppendFormat(" and w.FID in ({0})", HoldIds(model.ids));
            }
            DataTable dt = SqlHelper.Query(@"select w.FNUMBER,c.FNAME CustomerName,w.FGOODSNAME,w.FQTY,w.FWEIGHT,w.FVOLUME,f.FCHARGEVOLUME,f.FUNITPRICE,f.FTOTALAMOUNT,f.FPAYMENTSTATUS,w.FCREATEDATE
                from T_SAL_WAYBILL w left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where isnull(w.FSTATUS,'')<>'已取消'" + where + " order by w.FCREATEDATE,w.FID",
                parameters.ToArray()).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("没有可导出的运单");
            }
            string[] titles = { "运单号", "客户", "品名", "件数", "重量", "体积", "计费重", "单价", "应收合计", "付款状态", "创建日期" };
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("对账单");
            // Row 0 holds the titles and rows 1 to Count hold data. Cells are taken by column
            // position, so the select list must keep the same 11-column order as titles.
            for (int i = 0; i <= dt.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < titles.Length; j++)
                {
                    object value = i == 0 ? titles[j] : dt.Rows[i - 1][j];
                    ICell cell = row.CreateCell(j);
                    // Only int and decimal values are written as numbers, and other numeric types
                    // such as long become text. DateTime values are formatted, and DBNull becomes
                    // an empty string.
                    if (value is int || value is decimal) cell.SetCellValue(Convert.ToDouble(value));
                    else cell.SetCellValue(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString());
                }
            }
            // The file name is the millisecond timestamp alone.
            string url = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath) + "/Statement_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xlsx";
            string path = fileoperate.LocalPath(url);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                workbook.Write(stream);
            }
            return url;
        }

        /// <summary>
        /// 拼团标签：每个所选运单一页（拼团号、运单号、客户、件数、重量、截团时间）；返回文件地址
        /// </summary>
        public static string BatchGetGroupPrintDataCOMONE(UserSession userSession, BatchWaybillModel model)
        {
            DataTable dt = SqlHelper.Query(string.Format(@"select g.FGROUPNUMBER,w.FNUMBER,c.FNUMBER CustomerNumber,w.FQTY,w.FWEIGHT,g.FCUTOFFTIME from T_SAL_WAYBILL w
                join T_SAL_GROUPBUYING g on w.FCOMBINENO=g.FWAYBILLID::varchar left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where w.FID in ({0}) order by g.FID,w.FID", CommonDALHelper.IdList(model.WaybillIds))).Tables[0];
            if (dt.Rows.Count == 0)
            {
                // The exception is raised only when none of the selected waybills belongs to a
                // group.
                throw new Exception("所选运单没有参加拼团");
            }
            return WriteLabelPdf("GroupLabel", dt.Rows.Cast<DataRow>().Select(r => new[] { "GROUP " + r["FGROUPNUMBER"], "" + r["FNUMBER"], "Customer: " + r["CustomerNumber"],
                "Qty: " + r["FQTY"] + "  Weight: " + r["FWEIGHT"], "Cut-off: " + (r["FCUTOFFTIME"] is DBNull ? "" : ((DateTime)r["FCUTOFFTIME"]).ToString("yyyy-MM-dd HH:mm")) }));
        }
        #endregion
    }
}
