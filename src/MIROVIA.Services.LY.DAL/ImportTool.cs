/*
 * Rewrites recipient addresses on existing waybills from an uploaded Excel sheet. The file path is
 * checked to exist and to lie inside the configured import directory. Every row's waybill number
 * is checked before anything runs, and all updates are sent together in one ExecuteSQL batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 导入工具
    /// </summary>
    public static class ImportTool
    {
        /// <summary>
        /// 导入运单收件地址：读取导入目录下的 Excel（首行为表头；列：运单号、收件人、电话、地址、邮编、城市、州），
        /// 按运单号改写运单的收件信息；运单号不存在时报错，一行也不改
        /// </summary>
        public static bool ImportWayBill_Address(UserSession userSession, ImportWayBillModel model)
        {
            // The configured import directory and the caller's relative path are joined by plain
            // string concatenation.
            string filePath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), model.FilePath);
            // A blank path, a path outside the import folder and a missing file all give the same
            // error.
            if (string.IsNullOrWhiteSpace(model.FilePath) || !fileoperate.InImportFolder(filePath) || !File.Exists(fileoperate.LocalPath(filePath)))
            {
                throw new Exception("上传文件没找到");
            }
            DataTable dt = new DataTable();
            ExcelHeper.ReadExcelFile(filePath, ref dt);
            List<string> sql = new List<string>();
            List<SqlParameter> parameters = new List<SqlParameter> { BaseDataDALHelper.P("@UserId", model.CreaterId) };
            foreach (DataRow dr in dt.Rows)
            {
                // A missing column yields "" for that field instead of throwing.
                Func<string, string> cell = name => dt.Columns.Contains(name) ? dr[name].ToString().Trim() : "";
                string number = cell("运单号");
                // A missing waybill throws here, before the batch is executed, so no row is
                // updated.
                if (SqlHelper.Query("select 1 from T_SAL_WAYBILL where FNUMBER=@Number", BaseDataDALHelper.P("@Number", number)).Tables[0].Rows.Count == 0)
                {
                    // The row number shown is sql.Count + 2: one for the header row and one
                    // because rows count from 1. For example, the third data row reports 第4行.
                    throw new Exception(string.Format("第{0}行运单号【{1}】不存在", sql.Count + 2, number));
                }
                // The row index suffixes each parameter (@C0…@N0 for the first row); @UserId is
                // shared by all rows.
                int i = sql.Count;
                sql.Add(string.Format("update T_SAL_WAYBILL set FConsignees=@C{0},FTEL=@T{0},FAddress=@A{0},FPostcode=@P{0},FCITY=@Y{0},FSTATE=@S{0},FMODIFIERID=@UserId,FMODIFYDATE=now() where FNUMBER=@N{0};", i));
                parameters.AddRange(new[] { BaseDataDALHelper.P("@C" + i, cell("收件人")), BaseDataDALHelper.P("@T" + i, cell("电话")), BaseDataDALHelper.P("@A" + i, cell("地址")),
                    BaseDataDALHelper.P("@P" + i, cell("邮编")), BaseDataDALHelper.P("@Y" + i, cell("城市")), BaseDataDALHelper.P("@S" + i, cell("州")), BaseDataDALHelper.P("@N" + i, number) });
            }
            // An empty sheet returns false without touching the database.
            return sql.Count > 0 && SqlHelper.ExecuteSQL(string.Join("", sql), parameters.ToArray()) > 0;
        }
    }
}
