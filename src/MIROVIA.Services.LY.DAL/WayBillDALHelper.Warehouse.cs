/*
 * Warehouse-side waybill operations: inspection and packing, photo and file records in T_BD_FILE,
 * zip export of a waybill's files, invoice import and save, cargo lines in T_SAL_WAYBILL_V, and
 * the complete flag. All file records are inserted through AddWayBillFileSql with parameters from
 * WayBillFileParameters, tagged with the types "Inspection", "Pack" or "File"; the photo query
 * returns every type except "File". Each write that changes cargo lines appends
 * SumWayBillVolumeSql to the same batch, so the waybill's quantity, weight and volume are
 * recomputed together with the change. Invoice handling is two steps: ImportWayBillInvoice parses
 * the sheet and resolves waybill ids without writing, and BatchAddWaybillInvoice then stores the
 * details and recomputes the declared value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using NPOI.SS.UserModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：仓库操作（验货、打包、收货、货物）、运单图片与文件、发票导入
    /// </summary>
    public static partial class WayBillDALHelper
    {
        #region 验货、打包
        /// <summary>
        /// 新增运单图片/文件：FileUrl 逗号分隔可多张，文件名默认取地址最后一段
        /// </summary>
        private const string AddWayBillFileSql = "insert into T_BD_FILE(TABLEDATAID,FORTABLE,TYPE,FILENAME,FILEURL,CREATERID) select w.FID,'T_SAL_WAYBILL',@Type,coalesce(nullif(@FileName,''),regexp_replace(u,'^.*/','')),u,@UserId from T_SAL_WAYBILL w,unnest(string_to_array(@FileUrl,',')) u where w.FID=@WayBillId and u<>'';";

        private static List<SqlParameter> WayBillFileParameters(WaybillPhotoModel model, string type, long userId)
        {
            return new List<SqlParameter> { new SqlParameter("@WayBillId", model.WayBillId ?? 0), new SqlParameter("@Type", type), new SqlParameter("@FileName", model.FileName ?? ""),
                new SqlParameter("@FileUrl", model.FileUrl ?? ""), new SqlParameter("@UserId", userId) };
        }

        /// <summary>
        /// 验货：运单记为已验货（验货人、时间），保存验货图片
        /// </summary>
        public static bool WaybillInspection(WaybillPhotoModel model, UserSession userSession)
        {
            // The flag update and the photo insert run in one batch. The count covers both, so an
            // inspection without photos still returns true when the waybill exists.
            string sql = "update T_SAL_WAYBILL set FISINSPECTION=1,FINSPECTORID=@UserId,FINSPECTIONDATE=getdate() where FID=@WayBillId;" + AddWayBillFileSql;
            return SqlHelper.ExecuteSQL(sql, WayBillFileParameters(model, "Inspection", userSession.UserId).ToArray()) > 0;
        }

        /// <summary>
        /// 打包：记包装类型、材质、包装号和打包时间，保存打包图片
        /// </summary>
        public static bool WaybillPack(WaybillPhotoModel model, UserSession userSession)
        {
            string sql = "update T_SAL_WAYBILL set FPACKAGINGTYPEID=@PackagingTypeId,FMATERIALQUALITYID=@MaterialQualityId,FPACKAGENO=@PackageNo,FPACKEDDATE=getdate(),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@WayBillId;" + AddWayBillFileSql;
            List<SqlParameter> parameters = WayBillFileParameters(model, "Pack", userSession.UserId);
            // A null packaging type, material or package number is written as DBNull and clears
            // any earlier value.
            parameters.Add(new SqlParameter("@PackagingTypeId", (object)model.PackagingTypeId ?? DBNull.Value));
            parameters.Add(new SqlParameter("@MaterialQualityId", (object)model.MaterialQualityId ?? DBNull.Value));
            parameters.Add(new SqlParameter("@PackageNo", (object)model.PackageNo ?? DBNull.Value));
            return SqlHelper.ExecuteSQL(sql, parameters.ToArray()) > 0;
        }

        /// <summary>
        /// 查询运单打包信息（包装类型、材质、包装号、打包时间、打包图片）
        /// </summary>
        public static List<WaybillPhotoModel> QueryWaybillPackInfo(WaybillPhotoModel model)
        {
            // Pack image URLs are aggregated into one comma-separated string in FID order, and
            // only Pack-type files are included. where 1=1 lets the following filters be appended
            // the same way.
            StringBuilder sql = new StringBuilder(@"select w.FID WayBillId,w.FNUMBER Number,w.FPACKAGINGTYPEID PackagingTypeId,p.FNAME PackagingTypeName,w.FMATERIALQUALITYID MaterialQualityId,m.FNAME MaterialQualityName,
                w.FPACKAGENO PackageNo,w.FPACKEDDATE PackedDate,(select string_agg(f.FILEURL,',' order by f.FID) from T_BD_FILE f where f.TABLEDATAID=w.FID and f.FORTABLE='T_SAL_WAYBILL' and f.TYPE='Pack') FileUrl
                from T_SAL_WAYBILL w left join T_BD_SUPPORTINFO p on p.FID=w.FPACKAGINGTYPEID left join T_BD_SUPPORTINFO m on m.FID=w.FMATERIALQUALITYID where 1=1");
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "w.FID", model.WayBillId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", model.Number);
            sql.Append(" order by w.FID");
            return CommonDALHelper.QueryList<WaybillPhotoModel>(sql.ToString(), parameters);
        }
        #endregion

        #region 运单图片、文件
        /// <summary>
        /// 查询运单图片（验货、打包等，可按 Type 筛选）
        /// </summary>
        public static List<WaybillPhotoModel> QueryWaybillPhoto(WaybillPhotoModel model)
        {
            // Photos are every waybill file type except 'File'; a Type filter can narrow this
            // further.
            return QueryWayBillFiles(model, "f.TYPE<>'File'");
        }

        /// <summary>
        /// 查询运单文件
        /// </summary>
        public static List<WaybillPhotoModel> QueryWayBillFile(WaybillPhotoModel model)
        {
            // Uploaded documents are the rows typed 'File', the type WayBillUploadFile writes.
            return QueryWayBillFiles(model, "f.TYPE='File'");
        }

        /// <summary>
        /// typeWhere is concatenated into the SQL text; both callers pass a fixed condition.
        /// </summary>
        private static List<WaybillPhotoModel> QueryWayBillFiles(WaybillPhotoModel model, string typeWhere)
        {
            StringBuilder sql = new StringBuilder(@"select f.FID Id,f.TABLEDATAID WayBillId,w.FNUMBER Number,f.TYPE Type,f.FILENAME FileName,f.FILEURL FileUrl,f.CREATEDATE CreateDate
                from T_BD_FILE f join T_SAL_WAYBILL w on w.FID=f.TABLEDATAID where f.FORTABLE='T_SAL_WAYBILL' and " + typeWhere);
            List<SqlParameter> parameters = new List<SqlParameter>();
            CommonDALHelper.AddFilter(sql, parameters, "f.TABLEDATAID", model.WayBillId);
            CommonDALHelper.AddFilter(sql, parameters, "w.FNUMBER", model.Number);
            CommonDALHelper.AddFilter(sql, parameters, "f.TYPE", model.Type);
            sql.Append(" order by f.FID");
            return CommonDALHelper.QueryList<WaybillPhotoModel>(sql.ToString(), parameters);
        }

        /// <summary>
        /// 运单文件管理：FormNO 为“删除”时删除文件 Id，否则给运单新增文件（FileName、FileUrl）
        /// </summary>
        public static bool WayBillUploadFile(UserSession userSession, WaybillPhotoModel model)
        {
            // The delete also requires FORTABLE and TYPE = 'File', so an id that belongs to a
            // photo or to another table's file deletes nothing. A null Id becomes 0.
            if (string.Equals(model.FormNO, "删除", StringComparison.OrdinalIgnoreCase))
            {
                return SqlHelper.ExecuteSQL("delete from T_BD_FILE where FID=@Id and FORTABLE='T_SAL_WAYBILL' and TYPE='File'", new SqlParameter("@Id", model.Id ?? 0)) > 0;
            }
            return SqlHelper.ExecuteSQL(AddWayBillFileSql, WayBillFileParameters(model, "File", userSession.UserId).ToArray()) > 0;
        }

        /// <summary>
        /// 下载运单（Ids 或 WayBillId）的全部文件：从 OSS 取回，按运单号分目录打成 zip 放在导出目录，返回 zip 文件名
        /// </summary>
        public static string DownloadWayBillAllFile(UserSession userSession, WaybillPhotoModel model)
        {
            // Ids and WayBillId are combined into one id list; a null WayBillId contributes an
            // empty string.
            string ids = CommonDALHelper.IdList(new[] { model.Ids, model.WayBillId.ToString() });
            // FileKey is the URL's last segment, and it is used as the OSS object key.
            DataTable files = SqlHelper.Query(string.Format(@"select w.FNUMBER,f.FILENAME,regexp_replace(f.FILEURL,'^.*/','') FileKey from T_BD_FILE f join T_SAL_WAYBILL w on w.FID=f.TABLEDATAID
                where f.FORTABLE='T_SAL_WAYBILL' and f.TYPE='File' and f.TABLEDATAID in ({0}) order by f.FID", ids)).Tables[0];
            if (files.Rows.Count == 0)
            {
                throw new Exception("运单没有文件");
            }
            string exportPath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
            // The user id and a millisecond timestamp keep parallel exports apart. The temp folder
            // uses the same name without .zip.
            string fileName = string.Format("WayBillFile_{0}_{1}.zip", userSession.UserId, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            string tempDir = fileoperate.LocalPath(string.Format("{0}\\{1}", exportPath, Path.GetFileNameWithoutExtension(fileName)));
            try
            {
                foreach (DataRow row in files.Rows)
                {
                    // Each file is written to tempDir/waybill number/file name, with both names
                    // cleaned. The first failed download throws, and no zip is created.
                    if (!OSSHelper.GetObject(row["FileKey"].ToString(), Path.Combine(tempDir, FileUploadSecurityHelper.CleanFileName(row["FNUMBER"].ToString()), FileUploadSecurityHelper.CleanFileName(row["FILENAME"].ToString()))))
                    {
                        throw new Exception(string.Format("文件【{0}】下载失败", row["FILENAME"]));
                    }
                }
                // The zip is built from the whole temp folder, so its entries are laid out as
                // waybill number/file name.
                ZipFile.CreateFromDirectory(tempDir, fileoperate.LocalPath(string.Format("{0}\\{1}", exportPath, fileName)));
            }
            finally
            {
                // The temp folder is removed on success and on failure.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            // Only the file name is returned; the zip itself sits in the export directory.
            return fileName;
        }
        #endregion

        #region 发票
        /// <summary>
        /// Excel 导入发票：读取导入目录下的文件（第一行为表头；列：运单号、中文品名、英文品名、海关编码、数量、单价），
        /// 按运单号找到运单，返回待保存的发票明细；运单号不存在时报错
        /// </summary>
        public static BatchWaybillDeclare ImportWayBillInvoice(ImportWayBillModel model)
        {
            // Unlike ImportReceivableInfo, the path is mapped to a local path before the folder
            // and existence checks.
            string filePath = fileoperate.LocalPath(string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), model.FilePath));
            if (string.IsNullOrWhiteSpace(model.FilePath) || !fileoperate.InImportFolder(filePath) || !File.Exists(filePath))
            {
                throw new Exception("上传文件没找到");
            }
            List<WayBillDeclareModel> list = new List<WayBillDeclareModel>();
            using (FileStream stream = File.OpenRead(filePath))
            {
                ISheet sheet = WorkbookFactory.Create(stream).GetSheetAt(0);
                DataFormatter formatter = new DataFormatter();
                // The loop starts at row 1 to skip the header. GetRow returns null for a missing
                // row, and the cell lambda turns that into "", so empty rows and rows without a
                // waybill number are skipped.
                for (int i = 1; i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);
                    Func<int, string> cell = c => row == null ? "" : formatter.FormatCellValue(row.GetCell(c)).Trim();
                    if (cell(0) == "")
                    {
                        continue;
                    }
                    // DataFormatter returns the cell's displayed text, which is converted here.
                    // Amount = Qty × UnitPrice, e.g. 3 × 12.50 = 37.50.
                    int qty = cell(4).ToInt();
                    decimal unitPrice = cell(5).ToDecimal();
                    list.Add(new WayBillDeclareModel { Number = cell(0), GoodsName = cell(1), EName = cell(2), HsCode = cell(3), Qty = qty, UnitPrice = unitPrice, Amount = qty * unitPrice, CreaterId = model.CreaterId });
                }
            }
            if (list.Count == 0)
            {
                throw new Exception("文件内容为空");
            }
            // Numbers are de-duplicated and their single quotes doubled before being embedded as
            // SQL string literals.
            DataTable waybills = SqlHelper.Query(string.Format("select FID,FNUMBER from T_SAL_WAYBILL where FNUMBER in ('{0}')",
                string.Join("','", list.Select(d => d.Number.Replace("'", "''")).Distinct()))).Tables[0];
            // If a number appears on several waybills, the FID of the first row returned is used.
            Dictionary<string, long> ids = waybills.Rows.Cast<DataRow>().GroupBy(r => r["FNUMBER"].ToString()).ToDictionary(g => g.Key, g => Convert.ToInt64(g.First()["FID"]));
            // All unknown numbers are gathered and reported in one message. Nothing has been
            // written at this point.
            string missing = string.Join(",", list.Where(d => !ids.ContainsKey(d.Number)).Select(d => d.Number).Distinct());
            if (missing != "")
            {
                throw new Exception(string.Format("运单号【{0}】不存在", missing));
            }
            // Every detail now carries its waybill id, ready for BatchAddWaybillInvoice.
            list.ForEach(d => d.WayBillId = ids[d.Number]);
            return new BatchWaybillDeclare { DeclareCollection = list };
        }

        /// <summary>
        /// 批量保存运单发票明细，重算运单申报总价值（FTOTALDECLAREDVALUE）；运单不存在时报错
        /// </summary>
        public static bool BatchAddWaybillInvoice(BatchWaybillDeclare batchWaybillDeclare)
        {
            List<WayBillDeclareModel> list = batchWaybillDeclare.DeclareCollection ?? new List<WayBillDeclareModel>();
            if (list.Count == 0)
            {
                throw new Exception("没有发票明细");
            }
            // The number of matching waybills must equal the number of distinct ids. For example,
            // ids {5, 7} with only 5 present gives 1 ≠ 2 and throws before any insert.
            string ids = CommonDALHelper.IdList(list.Select(d => d.WayBillId.ToString()));
            if (SqlHelper.Query(string.Format("select count(1) from T_SAL_WAYBILL where FID in ({0})", ids)).Tables[0].Rows[0][0].ToInt() != list.Select(d => d.WayBillId).Distinct().Count())
            {
                throw new Exception("运单不存在");
            }
            StringBuilder sql = new StringBuilder();
            List<SqlParameter> parameters = new List<SqlParameter>();
            for (int i = 0; i < list.Count; i++)
            {
                WayBillDeclareModel d = list[i];
                // One insert per detail, with parameters suffixed by the detail's index.
                sql.AppendFormat("insert into T_SAL_WAYBILLDECLARE(WayBillId,GoodsName,EName,HsCode,Qty,UnitPrice,Amount,CreaterId) values(@WayBillId{0},@GoodsName{0},@EName{0},@HsCode{0},@Qty{0},@UnitPrice{0},@Amount{0},@CreaterId{0});", i);
                // Null text fields become "" and null numbers become 0. A null Amount is computed
                // as Qty × UnitPrice, with nulls counted as 0.
                parameters.AddRange(new[] { new SqlParameter("@WayBillId" + i, d.WayBillId), new SqlParameter("@GoodsName" + i, d.GoodsName ?? ""), new SqlParameter("@EName" + i, d.EName ?? ""),
                    new SqlParameter("@HsCode" + i, d.HsCode ?? ""), new SqlParameter("@Qty" + i, d.Qty ?? 0), new SqlParameter("@UnitPrice" + i, d.UnitPrice ?? 0),
                    new SqlParameter("@Amount" + i, d.Amount ?? (d.Qty ?? 0) * (d.UnitPrice ?? 0)), new SqlParameter("@CreaterId" + i, d.CreaterId ?? 0) });
            }
            // The declared value is re-summed over all detail rows of each waybill, including
            // earlier ones, so saving the same invoice twice doubles the total.
            sql.AppendFormat("update T_SAL_WAYBILL set FTOTALDECLAREDVALUE=(select sum(Amount) from T_SAL_WAYBILLDECLARE where WayBillId=T_SAL_WAYBILL.FID) where FID in ({0});", ids);
            return SqlHelper.ExecuteSQL(sql.ToString(), parameters.ToArray()) > 0;
        }
        #endregion

        #region 运单货物、截单
        /// <summary>
        /// 按货物行重算运单件数、重量、体积
        /// </summary>
        private static string SumWayBillVolumeSql(string wayBillIds)
        {
            // The argument is placed inside IN (...), so it can be a parameter, a subquery or an
            // id list. coalesce makes a waybill with no cargo lines get 0 instead of NULL.
            return string.Format(@"update T_SAL_WAYBILL set FQTY=(select coalesce(sum(FQTY),0) from T_SAL_WAYBILL_V v where v.FWAYBILLID=T_SAL_WAYBILL.FID),
                FWEIGHT=(select coalesce(sum(FWEIGHT),0) from T_SAL_WAYBILL_V v where v.FWAYBILLID=T_SAL_WAYBILL.FID),
                FVOLUME=(select coalesce(sum(FVOLUME),0) from T_SAL_WAYBILL_V v where v.FWAYBILLID=T_SAL_WAYBILL.FID) where FID in ({0});", wayBillIds);
        }

        /// <summary>
        /// 货物行参数：体积（立方米）= 长*宽*高/1000000*件数
        /// </summary>
        private static SqlParameter[] WayBillVolumeParameters(WayBillVolumeModel model, UserSession userSession)
        {
            // With all three dimensions given, the volume is L × W × H / 1,000,000 × quantity,
            // rounded to 4 places; e.g. 50 × 40 × 30 with quantity 2 gives 0.12. Otherwise the
            // supplied Volume is used, or 0.
            decimal volume = model.Length.HasValue && model.Width.HasValue && model.Height.HasValue
                ? Math.Round(model.Length.Value * model.Width.Value * model.Height.Value / 1000000 * (model.QTY ?? 0), 4) : model.Volume ?? 0;
            return new[] { new SqlParameter("@Id", model.Id ?? 0), new SqlParameter("@WayBillId", model.WayBillId ?? 0), new SqlParameter("@Length", model.Length ?? 0),
                new SqlParameter("@Width", model.Width ?? 0), new SqlParameter("@Height", model.Height ?? 0), new SqlParameter("@Volume", volume), new SqlParameter("@Weight", model.Weight ?? 0),
                new SqlParameter("@QTY", model.QTY ?? 0), new SqlParameter("@Remarks", model.Remarks ?? ""), new SqlParameter("@GoodsName", model.GoodsName ?? ""), new SqlParameter("@UserId", userSession.UserId) };
        }

        /// <summary>
        /// 运单包裹收货：新增货物行，待入库的运单改为已入库并记入库时间，重算件数、重量、体积
        /// </summary>
        public static bool WayBillReceiving(WayBillVolumeModel model, UserSession userSession)
        {
            // The insert selects from the waybill, so a missing waybill inserts nothing. The
            // status changes only from 待入库 to 已入库, and an existing storage date is kept.
            string sql = "insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FGOODSNAME) select FID,@Length,@Width,@Height,@Volume,@Weight,@QTY,@Remarks,@GoodsName from T_SAL_WAYBILL where FID=@WayBillId;"
                + "update T_SAL_WAYBILL set FSTATUS=case when FSTATUS='待入库' then '已入库' else FSTATUS end,FSTORAGEDATE=coalesce(FSTORAGEDATE,getdate()),FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID=@WayBillId;"
                + SumWayBillVolumeSql("@WayBillId");
            return SqlHelper.ExecuteSQL(sql, WayBillVolumeParameters(model, userSession)) > 0;
        }

        /// <summary>
        /// 修改运单货物行，重算运单件数、重量、体积
        /// </summary>
        public static bool ModifyWayBillVolume(WayBillVolumeModel model, UserSession userSession)
        {
            // The totals are recomputed for the waybill that owns the edited line, found through
            // the line id after the update.
            string sql = "update T_SAL_WAYBILL_V set FLENGTH=@Length,FWIDTH=@Width,FHEIGHT=@Height,FVOLUME=@Volume,FWEIGHT=@Weight,FQTY=@QTY,FREMARKS=@Remarks,FGOODSNAME=@GoodsName where FID=@Id;"
                + SumWayBillVolumeSql("select FWAYBILLID from T_SAL_WAYBILL_V where FID=@Id");
            return SqlHelper.ExecuteSQL(sql, WayBillVolumeParameters(model, userSession)) > 0;
        }

        /// <summary>
        /// 删除运单货物行（Ids 或 Id），重算所属运单件数、重量、体积
        /// </summary>
        public static bool DeleteWayBillVolume(UserSession userSession, WayBillVolumeModel model)
        {
            string ids = CommonDALHelper.IdList(new[] { model.Ids, model.Id.ToString() });
            // The owning waybills are read before the delete; once the lines are gone they could
            // no longer be found.
            string wayBillIds = string.Join(",", SqlHelper.Query(string.Format("select distinct FWAYBILLID from T_SAL_WAYBILL_V where FID in ({0})", ids)).Tables[0].Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            if (wayBillIds == "")
            {
                // If none of the ids match a cargo line, the method returns false without
                // deleting.
                return false;
            }
            return SqlHelper.ExecuteSQL(string.Format("delete from T_SAL_WAYBILL_V where FID in ({0});", ids) + SumWayBillVolumeSql(wayBillIds)) > 0;
        }

        /// <summary>
        /// 清除运单的全部货物行，件数、重量、体积归零
        /// </summary>
        public static bool ClearWayBillVolume(UserSession userSession, WayBillVolumeModel model)
        {
            // After the delete the sums fall back to 0 through coalesce, so the waybill's
            // quantity, weight and volume are zeroed.
            return SqlHelper.ExecuteSQL("delete from T_SAL_WAYBILL_V where FWAYBILLID=@WayBillId;" + SumWayBillVolumeSql("@WayBillId"), new SqlParameter("@WayBillId", model.WayBillId ?? 0)) > 0;
        }

        /// <summary>
        /// 截单/反截单：Ids 运单的 FISCOMPLETE 设为 ForbidStatus（1 截单，0 反截单）
        /// </summary>
        public static bool UpdateCompleteWayBill(UserSession userSession, ForbiddenModel forbiddenModel)
        {
            // ForbidStatus is written as given to every listed waybill, together with the modifier
            // and the modify time.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FISCOMPLETE=@ForbidStatus,FMODIFIERID=@UserId,FMODIFYDATE=getdate() where FID in ({0})", CommonDALHelper.IdList(new[] { forbiddenModel.Ids })),
                new SqlParameter("@ForbidStatus", forbiddenModel.ForbidStatus), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }
        #endregion
    }
}
