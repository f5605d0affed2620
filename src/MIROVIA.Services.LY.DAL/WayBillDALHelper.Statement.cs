/*
 * Calculates and stores waybill costs, resets customer fees, splits air waybills into
 * sub-waybills, and builds profit lists and receivable statement files. CalCost wraps
 * CalCostFreight, which reads the waybill, picks an air or sea cost price list from the channel's
 * transport type and prices the chargeable quantity; SetWayBillCost stores such a cost. Fee resets
 * and splits write an operation log after their update, and the batch reset calls the single reset
 * per waybill and gathers failures into one message. The three receivable exports all end in
 * ExportReceivable, which names the file and hands the rows to ExcelHeper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using static MIROVIA.Services.LY.DAL.BaseDataDALHelper;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：成本、重置费用、空运拆单、账务明细表与应收账单
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 成本
        /// <summary>
        /// 计算运单总成本
        /// </summary>
        public static decimal CalCost(WayBillModel model, UserSession userSession)
        {
            // Returns only the freight; exceptions from CalCostFreight for a missing waybill or a
            // missing price propagate to the caller.
            return CalCostFreight(model, userSession).CostFreight ?? 0;
        }

        /// <summary>
        /// 计算成本运费：按渠道的运输方式查成本价目表——空运按重量段，计费重为实重与体积重（体积×1000000/6000）中大者；海运按体积。
        /// 取未禁用、在有效期内、品名相符的最新价目
        /// </summary>
        public static WayBillFeeModel CalCostFreight(WayBillModel model, UserSession userSession)
        {
            // The goods nature name and the channel's transport type come from left joins, so a
            // waybill without either still returns a row.
            DataTable dt = SqlHelper.Query(@"select w.FWEIGHT,w.FVOLUME,w.FSHIPPINGCHANNELID,w.FSHIPPINGMETHODID,g.FNAME GoodsType,c.FTRANSPORTTYPE from T_SAL_WAYBILL w
                left join T_BD_SUPPORTINFO g on g.FID=w.FGOODSNATUREID left join T_BD_SHIPPINGCHANNELENTRY c on c.FID=w.FSHIPPINGCHANNELID where w.FID=@Id", P("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            DataRow row = dt.Rows[0];
            // Weight and volume on the model override the stored ones only when positive; null or
            // zero falls back to the database value.
            decimal weight = model.Weight > 0 ? model.Weight.Value : row["FWEIGHT"].ToDecimal();
            decimal volume = model.Volume > 0 ? model.Volume.Value : row["FVOLUME"].ToDecimal();
            // A transport type containing 海 selects the sea path; anything else, including no
            // channel at all, is priced as air.
            bool marine = row["FTRANSPORTTYPE"].ToString().Contains("海");
            // Air charge weight is the larger of actual weight and volume×1000000/6000 rounded to
            // 2 places, e.g. 10 kg and 0.12 give max(10, 20) = 20. Sea charges the volume itself.
            decimal chargeVolume = marine ? volume : Math.Max(weight, Math.Round(volume * 1000000 / 6000, 2));
            // Qualifying rows are enabled, within their optional date range, for this channel, and
            // have a blank or matching goods type; the newest Id wins. Air adds a weight band
            // StartWeight ≤ charge < EndWeight with missing bounds open, so a charge of 20 falls
            // in a 20–45 band, not a 10–20 one.
            string sql = string.Format(@"select p.Price from {0} p where p.ChannelId=@ChannelId and p.ForbidStatus=0 and (p.BegDate is null or p.BegDate<=getdate()) and (p.EndDate is null or p.EndDate>=getdate())
                and (isnull(p.GoodsType,'')='' or p.GoodsType=@GoodsType){1} order by p.Id desc limit 1",
                marine ? "T_BD_MARINECOSTPRICELIST" : "T_BD_AIRCOSTPRICELIST", marine ? "" : " and isnull(p.StartWeight,0)<=@Charge and (p.EndWeight is null or p.EndWeight>@Charge)");
            // @Charge is passed on both paths but is referenced only by the air band clause.
            DataTable price = SqlHelper.Query(sql, P("@ChannelId", row["FSHIPPINGCHANNELID"]), P("@GoodsType", row["GoodsType"].ToString()), P("@Charge", chargeVolume)).Tables[0];
            if (price.Rows.Count == 0)
            {
                // The message reports the charge figure with its unit, 方 for sea and 公斤 for air.
                throw new Exception(string.Format("渠道没有适用的成本价（计费{0}{1}）", chargeVolume, marine ? "方" : "公斤"));
            }
            decimal unitPrice = price.Rows[0][0].ToDecimal();
            // Cost is unit price times charge rounded to 2 places, e.g. 35 × 20 = 700.00, and the
            // formula text records the same figures.
            decimal cost = Math.Round(unitPrice * chargeVolume, 2);
            return new WayBillFeeModel
            {
                WayBillId = model.Id,
                ShippingMethodId = row["FSHIPPINGMETHODID"] is DBNull ? (long?)null : Convert.ToInt64(row["FSHIPPINGMETHODID"]),
                CostUnitPrice = unitPrice,
                CostChargeVolume = chargeVolume,
                CostFreight = cost,
                CalculationFormula = string.Format("{0}×{1}={2}", unitPrice.ToString("0.##"), chargeVolume.ToString("0.##"), cost.ToString("0.00"))
            };
        }

        /// <summary>
        /// 设置运单成本：已有成本时修改，否则新增；已审核的成本不能修改
        /// </summary>
        public static bool SetWayBillCost(UserSession userSession, WayBillCostModel model)
        {
            // Three statements run in one batch. The update touches only an unaudited cost row,
            // and the insert adds a row only when the waybill exists and has no cost row yet, so
            // an audited row is left alone and no duplicate appears. The fee row's cost freight is
            // synced only when an unaudited cost row exists, that is, when one of the first two
            // statements could have written it.
            const string sql = @"update T_SAL_WAYBILL_C set FUNITPRICE=@UnitPrice,FCHARGEVOLUME=@ChargeVolume,FTOTALAMOUNT=@TotalAmount,FSUBMITSTATUS=@SubmitStatus,FMODIFIERID=@UserId,FMODIFYDATE=getdate()
                where FWAYBILLID=@Id and FAUDITSTATUS=0;
                insert into T_SAL_WAYBILL_C(FWAYBILLID,FUNITPRICE,FCHARGEVOLUME,FTOTALAMOUNT,FSUBMITSTATUS,FCREATERID,FCREATEDATE)
                select FID,@UnitPrice,@ChargeVolume,@TotalAmount,@SubmitStatus,@UserId,getdate() from T_SAL_WAYBILL where FID=@Id and not exists(select 1 from T_SAL_WAYBILL_C where FWAYBILLID=@Id);
                update T_SAL_WAYBILL_FEE set FCOSTFREIGHT=@TotalAmount where FWAYBILLID=@Id and exists(select 1 from T_SAL_WAYBILL_C where FWAYBILLID=@Id and FAUDITSTATUS=0);";
            // Missing amounts become 0 and a missing submit status becomes the string 0.
            return SqlHelper.ExecuteSQL(sql, P("@Id", model.WayBillId ?? 0), P("@UnitPrice", model.UnitPrice ?? 0), P("@ChargeVolume", model.ChargeVolume ?? 0), P("@TotalAmount", model.TotalAmount ?? 0),
                P("@SubmitStatus", model.SubmitStatus ?? "0"), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion

        #region 重置客户费用
        /// <summary>
        /// 重置运单的客户费用：各项费用清空、应收合计与实付归零；已付款或已核销的运单不能重置
        /// </summary>
        public static bool ResetWayBillExpenses(WayBillModel model, UserSession userSession)
        {
            // isnull maps missing pay and write-off values to 0 before the checks below.
            DataTable dt = SqlHelper.Query("select isnull(ISPAY,0) ISPAY,isnull(FWRITEOFFAMOUNT,0) FWRITEOFFAMOUNT from T_SAL_WAYBILL_FEE where FWAYBILLID=@Id", P("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单未设置费用");
            }
            // Either a pay flag of 1 or any non-zero write-off amount blocks the reset.
            if (dt.Rows[0]["ISPAY"].ToInt() == 1 || dt.Rows[0]["FWRITEOFFAMOUNT"].ToDecimal() != 0)
            {
                throw new Exception("运单已付款或已核销，不能重置费用");
            }
            // Item fees are set to null while the total and actual payment are set to 0; the fee
            // row itself is kept.
            string sql = @"update T_SAL_WAYBILL_FEE set FFREIGHT=null,FTAX=null,FEXTRASAMOUNT=null,FDELIVERYCHARGE=null,FPACKINGCHARGE=null,FSPECIALOPERATIONFEE=null,FCUSTOMSCLEARANCEFEE=null,
                FFUMIGATIONCOST=null,FINSURANCECOST=null,FUNITPRICE=null,FCHARGEVOLUME=null,FCOUPON=null,FPREFERENTIALAMOUNT=null,FEXTRALONGFEE=null,FSURCHARGE=null,FTOTALAMOUNT=0,FACTUALPAYMENT=0,FREMARKS=null,
                FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FWAYBILLID=@Id";
            // The modifier falls back to the session user when the model has none.
            bool result = SqlHelper.ExecuteSQL(sql, P("@Id", model.Id ?? 0), P("@UserId", model.ModifierId ?? userSession.UserId)) > 0;
            // The log is written whether or not the update changed a row, always under the session
            // user.
            CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = model.Id, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(), OperateType = "重置费用", Contents = "重置客户费用", JsonData = "" });
            return result;
        }

        /// <summary>
        /// 批量重置客户费用：逐单重置，msg 列出失败的运单及原因；全部成功才算成功
        /// </summary>
        public static bool Batch_ResetWayBillExpenses(List<WayBillModel> wayBillModelList, UserSession userSession, ref string msg)
        {
            // Each waybill is reset on its own, so earlier successes stay in place when a later
            // one fails.
            List<string> failed = new List<string>();
            int count = 0;
            foreach (WayBillModel model in wayBillModelList)
            {
                try
                {
                    // A false result is recorded without a reason, while an exception adds its
                    // message in brackets. The waybill is named by Number, or by Id when Number is
                    // null.
                    if (ResetWayBillExpenses(model, userSession)) count++;
                    else failed.Add(model.Number ?? model.Id.ToString());
                }
                catch (Exception ex)
                {
                    failed.Add(string.Format("{0}（{1}）", model.Number ?? model.Id.ToString(), ex.Message));
                }
            }
            // For example, three waybills with one throwing give 重置成功2单 plus the failed entry, and
            // the method returns false; an empty list returns true with a count of 0.
            msg = failed.Count == 0 ? string.Format("重置设置费用成功{0}单！", count) : string.Format("重置成功{0}单，失败：{1}", count, string.Join("；", failed));
            return failed.Count == 0;
        }
        #endregion

        #region 空运拆单
        /// <summary>
        /// 空运拆单：复制运单抬头为一张分单（原单号-序号，件数重量体积待测），成功返回 true
        /// </summary>
        public static bool SplitWaybill(V_WayBillModel model, UserSession userSession)
        {
            // Cancelled waybills are treated as missing. Children counts existing splits through
            // FSPLITID to choose the next suffix.
            DataTable dt = SqlHelper.Query("select FNUMBER,(select count(1) from T_SAL_WAYBILL s where s.FSPLITID=w.FID) Children from T_SAL_WAYBILL w where FID=@Id and FSTATUS<>'已取消'", P("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            // The suffix is one past the split count, e.g. number W100 with two splits gives
            // W100-3.
            string number = string.Format("{0}-{1}", dt.Rows[0]["FNUMBER"], dt.Rows[0]["Children"].ToInt() + 1);
            // Only header fields are copied, with FSPLITID pointing back to the parent. Quantity,
            // weight and volume are not copied, and the status is the parent's.
            string sql = @"insert into T_SAL_WAYBILL(FNUMBER,FSPLITID,FCUSTOMERID,FSALERID,FCOMPANYID,FSTATUS,FGOODSNAME,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FGOODSNATUREID,FPORTID,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FSTOCKID,FSTORAGEDATE,FREMARKS,FCREATERID,FCREATEDATE)
                select @Number,FID,FCUSTOMERID,FSALERID,FCOMPANYID,FSTATUS,FGOODSNAME,FSHIPPINGMETHODID,FSHIPPINGCHANNELID,FGOODSNATUREID,FPORTID,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FSTOCKID,FSTORAGEDATE,FREMARKS,@UserId,getdate()
                from T_SAL_WAYBILL where FID=@Id";
            bool result = SqlHelper.ExecuteSQL(sql, P("@Number", number), P("@Id", model.Id), P("@UserId", userSession.UserId)) > 0;
            // Logged after the insert regardless of its result, with the new number in the
            // contents.
            CommonDALHelper.WriteOperateLog(new OperationLogModel { UserId = userSession.UserId, BillId = model.Id, TableName = DBTableName.WAYBILL, OperateDate = DateTime.Now.ToString(), OperateType = "拆单", Contents = "空运拆出分单" + number, JsonData = "" });
            return result;
        }
        #endregion

        #region 账务明细表与应收账单
        /// <summary>
        /// 运单标记为已导出账务明细表
        /// </summary>
        public static bool ExportAccountStatementState(List<long> ids)
        {
            // Sets the flag on every listed id; the result reports whether any row changed.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FISEXPORTSTATEMENT=1 where FID in ({0})", CommonDALHelper.IdList(ids.Select(i => i.ToString())))) > 0;
        }

        /// <summary>
        /// 账单备注：运单的客户单号、账单备注与备注，分号连接
        /// </summary>
        public static string assembleCustRemarkToWayBillProfit(V_WayBillModel model)
        {
            // A missing waybill returns the model's own Remarks unchanged.
            DataTable dt = SqlHelper.Query("select FCUSTNUMER,FBILLREMARKS,FREMARKS from T_SAL_WAYBILL where FID=@Id", P("@Id", model.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return model.Remarks;
            }
            DataRow row = dt.Rows[0];
            List<string> items = new List<string>();
            // Blank parts are skipped and the rest joined with ；, e.g. customer number C1 and
            // remarks R give 客户单号：C1；R. When all parts are blank the result is an empty string.
            if (!string.IsNullOrWhiteSpace(row["FCUSTNUMER"].ToString())) items.Add("客户单号：" + row["FCUSTNUMER"]);
            if (!string.IsNullOrWhiteSpace(row["FBILLREMARKS"].ToString())) items.Add(row["FBILLREMARKS"].ToString());
            if (!string.IsNullOrWhiteSpace(row["FREMARKS"].ToString())) items.Add(row["FREMARKS"].ToString());
            return string.Join("；", items);
        }

        /// <summary>
        /// 运单利润：应收合计、成本与利润，可按运单、单号、客户、下单日期过滤，分页时 totalCount 为总数
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillProfit(UserSession userSession, V_WayBillModel model, out int totalCount)
        {
            // The filters use only w columns, which lets the count query below run on
            // T_SAL_WAYBILL alone with the same WHERE text.
            StringBuilder where = new StringBuilder(" where 1=1");
            if (model.Id > 0) where.Append(" and w.FID=@Id");
            if (!string.IsNullOrWhiteSpace(model.Number)) where.Append(" and w.FNUMBER like @Number");
            // CustomerId is compared as text against the id cast to varchar, so it must match
            // exactly.
            if (!string.IsNullOrWhiteSpace(model.CustomerId)) where.Append(" and w.FCUSTOMERID::varchar=@CustomerId");
            if (!string.IsNullOrWhiteSpace(model.StartDate)) where.Append(" and w.FCREATEDATE>=@StartDate::timestamp");
            // Adding one day to the end date makes the whole end day inclusive.
            if (!string.IsNullOrWhiteSpace(model.EndDate)) where.Append(" and w.FCREATEDATE<@EndDate::timestamp+interval '1 day'");
            // All five parameters are always sent, even when their filter is absent; @Number is
            // wrapped in % for a substring match.
            SqlParameter[] parameters = { P("@Id", model.Id ?? 0), P("@Number", "%" + model.Number + "%"), P("@CustomerId", model.CustomerId), P("@StartDate", model.StartDate), P("@EndDate", model.EndDate) };
            // Profit is the fee total minus the cost total, each taken as 0 when missing. Paging
            // applies only when page and limit are both positive, e.g. page 2 and limit 50 give
            // offset 50.
            string sql = string.Format(@"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID::varchar CustomerId,c.FNAME CustomerName,w.FMARKS Marks,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume,
                w.FConsignees Consignees,w.FTEL Tel,w.FAddress Address,w.FCREATEDATE CreateDate,w.FSTORAGEDATE StorageDate,s.FNAME ShippingChannelName,p.FNAME PortName,f.FPAYMENTDATE PaymentDate,
                isnull(f.FTOTALAMOUNT,0) TotalAmount,isnull(f.FACTUALPAYMENT,0) ActualPayment,isnull(k.FTOTALAMOUNT,0) CostAmount,isnull(f.FTOTALAMOUNT,0)-isnull(k.FTOTALAMOUNT,0) Profit
                from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_BD_SHIPPINGCHANNELENTRY s on s.FID=w.FSHIPPINGCHANNELID left join T_BD_SUPPORTINFO p on p.FID=w.FPORTID
                left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join T_SAL_WAYBILL_C k on k.FWAYBILLID=w.FID{0} order by w.FID desc{1};
                select count(1) from T_SAL_WAYBILL w{0}", where, model.page > 0 && model.limit > 0 ? string.Format(" limit {0} offset {1}", model.limit, (model.page - 1) * model.limit) : "");
            DataSet ds = SqlHelper.Query(sql, parameters);
            // totalCount comes from the second table and counts all matching waybills regardless
            // of paging.
            totalCount = ds.Tables[1].Rows[0][0].ToInt();
            return Transformation.DataTableToList<V_WayBillModel>(ds.Tables[0]);
        }

        /// <summary>
        /// 运单利润（ref 调用形式）
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillProfit(UserSession userSession, V_WayBillModel model, ref int totalCount, int form = 0)
        {
            // form is not used; the call simply forwards to the out overload.
            return QueryWayBillProfit(userSession, model, out totalCount);
        }

        /// <summary>
        /// 导出用的应收明细
        /// </summary>
        public static List<ReceivableInfoModel> QueryReceivableByIdsForExport(List<string> receivableIds)
        {
            // Appends an id filter and FID ordering to ReceivableSql; the appended text begins
            // with where and no leading space.
            return Transformation.DataTableToList<ReceivableInfoModel>(SqlHelper.Query(ReceivableSql + string.Format("where r.FID in ({0}) order by r.FID", CommonDALHelper.IdList(receivableIds))).Tables[0]);
        }

        /// <summary>
        /// 导出所选运单的应收对账单（每票运单的各项费用），返回导出目录下的文件名
        /// </summary>
        public static string ExportReceivableWaybill(UserSession userSession, BatchWaybillModel batchWaybillModel, List<BankAccountModel> bankAccountList)
        {
            // EN gives the English title, YueJie the monthly statement title, and any other value
            // the plain statement title.
            string title = batchWaybillModel.LanguageNumber == "EN" ? "STATEMENT OF ACCOUNT" : batchWaybillModel.LanguageNumber == "YueJie" ? "月结对账单" : "对账单";
            return ExportReceivable(title, ExcelHeper.FeeRows(batchWaybillModel.WaybillIds), bankAccountList);
        }

        /// <summary>
        /// 导出所选运单的应收对账单（东马：不列收款账户）
        /// </summary>
        public static string ExportReceivableWaybill_Dongma(UserSession userSession, BatchWaybillModel batchWaybillModel)
        {
            // Passes null in place of the bank account list.
            return ExportReceivable("对账单", ExcelHeper.FeeRows(batchWaybillModel.WaybillIds), null);
        }

        /// <summary>
        /// 导出柜子的应收对账单（WaybillIds 为应收Id），返回导出目录下的文件名
        /// </summary>
        public static string ExportContainerReceivable(UserSession userSession, BatchWaybillModel batchWaybillModel, List<BankAccountModel> bankAccountList)
        {
            // WaybillIds here carry receivable ids, not waybill ids, and are read through
            // QueryReceivableByIdsForExport.
            List<ReceivableInfoModel> list = QueryReceivableByIdsForExport(batchWaybillModel.WaybillIds);
            return ExportReceivable("整柜对账单", ExcelHeper.ReceivableRows(list), bankAccountList);
        }

        private static string ExportReceivable(string title, List<object[]> rows, List<BankAccountModel> bankAccountList)
        {
            // An empty row set throws rather than writing an empty file.
            if (rows.Count == 0)
            {
                throw new Exception("未找到应收信息");
            }
            // A timestamp to the millisecond plus six hex characters from a new GUID keeps exports
            // made at the same moment from sharing a name.
            string fileName = string.Format("Statement_{0}_{1}.xlsx", DateTime.Now.ToString("yyyyMMddHHmmssfff"), Guid.NewGuid().ToString("N").Substring(0, 6));
            // The path is joined with backslashes under the configured export root and the
            // ExportPath folder.
            string path = string.Format(@"{0}\{1}\{2}", ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath), ExportFilePath.ExportPath, fileName);
            // Returns just the file name on success and an empty string when WriteStatement
            // reports failure; no header rows are passed.
            return ExcelHeper.WriteStatement("", path, title, new List<string[]>(), rows, bankAccountList) ? fileName : "";
        }
        #endregion
    }
}
