/*
 * Implements the waybill data operations: shipping marks, warehouse receipt, splitting and
 * restoring waybills, remark and channel edits, freight pricing and receivables, order import from
 * an external ERP, distribution forecasts, client payment lists, fee import, and invoice and
 * receipt exports. Every method reaches the database through SqlHelper, and several send a
 * multi-statement batch in one ExecuteSQL call so related writes run together. SplitWayBill and
 * RestoreSplitWayBill both use SumVolumesSql to recompute waybill totals from the box rows in
 * T_SAL_WAYBILL_V. The export methods get their rows from QueryInvoiceRows and their paths from
 * ExportFile, then write the file with WriteSheet, a zip of XML entries, or WriteTextPdf.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：唛头、收货、拆单、运费、管易下单、发票与收货单
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 唛头
        /// <summary>
        /// 新增唛头：未指定客户时为当前登录人
        /// </summary>
        public static bool AddMarks(ShippingMarksModel model, UserSession userSession)
        {
            // The session user becomes the customer only when no customer was given and a session
            // exists; otherwise AddShippingMarks inserts whatever CustomerId the model carries,
            // null included.
            if (model.CustomerId == null && userSession != null)
            {
                model.CustomerId = userSession.UserId;
            }
            return AddShippingMarks(model);
        }

        /// <summary>
        /// 新增唛头：同一唛头号（未禁用）只能有一个
        /// </summary>
        public static bool AddShippingMarks(ShippingMarksModel model)
        {
            // Blank numbers are rejected before trimming, so a number made only of spaces never
            // reaches the duplicate check.
            if (string.IsNullOrWhiteSpace(model.Number))
            {
                throw new Exception("唛头不能为空");
            }
            model.Number = model.Number.Trim();
            // Only rows with FFORBIDSTATUS=0 count as duplicates, so a number held only by
            // forbidden marks can be added again. The comparison uses the trimmed number, which is
            // also the value stored.
            if (SqlHelper.Query("select 1 from T_BD_SHIPPINGMARKS where FNUMBER=@Number and FFORBIDSTATUS=0", new SqlParameter("@Number", model.Number)).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("唛头{0}已存在", model.Number));
            }
            // Only the Number, CustomerId and CreaterId properties are written. The result is true
            // when the insert reports at least one affected row.
            return CommonDALHelper.Insert("T_BD_SHIPPINGMARKS", "FID", model, "Number", "CustomerId", "CreaterId") > 0;
        }

        /// <summary>
        /// 删除唛头
        /// </summary>
        public static bool DeleteShippingMarks(ShippingMarksModel model, UserSession userSession)
        {
            // A null Id is sent as 0, and the result is true only when at least one row was
            // deleted.
            return SqlHelper.ExecuteSQL("delete from T_BD_SHIPPINGMARKS where FID=@Id", new SqlParameter("@Id", model.Id ?? 0)) > 0;
        }

        /// <summary>
        /// 查询唛头（按唛头号或客户）及其客户，没有时为 null
        /// </summary>
        public static MarksModel QueryMarks(UserSession userSession, MarksModel model)
        {
            // With a number given, only a mark whose number equals the trimmed input is accepted.
            // With no number, the first mark returned for the customer filter is used.
            ShippingMarksModel mark = QueryShippingMarks(new ShippingMarksModel { Number = model.Number, CustomerId = model.CustomerId }, userSession)
                .FirstOrDefault(m => string.IsNullOrWhiteSpace(model.Number) || m.Number == model.Number.Trim());
            if (mark == null)
            {
                return null;
            }
            MarksModel result = new MarksModel { Id = mark.Id, Number = mark.Number, CustomerId = mark.CustomerId, CreateDate = mark.CreateDate };
            // A null CustomerId is looked up as 0. When no customer row is found, CustomerNumber
            // and CustomerName stay unset and the mark is still returned.
            DataTable customer = SqlHelper.Query("select FNUMBER,FNAME from T_BD_CUSTOMER where FID=@Id", new SqlParameter("@Id", mark.CustomerId ?? 0)).Tables[0];
            if (customer.Rows.Count > 0)
            {
                result.CustomerNumber = customer.Rows[0]["FNUMBER"].ToString();
                result.CustomerName = customer.Rows[0]["FNAME"].ToString();
            }
            return result;
        }
        #endregion

        #region 收货、拆单、备注
        /// <summary>
        /// 运单收货：待入库的运单改为已入库，记下入库时间、仓库和称得的重量体积件数，写一条轨迹；找不到时 Id 为 0
        /// </summary>
        public static WayBillModel WayBillWarehousing(UserSession userSession, WayBillModel model)
        {
            // Matches either the Id or the number, skipping cancelled waybills. A null Id is sent
            // as 0 and a null number as an empty string, so either key alone can locate the
            // waybill.
            DataTable dt = SqlHelper.Query("select FID,FNUMBER,FSTATUS from T_SAL_WAYBILL where (FID=@Id or FNUMBER=@Number) and FSTATUS<>'已取消'",
                new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@Number", model.Number ?? "")).Tables[0];
            if (dt.Rows.Count == 0)
            {
                // Not found is reported to the caller through Id 0 rather than an exception.
                model.Id = 0;
                return model;
            }
            // Only a waybill in the pending-warehousing status may be received. Any other status
            // throws an exception whose message carries the waybill number and its current status.
            if (dt.Rows[0]["FSTATUS"].ToString() != "待入库")
            {
                throw new Exception(string.Format("运单{0}状态为{1}，不能收货", dt.Rows[0]["FNUMBER"], dt.Rows[0]["FSTATUS"]));
            }
            // The model takes the stored Id and number, so a caller that searched by number gets
            // the Id back, and the reverse.
            model.Id = Convert.ToInt64(dt.Rows[0]["FID"]);
            model.Number = dt.Rows[0]["FNUMBER"].ToString();
            // The warehouse and modifier come from the session, so userSession must not be null
            // here.
            StringBuilder sql = new StringBuilder("update T_SAL_WAYBILL set FSTATUS='已入库',FSTORAGEDATE=getdate(),FSTOCKID=@StockId,FMODIFIERID=@UserId,FMODIFYDATE=getdate()");
            // Measured values overwrite the stored ones only when positive; null or zero keeps
            // what is stored. All three parameters are still supplied, with 0 as their default,
            // even when their column is not in the statement.
            if (model.Weight > 0) sql.Append(",FWEIGHT=@Weight");
            if (model.Volume > 0) sql.Append(",FVOLUME=@Volume");
            if (model.QTY > 0) sql.Append(",FQTY=@QTY");
            sql.Append(" where FID=@Id;");
            // The trail row is part of the same batch as the status update, so receipt and its
            // trail entry are sent together.
            sql.Append("insert into T_SAL_WAYBILL_T(FWAYBILLID,FCREATERID,FCREATEDATE,FSTAGE,FDESCRIPTION) values(@Id,@UserId,getdate(),'已入库','运单已收货入库');");
            SqlHelper.ExecuteSQL(sql.ToString(), new SqlParameter("@Id", model.Id), new SqlParameter("@StockId", userSession.StockId), new SqlParameter("@UserId", userSession.UserId),
                new SqlParameter("@Weight", model.Weight ?? 0), new SqlParameter("@Volume", model.Volume ?? 0), new SqlParameter("@QTY", model.QTY ?? 0));
            return model;
        }

        /// <summary>
        /// 按箱重算运单的件数、重量、体积
        /// </summary>
        private const string SumVolumesSql = "update T_SAL_WAYBILL w set FQTY=v.qty,FWEIGHT=v.weight,FVOLUME=v.volume from (select FWAYBILLID,sum(FQTY) qty,sum(FWEIGHT) weight,sum(FVOLUME) volume from T_SAL_WAYBILL_V group by FWAYBILLID) v where v.FWAYBILLID=w.FID and w.FID in({0});";

        /// <summary>
        /// 拆单：把选中的箱拆到新运单（原单号-序号），两单按箱重算件数重量体积；成功时 model 为新运单
        /// </summary>
        public static bool SplitWayBill(UserSession userSession, WayBillModel model)
        {
            long id = model.Id ?? 0;
            // One round trip returns three tables: the non-cancelled waybill, its box ids, and how
            // many waybills were already split from it. A null Id becomes 0.
            DataSet ds = SqlHelper.Query(string.Format("select FID,FNUMBER from T_SAL_WAYBILL where FID={0} and FSTATUS<>'已取消';select FID from T_SAL_WAYBILL_V where FWAYBILLID={0};select count(1) from T_SAL_WAYBILL where FSPLITID={0};", id));
            if (ds.Tables[0].Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            // Box ids are kept as strings so the parsed selection can be compared with them
            // directly.
            List<string> boxes = ds.Tables[1].Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            // Selected ids that do not belong to this waybill are dropped. Example: boxes
            // {11,12,13} and VolumeIds "12,99" give the selection {12}.
            List<string> selected = CommonDALHelper.IdList(new[] { model.VolumeIds }).Split(',').Where(boxes.Contains).ToList();
            // The selection must leave at least one box on the original, and it must move at least
            // one box.
            if (selected.Count == 0 || selected.Count == boxes.Count)
            {
                throw new Exception("请选择要拆出的箱（不能是全部箱）");
            }
            long newId = getWaybillId();
            // The suffix is the count of existing splits plus one. Example: for "A100" with two
            // splits already, the new number is "A100-3". RestoreSplitWayBill deletes the split
            // rows, so numbering starts again at 1 after a restore.
            string number = string.Format("{0}-{1}", ds.Tables[0].Rows[0]["FNUMBER"], Convert.ToInt32(ds.Tables[2].Rows[0][0]) + 1);
            StringBuilder sql = new StringBuilder();
            // The new row copies the header fields of the original, sets FSPLITID to the
            // original's FID, and records the current user as creator. Fee rows are not copied.
            sql.AppendFormat(@"insert into T_SAL_WAYBILL(FID,FNUMBER,FSPLITID,FCUSTOMERID,FSALERID,FCOMPANYID,FSTATUS,FGOODSNAME,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FGOODSNATUREID,FPORTID,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FSTOCKID,FSTORAGEDATE,FREMARKS,FCREATERID,FCREATEDATE)
                select {1},@Number,FID,FCUSTOMERID,FSALERID,FCOMPANYID,FSTATUS,FGOODSNAME,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FGOODSNATUREID,FPORTID,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FSTOCKID,FSTORAGEDATE,FREMARKS,{2},getdate() from T_SAL_WAYBILL where FID={0};", id, newId, userSession.UserId);
            // Only selected boxes still attached to the original are moved to the new waybill.
            sql.AppendFormat("update T_SAL_WAYBILL_V set FWAYBILLID={0} where FWAYBILLID={1} and FID in({2});", newId, id, string.Join(",", selected));
            // Both waybills are recomputed after the move, so their quantity, weight and volume
            // equal the sums of their own boxes.
            sql.AppendFormat(SumVolumesSql, id + "," + newId);
            // The insert, the box move and the recompute run as one batch. Only the new number is
            // passed as a parameter.
            SqlHelper.ExecuteSQL(sql.ToString(), new SqlParameter("@Number", number));
            // The log entry is recorded against the original waybill and lists the boxes moved.
            CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = id, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(), OperateType = "拆单", Contents = string.Format("拆出运单{0}，箱：{1}", number, string.Join(",", selected)), JsonData = "" });
            // The model now describes the new waybill, giving the caller its Id and number.
            model.Id = newId;
            model.Number = number;
            return true;
        }

        /// <summary>
        /// 恢复拆单：拆出运单的箱回到原运单，删除拆出运单及其费用，原运单按箱重算；给的是拆出运单时恢复其原运单
        /// </summary>
        public static bool RestoreSplitWayBill(UserSession userSession, WayBillModel model)
        {
            // isnull(FSPLITID,FID) resolves either a split waybill or an original to the
            // original's FID. Example: split 205 with FSPLITID 200 gives 200, and original 200
            // also gives 200.
            DataTable dt = SqlHelper.Query("select isnull(FSPLITID,FID) from T_SAL_WAYBILL where FID=@Id", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            long id = Convert.ToInt64(dt.Rows[0][0]);
            // The same subquery text lists the split waybills in the box update and the fee delete
            // that follow.
            string children = string.Format("select FID from T_SAL_WAYBILL where FSPLITID={0}", id);
            StringBuilder sql = new StringBuilder();
            // Boxes are moved and fees deleted before the split waybills are removed. The
            // subqueries find the split waybills through FSPLITID, so deleting them first would
            // leave nothing to move.
            sql.AppendFormat("update T_SAL_WAYBILL_V set FWAYBILLID={0} where FWAYBILLID in({1});", id, children);
            sql.AppendFormat("delete from T_SAL_WAYBILL_FEE where FWAYBILLID in({0});", children);
            sql.AppendFormat("delete from T_SAL_WAYBILL where FSPLITID={0};", id);
            // Only the original is recomputed, since the split waybills no longer exist after the
            // batch.
            sql.AppendFormat(SumVolumesSql, id);
            // The batch is only built at this point. When there are no split waybills, the method
            // returns false without running it.
            if (SqlHelper.Query(children).Tables[0].Rows.Count == 0)
            {
                return false;
            }
            SqlHelper.ExecuteSQL(sql.ToString());
            CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = id, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(), OperateType = "恢复拆单", Contents = "运单拆单恢复", JsonData = "" });
            // The model is pointed at the original, even when the caller passed a split waybill.
            model.Id = id;
            return true;
        }

        /// <summary>
        /// 修改运单备注（及渠道）：已捡完货的运单不能改渠道，返回 0；运单不存在返回 -1
        /// </summary>
        public static int updateWayBillForRemarks(WayBillModel model)
        {
            // A null pick status is read as 0, meaning not picked.
            DataTable dt = SqlHelper.Query("select isnull(FPICKSTATUS,0) FPICKSTATUS,FSHIPPINGCHANNELID from T_SAL_WAYBILL where FID=@Id", new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return -1;
            }
            // A channel change is detected only for a positive channel that differs from the
            // stored one. A null stored channel reads as an empty string, so any positive channel
            // counts as a change.
            bool changeChannel = model.ShippingChannelId > 0 && dt.Rows[0]["FSHIPPINGCHANNELID"].ToString() != model.ShippingChannelId.ToString();
            // Changing the channel of a picked waybill (status 1) returns 0, and the remarks are
            // not saved either.
            if (changeChannel && Transformation.ToInt(dt.Rows[0]["FPICKSTATUS"]) == 1)
            {
                return 0;
            }
            // FREMARKS is written on every update, and a null Remarks clears it. FBILLREMARKS
            // changes only when BillRemarks is not null.
            StringBuilder sql = new StringBuilder("update T_SAL_WAYBILL set FREMARKS=@Remarks,FMODIFYDATE=getdate()");
            if (model.BillRemarks != null) sql.Append(",FBILLREMARKS=@BillRemarks");
            if (changeChannel) sql.Append(",FSHIPPINGCHANNELID=@ShippingChannelId");
            sql.Append(" where FID=@Id");
            // Returns the affected row count, normally 1, which the caller can tell apart from the
            // 0 and -1 results.
            return SqlHelper.ExecuteSQL(sql.ToString(), new SqlParameter("@Id", model.Id), new SqlParameter("@Remarks", (object)model.Remarks ?? DBNull.Value),
                new SqlParameter("@BillRemarks", model.BillRemarks ?? ""), new SqlParameter("@ShippingChannelId", model.ShippingChannelId ?? 0));
        }
        #endregion

        #region 运费
        /// <summary>
        /// 计算运费：按渠道（未指定时取默认渠道）的运输方式查价目表——空运按重量段，计费重为实重与体积重（体积×1000000/6000）中大者；
        /// 海运按体积。取未禁用、在有效期内、品名相符的价目，默认报价方案优先
        /// </summary>
        public static WayBillFeeModel CalFreight(WayBillModel model, int defaultOrderChannel, UserSession userSession)
        {
            // The goods nature name is left-joined. When there is none, GoodsType reads as an
            // empty string and only price rows with a blank goods type match.
            DataTable dt = SqlHelper.Query("select w.FID,w.FWEIGHT,w.FVOLUME,w.FSHIPPINGCHANNELID,w.FSHIPPINGMETHODID,g.FNAME GoodsType from T_SAL_WAYBILL w left join T_BD_SUPPORTINFO g on g.FID=w.FGOODSNATUREID where w.FID=@Id",
                new SqlParameter("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow row = dt.Rows[0];
            // A positive weight or volume on the model overrides the stored value, so a price can
            // be worked out for new measurements without saving them.
            decimal weight = model.Weight > 0 ? model.Weight.Value : Transformation.ToDecimal(row["FWEIGHT"]);
            decimal volume = model.Volume > 0 ? model.Volume.Value : Transformation.ToDecimal(row["FVOLUME"]);
            // Channel precedence: the model's positive channel, then the stored channel, then
            // defaultOrderChannel when the stored one is null.
            long channelId = model.ShippingChannelId > 0 ? model.ShippingChannelId.Value : row["FSHIPPINGCHANNELID"] is DBNull ? defaultOrderChannel : Convert.ToInt64(row["FSHIPPINGCHANNELID"]);
            DataTable channel = SqlHelper.Query("select FTRANSPORTTYPE from T_BD_SHIPPINGCHANNELENTRY where FID=@Id", new SqlParameter("@Id", channelId)).Tables[0];
            // The rate is sea when the channel's transport type text contains the sea character. A
            // missing channel row falls back to air pricing.
            bool marine = channel.Rows.Count > 0 && channel.Rows[0][0].ToString().Contains("海");
            // For air, the chargeable figure is the larger of actual weight and volume weight.
            // Example: 20 kg and 0.15 m³ give 0.15×1000000/6000 = 25, so the charge is 25. For
            // sea, the volume itself is charged.
            decimal chargeVolume = marine ? volume : Math.Max(weight, Math.Round(volume * 1000000 / 6000, 2));
            // Air prices must also fall in the weight band StartWeight ≤ charge < EndWeight, with
            // a null end band open-ended. Rows from the default scheme sort first, then the
            // highest Id, and only one row is taken.
            string sql = string.Format(@"select p.Price from {0} p left join T_BD_SUPPORTINFO s on s.FID=p.SchemeId
                where p.ChannelId=@ChannelId and p.ForbidStatus=0 and (p.BegDate is null or p.BegDate<=getdate()) and (p.EndDate is null or p.EndDate>=getdate())
                and (isnull(p.GoodsType,'')='' or p.GoodsType=@GoodsType){1} order by isnull(s.FISDEFAULT,0) desc,p.Id desc limit 1",
                marine ? "T_BD_MARINEPRICELIST" : "T_BD_AIRPRICELIST", marine ? "" : " and isnull(p.StartWeight,0)<=@Charge and (p.EndWeight is null or p.EndWeight>@Charge)");
            // @Charge is supplied for sea prices too, even though their query does not use it.
            DataTable price = SqlHelper.Query(sql, new SqlParameter("@ChannelId", channelId), new SqlParameter("@GoodsType", row["GoodsType"].ToString()), new SqlParameter("@Charge", chargeVolume)).Tables[0];
            if (price.Rows.Count == 0)
            {
                throw new Exception(string.Format("渠道没有适用的价目（计费{0}{1}），无法计算运费", chargeVolume, marine ? "方" : "公斤"));
            }
            decimal unitPrice = Transformation.ToDecimal(price.Rows[0][0]);
            // Example: unit price 12.5 and charge 25 give a freight of 312.50 and the formula
            // "12.5×25=312.50".
            decimal freight = Math.Round(unitPrice * chargeVolume, 2);
            // Nothing is saved here; the caller passes the result on, for example to
            // SetWayBillExpenses.
            return new WayBillFeeModel
            {
                WayBillId = model.Id,
                ShippingMethodId = row["FSHIPPINGMETHODID"] is DBNull ? (long?)null : Convert.ToInt64(row["FSHIPPINGMETHODID"]),
                ChargeVolume = chargeVolume,
                UnitPrice = unitPrice,
                Freight = freight,
                CalculationFormula = string.Format("{0}×{1}={2}", unitPrice.ToString("0.##"), chargeVolume.ToString("0.##"), freight.ToString("0.00"))
            };
        }

        /// <summary>
        /// 设置运单应收：各项费用之和为应收合计，减去优惠券和优惠金额为实付；已有应收时修改，否则新增
        /// </summary>
        public static bool SetWayBillExpenses(WayBillModel model, UserSession userSession)
        {
            // The nine charge items that make up the receivable total are summed, with null read
            // as 0.
            decimal?[] fees = { model.Freight, model.Tax, model.ExtrasAmount, model.DeliveryCharge, model.PackingCharge, model.SpecialOperationFee, model.CustomsClearanceFee, model.FumigationCost, model.InsuranceCost };
            decimal total = fees.Sum(f => f ?? 0);
            // Column names match the values below by position: the nine fees, then unit price,
            // charge volume, cost freight, coupon, discount, total, actual payment, and the
            // calculation formula stored in FREMARKS.
            string[] columns = { "FFREIGHT", "FTAX", "FEXTRASAMOUNT", "FDELIVERYCHARGE", "FPACKINGCHARGE", "FSPECIALOPERATIONFEE", "FCUSTOMSCLEARANCEFEE", "FFUMIGATIONCOST", "FINSURANCECOST",
                "FUNITPRICE", "FCHARGEVOLUME", "FCOSTFREIGHT", "FCOUPON", "FPREFERENTIALAMOUNT", "FTOTALAMOUNT", "FACTUALPAYMENT", "FREMARKS" };
            // Actual payment is the total less coupon and discount. Example: freight 300 and tax
            // 20 give a total of 320; a coupon of 10 and a discount of 5 leave 305.
            object[] values = fees.Select(f => (object)(f ?? 0)).Concat(new object[] { model.UnitPrice ?? 0, model.ChargeVolume ?? 0, model.CostFreight ?? 0, model.Coupon ?? 0, model.PreferentialAmount ?? 0,
                total, total - (model.Coupon ?? 0) - (model.PreferentialAmount ?? 0), model.CalculationFormula ?? "" }).ToArray();
            // Parameter names are built from column names, so the update and the insert share one
            // parameter set.
            List<SqlParameter> parameters = columns.Select((c, i) => new SqlParameter("@" + c, values[i])).ToList();
            parameters.Add(new SqlParameter("@Id", model.Id ?? 0));
            parameters.Add(new SqlParameter("@UserId", userSession.UserId));
            // The update changes an existing fee row, and the insert adds one only when none
            // exists. When the waybill is missing, neither affects a row and the result is false.
            string sql = string.Format(@"update T_SAL_WAYBILL_FEE set {0},FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FWAYBILLID=@Id;
                insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FCOMPANYID,FCREATERID,FCREATEDATE,{1}) select FID,FCUSTOMERID,FCOMPANYID,@UserId,getdate(),{2} from T_SAL_WAYBILL
                where FID=@Id and not exists(select 1 from T_SAL_WAYBILL_FEE where FWAYBILLID=@Id);",
                string.Join(",", columns.Select(c => c + "=@" + c)), string.Join(",", columns), string.Join(",", columns.Select(c => "@" + c)));
            return SqlHelper.ExecuteSQL(sql, parameters.ToArray()) > 0;
        }
        #endregion

        #region 管易下单、分销预报
        /// <summary>
        /// 管易下单：按店铺和日期向管易 ERP 分页取订单（gy.erp.trade.get），每个未下过的订单建一张待入库运单，返回新建数；出错返回 -99
        /// </summary>
        public static int bacthDownOrder(WayBillModel model, UserSession userSession)
        {
            try
            {
                int created = 0;
                // Pages of 50 orders are requested until the stop test at the end of the loop is
                // met.
                for (int page = 1; ; page++)
                {
                    JObject answer = GuanYiRequest(new JObject
                    {
                        ["method"] = "gy.erp.trade.get",
                        ["shop_code"] = model.ShopCode,
                        ["start_date"] = model.BegDate,
                        ["end_date"] = model.EndDate,
                        ["page_no"] = page,
                        ["page_size"] = 50
                    });
                    // A reply without an orders array is treated as an empty page, which ends the
                    // loop.
                    JArray orders = (JArray)answer["orders"] ?? new JArray();
                    foreach (JObject order in orders)
                    {
                        string code = (string)order["code"];
                        // An order is skipped when a non-cancelled waybill for the same customer
                        // already carries its code, so re-running an import does not create
                        // duplicates.
                        if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FORDERID=@Code and FCUSTOMERID=@CustomerId and FSTATUS<>'已取消'",
                            new SqlParameter("@Code", code), new SqlParameter("@CustomerId", model.CustomerId ?? 0)).Tables[0].Rows.Count > 0)
                        {
                            continue;
                        }
                        JArray details = (JArray)order["details"] ?? new JArray();
                        // The order code becomes the waybill number. Goods names are joined with
                        // commas and quantities are summed across the order details, with a
                        // missing qty read as 0.
                        WayBillModel wayBill = new WayBillModel
                        {
                            Id = getWaybillId(),
                            Number = code,
                            CustomerId = model.CustomerId,
                            CompanyId = model.CompanyId,
                            CreaterId = model.CreaterId,
                            ShippingChannelId = model.ShippingChannelId,
                            Marks = model.Marks,
                            Consignees = (string)order["receiver_name"],
                            Tel = (string)order["receiver_mobile"],
                            State = (string)order["receiver_province"],
                            City = (string)order["receiver_city"],
                            Area = (string)order["receiver_district"],
                            Address = (string)order["receiver_address"],
                            Postcode = (string)order["receiver_zip"],
                            GoodsName = string.Join(",", details.Select(d => (string)d["item_name"])),
                            QTY = details.Sum(d => (int?)d["qty"] ?? 0),
                            Remarks = (string)order["platform_code"]
                        };
                        // Insert writes only the listed properties. The order id, status and
                        // creation date are set right after by a separate update.
                        CommonDALHelper.Insert("T_SAL_WAYBILL", "FID", wayBill, "Id", "Number", "CustomerId", "CompanyId", "CreaterId", "ShippingChannelId", "Marks", "Consignees", "Tel", "State", "City", "Area", "Address", "Postcode", "GoodsName", "QTY", "Remarks");
                        SqlHelper.ExecuteSQL("update T_SAL_WAYBILL set FORDERID=@Code,FSTATUS='待入库',FCREATEDATE=getdate() where FID=@Id", new SqlParameter("@Code", code), new SqlParameter("@Id", wayBill.Id));
                        created++;
                    }
                    // Stops on an empty page or once the pages fetched cover the total. Example: a
                    // total of 120 stops after page 3, because 3×50=150 ≥ 120.
                    if (orders.Count == 0 || page * 50 >= (int)answer["total"])
                    {
                        break;
                    }
                }
                return created;
            }
            catch (Exception ex)
            {
                // Waybills inserted before the failure stay in the database; the caller only
                // receives -99 and the error is logged.
                new CommonDALHelper().WriteErroLog(userSession, "管易下单", model.ShopCode, false, ex.GetExceptionMessage());
                return -99;
            }
        }

        /// <summary>
        /// 管易 ERP 接口：参数加 appkey、sessionkey 和签名（MD5(secret+json+secret) 大写）POST 到配置的地址；失败时抛出其错误
        /// </summary>
        private static JObject GuanYiRequest(JObject request)
        {
            // Credentials and the address are read from configuration on each request.
            string secret = ConfigHelper.GetConfigValue("GuanYi:Secret");
            request["appkey"] = ConfigHelper.GetConfigValue("GuanYi:AppKey");
            request["sessionkey"] = ConfigHelper.GetConfigValue("GuanYi:SessionKey");
            // The signature covers the compact JSON, which includes appkey and sessionkey but not
            // yet sign. The sign field is added after the digest is computed.
            string json = request.ToString(Formatting.None);
            using (MD5 md5 = MD5.Create())
            {
                // The MD5 digest is written as uppercase hex, two characters per byte.
                request["sign"] = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(secret + json + secret)).Select(b => b.ToString("X2")));
            }
            using (HttpClient client = new HttpClient())
            {
                // The call blocks on .Result until the POST and the body read finish.
                HttpResponseMessage response = client.PostAsync(ConfigHelper.GetConfigValue("GuanYi:BaseAddress"), new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json")).Result;
                JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                // A reply whose success flag is missing or false throws an exception carrying the
                // remote errorDesc.
                if ((bool?)answer["success"] != true)
                {
                    throw new Exception(string.Format("管易：{0}", answer["errorDesc"]));
                }
                return answer;
            }
        }

        /// <summary>
        /// 分销预报下单：快递单号未被有效运单预报过时，建待入库运单和已预报的到货快递并关联，返回运单 FID；重复返回 -1，出错返回 -99
        /// </summary>
        public static int OneForDistribution(WayBillModel model, UserSession userSession)
        {
            try
            {
                // This check sits inside the try, so an empty express number is logged and
                // reported as -99 instead of propagating.
                if (string.IsNullOrWhiteSpace(model.ExpressNo))
                {
                    throw new Exception("快递单号不能为空");
                }
                // Only express numbers linked to non-cancelled waybills count as duplicates, so a
                // number whose waybill was cancelled can be forecast again.
                if (SqlHelper.Query(@"select 1 from T_SAL_DELIVERYEXPRESS d join T_SAL_WAYBILL_E e on e.FEXPRESSID=d.FID join T_SAL_WAYBILL w on w.FID=e.FWAYBILLID
                    where d.FEXPRESSNO=@ExpressNo and w.FSTATUS<>'已取消'", new SqlParameter("@ExpressNo", model.ExpressNo.Trim())).Tables[0].Rows.Count > 0)
                {
                    return -1;
                }
                model.Id = getWaybillId();
                // With no waybill number given, the trimmed express number is used.
                model.Number = string.IsNullOrWhiteSpace(model.Number) ? model.ExpressNo.Trim() : model.Number;
                CommonDALHelper.Insert("T_SAL_WAYBILL", "FID", model, "Id", "Number", "CustomerId", "CompanyId", "CreaterId", "ShippingChannelId", "GoodsNatureId", "PortId", "Marks", "Consignees", "ReceveCompany",
                    "Tel", "State", "City", "Area", "Address", "Postcode", "GoodsName", "Weight", "TotalDeclaredValue", "Remarks");
                // One batch sets status and tracking number, inserts the express record, and links
                // it to the waybill using the FID returned by the insert.
                SqlHelper.ExecuteSQL(@"update T_SAL_WAYBILL set FSTATUS='待入库',FTRACKNO=@ExpressNo,FCREATEDATE=getdate() where FID=@Id;
                    with d as (insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FCOMPANYID,FSTATUS,FISORDER,FWEIGHT,FCREATEDATE)
                    values(@ExpressNo,@CustomerId,@CompanyId,'已预报','已下单',@Weight,getdate()) returning FID) insert into T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID) select @Id,FID from d;",
                    new SqlParameter("@Id", model.Id), new SqlParameter("@ExpressNo", model.ExpressNo.Trim()), new SqlParameter("@CustomerId", model.CustomerId ?? 0),
                    new SqlParameter("@CompanyId", model.CompanyId ?? 0), new SqlParameter("@Weight", model.Weight ?? 0));
                // The new FID is returned as an int.
                return (int)model.Id;
            }
            catch (Exception ex)
            {
                new CommonDALHelper().WriteErroLog(userSession, "分销预报下单", model.ExpressNo, false, ex.GetExceptionMessage());
                return -99;
            }
        }
        #endregion

        #region 电子支付、运费导入
        /// <summary>
        /// 客户待支付的运单：本客户未取消、有应收、未付款也未核销的运单
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillToPayInClient(UserSession userSession, V_WayBillModel model)
        {
            // A waybill needs a fee row with a positive total, an unpaid flag (null counts as
            // unpaid) and no active write-off record.
            string sql = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID CustomerId,c.FNAME CustomerName,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
                w.FCREATEDATE CreateDate,f.FTOTALAMOUNT TotalAmount,f.FACTUALPAYMENT ActualPayment from T_SAL_WAYBILL w join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID
                left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where w.FCUSTOMERID=@CustomerId and w.FSTATUS<>'已取消' and f.FTOTALAMOUNT>0 and isnull(f.ISPAY,0)=0
                and not exists(select 1 from T_AR_WRITEOFFRECORDS r where r.FSRCID=w.FID and r.FDISABLESTATUS=0)";
            // The number filter is a substring match. The @Number parameter is always passed, even
            // when the filter is absent.
            if (!string.IsNullOrWhiteSpace(model.Number)) sql += " and w.FNUMBER like @Number";
            // The customer filter uses the session's UserId, so the list holds only the logged-in
            // client's waybills.
            return Transformation.DataTableToList<V_WayBillModel>(SqlHelper.Query(sql + " order by w.FID desc",
                new SqlParameter("@CustomerId", userSession.UserId), new SqlParameter("@Number", "%" + model.Number + "%")).Tables[0]);
        }

        /// <summary>
        /// 导入计划外成本及运费：按运单号改应收运费（应收合计、实付随之增减）并记一笔成本；有不存在的运单号时不导入
        /// </summary>
        public static bool ImportWaybillFee(ChannelNo channelNo)
        {
            // Rows without a number are ignored. Null Data gives an empty list and the result
            // false.
            List<WayBillModel> rows = (channelNo.Data ?? new List<WayBillModel>()).Where(r => !string.IsNullOrWhiteSpace(r.Number)).ToList();
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            for (int i = 0; i < rows.Count; i++)
            {
                // Every number is checked before anything runs, so one unknown number throws and
                // nothing is imported.
                DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number and FSTATUS<>'已取消'", new SqlParameter("@Number", rows[i].Number.Trim())).Tables[0];
                if (dt.Rows.Count == 0)
                {
                    throw new Exception(string.Format("运单号{0}不存在", rows[i].Number));
                }
                long id = Convert.ToInt64(dt.Rows[0][0]);
                if (rows[i].Freight != null)
                {
                    // The new freight replaces the old one, and the total and actual payment move
                    // by the difference. Example: total 500 with freight 300 and new freight 350
                    // gives a total of 550.
                    sql.AppendFormat(@"update T_SAL_WAYBILL_FEE set FTOTALAMOUNT=isnull(FTOTALAMOUNT,0)-isnull(FFREIGHT,0)+@F{1},FACTUALPAYMENT=isnull(FACTUALPAYMENT,0)-isnull(FFREIGHT,0)+@F{1},
                        FFREIGHT=@F{1},FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FWAYBILLID={0};", id, i);
                    // A waybill with no fee row gets one where freight, total and actual payment
                    // all equal the imported freight.
                    sql.AppendFormat(@"insert into T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FCOMPANYID,FFREIGHT,FTOTALAMOUNT,FACTUALPAYMENT,FCREATERID,FCREATEDATE)
                        select FID,FCUSTOMERID,FCOMPANYID,@F{1},@F{1},@F{1},@UserId,getdate() from T_SAL_WAYBILL where FID={0} and not exists(select 1 from T_SAL_WAYBILL_FEE where FWAYBILLID={0});", id, i);
                    // The row index in @F0, @F1 and so on keeps each row's value distinct within
                    // the single batch.
                    parameters.Add(new SqlParameter("@F" + i, rows[i].Freight.Value));
                }
                if (rows[i].CostFreight != null)
                {
                    // Each import adds a new cost row, so importing the same file twice records
                    // the cost twice.
                    sql.AppendFormat("insert into T_SAL_WAYBILL_C(FWAYBILLID,FTOTALAMOUNT) values({0},@C{1});", id, i);
                    parameters.Add(new SqlParameter("@C" + i, rows[i].CostFreight.Value));
                }
            }
            // Nothing to write, because no row had a freight or cost, returns false.
            if (sql.Length == 0)
            {
                return false;
            }
            // @UserId is shared by all fee statements, so it is added once; a null CreaterId is
            // sent as 0.
            parameters.Add(new SqlParameter("@UserId", channelNo.CreaterId ?? 0));
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }
        #endregion

        #region 发票、收货单
        /// <summary>
        /// 取运单及其箱（没有箱时运单本身算一行）；有不存在的运单时抛出
        /// </summary>
        private static DataTable QueryInvoiceRows(IEnumerable<V_WayBillModel> wayBills)
        {
            // Null entries and missing or non-positive Ids are dropped, and repeated Ids are kept
            // once.
            List<long> ids = wayBills.Where(w => w != null && w.Id > 0).Select(w => w.Id.Value).Distinct().ToList();
            // "null" keeps the in() clause valid when no Id remains; it matches nothing and the
            // check below then throws.
            string idList = ids.Count == 0 ? "null" : string.Join(",", ids);
            // Boxes are left-joined, so a waybill without boxes yields one row whose box fields
            // fall back to the waybill's own values. Rows come ordered by waybill, then box.
            DataTable dt = SqlHelper.Query(string.Format(@"select w.FID,w.FNUMBER,c.FNAME CustomerName,w.FConsignees,w.FTEL,w.FAddress,w.FCREATEDATE,w.FSTORAGEDATE,isnull(w.FTOTALDECLAREDVALUE,0) DeclaredValue,
                isnull(v.FGOODSNAME,w.FGOODSNAME) GoodsName,isnull(v.FQTY,w.FQTY) Qty,isnull(v.FWEIGHT,w.FWEIGHT) Weight,isnull(v.FVOLUME,w.FVOLUME) Volume,v.FLENGTH,v.FWIDTH,v.FHEIGHT
                from T_SAL_WAYBILL w left join T_SAL_WAYBILL_V v on v.FWAYBILLID=w.FID left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where w.FID in({0}) order by w.FID,v.FID", idList)).Tables[0];
            // Requested Ids that returned no row are gathered so the error can name them.
            List<long> missing = ids.Except(dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["FID"]))).ToList();
            // An empty request throws as well, with an empty list in the message.
            if (ids.Count == 0 || missing.Count > 0)
            {
                throw new Exception(string.Format("运单不存在：{0}", string.Join(",", missing)));
            }
            return dt;
        }

        /// <summary>
        /// 导出文件的相对路径（ExportFilePath\文件名）及其本机路径
        /// </summary>
        private static string ExportFile(string fileName, out string localPath)
        {
            // The configured export folder and the file name are joined with a backslash, and
            // fileoperate.LocalPath maps the result to a local path.
            string path = string.Format(@"{0}\{1}", ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath), fileName);
            localPath = fileoperate.LocalPath(path);
            // The folder is created first so File.Create does not fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            return path;
        }

        /// <summary>
        /// 生成运单发票 XML：每张运单一个 XML（收件人、申报价值、货物明细），打成一个 zip，返回其路径；运单不存在时返回空并给出原因
        /// </summary>
        public static string GenerateXml_WayBillInvoice(UserSession userSession, List<V_WayBillModel> wayBillModelList, ref string errMsg)
        {
            DataTable dt;
            try
            {
                // Unlike ExportInvoice_LY, lookup errors here go into errMsg with an empty path
                // returned, instead of propagating.
                dt = QueryInvoiceRows(wayBillModelList);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return "";
            }
            string localPath;
            // The timestamp down to milliseconds in the name keeps exports made close together
            // from sharing a file.
            string path = ExportFile(string.Format("Invoice_{0:yyyyMMddHHmmssfff}.zip", DateTime.Now), out localPath);
            // The archive owns the file stream; disposing it finishes the zip, so the path is
            // returned only after the using block ends.
            using (ZipArchive zip = new ZipArchive(File.Create(localPath), ZipArchiveMode.Create))
            {
                foreach (IGrouping<string, DataRow> wayBill in dt.Rows.Cast<DataRow>().GroupBy(r => r["FNUMBER"].ToString()))
                {
                    // Recipient and declared value repeat on every box row, so they are read from
                    // the first row of the group.
                    DataRow head = wayBill.First();
                    XDocument xml = new XDocument(new XElement("Invoice",
                        new XElement("WayBillNo", wayBill.Key),
                        new XElement("Consignee", head["FConsignees"]),
                        new XElement("Tel", head["FTEL"]),
                        new XElement("Address", head["FAddress"]),
                        new XElement("DeclaredValue", head["DeclaredValue"]),
                        new XElement("Goods", wayBill.Select(r => new XElement("Item",
                            new XElement("Name", r["GoodsName"]), new XElement("Qty", r["Qty"]), new XElement("Weight", r["Weight"]), new XElement("Volume", r["Volume"]))))));
                    // Each entry is named after the waybill number, and disposing the entry stream
                    // completes it before the next one starts.
                    using (Stream entry = zip.CreateEntry(wayBill.Key + ".xml").Open())
                    {
                        xml.Save(entry);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// 导出发票 Excel：每张运单的每箱货物一行，返回文件路径
        /// </summary>
        public static string ExportInvoice_LY(UserSession userSession, List<V_WayBillModel> wayBillModelList)
        {
            // Lookup errors propagate to the caller here.
            DataTable dt = QueryInvoiceRows(wayBillModelList);
            // titles and columns match by position: the header row uses titles, and each data row
            // reads columns in the same order.
            string[] titles = { "运单号", "收件人", "电话", "地址", "品名", "件数", "重量", "体积", "申报价值" };
            string[] columns = { "FNUMBER", "FConsignees", "FTEL", "FAddress", "GoodsName", "Qty", "Weight", "Volume", "DeclaredValue" };
            string localPath;
            string path = ExportFile(string.Format("Invoice_{0:yyyyMMddHHmmssfff}.xlsx", DateTime.Now), out localPath);
            // The title row comes first, then one row per waybill box, or per waybill when it has
            // no boxes.
            WriteSheet(localPath, "发票", new[] { titles.Cast<object>().ToArray() }.Concat(dt.Rows.Cast<DataRow>().Select(r => columns.Select(c => r[c]).ToArray())));
            return path;
        }

        /// <summary>
        /// 写一张 Excel 表，每行一条
        /// </summary>
        private static void WriteSheet(string localPath, string sheetName, IEnumerable<object[]> rows)
        {
            XSSFWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(sheetName);
            // The rows are enumerated once into a list so they can be indexed.
            List<object[]> all = rows.ToList();
            for (int i = 0; i < all.Count; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < all[i].Length; j++)
                {
                    object value = all[i][j];
                    // Decimal, int, long and double values become numeric cells. DateTime values
                    // become "yyyy-MM-dd HH:mm" text, and anything else, DBNull included, goes
                    // through Convert.ToString.
                    if (value is decimal || value is int || value is long || value is double)
                        row.CreateCell(j).SetCellValue(Convert.ToDouble(value));
                    else
                        row.CreateCell(j).SetCellValue(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm") : Convert.ToString(value));
                }
            }
            // File.Create overwrites a file already at that path.
            using (FileStream stream = File.Create(localPath))
            {
                workbook.Write(stream);
            }
        }

        /// <summary>
        /// 打印收货单：运单头（单号、客户、收件人、入库时间）和每箱尺寸重量，excel 为 true 时出 Excel，否则出 PDF；返回文件路径
        /// </summary>
        public static string PrintReceiptOrder_WQ(UserSession userSession, V_WayBillModel model, bool excel)
        {
            // QueryInvoiceRows throws when the waybill is missing, so at least one row exists for
            // the header.
            DataTable dt = QueryInvoiceRows(new[] { model });
            DataRow head = dt.Rows[0];
            string[] titles = { "No.", "Goods", "L*W*H(cm)", "Qty", "Weight(kg)", "Volume(m3)" };
            // Rows are numbered from 1. Dimensions show as text only when a length is present.
            // Example: 50, 40 and 30 become "50*40*30".
            List<object[]> rows = dt.Rows.Cast<DataRow>().Select((r, i) => new object[] { i + 1, r["GoodsName"], r["FLENGTH"] is DBNull ? "" : string.Format("{0:0.##}*{1:0.##}*{2:0.##}", r["FLENGTH"], r["FWIDTH"], r["FHEIGHT"]), r["Qty"], r["Weight"], r["Volume"] }).ToList();
            string localPath;
            // The file name carries the waybill number, and its extension depends on the excel
            // flag.
            string path = ExportFile(string.Format("Receipt_{0}_{1:yyyyMMddHHmmssfff}.{2}", head["FNUMBER"], DateTime.Now, excel ? "xlsx" : "pdf"), out localPath);
            // Totals sum the table rows. Example: boxes of 1 pc at 10.5 kg and 2 pcs at 8 kg give
            // "Total: 3 pcs, 18.5 kg".
            string[] header = { "Receipt Order", "WayBill No.: " + head["FNUMBER"], "Customer: " + head["CustomerName"], "Consignee: " + head["FConsignees"] + " " + head["FTEL"],
                "Received: " + (head["FSTORAGEDATE"] is DBNull ? "" : ((DateTime)head["FSTORAGEDATE"]).ToString("yyyy-MM-dd HH:mm")),
                string.Format("Total: {0} pcs, {1:0.###} kg, {2:0.####} m3", rows.Sum(r => Transformation.ToInt(r[3])), rows.Sum(r => Transformation.ToDecimal(r[4])), rows.Sum(r => Transformation.ToDecimal(r[5]))) };
            if (excel)
            {
                // In Excel, each header line is a single-cell row, followed by the titles and the
                // box rows.
                WriteSheet(localPath, "收货单", header.Select(h => new object[] { h }).Concat(new[] { titles.Cast<object>().ToArray() }).Concat(rows));
                return path;
            }
            // In the PDF, the header lines are followed by a blank line, then the titles and rows,
            // each as one line with fields separated by four spaces.
            WriteTextPdf(localPath, header.Concat(new[] { "" }).Concat(new[] { titles }.Concat(rows.Select(r => r.Select(Convert.ToString).ToArray())).Select(r => string.Join("    ", r))));
            return path;
        }
        #endregion
    }
}
