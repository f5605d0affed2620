/*
 * Provides the data access for waybill declaration (invoice) lines, several waybill reports, bulk
 * cost-channel changes, waybill lookups for logistics linking, and a per-customer volume Excel
 * export. Declaration-line writes go through SqlHelper and then run SumDeclaredValueSql, so the
 * waybill's FTOTALDECLAREDVALUE always follows its remaining lines. The four report methods differ
 * only in the extra columns, join and where text they hand to one shared query builder, which adds
 * the common filters, the company restriction, ordering and optional paging. The logistics lookups
 * share WayBillSupplierSql the same way, and the bulk and delete operations end by writing an
 * operation log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：发票明细、报表、批量绑定成本渠道、物流单挂运单、客户体积统计
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 发票明细
        /// <summary>
        /// 重算运单申报总价值（FTOTALDECLAREDVALUE）
        /// </summary>
        private const string SumDeclaredValueSql = "update T_SAL_WAYBILL set FTOTALDECLAREDVALUE=(select sum(Amount) from T_SAL_WAYBILLDECLARE where WayBillId=T_SAL_WAYBILL.FID) where FID=@WayBillId;";

        private static SqlParameter[] WayBillInvoiceParameters(WayBillDeclareModel model, long wayBillId)
        {
            return new[] { new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@WayBillId", wayBillId), new SqlParameter("@GoodsName", model.GoodsName ?? ""),
                new SqlParameter("@EName", model.EName ?? ""), new SqlParameter("@HsCode", model.HsCode ?? ""), new SqlParameter("@Qty", model.Qty ?? 0),
                new SqlParameter("@UnitPrice", model.UnitPrice ?? 0), new SqlParameter("@Amount", model.Amount ?? (model.Qty ?? 0) * (model.UnitPrice ?? 0)), new SqlParameter("@CreaterId", model.CreaterId ?? 0) };
        }

        /// <summary>
        /// 添加发票明细（按 WayBillId 或运单号找运单），重算运单申报总价值；运单不存在时报错
        /// </summary>
        public static bool AddWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            // The waybill is matched by FID, or by number only when WayBillId is 0. With both
            // WayBillId 0 and Number empty, only a waybill whose number is empty could match.
            DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FID=@WayBillId or (@WayBillId=0 and FNUMBER=@Number) limit 1",
                new SqlParameter("@WayBillId", wayBillDeclareModel.WayBillId ?? 0), new SqlParameter("@Number", wayBillDeclareModel.Number ?? "")).Tables[0];
            // Nothing is inserted when no waybill is found, so a declaration line can never point
            // at a missing waybill.
            if (dt.Rows.Count == 0)
            {
                throw new Exception("运单不存在");
            }
            // The insert and the total recalculation run as one command text, so the new line's
            // amount is already included in the sum. The result is true when the command reports
            // more than zero affected rows.
            return SqlHelper.ExecuteSQL("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,EName,HsCode,Qty,UnitPrice,Amount,CreaterId) values(@WayBillId,@GoodsName,@EName,@HsCode,@Qty,@UnitPrice,@Amount,@CreaterId);" + SumDeclaredValueSql,
                WayBillInvoiceParameters(wayBillDeclareModel, dt.Rows[0][0].ToInt())) > 0;
        }

        /// <summary>
        /// 修改发票明细，重算运单申报总价值
        /// </summary>
        public static bool ModifyWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            // The returning clause gives back the owning waybill id, so the total can be
            // recalculated without a separate lookup. @WayBillId is passed as 0 because the update
            // does not use it.
            DataTable dt = SqlHelper.Query("update T_SAL_WAYBILLDECLARE set GoodsName=@GoodsName,EName=@EName,HsCode=@HsCode,Qty=@Qty,UnitPrice=@UnitPrice,Amount=@Amount where Id=@Id returning WayBillId",
                WayBillInvoiceParameters(wayBillDeclareModel, 0)).Tables[0];
            // When no line has this Id, nothing was updated and no recalculation is needed.
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            // The total is recalculated only after the update so that the sum sees the new Amount.
            SqlHelper.ExecuteSQL(SumDeclaredValueSql, new SqlParameter("@WayBillId", dt.Rows[0][0].ToInt()));
            return true;
        }

        /// <summary>
        /// 删除发票明细，重算运单申报总价值，写操作日志
        /// </summary>
        public static bool DeleteWayBillInvoice(UserSession userSession, WayBillDeclareModel wayBillDeclareModel)
        {
            // The returning clause captures the deleted row's waybill id, goods name and amount
            // before the row is gone. These values drive both the recalculation and the log entry.
            // If the waybill had no lines left, the SQL sum over no rows is null, so the waybill
            // total becomes null.
            DataTable dt = SqlHelper.Query("delete from T_SAL_WAYBILLDECLARE where Id=@Id returning WayBillId,GoodsName,Amount", new SqlParameter("@Id", wayBillDeclareModel.Id ?? 0)).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            SqlHelper.ExecuteSQL(SumDeclaredValueSql, new SqlParameter("@WayBillId", dt.Rows[0][0].ToInt()));
            // The method's result is whether the log write succeeded, because the delete itself
            // has already happened at this point.
            return CommonDALHelper.WriteOperateLog(new OperationLogModel
            {
                UserId = userSession.UserId,
                BillId = dt.Rows[0][0].ToInt(),
                TableName = "T_SAL_WAYBILLDECLARE",
                OperateDate = DateTime.Now.ToString(),
                OperateType = OperationLogType.Delete,
                Contents = "删除运单发票明细",
                JsonData = dt.ToJson()
            });
        }

        /// <summary>
        /// 查询发票明细（按运单 Id 或运单号）
        /// </summary>
        public static List<WayBillDeclareModel> QueryWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            // The condition "where 1=1" lets every AddFilter call append an "and ..." clause
            // without tracking whether a condition already exists.
            StringBuilder sql = new StringBuilder("select d.Id,d.WayBillId,w.FNUMBER Number,d.GoodsName,d.EName,d.HsCode,d.Qty,d.UnitPrice,d.Amount,d.CreaterId from T_SAL_WAYBILLDECLARE d join T_SAL_WAYBILL w on w.FID=d.WayBillId where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "d.WayBillId", wayBillDeclareModel.WayBillId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", wayBillDeclareModel.Number);
            // Sorting by Id returns the lines in insertion order when Ids grow with each insert.
            sql.Append(" order by d.Id");
            return CommonDALHelper.QueryList<WayBillDeclareModel>(sql.ToString(), parameters);
        }
        #endregion

        #region 报表
        /// <summary>
        /// 报表公共查询：运单（客户、业务员、应收、成本）按条件筛选；paged 时按 page、limit 分页，totalCount 为总条数
        /// </summary>
        private static List<V_WayBillReportModel> QueryWayBillReport(WayBillReportForm model, UserSession userSession, string columns, string join, string where, bool paged, out int totalCount)
        {
            // The count(1) over() window is evaluated before limit and offset, so every returned
            // row carries the total number of matching waybills, not the page size. Fees come from
            // a left join on T_SAL_WAYBILL_FEE. Cost is pre-summed per waybill from
            // T_SAL_WAYBILL_C, so several cost rows cannot multiply the waybill row.
            StringBuilder sql = new StringBuilder(@"select w.FID Id,w.FNUMBER Number,to_char(w.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate,c.FNAME CustomerName,s.FNAME SalerName,w.FGOODSNAME GoodsName,
                w.FQTY Qty,w.FWEIGHT Weight,w.FVOLUME Volume," + columns + @",count(1) over() TotalCount
                from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_BD_STAFF s on s.FID=w.FSALERID
                left join T_SAL_WAYBILL_FEE f on f.FWAYBILLID=w.FID left join (select FWAYBILLID,sum(FTOTALAMOUNT) CostAmount from T_SAL_WAYBILL_C group by FWAYBILLID) t on t.FWAYBILLID=w.FID " + join + @"
                where " + where);
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", model.Number);
            CommonDALHelper.AddFilter(sql, parameters, "w.FCUSTOMERID", model.CustomerId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FSALERID", model.SalerId);
            // A blank start date passes null instead of a date.
            CommonDALHelper.AddFilter(sql, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(model.StartDate) ? (object)null : model.StartDate.ToDate(), ">=");
            // One day is added to the end date and the comparison is strict, so the whole end day
            // is included whatever time of day the waybill was created.
            CommonDALHelper.AddFilter(sql, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(model.EndDate) ? (object)null : model.EndDate.ToDate().AddDays(1), "<");
            // Only comma-separated entries made entirely of digits are kept before they are
            // spliced into an in list. For example " 12, ab,7," becomes "12,7". A null session or
            // no usable entry adds no company restriction.
            string companies = string.Join(",", (userSession == null ? "" : userSession.AllCompany ?? "").Split(',').Select(c => c.Trim()).Where(c => c != "" && c.All(char.IsDigit)));
            if (companies != "")
            {
                sql.AppendFormat(" and w.FCOMPANYID in ({0})", companies);
            }
            sql.Append(" order by w.FCREATEDATE desc,w.FID desc");
            // Paging is applied only when requested and both page and limit are positive. Page 3
            // with limit 20 yields "limit 20 offset 40".
            if (paged && model.page > 0 && model.limit > 0)
            {
                sql.AppendFormat(" limit {0} offset {1}", model.limit, (model.page - 1) * model.limit);
            }
            DataTable dt = SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0];
            // An empty result, including a page past the last row, reports a total count of 0.
            totalCount = dt.Rows.Count == 0 ? 0 : dt.Rows[0]["TotalCount"].ToInt();
            return Transformation.DataTableToList<V_WayBillReportModel>(dt);
        }

        /// <summary>
        /// 报关单报表：有申报明细的运单，含申报行数、件数、海关编码和申报总价值，分页
        /// </summary>
        public static List<V_WayBillReportModel> QueryWayBillReportForm(WayBillReportForm v_WayBillModel, UserSession userSession, out int totalCount)
        {
            // The inner join on the per-waybill declaration aggregate limits the report to
            // waybills that have at least one declaration line. HsCodes lists each distinct code
            // once, separated by commas.
            return QueryWayBillReport(v_WayBillModel, userSession, "d.DeclareCount,d.DeclareQty,d.HsCodes,d.TotalDeclaredValue",
                "join (select WayBillId,count(1) DeclareCount,sum(Qty) DeclareQty,string_agg(distinct HsCode,',') HsCodes,sum(Amount) TotalDeclaredValue from T_SAL_WAYBILLDECLARE group by WayBillId) d on d.WayBillId=w.FID", "1=1", true, out totalCount);
        }

        /// <summary>
        /// 费用报表：运单应收明细、应收合计、成本合计与利润（不分页）
        /// </summary>
        public static List<V_WayBillReportModel> QueryWayBillExpense(WayBillReportForm v_WayBillModel, out int totalCount)
        {
            // No session is passed, so no company restriction applies, and paging is off, so every
            // matching row is returned. Cost missing on a waybill counts as 0: TotalAmount 100
            // with no cost rows gives Profit 100. The filter "f.FID is not null" keeps only
            // waybills that have a fee row.
            return QueryWayBillReport(v_WayBillModel, null, @"f.FFREIGHT Freight,f.FTAX Tax,f.FEXTRASAMOUNT ExtrasAmount,f.FDELIVERYCHARGE DeliveryCharge,f.FPACKINGCHARGE PackingCharge,
                f.FTOTALAMOUNT TotalAmount,coalesce(t.CostAmount,0) CostAmount,coalesce(f.FTOTALAMOUNT,0)-coalesce(t.CostAmount,0) Profit", "", "f.FID is not null", false, out totalCount);
        }

        /// <summary>
        /// 超额费用报表：有超长费或附加费的运单，分页
        /// </summary>
        public static List<V_WayBillReportModel> QueryWayBillExcessCharges(WayBillReportForm v_WayBillModel, out int totalCount)
        {
            // A null fee counts as 0. ExtraLongFee null with Surcharge 5 still qualifies and gives
            // an ExcessAmount of 5.
            return QueryWayBillReport(v_WayBillModel, null, "f.FEXTRALONGFEE ExtraLongFee,f.FSURCHARGE Surcharge,coalesce(f.FEXTRALONGFEE,0)+coalesce(f.FSURCHARGE,0) ExcessAmount", "",
                "(coalesce(f.FEXTRALONGFEE,0)>0 or coalesce(f.FSURCHARGE,0)>0)", true, out totalCount);
        }

        /// <summary>
        /// 编织袋费用报表：用了编织袋的运单，编织袋数与包装费，分页
        /// </summary>
        public static List<V_WayBillReportModel> QueryWayBillWovenBagCharges(WayBillReportForm v_WayBillModel, out int totalCount)
        {
            // Only waybills with a positive woven-bag count are kept, and a null count is treated
            // as 0.
            return QueryWayBillReport(v_WayBillModel, null, "w.FWOVENBAGS WovenBags,f.FPACKINGCHARGE PackingCharge", "", "coalesce(w.FWOVENBAGS,0)>0", true, out totalCount);
        }
        #endregion

        #region 批量绑定成本渠道、物流单挂运单
        /// <summary>
        /// Ends in "where 1=1" so callers can append "and ..." filters or extra where text
        /// directly.
        /// </summary>
        private const string WayBillSupplierSql = @"select w.FID Id,w.FNUMBER Number,w.FCUSTOMERID::varchar CustomerId,c.FNAME CustomerName,w.FSTATUS Status,w.FGOODSNAME GoodsName,w.FQTY Qty,w.FWEIGHT Weight,
            w.FVOLUME Volume,to_char(w.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate,w.FSALERID SalerId,w.FTRACKNO TrackNo,w.FCHANNELSUPPLIERID ChannelSupplierId,s.FNAME ChannelSupplierName
            from T_SAL_WAYBILL w left join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID left join T_BD_CHANNEL_SUPPLIER s on s.FID=w.FCHANNELSUPPLIERID where 1=1";

        /// <summary>
        /// 按运单 Id 查询运单（含当前成本渠道）
        /// </summary>
        public static List<V_WayBillModel> QueryBatchWayBillsForSupplier(WayBillModels wayBillModels)
        {
            // The waybill Ids are joined by CommonDALHelper.IdList and spliced into the in list
            // instead of being passed as parameters. A null wayBills list is treated as empty.
            string ids = CommonDALHelper.IdList((wayBillModels.wayBills ?? new List<WayBillModel>()).Select(w => w.Id.ToString()));
            return CommonDALHelper.QueryList<V_WayBillModel>(string.Format("{0} and w.FID in ({1}) order by w.FID", WayBillSupplierSql, ids), new List<SqlParameter>());
        }

        /// <summary>
        /// 批量修改运单成本渠道（每单 Id、ChannelSupplierId），写操作日志
        /// </summary>
        public static bool BatchModifyChannelSupplier(UserSession userSession, WayBillModels wayBillModels)
        {
            // Entries whose Id is 0 or less are dropped before any SQL is built.
            List<WayBillModel> list = (wayBillModels.wayBills ?? new List<WayBillModel>()).Where(w => w.Id > 0).ToList();
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@UserId", userSession.UserId) };
            for (int i = 0; i < list.Count; i++)
            {
                // Each waybill gets its own update statement with index-suffixed parameters, such
                // as @ChannelSupplierId0 and @Id0, so all updates travel in one command. @UserId
                // is shared by all of them.
                sql.AppendFormat("update T_SAL_WAYBILL set FCHANNELSUPPLIERID=@ChannelSupplierId{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FID=@Id{0};", i);
                // A null ChannelSupplierId is sent as DBNull, which clears the waybill's cost
                // channel.
                parameters.Add(new SqlParameter("@ChannelSupplierId" + i, (object)list[i].ChannelSupplierId ?? DBNull.Value));
                parameters.Add(new SqlParameter("@Id" + i, list[i].Id));
            }
            // Because of short-circuit evaluation, an empty list returns false without executing
            // an empty command. False is also returned when no row was updated.
            if (list.Count == 0 || SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) == 0)
            {
                return false;
            }
            // BillId is 0 because the entry covers many waybills. The individual Id and
            // ChannelSupplierId pairs are kept in JsonData.
            return CommonDALHelper.WriteOperateLog(new OperationLogModel
            {
                UserId = userSession.UserId,
                BillId = 0,
                TableName = "T_SAL_WAYBILL",
                OperateDate = DateTime.Now.ToString(),
                OperateType = OperationLogType.Modify,
                Contents = "批量修改运单成本渠道",
                JsonData = list.Select(w => new { w.Id, w.ChannelSupplierId }).ToJson()
            });
        }

        /// <summary>
        /// 物流单挂运单的运单查询条件：运单号、客户、业务员、成本渠道、状态、创建日期
        /// </summary>
        private static List<V_WayBillModel> QueryWayBillToLogistic(V_WayBillModel v_WayBillModel, string where)
        {
            // The where text is appended directly after the base query's "where 1=1", so it must
            // begin with " and" or be empty.
            StringBuilder sql = new StringBuilder(WayBillSupplierSql + where);
            List<SqlParameter> parameters = new List<SqlParameter>();
            long customerId;
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", v_WayBillModel.Number);
            // CustomerId arrives as a string. A value that does not parse as a long becomes null
            // rather than a filter value.
            CommonDALHelper.AddFilter(sql, parameters, "w.FCUSTOMERID", long.TryParse(v_WayBillModel.CustomerId, out customerId) ? (object)customerId : null);
            CommonDALHelper.AddFilter(sql, parameters, "w.FSALERID", v_WayBillModel.SalerId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FCHANNELSUPPLIERID", v_WayBillModel.ChannelSupplierId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FSTATUS", v_WayBillModel.Status);
            CommonDALHelper.AddFilter(sql, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(v_WayBillModel.StartDate) ? (object)null : v_WayBillModel.StartDate.ToDate(), ">=");
            CommonDALHelper.AddFilter(sql, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(v_WayBillModel.EndDate) ? (object)null : v_WayBillModel.EndDate.ToDate().AddDays(1), "<");
            sql.Append(" order by w.FID desc");
            return CommonDALHelper.QueryList<V_WayBillModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 查询未挂物流单（物流单号 FTRACKNO 为空）的运单，限登录人所属公司
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillToLogistic(V_WayBillModel v_WayBillModel, UserSession userSession)
        {
            // Company entries are filtered the same way as in the report query: only all-digit
            // entries are kept.
            string companies = string.Join(",", (userSession.AllCompany ?? "").Split(',').Select(c => c.Trim()).Where(c => c != "" && c.All(char.IsDigit)));
            // An empty string and a null FTRACKNO both count as having no logistics number,
            // through coalesce.
            return QueryWayBillToLogistic(v_WayBillModel, " and coalesce(w.FTRACKNO,'')=''" + (companies == "" ? "" : string.Format(" and w.FCOMPANYID in ({0})", companies)));
        }

        /// <summary>
        /// 查询运单（不限是否已挂物流单），PDA 扫运单号给运单绑成本渠道用
        /// </summary>
        public static List<V_WayBillModel> QueryWayBillToLogistic_NoFormNO(V_WayBillModel v_WayBillModel)
        {
            // Passing empty where text applies only the model's filters, with no tracking-number
            // or company restriction.
            return QueryWayBillToLogistic(v_WayBillModel, "");
        }
        #endregion

        #region 客户体积统计
        /// <summary>
        /// 客户体积统计表导出：按客户汇总运单数、件数、重量、体积（创建日期范围、客户），写 Excel 到导出目录 Export 下，返回文件名
        /// </summary>
        public static string ExportCustomerVolumeStatistics(UserSession userSession, V_WayBillModel v_WayBillModel)
        {
            // The inner join to the customer table drops waybills without a matching customer. The
            // coalesce calls make a customer whose waybills have no quantity, weight or volume
            // show 0 instead of null.
            StringBuilder sql = new StringBuilder(@"select c.FNUMBER,c.FNAME,count(1) WayBillCount,coalesce(sum(w.FQTY),0) Qty,coalesce(sum(w.FWEIGHT),0) Weight,coalesce(sum(w.FVOLUME),0) Volume
                from T_SAL_WAYBILL w join T_BD_CUSTOMER c on c.FID=w.FCUSTOMERID where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            long customerId;
            CommonDALHelper.AddFilter(sql, parameters, "w.FCUSTOMERID", long.TryParse(v_WayBillModel.CustomerId, out customerId) ? (object)customerId : null);
            CommonDALHelper.AddFilter(sql, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(v_WayBillModel.StartDate) ? (object)null : v_WayBillModel.StartDate.ToDate(), ">=");
            CommonDALHelper.AddFilter(sql, parameters, "w.FCREATEDATE", string.IsNullOrWhiteSpace(v_WayBillModel.EndDate) ? (object)null : v_WayBillModel.EndDate.ToDate().AddDays(1), "<");
            // Rows are sorted by largest total volume first, and customers with only null volumes
            // go last. FID breaks ties so the row order is stable.
            sql.Append(" group by c.FID,c.FNUMBER,c.FNAME order by sum(w.FVOLUME) desc nulls last,c.FID");
            DataTable dt = SqlHelper.Query(sql.ToString(), parameters.ToArray()).Tables[0];
            if (dt.Rows.Count == 0)
            {
                // An empty result throws instead of producing a workbook with only the header row.
                throw new Exception("没有可导出的运单");
            }
            string[] titles = { "客户编码", "客户名称", "运单数", "件数", "重量", "体积" };
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("客户体积统计");
            // Row 0 holds the headers, so the loop runs to Rows.Count inclusive and data row i
            // reads result row i - 1.
            for (int i = 0; i <= dt.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < titles.Length; j++)
                {
                    object value = i == 0 ? titles[j] : dt.Rows[i - 1][j];
                    // Columns from index 2 on (count, quantity, weight, volume) are written as
                    // numeric cells so Excel can total them. Code and name are written as text.
                    if (j >= 2 && i > 0) row.CreateCell(j).SetCellValue(Convert.ToDouble(value));
                    else row.CreateCell(j).SetCellValue(value.ToString());
                }
            }
            // The user id plus a millisecond timestamp keep repeated exports by different users,
            // or by the same user, from producing the same file name.
            string fileName = string.Format("CustomerVolume_{0}_{1}.xlsx", userSession.UserId, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // The using block disposes the stream once the workbook is written. The bare file name
            // is returned rather than the full path built by PackingExportFile.
            using (FileStream stream = File.Create(PackingExportFile(fileName)))
            {
                workbook.Write(stream);
            }
            return fileName;
        }
        #endregion
    }
}
