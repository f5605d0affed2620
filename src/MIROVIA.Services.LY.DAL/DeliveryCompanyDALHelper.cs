/*
 * Handles delivery-company money and outbound delivery notices. Receipts go through insert and
 * edit, then audit or cancel, and only audited, uncancelled receipts count toward a company's
 * balance. Write-offs are rows in the shared write-off table tagged with SrcType, with the company
 * id kept in FCUSTOMERID. A manual write-off re-reads the eligible waybills and the balance before
 * inserting, and cancelling a write-off makes its waybill eligible again. Delivery notices are
 * imported, then moved through status 0, 1 and 2 by check-in and check-out scans or by batch
 * updates, and are assigned to drivers and companies. Every parameter goes through P, so a null
 * value becomes DBNull.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 派送公司：收款（T_AR_RECEIPTDELIVERY）、余额与核销（T_AR_WRITEOFFRECORDS，FSRCTYPE='派送公司'）、出货（T_SAL_DELIVERYNOTICE）
    /// </summary>
    public static class DeliveryCompanyDALHelper
    {
        /// <summary>
        /// Tags write-off rows that belong to delivery companies. Balance, listing, eligibility and
        /// cancel queries all filter on it, keeping these rows apart from other sources in the same
        /// table.
        /// </summary>
        private const string SrcType = "派送公司";

        private static SqlParameter P(string name, object value)
        {
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        private static object Date(string value)
        {
            // A blank string gives null. Any other text goes to Convert.ToDateTime, which throws
            // if it cannot be parsed.
            return string.IsNullOrWhiteSpace(value) ? (object)null : Convert.ToDateTime(value);
        }

        #region 收款
        /// <summary>
        /// 新增收款记录
        /// </summary>
        public static bool AddReceiptDelivery(ReceiptDeliveryModel model)
        {
            // A blank PaidDate is stored as the current time; the method returns true when a row
            // was inserted.
            return SqlHelper.ExecuteSQL(@"insert into T_AR_RECEIPTDELIVERY(Number,DeliveryId,Amount,PaidDate,Remarks,CreaterId)
                values(@Number,@DeliveryId,@Amount,@PaidDate,@Remarks,@CreaterId)", P("@Number", model.Number), P("@DeliveryId", model.DeliveryId),
                P("@Amount", model.Amount), P("@PaidDate", Date(model.PaidDate) ?? DateTime.Now), P("@Remarks", model.Remarks), P("@CreaterId", model.CreaterId)) > 0;
        }

        /// <summary>
        /// 修改收款记录（未审核、未作废的）
        /// </summary>
        public static bool ModifyReceiptDelivery(ReceiptDeliveryModel model)
        {
            // isnull keeps the stored PaidDate when none is given. Audited or cancelled receipts
            // are not updated, and the method then returns false.
            return SqlHelper.ExecuteSQL(@"update T_AR_RECEIPTDELIVERY set Number=@Number,DeliveryId=@DeliveryId,Amount=@Amount,PaidDate=isnull(@PaidDate,PaidDate),Remarks=@Remarks,
                ModifierId=@ModifierId,ModifyDate=now() where Id=@Id and AuditStatus=0 and CancelStatus=0", P("@Number", model.Number), P("@DeliveryId", model.DeliveryId),
                P("@Amount", model.Amount), P("@PaidDate", Date(model.PaidDate)), P("@Remarks", model.Remarks), P("@ModifierId", model.ModifierId), P("@Id", model.Id)) > 0;
        }

        /// <summary>
        /// 查询收款记录：派送公司、单号、审核、作废状态
        /// </summary>
        public static List<ReceiptDeliveryModel> QueryReceiptDelivery(UserSession userSession, ReceiptDeliveryModel model)
        {
            // Each filter is skipped when its parameter is null. Number matches as a substring,
            // and a blank Number is sent as null so it does not filter.
            return CommonDALHelper.QueryList<ReceiptDeliveryModel>(@"select Id,Number,DeliveryId,Amount,to_char(PaidDate,'YYYY-MM-DD HH24:MI:SS') PaidDate,AuditStatus,CancelStatus,Remarks,
                CreaterId,to_char(CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate,ModifierId,to_char(ModifyDate,'YYYY-MM-DD HH24:MI:SS') ModifyDate from T_AR_RECEIPTDELIVERY
                where (@DeliveryId::bigint is null or DeliveryId=@DeliveryId) and (@Number::varchar is null or Number like '%'||@Number||'%')
                and (@AuditStatus::int is null or AuditStatus=@AuditStatus) and (@CancelStatus::int is null or CancelStatus=@CancelStatus) order by Id desc",
                new List<SqlParameter> { P("@DeliveryId", model.DeliveryId), P("@Number", string.IsNullOrWhiteSpace(model.Number) ? null : model.Number), P("@AuditStatus", model.AuditStatus), P("@CancelStatus", model.CancelStatus) });
        }

        /// <summary>
        /// 作废/反作废（ForbidStatus）未审核的收款记录
        /// </summary>
        public static bool CancelReceiptDelivery(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // Only unaudited receipts can change cancel status; ForbidStatus is written as the new
            // CancelStatus.
            return SqlHelper.ExecuteSQL(string.Format("update T_AR_RECEIPTDELIVERY set CancelStatus=@Status,ModifierId=@UserId,ModifyDate=now() where Id in ({0}) and AuditStatus=0",
                CommonDALHelper.IdList(new[] { forbiddenModel.Ids })), P("@Status", forbiddenModel.ForbidStatus), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 审核收款记录（金额、派送公司须与记录相符）
        /// </summary>
        public static bool AuditReceiptDelivery(UserSession userSession, ReceiptDeliveryModel model)
        {
            return SetAuditStatus(model, 1);
        }

        /// <summary>
        /// 反审核收款记录
        /// </summary>
        public static bool DeAuditReceiptDelivery(UserSession userSession, ReceiptDeliveryModel model)
        {
            return SetAuditStatus(model, 0);
        }

        private static bool SetAuditStatus(ReceiptDeliveryModel model, int status)
        {
            // The row must match Id, DeliveryId and Amount together, so a stale amount or company
            // makes the call return false. AuditStatus<>@Status makes a repeated audit or de-audit
            // return false, and cancelled receipts cannot change audit state.
            return SqlHelper.ExecuteSQL(@"update T_AR_RECEIPTDELIVERY set AuditStatus=@Status,ModifierId=@ModifierId,ModifyDate=now()
                where Id=@Id and DeliveryId=@DeliveryId and Amount=@Amount and AuditStatus<>@Status and CancelStatus=0",
                P("@Status", status), P("@ModifierId", model.ModifierId), P("@Id", model.Id), P("@DeliveryId", model.DeliveryId), P("@Amount", model.Amount)) > 0;
        }
        #endregion

        #region 余额与核销
        /// <summary>
        /// 派送公司余额：已审核未作废的收款减有效核销，按派送公司（Id 为空时全部）
        /// </summary>
        public static List<DeliveryBalanceModel> QueryDeliveryBalance(DeliveryBalanceModel model)
        {
            long id;
            // Receipts go in as r and active write-offs as w, both keyed by company id
            // (FCUSTOMERID in write-off rows). For example, receipts 500 and 300 with one
            // write-off of 200 give 800, 200 and a balance of 600. A company with only write-offs
            // shows a negative balance. A blank or non-numeric Id becomes null and returns every
            // company.
            return CommonDALHelper.QueryList<DeliveryBalanceModel>(@"select t.DeliveryId::varchar Id,sum(t.r) ReceiptAmount,sum(t.w) WriteOffAmount,sum(t.r)-sum(t.w) BalanceAmount from (
                select DeliveryId,Amount r,0 w from T_AR_RECEIPTDELIVERY where AuditStatus=1 and CancelStatus=0
                union all select FCUSTOMERID,0,FWRITEOFFAMOUNT from T_AR_WRITEOFFRECORDS where FSRCTYPE=@SrcType and FDISABLESTATUS=0) t
                where (@Id::bigint is null or t.DeliveryId=@Id) group by t.DeliveryId order by t.DeliveryId",
                new List<SqlParameter> { P("@SrcType", SrcType), P("@Id", long.TryParse(model.Id, out id) ? (object)id : null) });
        }

        /// <summary>
        /// 派送公司核销记录
        /// </summary>
        public static List<V_WriteOffRecordsModel> QueryDeliveryWriteOffRecords(UserSession userSession, V_WriteOffRecordsModel model)
        {
            // The LEFT JOIN keeps write-off records whose waybill is gone, with a null Number.
            return CommonDALHelper.QueryList<V_WriteOffRecordsModel>(@"select r.FID Id,r.FSRCID SrcId,r.FSRCTYPE SrcType,w.FNUMBER Number,r.FCUSTOMERID CustomerId,r.FWRITEOFFAMOUNT WriteOffAmount,
                r.FWRITEOFFTYPE WriteOffType,r.FDISABLESTATUS DisableStatus,to_char(r.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate
                from T_AR_WRITEOFFRECORDS r left join T_SAL_WAYBILL w on w.FID=r.FSRCID where r.FSRCTYPE=@SrcType and r.FDISABLESTATUS=0
                and (@CustomerId::bigint is null or r.FCUSTOMERID=@CustomerId) order by r.FID desc",
                new List<SqlParameter> { P("@SrcType", SrcType), P("@CustomerId", model.CustomerId) });
        }

        /// <summary>
        /// 手工核销数据：派送公司的运单中有派送费、尚未核销的
        /// </summary>
        public static List<DeliveryWriteOffModel> QueryDeliveryWriteOffData(string deliveryId)
        {
            // long.Parse throws if deliveryId is null or not numeric. A waybill whose only
            // write-off was cancelled (FDISABLESTATUS=1) appears here again.
            return CommonDALHelper.QueryList<DeliveryWriteOffModel>(@"select w.FDELIVERYCOMPANYID DeliveryId,w.FID Id,w.FNUMBER Number,w.FDELIVERYCOMPANYFEE DeliveryCompanyFee,
                to_char(w.FCREATEDATE,'YYYY-MM-DD HH24:MI:SS') CreateDate from T_SAL_WAYBILL w where w.FDELIVERYCOMPANYID=@DeliveryId and isnull(w.FDELIVERYCOMPANYFEE,0)<>0
                and not exists(select 1 from T_AR_WRITEOFFRECORDS r where r.FSRCID=w.FID and r.FSRCTYPE=@SrcType and r.FDISABLESTATUS=0) order by w.FID",
                new List<SqlParameter> { P("@DeliveryId", long.Parse(deliveryId)), P("@SrcType", SrcType) });
        }

        /// <summary>
        /// 手工核销：所选运单的派送费合计不可大于派送公司余额
        /// </summary>
        public static bool DeliveryWriteOffByManual(UserSession userSession, WriteOffByManualModel model)
        {
            string ids = CommonDALHelper.IdList(model.IdCollection);
            // Re-reads the eligible waybills and keeps only the selected ones, so ids that are
            // already written off or have no fee drop out. Wrapping both sides in commas makes id
            // 12 match only a whole entry, not 112. A null DeliveryId becomes "0", which finds
            // nothing and leads to the exception below.
            List<DeliveryWriteOffModel> data = QueryDeliveryWriteOffData((model.DeliveryId ?? 0).ToString()).Where(d => ("," + ids + ",").Contains("," + d.Id + ",")).ToList();
            if (data.Count == 0)
            {
                throw new Exception("没有可核销的运单");
            }
            // No balance row (no receipts or write-offs yet) is treated as a balance of 0.
            DeliveryBalanceModel balance = QueryDeliveryBalance(new DeliveryBalanceModel { Id = model.DeliveryId.ToString() }).FirstOrDefault();
            // For example, fees 150 and 100 (total 250) against a balance of 200 throw, and
            // nothing is written.
            if (data.Sum(d => d.DeliveryCompanyFee.GetValueOrDefault()) > (balance == null ? 0 : balance.BalanceAmount.GetValueOrDefault()))
            {
                throw new Exception("核销金额大于派送公司余额");
            }
            // The IN list is built from the filtered data rather than the request ids. Amounts are
            // copied from the waybill's current FDELIVERYCOMPANYFEE.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_AR_WRITEOFFRECORDS(FSRCID,FSRCTYPE,FCUSTOMERID,FWRITEOFFAMOUNT,FWRITEOFFTYPE,FCREATERID)
                select FID,@SrcType,FDELIVERYCOMPANYID,FDELIVERYCOMPANYFEE,'手工核销',@UserId from T_SAL_WAYBILL where FID in ({0})", string.Join(",", data.Select(d => d.Id))),
                P("@SrcType", SrcType), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 反核销：核销记录作废
        /// </summary>
        public static bool CancelDeliveryWriteOff(UserSession userSession, BatchOperateById batchOperateById)
        {
            // Only active rows of this source type are disabled; ids that are already disabled or
            // belong to other sources are ignored.
            return SqlHelper.ExecuteSQL(string.Format("update T_AR_WRITEOFFRECORDS set FDISABLESTATUS=1 where FID in ({0}) and FSRCTYPE=@SrcType and FDISABLESTATUS=0",
                CommonDALHelper.IdList(batchOperateById.IdCollection)), P("@SrcType", SrcType)) > 0;
        }
        #endregion

        #region 出货
        /// <summary>
        /// The trailing space lets callers append "where ..." directly.
        /// </summary>
        private const string NoticeSelect = @"select Id,Number,Consignee,Tel,Address,Qty,Weight,Status,DriverId,DeliveryCompanyId,ShelfNo,
            to_char(CheckInDate,'YYYY-MM-DD HH24:MI:SS') CheckInDate,to_char(CheckOutDate,'YYYY-MM-DD HH24:MI:SS') CheckOutDate,Remarks,CreaterId,
            to_char(CreateDate,'YYYY-MM-DD HH24:MI:SS') CreateDate,ModifierId,to_char(ModifyDate,'YYYY-MM-DD HH24:MI:SS') ModifyDate from T_SAL_DELIVERYNOTICE ";

        /// <summary>
        /// 查询出货：单号（Keywords 或 Number）、状态、司机、派送公司
        /// </summary>
        public static List<DeliveryNoticeModel> QueryDeliveryNotice(UserSession userSession, DeliveryNoticeModel model)
        {
            // Number wins over Keywords when both are given.
            string number = string.IsNullOrWhiteSpace(model.Number) ? model.Keywords : model.Number;
            return CommonDALHelper.QueryList<DeliveryNoticeModel>(NoticeSelect + @"where (@Number::varchar is null or Number like '%'||@Number||'%') and (@Status::int is null or Status=@Status)
                and (@DriverId::bigint is null or DriverId=@DriverId) and (@DeliveryCompanyId::bigint is null or DeliveryCompanyId=@DeliveryCompanyId) order by Id desc",
                new List<SqlParameter> { P("@Number", string.IsNullOrWhiteSpace(number) ? null : number.Trim()), P("@Status", model.Status), P("@DriverId", model.DriverId), P("@DeliveryCompanyId", model.DeliveryCompanyId) });
        }

        /// <summary>
        /// 修改出货
        /// </summary>
        public static bool ModifyExpress(DeliveryNoticeModel model)
        {
            // A null Number keeps the stored one, but every other field is overwritten, including
            // with null.
            return SqlHelper.ExecuteSQL(@"update T_SAL_DELIVERYNOTICE set Number=isnull(@Number,Number),Consignee=@Consignee,Tel=@Tel,Address=@Address,Qty=@Qty,Weight=@Weight,
                ShelfNo=@ShelfNo,Remarks=@Remarks,ModifierId=@ModifierId,ModifyDate=now() where Id=@Id", P("@Number", model.Number), P("@Consignee", model.Consignee), P("@Tel", model.Tel),
                P("@Address", model.Address), P("@Qty", model.Qty), P("@Weight", model.Weight), P("@ShelfNo", model.ShelfNo), P("@Remarks", model.Remarks), P("@ModifierId", model.ModifierId), P("@Id", model.Id)) > 0;
        }

        /// <summary>
        /// 出货扫描（入场）：待入场的单号记为当前司机已入场，返回该出货；没有时返回 null
        /// </summary>
        public static DeliveryNoticeModel CheckIn(UserSession userSession, DeliveryNoticeModel model)
        {
            // Check-in moves status 0 to 1 and stamps CheckInDate.
            return ScanNotice(userSession, model.Number, 0, "CheckInDate");
        }

        /// <summary>
        /// 出场：已入场的单号记为已出场
        /// </summary>
        public static DeliveryNoticeModel CheckOut(UserSession userSession, DeliveryNoticeModel model)
        {
            // Check-out moves status 1 to 2 and stamps CheckOutDate.
            return ScanNotice(userSession, model.Number, 1, "CheckOutDate");
        }

        private static DeliveryNoticeModel ScanNotice(UserSession userSession, string number, int from, string dateColumn)
        {
            // The status guard means a second scan of the same number finds no row and the method
            // returns null. isnull keeps a driver already assigned and fills in the scanning user
            // only when DriverId is empty. The column name is placed into the SQL text, and the
            // only values passed are the two constant date column names.
            DataTable dt = SqlHelper.Query(string.Format(@"update T_SAL_DELIVERYNOTICE set Status=@From+1,{0}=now(),DriverId=isnull(DriverId,@UserId),ModifierId=@UserId,ModifyDate=now()
                where Number=@Number and Status=@From returning Id", dateColumn), P("@From", from), P("@UserId", userSession.UserId), P("@Number", (number ?? "").Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            // Re-reads the updated row by its returned Id to give back the full notice.
            return CommonDALHelper.QueryList<DeliveryNoticeModel>(NoticeSelect + "where Id=@Id", new List<SqlParameter> { P("@Id", dt.Rows[0][0]) }).FirstOrDefault();
        }

        /// <summary>
        /// 导入出货（单号、收件人、电话、地址、件数、重量）
        /// </summary>
        public static List<ImportDeliveryNoticeModel> ImportData(UserSession userSession, ImportDataModel importDataModel)
        {
            // The order matters: Import reads these as Number, Consignee, Tel, Address, Qty,
            // Weight by position.
            return Import(userSession, importDataModel, new[] { "单号", "收件人", "电话", "地址", "件数", "重量" });
        }

        /// <summary>
        /// 导入 DEX 出货（Tracking No、Receiver、Phone、Address、Pieces、Weight）
        /// </summary>
        public static List<ImportDeliveryNoticeModel> ImportData_DEX(UserSession userSession, ImportDataModel importDataModel)
        {
            return Import(userSession, importDataModel, new[] { "Tracking No", "Receiver", "Phone", "Address", "Pieces", "Weight" });
        }

        /// <summary>
        /// 读导入文件（ImportFilePath 下）：按表头取列，单号为空或已存在的行不导入，其余写入待入场的出货；返回每行的结果
        /// </summary>
        private static List<ImportDeliveryNoticeModel> Import(UserSession userSession, ImportDataModel importDataModel, string[] columns)
        {
            string filePath = ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath) + importDataModel.FilePath;
            // Stops with "file not found" unless the JYWMS check accepts the combined path.
            if (!JYWMS.fileoperate.InImportFolder(filePath))
            {
                throw new Exception("上传文件没找到");
            }
            DataTable dt = ExcelHelper.ReadExcelFileAll(filePath, 0);
            foreach (string column in columns)
            {
                // All headers are checked before any row is read, so a missing column fails
                // without inserting anything.
                if (!dt.Columns.Contains(column))
                {
                    throw new Exception("导入文件缺少列：" + column);
                }
            }
            List<ImportDeliveryNoticeModel> list = new List<ImportDeliveryNoticeModel>();
            // Pre-incremented from 1, so the first data row reports Row 2, matching its
            // spreadsheet line under the header.
            int row = 1;
            foreach (DataRow dr in dt.Rows)
            {
                decimal weight;
                int qty;
                // Unparseable Qty or Weight becomes null instead of rejecting the row.
                ImportDeliveryNoticeModel item = new ImportDeliveryNoticeModel
                {
                    Row = ++row, Number = dr[columns[0]].ToString().Trim(), Consignee = dr[columns[1]].ToString().Trim(), Tel = dr[columns[2]].ToString().Trim(), Address = dr[columns[3]].ToString().Trim(),
                    Qty = int.TryParse(dr[columns[4]].ToString(), out qty) ? qty : (int?)null, Weight = decimal.TryParse(dr[columns[5]].ToString(), out weight) ? weight : (decimal?)null
                };
                // A duplicate is a number seen earlier in this file or already in the table; only
                // the first occurrence is inserted.
                if (item.Number == "")
                {
                    item.Result = "单号不能为空";
                }
                else if (list.Any(x => x.Number == item.Number) || SqlHelper.Query("select 1 from T_SAL_DELIVERYNOTICE where Number=@Number", P("@Number", item.Number)).Tables[0].Rows.Count > 0)
                {
                    item.Result = "单号已存在";
                }
                else
                {
                    // Each row is inserted on its own, so rows written before a later exception
                    // stay in the table.
                    SqlHelper.ExecuteSQL("insert into T_SAL_DELIVERYNOTICE(Number,Consignee,Tel,Address,Qty,Weight,CreaterId) values(@Number,@Consignee,@Tel,@Address,@Qty,@Weight,@UserId)",
                        P("@Number", item.Number), P("@Consignee", item.Consignee), P("@Tel", item.Tel), P("@Address", item.Address), P("@Qty", item.Qty), P("@Weight", item.Weight), P("@UserId", userSession.UserId));
                    item.Result = "导入成功";
                }
                // Every row is listed with its Result, whether it was rejected or imported.
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// 批量修改状态
        /// </summary>
        public static bool BatchCheckState(UserSession userSession, BatchDeliveryNoticeModel model)
        {
            // The CASE expressions have no ELSE, so status 0 clears both dates, status 1 keeps or
            // sets CheckInDate and clears CheckOutDate, and status 2 keeps or sets both. A null
            // Status is applied as 0.
            return SqlHelper.ExecuteSQL(string.Format(@"update T_SAL_DELIVERYNOTICE set Status=@Status,CheckInDate=case when @Status>=1 then isnull(CheckInDate,now()) end,
                CheckOutDate=case when @Status=2 then isnull(CheckOutDate,now()) end,ModifierId=@UserId,ModifyDate=now() where Id in ({0})", CommonDALHelper.IdList(model.IdCollection)),
                P("@Status", model.Status ?? 0), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        public static bool BatchDeleteDeliveryNotice(BatchDeliveryNoticeModel model)
        {
            // Deletes the listed notices whatever their status.
            return SqlHelper.ExecuteSQL(string.Format("delete from T_SAL_DELIVERYNOTICE where Id in ({0})", CommonDALHelper.IdList(model.IdCollection))) > 0;
        }

        /// <summary>
        /// 批量转给另一司机
        /// </summary>
        public static bool BatchTransferDriver(UserSession userSession, BatchDeliveryNoticeModel model)
        {
            if (model.DriverId == null)
            {
                throw new Exception("请选择司机");
            }
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_DELIVERYNOTICE set DriverId=@DriverId,ModifierId=@UserId,ModifyDate=now() where Id in ({0})", CommonDALHelper.IdList(model.IdCollection)),
                P("@DriverId", model.DriverId), P("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 出货统计：各状态数，及当前司机的出货数
        /// </summary>
        public static SummaryDeliveryNotieModel QuerySummaryDeliveryNotice(UserSession userSession)
        {
            // One pass gives every count. An aggregate query always returns one row, so First does
            // not fail on an empty table.
            return CommonDALHelper.QueryList<SummaryDeliveryNotieModel>(@"select count(1)::int Total,count(case when Status=0 then 1 end)::int WaitCount,count(case when Status=1 then 1 end)::int CheckInCount,
                count(case when Status=2 then 1 end)::int CheckOutCount,count(case when DriverId=@UserId then 1 end)::int MyCount from T_SAL_DELIVERYNOTICE",
                new List<SqlParameter> { P("@UserId", userSession.UserId) }).First();
        }

        /// <summary>
        /// 出货上架：记下货架号
        /// </summary>
        public static bool PutOnShelf(UserSession userSession, OnShelfModel onShelfModel)
        {
            if (string.IsNullOrWhiteSpace(onShelfModel.ShelfNO))
            {
                throw new Exception("货架号不能为空");
            }
            // Matches by Number and updates every notice with that number; false when none match.
            return SqlHelper.ExecuteSQL("update T_SAL_DELIVERYNOTICE set ShelfNo=@ShelfNo,ModifierId=@UserId,ModifyDate=now() where Number=@Number",
                P("@ShelfNo", onShelfModel.ShelfNO.Trim()), P("@UserId", userSession.UserId), P("@Number", (onShelfModel.Number ?? "").Trim())) > 0;
        }
        #endregion

        #region 分配派送公司
        /// <summary>
        /// 出货按派送公司统计：票数、件数、重量（可按状态）
        /// </summary>
        public static List<DistributionDeliveryModel> QueryDistributionDeliveryNotice(UserSession userSession, DistributionDeliveryModel model)
        {
            // Notices with no company form a null group listed first. sum ignores null Qty and
            // Weight.
            return CommonDALHelper.QueryList<DistributionDeliveryModel>(@"select DeliveryCompanyId,count(1)::int Count,sum(Qty)::int Qty,sum(Weight) Weight from T_SAL_DELIVERYNOTICE
                where (@Status::int is null or Status=@Status) and (@DeliveryCompanyId::bigint is null or DeliveryCompanyId=@DeliveryCompanyId)
                group by DeliveryCompanyId order by DeliveryCompanyId nulls first", new List<SqlParameter> { P("@Status", model.Status), P("@DeliveryCompanyId", model.DeliveryCompanyId) });
        }

        /// <summary>
        /// 批量转给派送公司
        /// </summary>
        public static bool BatchTransfDeliveryCompany(UserSession userSession, BatchDeliveryNoticeModel model)
        {
            if (model.DeliveryCompanyId == null)
            {
                throw new Exception("请选择派送公司");
            }
            // Assigns the company whatever the notices' current status.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_DELIVERYNOTICE set DeliveryCompanyId=@DeliveryCompanyId,ModifierId=@UserId,ModifyDate=now() where Id in ({0})", CommonDALHelper.IdList(model.IdCollection)),
                P("@DeliveryCompanyId", model.DeliveryCompanyId), P("@UserId", userSession.UserId)) > 0;
        }
        #endregion
    }
}
