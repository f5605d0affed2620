/*
 * Exports selected waybills to XML or Excel files in the Export subfolder of the configured export
 * path, updates IO and DO numbers, and records weight, dimensions and photos pushed for a waybill
 * number. Each export reads rows with SqlHelper, turns them into XElements or NPOI cells, and
 * writes a file named with a millisecond timestamp; PackingExportFile resolves that path and
 * creates the folder first. The IO/DO updates share PackingIdList, which reduces the id string to
 * a digit-only IN list, and IODOParameters. AcceptWaybillInfo uploads the photo before any
 * database write, so a failed upload leaves the waybill unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 运单：打包、导出、一体机推送
    /// </summary>
    public static partial class WayBillDALHelper
    {
        /// <summary>
        /// 生成所选运单（含体积明细）的 XML 文件，返回文件名（导出目录 Export 下）
        /// </summary>
        public static string GenerateXml(UserSession userSession, List<V_WayBillModel> wayBillModelList, ref string msg)
        {
            // Only ids above zero are kept, so a list of unsaved models joins to an empty string
            // and is rejected before any query runs.
            string ids = string.Join(",", wayBillModelList.Where(w => w.Id > 0).Select(w => w.Id));
            if (ids == "")
            {
                msg = "请选择运单";
                return "";
            }
            // Two result sets come back in one call: Tables[0] holds the waybill headers and
            // Tables[1] holds every volume detail row for those waybills, matched later by
            // FWAYBILLID.
            DataSet ds = SqlHelper.Query(string.Format(@"select a.FID,a.FNUMBER,c.FNAME CustomerName,a.FGOODSNAME,a.FQTY,a.FWEIGHT,a.FVOLUME,a.FConsignees,a.FTEL,a.FAddress,a.FPostcode
                from T_SAL_WAYBILL a left join T_BD_CUSTOMER c on a.FCUSTOMERID=c.FID where a.FID in ({0}) order by a.FID;
                select FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FGOODSNAME from T_SAL_WAYBILL_V where FWAYBILLID in ({0}) order by FID;", ids));
            if (ds.Tables[0].Rows.Count == 0)
            {
                msg = "运单不存在";
                return "";
            }
            XElement root = new XElement("WayBills");
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                XElement wayBill = PackingRowElement("WayBill", row);
                // DataTable.Select filters the detail rows in memory by waybill id; a waybill with
                // no detail rows still gets an empty Boxes element.
                wayBill.Add(new XElement("Boxes", ds.Tables[1].Select("FWAYBILLID=" + row["FID"]).Select(v => PackingRowElement("Box", v))));
                root.Add(wayBill);
            }
            string fileName = string.Format("WayBill_{0}.xml", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            new XDocument(root).Save(PackingExportFile(fileName));
            return fileName;
        }

        /// <summary>
        /// 按创建日期导出运单（Excel），返回文件名（导出目录 Export 下）
        /// </summary>
        public static string WaybillExportbyCreateDate(UserSession userSession, V_WayBillModel v_WayBillModel)
        {
            string sql = @"select a.FNUMBER,c.FNAME CustomerName,a.FGOODSNAME,a.FQTY,a.FWEIGHT,a.FVOLUME,a.FSTATUS,a.FCREATEDATE
                from T_SAL_WAYBILL a left join T_BD_CUSTOMER c on a.FCUSTOMERID=c.FID where a.FCREATEDATE>=@StartDate and a.FCREATEDATE<@EndDate";
            // Only entries that are non-empty and all digits after trimming survive, so "3, x,,12"
            // becomes "3, 12"; an empty result adds no company filter, and every company's
            // waybills are exported.
            string companies = string.Join(",", (userSession.AllCompany ?? "").Split(',').Where(c => c.Trim().All(char.IsDigit) && c.Trim() != ""));
            if (companies != "") sql += string.Format(" and a.FCOMPANYID in ({0})", companies);
            DataTable dt = SqlHelper.Query(sql + " order by a.FCREATEDATE,a.FID",
                new SqlParameter("@StartDate", v_WayBillModel.StartDate.ToDate()), new SqlParameter("@EndDate", v_WayBillModel.EndDate.ToDate().AddDays(1))).Tables[0];
            string[] titles = { "运单号", "客户", "品名", "件数", "重量", "体积", "状态", "创建日期" };
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("运单");
            // Sheet row 0 holds the titles and sheet row i holds data row i-1, so the loop runs to
            // Count inclusive: 3 waybills give 4 sheet rows.
            for (int i = 0; i <= dt.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < titles.Length; j++)
                {
                    // Column j of the query lines up with titles[j], so the select list and the
                    // title array must keep the same order and length of eight.
                    object value = i == 0 ? titles[j] : dt.Rows[i - 1][j];
                    ICell cell = row.CreateCell(j);
                    // Integers and decimals become numeric cells, dates become formatted text, and
                    // anything else, including DBNull, is written through ToString.
                    if (value is int || value is decimal) cell.SetCellValue(Convert.ToDouble(value));
                    else cell.SetCellValue(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString());
                }
            }
            string fileName = string.Format("WayBill_{0}.xlsx", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            using (FileStream stream = File.Create(PackingExportFile(fileName)))
            {
                workbook.Write(stream);
            }
            return fileName;
        }

        /// <summary>
        /// 修改运单的 IO、DO 号
        /// </summary>
        public static bool updateIIODO(UserSession userSession, UpdateIODOMODEL updateIODOMODEL)
        {
            // The call returns true when at least one row was updated; ids that are all invalid
            // fall back to "0" in PackingIdList.
            return SqlHelper.ExecuteSQL(string.Format("update T_SAL_WAYBILL set FIONO=@IONo,FDONO=@DONo,FMODIFIERID=@UserId,FMODIFYDATE=now() where FID in ({0})", PackingIdList(updateIODOMODEL.Ids)),
                IODOParameters(userSession, updateIODOMODEL)) > 0;
        }

        /// <summary>
        /// 修改运单的 IO、DO 号（东马）：拆包、分包出的子运单（单号-序号）一并修改
        /// </summary>
        public static bool updateIIODO_PelvoLin(UserSession userSession, UpdateIODOMODEL updateIODOMODEL)
        {
            // Besides the selected waybills, any waybill whose number starts with a selected
            // number followed by '-' is updated, so selecting "A100" also updates "A100-1" and
            // "A100-2".
            return SqlHelper.ExecuteSQL(string.Format(@"update T_SAL_WAYBILL t set FIONO=@IONo,FDONO=@DONo,FMODIFIERID=@UserId,FMODIFYDATE=now()
                where t.FID in ({0}) or exists(select 1 from T_SAL_WAYBILL p where p.FID in ({0}) and t.FNUMBER like p.FNUMBER || '-%')", PackingIdList(updateIODOMODEL.Ids)),
                IODOParameters(userSession, updateIODOMODEL)) > 0;
        }

        /// <summary>
        /// 一体机推送运单：按运单号写入称重、量方结果和图片
        /// </summary>
        public static HttpResponseModel AcceptWaybillInfo(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel { code = HttpResponseCode.Fail };
            // The number is trimmed before the lookup; if several rows share the number, the first
            // FID returned is used.
            DataTable dt = SqlHelper.Query("select FID from T_SAL_WAYBILL where FNUMBER=@Number", new SqlParameter("@Number", wayBillModel.Number.Trim())).Tables[0];
            if (dt.Rows.Count == 0)
            {
                httpResponseModel.msg = "运单号不存在：" + wayBillModel.Number;
                return httpResponseModel;
            }
            long id = Convert.ToInt64(dt.Rows[0]["FID"]);
            // A null dimension makes the whole product null through lifted decimal arithmetic;
            // otherwise, for example, 50 × 40 × 30 = 60000 / 1000000 = 0.06.
            decimal? volume = wayBillModel.Length * wayBillModel.Width * wayBillModel.Height / 1000000;
            // coalesce keeps the stored weight or volume when the pushed value is null, while a
            // new detail row with quantity 1 is still inserted on every push.
            string sql = @"update T_SAL_WAYBILL set FWEIGHT=coalesce(@Weight,FWEIGHT),FVOLUME=coalesce(@Volume,FVOLUME) where FID=@Id;
                insert into T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREFERENCENUMBER) values(@Id,@Length,@Width,@Height,@Volume,@Weight,1,@Number);";
            string imageUri = null;
            if (!string.IsNullOrWhiteSpace(wayBillModel.Img))
            {
                string key = string.Format("AIO_{0}_{1}.jpg", id, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                string localFile = PackingExportFile(key);
                // Convert.FromBase64String throws on text that is not valid Base64, which aborts
                // the call before any database write.
                File.WriteAllBytes(localFile, Convert.FromBase64String(wayBillModel.Img));
                bool stored = OSSHelper.PutObject(key, localFile);
                // The local copy is deleted whether or not the upload succeeded; on failure the
                // method returns before the SQL runs, so nothing is recorded.
                fileoperate.DeleteFile(localFile);
                if (!stored)
                {
                    httpResponseModel.msg = "图片上传失败";
                    return httpResponseModel;
                }
                imageUri = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl) + key;
                // The image row is appended only when a photo was sent; @ImageUri is still passed
                // below, as DBNull, when it is not used.
                sql += "insert into T_SAL_WAYBILL_I(FWAYBILLID,FWAYBILLNUMBER,FIMAGEURI) values(@Id,@Number,@ImageUri);";
            }
            SqlHelper.ExecuteSQL(sql, new SqlParameter("@Id", id), new SqlParameter("@Number", wayBillModel.Number.Trim()), new SqlParameter("@Weight", (object)wayBillModel.Weight ?? DBNull.Value),
                new SqlParameter("@Volume", (object)volume ?? DBNull.Value), new SqlParameter("@Length", (object)wayBillModel.Length ?? DBNull.Value),
                new SqlParameter("@Width", (object)wayBillModel.Width ?? DBNull.Value), new SqlParameter("@Height", (object)wayBillModel.Height ?? DBNull.Value),
                new SqlParameter("@ImageUri", (object)imageUri ?? DBNull.Value));
            httpResponseModel.code = HttpResponseCode.Success;
            httpResponseModel.msg = "推送成功";
            httpResponseModel.data = new { Id = id, Volume = volume, ImageUri = imageUri };
            return httpResponseModel;
        }

        private static XElement PackingRowElement(string name, DataRow row)
        {
            // Builds one child element per column, named after the column alias, so the XML tags
            // follow the select lists in GenerateXml; dates use a fixed text format.
            return new XElement(name, row.Table.Columns.Cast<DataColumn>().Select(c => new XElement(c.ColumnName, row[c] is DateTime ? ((DateTime)row[c]).ToString("yyyy-MM-dd HH:mm:ss") : row[c].ToString())));
        }

        /// <summary>
        /// 导出目录（appSettings ExportFilePath）下 Export 中的文件路径
        /// </summary>
        private static string PackingExportFile(string fileName)
        {
            string path = fileoperate.LocalPath(string.Format("{0}\\Export\\{1}", ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath), fileName));
            // Creates the Export folder if it is missing, so the XML save, File.Create and
            // WriteAllBytes do not fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        private static string PackingIdList(string ids)
        {
            // Keeps only trimmed, all-digit entries, so " 12, ab,7," yields "12,7"; an empty
            // result becomes "0" to keep the IN clause valid.
            string list = string.Join(",", (ids ?? "").Split(',').Select(i => i.Trim()).Where(i => i.Length > 0 && i.All(char.IsDigit)));
            return list == "" ? "0" : list;
        }

        private static SqlParameter[] IODOParameters(UserSession userSession, UpdateIODOMODEL updateIODOMODEL)
        {
            // A null IO or DO number is sent as DBNull, so the column is cleared instead of
            // throwing.
            return new[] { new SqlParameter("@IONo", (object)updateIODOMODEL.IONo ?? DBNull.Value), new SqlParameter("@DONo", (object)updateIODOMODEL.DONo ?? DBNull.Value),
                new SqlParameter("@UserId", userSession.UserId) };
        }
    }
}
