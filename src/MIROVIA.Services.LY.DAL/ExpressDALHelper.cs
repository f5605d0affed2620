/*
 * Reads and writes arrival-express records in T_SAL_DELIVERYEXPRESS. The query builds its filters
 * from whichever fields are set, and the overload without a session normalizes the express number
 * and delegates to it. The import check reads Excel rows and tests each one against the database
 * and against earlier rows of the same file. Deletion copies whole rows as JSON into a recovery
 * table before removing them, and AcceptData inserts through a customer lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.DAL
{
    /// <summary>
    /// 到货快递
    /// </summary>
    public static partial class ExpressDALHelper
    {
        /// <summary>
        /// 查询客户的到货快递（可按快递单号、状态过滤）
        /// </summary>
        public static List<ExpressModel> QueryExpress(ExpressModel model, UserSession userSession)
        {
            // The "1=1" lets every optional filter below be appended as " and ..." no matter which
            // filters apply.
            StringBuilder sql = new StringBuilder("select FID Id,FEXPRESSNO ExpressNo,FCUSTOMERID CustomerId,FSTATUS Status,FPCS Pcs,FWEIGHT Weight,FSTORAGEDATE StorageDate,FCREATEDATE CreateDate,FISFORECAST IsForecast,FSHELFNO ShelfNO from T_SAL_DELIVERYEXPRESS where 1=1");
            if (model.CustomerId > 0) sql.Append(" and FCUSTOMERID=@CustomerId");
            // Either spelling of the express number is accepted, and ExpressNo wins when both are
            // set.
            model.ExpressNo = model.ExpressNo ?? model.ExpressNO;
            // The value is wrapped in % on both sides, so this is a substring match: "123" matches
            // "A12345".
            if (!string.IsNullOrWhiteSpace(model.ExpressNo)) sql.Append(" and FEXPRESSNO like @ExpressNo");
            if (!string.IsNullOrWhiteSpace(model.Status)) sql.Append(" and FSTATUS=@Status");
            sql.Append(" order by FID desc");
            // All three parameters are always sent, even when their filter was not appended. A
            // null CustomerId becomes 0 and a null Status becomes "".
            return Transformation.DataTableToList<ExpressModel>(SqlHelper.Query(sql.ToString(), new SqlParameter("@CustomerId", model.CustomerId ?? 0),
                new SqlParameter("@ExpressNo", "%" + model.ExpressNo + "%"), new SqlParameter("@Status", model.Status ?? "")).Tables[0]);
        }

        /// <summary>
        /// 代购家导入快递预报前的校验：读 Excel（快递单号、客户编号、件数、重量），逐行查快递单号是否已存在、客户编号是否存在
        /// </summary>
        public static List<BatchForecastExpressModel> CheckForecastExpressData_DGJ(UserSession session, ImportDataModel importDataModel)
        {
            // The relative upload path is joined to the configured import root. It must be
            // non-empty, resolve inside the import folder and exist locally before anything is
            // read.
            string filepath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), importDataModel.FilePath);
            if (string.IsNullOrWhiteSpace(importDataModel.FilePath) || !fileoperate.InImportFolder(filepath) || !File.Exists(fileoperate.LocalPath(filepath)))
            {
                throw new Exception("上传文件没找到!");
            }
            DataTable dt = new DataTable();
            ExcelHeper.ReadExcelFile(filepath, ref dt);
            List<BatchForecastExpressModel> list = new List<BatchForecastExpressModel>();
            foreach (DataRow dr in dt.Rows)
            {
                // Sheet column headers must match these four names exactly for the row to be read.
                BatchForecastExpressModel model = new BatchForecastExpressModel { ExpressNo = dr["快递单号"].ToString(), CustomerNumber = dr["客户编号"].ToString(), Pcs = dr["件数"].ToInt(), Weight = dr["重量"].ToDecimal() };
                // One round trip returns the lowest-FID customer with this number (DBNull when
                // there is none) and the count of records already holding this express number.
                DataRow check = SqlHelper.Query("select (select FID from T_BD_CUSTOMER where FNUMBER=@Number order by FID limit 1) CustomerId,(select count(1) from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo) ExpressCount",
                    new SqlParameter("@Number", model.CustomerNumber), new SqlParameter("@ExpressNo", model.ExpressNo)).Tables[0].Rows[0];
                model.CustomerId = check["CustomerId"] is DBNull ? (long?)null : Convert.ToInt64(check["CustomerId"]);
                // Checks run in order: empty number, then a duplicate in the database or in
                // earlier rows of this file, then an unknown customer. If one file lists the same
                // new number twice, the second row fails as a duplicate.
                model.Msg = string.IsNullOrWhiteSpace(model.ExpressNo) ? "快递单号不能为空"
                    : check["ExpressCount"].ToInt() > 0 || list.Exists(x => x.ExpressNo == model.ExpressNo) ? "快递单号已存在"
                    : model.CustomerId == null ? "客户编号不存在" : "";
                // An empty message means the row passed. Failing rows are still returned so the
                // caller can show every result.
                model.IsPass = model.Msg == "";
                list.Add(model);
            }
            return list;
        }

        /// <summary>
        /// 按快递单号（ExpressNO）查询到货快递
        /// </summary>
        public static List<ExpressModel> QueryExpress(ExpressModel model)
        {
            // Unlike the other overload, ExpressNO is preferred here. The session is passed as
            // null, which the query never reads.
            return QueryExpress(new ExpressModel() { ExpressNo = model.ExpressNO ?? model.ExpressNo, CustomerId = model.CustomerId, Status = model.Status }, null);
        }

        /// <summary>
        /// 批量删除到货快递：整行移入回收站
        /// </summary>
        public static bool BachDeleteExpress_New(UserSession userSession, Conditions conditions)
        {
            // Rows are archived with the deleter's id before the delete, because deleting first
            // would leave nothing to copy.
            return SqlHelper.ExecuteSQL(string.Format(@"insert into T_SAL_DELETERECOVERYEXPRESS(Id,DeleterId,Data) select FID,@UserId,to_jsonb(e) from T_SAL_DELIVERYEXPRESS e where FID in ({0});
 delete from T_SAL_DELIVERYEXPRESS where FID in ({0});", CommonDALHelper.IdList(new[] { conditions.ids })), new SqlParameter("@UserId", userSession.UserId)) > 0;
        }

        /// <summary>
        /// 接口预报到货快递：记在客户编号（CustomerNumber）的客户名下，件数、重量、体积为各箱之和；快递单号已存在时报错，客户不存在时返回 false
        /// </summary>
        public static bool AcceptData(ExpressModel model, UserSession userSession)
        {
            // A duplicate number throws, so callers can tell it apart from the false returned for
            // a missing customer.
            if (SqlHelper.Query("select 1 from T_SAL_DELIVERYEXPRESS where FEXPRESSNO=@ExpressNo", new SqlParameter("@ExpressNo", model.ExpressNO ?? "")).Tables[0].Rows.Count > 0)
            {
                throw new Exception(string.Format("快递单号{0}已存在", model.ExpressNO));
            }
            // A null box list counts as empty, so all three totals become 0.
            List<ExpressVModel> volumes = model.VolumeCollection ?? new List<ExpressVModel>();
            // The insert only happens when an enabled customer with this number exists; otherwise
            // no row is written and the result is false. For example, boxes with QTY 2 and 3 and
            // weights 1.5 and 2.0 store Pcs 5 and Weight 3.5.
            return SqlHelper.ExecuteSQL(@"insert into T_SAL_DELIVERYEXPRESS(FEXPRESSNO,FCUSTOMERID,FCOMPANYID,FSTATUS,FPCS,FWEIGHT,FVOLUME)
 select @ExpressNo,FID,@CompanyId,'待入库',@Pcs,@Weight,@Volume from T_BD_CUSTOMER where FNUMBER=@CustomerNumber and FFORBIDSTATUS=0 order by FID limit 1",
                new SqlParameter("@ExpressNo", model.ExpressNO ?? ""), new SqlParameter("@CompanyId", (object)userSession.Company ?? DBNull.Value), new SqlParameter("@Pcs", System.Linq.Enumerable.Sum(volumes, v => v.QTY ?? 0)),
                new SqlParameter("@Weight", System.Linq.Enumerable.Sum(volumes, v => v.Weight ?? 0)), new SqlParameter("@Volume", System.Linq.Enumerable.Sum(volumes, v => v.Volume ?? 0)), new SqlParameter("@CustomerNumber", model.CustomerNumber ?? "")) > 0;
        }
    }
}
