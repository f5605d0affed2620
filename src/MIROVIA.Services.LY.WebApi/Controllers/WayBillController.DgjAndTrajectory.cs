/*
 * Web API actions on the waybill controller that load tracking-number refreshes and orders from
 * spreadsheets or posted lists, take carrier status pushes into the T_SAL_WAYBILL_T track table,
 * report whether a waybill already has a receipt, and bulk-create waybills from an uploaded Excel
 * file. The token-checked actions resolve a UserSession through ValidSession or
 * ExternalValidSession and set its LoginCompany from the request URI. They then hand the data to a
 * DAL helper and wrap the outcome in a response whose code starts as Fail. The status receivers
 * map a carrier status code to a label and build an INSERT ... SELECT whose count guard skips a
 * waybill and label pair already stored, quoting each incoming value through ToSqlLiteral.
 * ReceivingTrajectoryNew first checks an HMAC-SHA256 header signature with ComputeHMACSHA256, and
 * daoru relies on GetUploadFile, which saves the upload and checks its header bytes with
 * IsValidExcelFile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL.ToolClass;
using log4net;
using Newtonsoft.Json;
using System.IO;


namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 刷新EXCEL单号 代购家
        /// </summary>
        /// <param name="importDataModel"></param>
        [HttpPost]
        public IHttpActionResult RefreshExpress_DGJ(ImportDataModel importDataModel)
        {
            // Refreshes tracking numbers from a spreadsheet already uploaded under the configured
            // import folder. The code starts as Fail and is set to Success only when the DAL
            // reports at least one affected row, so a file whose rows change nothing returns Fail
            // with no message.
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                #region 认证
                // The token passes if either the internal or the external session check accepts
                // it; both must fail to reject it. This rejection returns directly, without the
                // error-log entry that failures caught below get.
                if (!CommonFunctionHelper.ValidSession(importDataModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(importDataModel.Token, ref session))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                #endregion
                // The login company is derived from the lowercased request URI, so the same action
                // serves several company hosts; it is set before the DAL call, which receives the
                // session.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                if (string.IsNullOrWhiteSpace(importDataModel.FilePath))
                {
                    throw new Exception("文件目录未找到!");
                }
                // FilePath is appended to the configured root by plain concatenation, so it must
                // be a path relative to that root. Both checks must pass, and either one failing
                // gives the same not-found message.
                string filepath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), importDataModel.FilePath);
                if (!MIROVIA.Services.LY.DAL.JYWMS.fileoperate.InImportFolder(filepath) || !File.Exists(filepath))
                {
                    throw new Exception("上传文件没找到!");
                }
                DataTable dt = new DataTable();
                // ReadExcelFile fills dt by reference; a null or row-less result is turned into an
                // exception so it is reported and logged through the catch block.
                ExcelHeper.ReadExcelFile(filepath, ref dt);
                if (dt == null || dt.Rows.Count == 0)
                {
                    throw new Exception("File content is empty!");
                }
                // The DAL returns a count of affected rows; this action passes the session's own
                // UserId as the acting user.
                int rows = WayBillDALHelper.RefreshExpress_DGJ(dt, session.UserId, session, importDataModel.Token);
                if (rows > 0)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "刷新成功";
                }

            }
            catch (Exception ex)
            {
                // Every failure, including the empty-path, missing-file and empty-content cases
                // thrown above, ends here: the message is wrapped for the caller and the full
                // exception is logged under the delivery-notice import category with the current
                // session.
                result.msg = string.Format("刷新失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ImportDeliveryNotice, "", false, ex.GetExceptionMessage());
            }

            return Json(result);
        }
        /// <summary>
        /// 刷新EXCEL单号 代购家
        /// </summary>
        /// <param name="importDataModel"></param>
        [HttpPost]
        public IHttpActionResult RefreshExpressInterface_DGJ(RefreshExpressMode importDataModel)
        {
            // Same refresh as RefreshExpress_DGJ, but the rows arrive as a posted
            // RefreshExpressList instead of a spreadsheet file. The acting user id comes from
            // ExternalDALHelper.ProvingToken rather than from ValidSession.
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                DataTable dt = new DataTable();
                // EntityToDataTable turns each RefreshExpressList entry into a row so the same DAL
                // method serves both actions; an empty list is rejected with the same message as
                // an empty file.
                dt = DAL.ToolClass.Transformation.EntityToDataTable<RefreshExpressList>(importDataModel.RefreshExpressList);
                if (dt == null || dt.Rows.Count == 0)
                {
                    throw new Exception("File content is empty!");
                }
                BaseModel model = new BaseModel();
                model.Token = importDataModel.Token;
                long? userId = 0;
                // userId starts at 0 and is filled through the out parameter from the token; the
                // session here only carries LoginCompany, and the user id is passed to the DAL
                // separately.
                ExternalDALHelper.ProvingToken(model,out userId);
                int rows = WayBillDALHelper.RefreshExpress_DGJ(dt, userId, session, model.Token);
                if (rows > 0)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "刷新成功";
                }

            }
            catch (Exception ex)
            {
                string s = ex.Message;
                result.msg = string.Format("刷新失败：{0}！", s);              
                CommonController.WriteErroLog(session, ErrorLogType.ImportDeliveryNotice, "", false, ex.GetExceptionMessage());
            }

            return Json(result);
        }

        #region 导入
        /// <summary>
        /// 代购家导入订单
        /// </summary>
        /// <param name="ImportDataModel"></param>
        [HttpPost]
        public IHttpActionResult ExportWaybill_DGJ(ImportDataModel importDataModel)
        {
            // Checks a posted order import for this customer type and returns the resulting list
            // as data. Success here only means the DAL call returned without throwing; resList is
            // passed back as it is, even if null.
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                #region 认证
                if (!CommonFunctionHelper.ValidSession(importDataModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(importDataModel.Token, ref session))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                #endregion
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<BatchForecastExpressModel> resList = null;
                // All parsing and validation happen inside CheckForecastExpressData_DGJ, which
                // gets both the session and the raw import model.
                resList = ExpressDALHelper.CheckForecastExpressData_DGJ(session, importDataModel);
               
                result.code = HttpResponseCode.Success;
                result.data = resList;

            }
            catch (Exception ex)
            {
                result.msg = string.Format("Import failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ImportDeliveryNotice, "", false, ex.GetExceptionMessage());
            }

            return Json(result);
        }
        #endregion
        /// <summary>
        /// Receives a batch of carrier status updates, builds one SQL text holding an INSERT ...
        /// SELECT per update, and runs it in a single ExecuteSQL call. The reply is SUCCESS if any
        /// row was written. A batch in which every update is already stored therefore answers
        /// ERROR, because zero rows were affected.
        /// </summary>
        [HttpPost]
        public LXMsg ReceivingTrajectory(List<Lx_TrackModel> lx_TrackModel)
        {
        
            logger.Info("接收到的雷迅数据集合："+JsonConvert.SerializeObject(lx_TrackModel));
            string sql = "";

            foreach (var x in lx_TrackModel)
            {
                string FTRACKENNAME = "";
                // Unlisted codes leave the label empty, and the row is still attempted with an
                // empty FTRACKNAME. Codes 1 and E share one label, so for a given waybill
                // whichever of them arrives second is skipped by the duplicate guard below.
                switch (x.order_status)
                {//0到仓1已出库A:暂扣D:已派送E:已出库F:派送失败G:问题件 N:已到海运仓 R:已退回S:已准备自提U:信息上传到系统V:已自提
                    case "0":
                        FTRACKENNAME = "已到仓";
                        break;
                    case "1":
                        FTRACKENNAME = "已出库";
                        break;
                    case "A":
                        FTRACKENNAME = "暂扣";
                        break;
                    case "D":
                        FTRACKENNAME = "已派送";
                        break;
                    case "E":
                        FTRACKENNAME = "已出库";
                        break;
                    case "F":
                        FTRACKENNAME = "派送失败";
                        break;
                    case "G":
                        FTRACKENNAME = "问题件";
                        break;
                    case "N":
                        FTRACKENNAME = "已到海运仓";
                        break;
                    case "R":
                        FTRACKENNAME = "已退回";
                        break;
                    case "S":
                        FTRACKENNAME = "已准备自提";
                        break;
                    case "U":
                        FTRACKENNAME = "信息上传到系统";
                        break;
                    case "V":
                        FTRACKENNAME = "已自提";
                        break;
                }

                // Waybill id is origin_no with every DGJ removed, e.g. DGJ10023 becomes 10023; the
                // creation time is status_date and status_time joined by a space; FREMARKS is the
                // fixed tag DGJLX; the label goes to FTRACKNAME, status_desc to FTRACKENNAME and
                // tracking_no to FDESCRIPTION. The SELECT reads the same table with limit 1, so it
                // yields one row only when the table is not empty and no row with this waybill id
                // and label exists.
                sql += "INSERT INTO T_SAL_WAYBILL_T(FWAYBILLID ,FCREATEDATE,FREMARKS ,FTRACKNAME ,FTRACKENNAME,FDESCRIPTION ) select "
                    + ToSqlLiteral(x.origin_no.Replace("DGJ", "")) + "," + ToSqlLiteral(x.status_date + " " + x.status_time) + ",'DGJLX',"
                    + ToSqlLiteral(FTRACKENNAME) + "," + ToSqlLiteral(x.status_desc) + "," + ToSqlLiteral(x.tracking_no)
                    + "  from T_SAL_WAYBILL_T where (select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=" + ToSqlLiteral(x.origin_no.Replace("DGJ", "")) + " and FTRACKNAME=" + ToSqlLiteral(FTRACKENNAME) + ")=0 limit 1;";
            }
            logger.Info("执行雷迅sql：" + sql);
            // The reply depends only on whether this call reports more than zero affected rows.
            int rows = SqlHelper.ExecuteSQL(sql);
            LXMsg lXMsg = new LXMsg();
            if (rows>0)
            {
                lXMsg.status = "SUCCESS";
                lXMsg.msg = "Data Received Successfully";
            }
            else
            {
                lXMsg.status = "ERROR";
                lXMsg.msg = "Something went wrong.";
            }
            return lXMsg;
        }

        /// <summary>
        /// 生成带引号并转义的SQL字符串字面量
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            // Wraps a value in single quotes and doubles each embedded quote; null becomes an
            // empty literal. Example: O'Neil gives 'O''Neil' and null gives ''.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Builds the HMAC key by appending the decimal timestamp to the key text, so the same
        /// message signed with another timestamp gives a different hash. Key and message are
        /// encoded as UTF-8, and the 32-byte result is returned as 64 uppercase hex characters with
        /// BitConverter's dashes removed.
        /// </summary>
        public static string ComputeHMACSHA256(string key, string message,long timestamp)
        {
            string messageToSign = message;
            string secretKey = key+ timestamp.ToString();

            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(messageToSign);
            byte[] secretKeyBytes = System.Text.Encoding.UTF8.GetBytes(secretKey);
            string hash = "";
            using (var hmac = new System.Security.Cryptography.HMACSHA256(secretKeyBytes))
            {
                byte[] computedHash = hmac.ComputeHash(messageBytes);
                 hash = BitConverter.ToString(computedHash).Replace("-", string.Empty);
            }
            return hash;
        }
        /// <summary>
        /// Receives a single signed carrier status update. The signature is checked against hashes
        /// made with two different keys, and a match with either is enough. On a match it maps the
        /// status code and inserts one track row with the same duplicate guard as
        /// ReceivingTrajectory.
        /// </summary>
        [HttpPost]
        public LXMsg ReceivingTrajectoryNew(Lx_TrackModel lx_TrackModel)
        {
            logger.Info("接收到的雷迅数据集合NEW：" + JsonConvert.SerializeObject(lx_TrackModel));
            // Both headers are required: a missing header makes the indexer return null and
            // ToString throw, and a non-numeric timestamp makes Convert.ToInt64 throw, before any
            // reply is built.
            string xrequestsignature = System.Web.HttpContext.Current.Request.Headers["X-Request-signature"].ToString();
            string timestamp= System.Web.HttpContext.Current.Request.Headers["X-Request-Timestamp"].ToString();

            // The signature is computed over the model as Json.NET re-serializes it here, not over
            // the raw request body. It only matches when the sender signed JSON with the same
            // property order and formatting that SerializeObject produces.
            var message = JsonConvert.SerializeObject(lx_TrackModel);
            long Timestamp = Convert.ToInt64(timestamp);
            string hash2= ComputeHMACSHA256("<LX_SIGNING_KEY>", message, Timestamp);
            string hash2SG = ComputeHMACSHA256("<LX_SG_SIGNING_KEY>", message, Timestamp);
            // All three values are uppercased, so the hex comparison ignores case.
            xrequestsignature= xrequestsignature.ToUpper();
            hash2 = hash2.ToUpper();
            hash2SG = hash2SG.ToUpper();
            if (hash2 != xrequestsignature && hash2SG != xrequestsignature)
            {
                // The log line records the received signature, both computed signatures and the
                // timestamp; the caller only gets a generic ERROR reply.
                string Signaturediff = string.Format("接收到的雷迅数据NEW签名不匹配，传入的签名{0},{1}，生成的签名{2},传入的时间戳:{3}", xrequestsignature, hash2, hash2SG, timestamp);
                logger.Info(Signaturediff);
                LXMsg lXMsg1 = new LXMsg();
                lXMsg1.status = "ERROR";
                lXMsg1.msg = "Signature is not match!";
                logger.Info("返回：" + lXMsg1);
                return lXMsg1;
            }
                string sql = "";
            string FTRACKENNAME = "";
            // The status code is uppercased before matching, so fd and FD both select FAILED
            // DELIVERY. Unlisted codes leave the label empty and a row is still attempted; a null
            // order_status throws here.
            switch (lx_TrackModel.order_status.ToUpper())
            { //AR, DU, RSB, AF, OR, RP,DIS, FD, CD, OU
                case "SA":
                    FTRACKENNAME = "SPLIT ARRIVAL SHIPMENT";
                    break;
                case "RS":
                    FTRACKENNAME = "RETURNED SENDER";
                    break;
                case "VA":
                    FTRACKENNAME = "VESSEL ARRIVED";
                    break;
                case "OH":
                    FTRACKENNAME = "ON HOLD";
                    break;
                case "VS":
                    FTRACKENNAME = "VESSEL SAILED";
                    break;
                case "FT":
                    FTRACKENNAME = "FTZ";
                    break;
                case "OM":
                    FTRACKENNAME = "ORDER MISSING AT TERMINAL";
                    break;
                case "OO":
                    FTRACKENNAME = "ORDER ON HOLD";
                    break;
                case "DI":
                    FTRACKENNAME = "DISPOSED";
                    break;
                case "BS":
                    FTRACKENNAME = "BULK SHIPMENT";
                    break;
                case "MI":
                    FTRACKENNAME = "MISC";
                    break;
                case "SM":
                    FTRACKENNAME = "SHORTLAND MASTER";
                    break;
                case "MP":
                    FTRACKENNAME = "MISSING PARCEL";
                    break;
                case "RO":
                    FTRACKENNAME = "RCV OCEAN HUB";
                    break;
                case "PU":
                    FTRACKENNAME = "PICK UP ORDER";
                    break;
                case "SCC":
                    FTRACKENNAME = "SG CUSTOMS CLEARED";
                    break;
                case "RH":
                    FTRACKENNAME = "RETURNED HUB";
                    break;
                case "RF":
                    FTRACKENNAME = "READY FOR SELF COLLECTION";
                    break;
                case "SH":
                    FTRACKENNAME = "SHORTAGE";
                    break;
                case "SC":
                    FTRACKENNAME = "SELF-COLLECTED";
                    break;
                case "CC":
                    FTRACKENNAME = "CHINA CUSTOMS CLEARED";
                    break;
                case "AR":
                    FTRACKENNAME = "AUTO RESEND (WITHIN 2 DAYS)";
                    break;
                case "DU":
                    FTRACKENNAME = "DATA UPLOADED";
                    break;
                case "RSB":
                    FTRACKENNAME = "RECEIVED SG HUB";
                    break;
                case "AF":
                    FTRACKENNAME = "ASSIGN FOR DELIVERY";
                    break;
                case "OR":
                    FTRACKENNAME = "ORDER REPROCESSED AT HUB";
                    break;
                case "RP":
                    FTRACKENNAME = "RETURN-PAYLOAD ISSUE";
                    break;
                case "DIS":
                    FTRACKENNAME = "DAMAGE IN PROCESS";
                    break;
                case "FD":
                    FTRACKENNAME = "FAILED DELIVERY";
                    break;
                case "CD":
                    FTRACKENNAME = "COMPLETE DELIVERY";
                    break;
                case "OU":
                    FTRACKENNAME = "OUTGOING";
                    break;

            }
                // Same column mapping and duplicate guard as the batch receiver: the row is
                // inserted only when the table already holds at least one row and none has this
                // waybill id and label.
                sql = $"" +
     "INSERT INTO T_SAL_WAYBILL_T(FWAYBILLID ,FCREATEDATE,FREMARKS ,FTRACKNAME ,FTRACKENNAME,FDESCRIPTION ) select "
    + ToSqlLiteral(lx_TrackModel.origin_no.Replace("DGJ", "")) + "," + ToSqlLiteral(lx_TrackModel.status_date + " " + lx_TrackModel.status_time)
    + ",'DGJLX'," + ToSqlLiteral(FTRACKENNAME) + "," + ToSqlLiteral(lx_TrackModel.status_desc)
    + "," + ToSqlLiteral(lx_TrackModel.tracking_no)
    + "  from T_SAL_WAYBILL_T where (select count(1) from T_SAL_WAYBILL_T where FWAYBILLID=" + ToSqlLiteral(lx_TrackModel.origin_no.Replace("DGJ", "")) + " and FTRACKNAME=" + ToSqlLiteral(FTRACKENNAME) + ")=0 limit 1;";
            
            logger.Info("执行雷迅sql：" + sql);
            int rows = SqlHelper.ExecuteSQL(sql);
            LXMsg lXMsg = new LXMsg();
            if (rows > 0)
            {
                lXMsg.status = "SUCCESS";
                lXMsg.msg = "Data Received Successfully";
            }
            else
            {
                lXMsg.status = "ERROR";
                lXMsg.msg = "Something went wrong.";
            }
            logger.Info("返回："+lXMsg);
            return lXMsg;
        }
        /// <summary>
        /// Accepts the same batch shape as ReceivingTrajectory but only logs it; nothing is written
        /// and no body is returned.
        /// </summary>
        [HttpPost]
        public void ReceivingTrajectoryTest(List<Lx_TrackModel> lx_TrackModel)
        {

            logger.Info("接收到的雷迅数据集合：" + JsonConvert.SerializeObject(lx_TrackModel));
           
        }
        #region 判断是否添加过水单
        /// <summary>
        /// 判断运单是否添加过水单
        /// </summary>
        [HttpPost]
        public Response IsAddWaterBill()
        {
            // Reports whether a waybill already has a payment receipt. The body is a URL-encoded
            // JSON Conditions object, and only the Id in the first row of the submitted array is
            // checked.
            DataTable dt;
            Response r = new Response();
            UserSession session = new UserSession();
            string strUrlDecode = System.Web.HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            Conditions condition = strUrlDecode.ToObject<Conditions>();
            // URL decoding turns each literal plus into a space and each %2B into a plus, so both
            // are rewritten to %2B before the session check.
            condition.Token = condition.Token.Replace("+", "%2B").Replace(" ", "%2B");//token 的特殊处理
            #region 认证
            if (!CommonFunctionHelper.ValidSession(condition.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(condition.Token, ref session))
            {
                r = r.ReturnMsg("身份识别错误，请重新登录！");
                return r;
            }
            #endregion
            // The submitted array becomes a DataTable; if the array is empty there is no row 0,
            // the next line throws, and nothing in this action catches it.
            dt = condition.tjdsz0提交的数组0.ToJson1().ToTable();//提交的数组
            var wayBillId = dt.Rows[0]["Id"];

            // The left join keeps waybill links whose receipt row is missing, and FCANCELSTATUS=0
            // limits them to non-cancelled rows. Only the first returned row's FAUDITSTATUS
            // decides the message.
            string sql = @"select  b.FAUDITSTATUS  from T_SAL_WAYBILL_R a left join T_AR_RECEIPT b  on a.FRECEIPTID =b.FID where a.FWAYBILLID=" + ToSqlLiteral(wayBillId.ToString()) + " and FCANCELSTATUS=0";
            DataTable dataT = SqlHelper.Query(sql).Tables[0];

            if (dataT.Rows.Count > 0)
            {
                // A value of 1 means approved; any other value, including null from a missing
                // receipt, is treated as under review. Both of these use ReturnMsg, while the
                // no-row case sets code 0 directly.
                if (dataT.Rows[0]["FAUDITSTATUS"].ToString() == "1")
                {
                    r = r.ReturnMsg("该单已审核通过,无需再次付款");
                }
                else
                {
                    r = r.ReturnMsg("该运单审核中，请勿重复提交");
                }


            }
            else
            {
                r.msg = "没有提交过水单";
                r.code =0;
            }



            return r;


        }
        #endregion
        #region 运单批量导入
        /// <summary>
        /// Bulk-creates waybills from an uploaded Excel file with one AddWayBill call per row,
        /// under a session resolved from a fixed token and a fixed LoginCompany. The code stays 0
        /// even when rows fail, and msg lists the zero-based indexes of failed rows, e.g. 0,3, when
        /// rows 0 and 3 were rejected. Any exception, including upload errors, is rethrown to the
        /// caller.
        /// </summary>
        [HttpPost]
        public Response daoru()
        {
            Response result = new Response();
            result.msg = "";
            try
            {
                result.code = 0;
                UserSession Session = new UserSession();
                CommonFunctionHelper.ValidSession("<SESSION_TOKEN>", ref Session);
                Session.LoginCompany = "飞越";

                string fileName = GetUploadFile();
                DataTable sj;
                // GetUploadFile saves the file with a lowercased extension, so this case-sensitive
                // check holds. A .xls file goes to ImportDataTableFromExcel, while .xlsx and .xlsm
                // go to ReadExcelFileAll.
                if (fileName.EndsWith(".xls"))
                {
                     sj = ExcelHelper.ImportDataTableFromExcel(fileName, 0, 0, 10);//.xls

                }
                else
                {
                     sj = ExcelHelper.ReadExcelFileAll(fileName, 0, 0);
                }


                for (int i = 0; i < sj.Rows.Count; i++)
                {

                    DataRow dr = sj.Rows[i];

                    WayBillModel waybillmodel = new WayBillModel();
                    // The sheet must have the columns read below by header name; a missing column
                    // makes the DataRow indexer throw, which aborts all remaining rows. Marks and
                    // Number both come from the same column.
                    waybillmodel.Marks = dr["唛头"].ToString();
                    waybillmodel.CustomerId = 2;
                    waybillmodel.Number = dr["唛头"].ToString();
                    waybillmodel.Consignees = dr["联系人"].ToString();
                    // Double quotes in the phone number and postcode are replaced with spaces and
                    // then only the ends are trimmed, so a quote inside the value leaves a space
                    // there.
                    waybillmodel.Tel = dr["电话"].ToString().Replace('"', ' ').Trim();
                    // Port, shipping method, goods nature, channel, stock and customer are fixed
                    // ids for every row; only contact, address and remark fields come from the
                    // sheet.
                    waybillmodel.PortId = 21656;
                    waybillmodel.State = "";
                    waybillmodel.City = dr["城市"].ToString();
                    waybillmodel.Area = "";
                    waybillmodel.Postcode = dr["邮编"].ToString().Replace('"', ' ').Trim();
                    waybillmodel.Address = dr["详细地址"].ToString();
                    
                    waybillmodel.Remarks = dr["备注"].ToString();
                    waybillmodel.ShippingMethodId = 1454;
                    waybillmodel.GoodsNatureId = 4;
                    waybillmodel.ShippingChannelId = 2;
                    waybillmodel.GoodsName = "";
                    waybillmodel.PaymentMethod = "0";
                    waybillmodel.IsUnpack = "0";
                    waybillmodel.Status = "待出货";
                    waybillmodel.STOCKID = 1;

                // A false result records this row's index and the loop continues with the next
                // row.
                bool result1 = WayBillDALHelper.AddWayBill(Session, waybillmodel);

                    if (result1 == false)
                    {
                        result.msg += i + ",";
                    }
                }

            }
            catch (Exception ex)
            {

                throw;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// 上传文件并返回保存路径
        /// </summary>
        /// <returns>保存的文件名</returns>
        public string GetUploadFile()
        {
            // Saves the first file of the current multipart request under the configured export
            // folder and returns its full path. It also sets the current HTTP response's content
            // type to text/plain. Every failure inside, including the checks below, is rethrown
            // with the prefix 文件上传失败 added once.
            var context = System.Web.HttpContext.Current;
            context.Response.ContentType = "text/plain";

            try
            {
                // 检查是否有文件上传
                if (context.Request.Files.Count == 0)
                {
                    throw new Exception("请选择要上传的文件");
                }

                var postedFile = context.Request.Files[0];

                // 基础验证
                if (postedFile == null || postedFile.ContentLength == 0)
                {
                    throw new Exception("上传文件不能为空");
                }

                // 文件大小验证
                if (postedFile.ContentLength > MaxFileSize)
                {
                    // The limit is shown in whole megabytes by integer division, so a limit below
                    // 1 MB would print 0.
                    throw new Exception($"文件大小不能超过 {MaxFileSize / 1024 / 1024}MB");
                }

                // 文件类型验证（扩展名）
                var extension = Path.GetExtension(postedFile.FileName).ToLowerInvariant();
                // The extension is lowercased before the lookup in AllowedExtensions, so .XLSX is
                // accepted the same as .xlsx; a name with no extension is rejected.
                if (string.IsNullOrEmpty(extension) || Array.IndexOf(AllowedExtensions, extension) == -1)
                {
                    throw new Exception("只允许上传Excel文件 (.xlsx, .xls, .xlsm)");
                }

                // 获取保存路径
                string savePath = ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath);
                if (string.IsNullOrEmpty(savePath))
                {
                    throw new Exception("文件保存路径未配置");
                }

                // 确保路径以斜杠结尾
                if (!savePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    savePath += Path.DirectorySeparatorChar;
                }

                // 创建目录（如果不存在）
                if (!Directory.Exists(savePath))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(savePath);
                }

                // 生成唯一文件名（防止覆盖）
                string newFileName = DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetRandomFileName().Replace(".", "");
                string filePath = Path.Combine(savePath, newFileName + extension);

                // 保存文件
                postedFile.SaveAs(filePath);

                //重新检查文件是否有效
                if (!IsValidExcelFile(filePath, extension))
                {
                    // The header check runs after saving because it reads the file from disk; a
                    // file whose first bytes don't match is deleted so it does not stay in the
                    // folder.
                    File.Delete(filePath);
                    throw new Exception("上传的文件不是有效的Excel文件");
                }
               

                return filePath;



            }
            catch (Exception ex)
            {
                throw new Exception("文件上传失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 验证文件是否为有效的Excel文件
        /// </summary>
        private bool IsValidExcelFile(string filePath, string extension)
        {
            // Compares the first bytes of the saved file with the fixed header for its extension:
            // four bytes for .xlsx and .xlsm, and all eight for .xls. Any other extension, and any
            // error opening or reading the file, returns false.
            try
            {
                byte[] signature = new byte[8];

                // 读取文件头
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // One Read may return fewer than eight bytes; unread positions stay zero, and
                    // since every compared header byte is nonzero, a file shorter than its header
                    // cannot match.
                    fs.Read(signature, 0, signature.Length);
                }

                // .xlsx 文件特征：PK.. (0x504B..)
                byte[] xlsxSignature = new byte[] { 0x50, 0x4B, 0x03, 0x04 };

                // .xls 文件特征：0xD0 0xCF 0x11 0xE0 0xA1 0xB1 0x1A 0xE1
                byte[] xlsSignature = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

                if (extension == ".xlsx" || extension == ".xlsm")
                {
                    // 检查.xlsx文件头
                    return signature[0] == xlsxSignature[0] &&
                           signature[1] == xlsxSignature[1] &&
                           signature[2] == xlsxSignature[2] &&
                           signature[3] == xlsxSignature[3];
                }
                else if (extension == ".xls")
                {
                    // 检查.xls文件头
                    for (int i = 0; i < xlsSignature.Length; i++)
                    {
                        if (signature[i] != xlsSignature[i])
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }


    }
}
