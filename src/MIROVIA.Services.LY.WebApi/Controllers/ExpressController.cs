/*
 * Serves the HTTP POST actions for arrived parcels: entry, forecasting, editing, deleting,
 * shelving, volume and image capture, queries, exports, PDF upload and OCR. Almost every action
 * has the same shape. It builds a HttpResponseModel preset to Fail and resolves a UserSession from
 * the token, trying the internal session first and the external one second. It then stamps the
 * tenant name derived from the request URI onto that session, hands the request model to
 * ExpressDALHelper and turns a positive result into Success. Exceptions are usually caught, turned
 * into msg and written through CommonController.WriteErroLog, so callers read the outcome from
 * code and msg rather than from the HTTP status. A few actions build SQL text themselves and run
 * it through SqlHelper, and the device-facing actions normalise dimensions, volumes and base64
 * images before passing them on.
 */
using log4net;
using Newtonsoft.Json;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.FBA;
using MIROVIA.Services.LY.DAL.JYWMS;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL.ToolClass;
using static MIROVIA.Services.LY.DAL.ExpressDALHelper;
using System.Net.Http.Formatting;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Configuration;
using static MIROVIA.Services.LY.WebApi.Controllers.CustomerBillController;
using System.IO;
using System.Web.UI;
using log4net.Repository.Hierarchy;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using log4net.Core;
using System.Drawing.Printing;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Apart from the static logger, actions keep no state between requests. Each action that needs
    /// a caller builds its own UserSession. Tenant-specific behaviour is decided per request from
    /// the company name that CommonCache maps the lower-cased request URI to.
    /// </summary>
    public class ExpressController : ApiController
    {
        /// <summary>
        /// One log4net logger shared by all requests and used for entry logging of device and PDA
        /// calls. Whole models are logged only through ToLogJson, which drops the Token property
        /// first.
        /// </summary>
        private static ILog logger = LogManager.GetLogger("logger");

        [HttpPost]
        public IHttpActionResult SaveExpressInfo()
        {
            // The response starts as Fail, so every early return, every caught exception and every
            // false DAL result reports failure; only the explicit success branch changes the code.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // The body arrives form-encoded and is URL-decoded as a whole before ToObject
                // parses it into Conditions. That decode also turns any '+' in the token into a
                // space.
                string s = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
                ToolClass.Conditions 查询条件 = MIROVIA.Services.LY.DAL.ToolClass.Transformation.ToObject<ToolClass.Conditions>(s);
                // Restores the token's plus signs in encoded form: a literal '+' and a space
                // produced by the decode both become "%2B", and that form is what both session
                // checks receive.
                查询条件.Token = 查询条件.Token.Replace("+", "%2B").Replace(" ", "%2B");
                // The internal session is tried first. Only if it fails does the external check
                // run, and its out value then becomes User, so User is whichever session accepted
                // the token.
                if (!CommonFunctionHelper.ValidSession(查询条件.Token, out User) && !CommonFunctionHelper.ExternalValidSession(查询条件.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }


                string sql = "";
                // ids carries a single express number here, and a null ids becomes an empty
                // string. Quotes are doubled because the value is spliced into the SQL text below.
                string expressNO = (查询条件.ids ?? "").Replace("'", "''");
                // The submitted image rows are round-tripped through JSON into a DataTable. Their
                // column names must match T_SAL_DELIVERYEXPRESS_I, because the table is turned
                // into statements as it stands.
                DataTable jsonTable = JsonConvert.DeserializeObject<DataTable>(Transformation.ToJson1(查询条件.tjdsz0提交的数组0));
                // Takes the newest express row with that number (highest FID). If none exists,
                // Rows[0] throws and the catch returns the exception message.
                DataRow drExpress = SqlHelper.SimpleSearch("T_SAL_DELIVERYEXPRESS", " and FEXPRESSNO='" + expressNO + "'", "*", " FID desc").Rows[0];

                // Image rows whose type is not '一体机' are replaced wholesale: they are deleted here
                // and re-inserted from the submitted table. Device rows for the same number are
                // instead re-pointed at this FID. All the statements go out in a single ExecuteSQL
                // call, in the order they are appended.
                sql += "delete from T_SAL_DELIVERYEXPRESS_I where FEXPRESSID='" + drExpress["FID"].ToString() + "' and FIMGTYPE!='一体机'  ;";
                //判断一体机的做更新
                sql += " update T_SAL_DELIVERYEXPRESS_I set FEXPRESSID='" + drExpress["FID"].ToString() + "' where FIMGTYPE='一体机' and FEXPRESSNO='" + expressNO + "';";
                // TableName tells TurnBatchInserOrUpdateSql which table the generated statements
                // target.
                jsonTable.TableName = "T_SAL_DELIVERYEXPRESS_I";

                string err = "";
                // Every submitted row is pointed at the resolved FID, overriding any FEXPRESSID
                // the client sent. The table must contain an FEXPRESSID column, or the assignment
                // throws and the catch reports it.
                foreach (DataRow dr in jsonTable.Rows)
                {
                    dr["FEXPRESSID"] = drExpress["FID"].ToString();
                }
                // With no submitted rows only the delete and the re-link run, so an empty array
                // clears this express's non-device images and keeps its device images.
                if (jsonTable.Rows.Count > 0)
                {
                    // The generated batch statements are appended after the delete and update, so
                    // they run in that order within the same call.
                    sql += SqlHelper.TurnBatchInserOrUpdateSql(jsonTable, out err, "N");
                }
                int i = SqlHelper.ExecuteSQL(sql);

                //写入图片成功后，更新图片的数量
                sql = " update T_SAL_DELIVERYEXPRESS set FIMAGECOUNT=(select count(fid) cou from T_SAL_DELIVERYEXPRESS_I where FEXPRESSID=" + drExpress["FID"].ToString() + ") where fid=" + drExpress["FID"].ToString() + ";";
                // Recounts images after the batch, so FIMAGECOUNT covers both the re-inserted rows
                // and the re-linked device rows. Only this update's affected-row count decides the
                // outcome: 0 means the parent row was not updated.
                i = SqlHelper.ExecuteSQL(sql);
                // The executed count SQL is logged on every pass, success included, under the same
                // label the failure path uses.
                CommonController.WriteErroLog(User, "winform录入图片", "", false, "执行sql:" + sql);

                // i is the count from the FIMAGECOUNT update. When it is 0, code stays Fail with
                // an empty msg and the same SQL is logged a second time.
                if (i > 0)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "录入成功！";
                }
                else
                {
                    CommonController.WriteErroLog(User, "winform录入图片", "", false, "执行sql:" + sql);
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as a missing express row, a malformed array or a missing
                // FEXPRESSID column, becomes the message. The full exception text goes to the
                // error log with whatever User the session check left behind.
                result.msg = string.Format("录入图片异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, "winform录入图片", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        [HttpPost]
        public IHttpActionResult EditExpress(ExpressModel ExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                // The token comes from the bound model. When neither session check accepts it, the
                // action returns Fail with the relogin prompt before touching any data.
                if (!CommonFunctionHelper.ValidSession(ExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(ExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The tenant name comes from the lower-cased request URI and is stored on the
                // session, so the DAL call below receives it through User.
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The DAL builds the whole response, code included, and replaces the preset
                // result. This action adds nothing to it when the call returns normally.
                result = ExpressDALHelper.EditExpress(ExpressModel, User);
            }
            catch (Exception ex)
            {
                // If EditExpress throws, result is still the preset object, so code stays Fail and
                // only the exception text is returned.
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ExpressForcast, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        [HttpPost]
        public IHttpActionResult PackageTimeout()
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            // Unlike most actions here, this body is parsed outside any try block. A parse,
            // session or SQL error therefore leaves through Web API's default error handling
            // instead of coming back as a Fail response.
            string s = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
            ToolClass.Conditions 查询条件 = MIROVIA.Services.LY.DAL.ToolClass.Transformation.ToObject<ToolClass.Conditions>(s);

            // Re-encodes the token's plus signs after the whole-body URL decode, the same as the
            // other form-body actions.
            查询条件.Token = 查询条件.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(查询条件.Token, out User) && !CommonFunctionHelper.ExternalValidSession(查询条件.Token, out User))
            {
                result.msg = string.Format("身份识别错误，请重新登录！");
                return Json(result);
            }
            // qttjz前台提交值 holds a JSON array, and only its first row is read: it supplies
            // CustomerId, Timeout0 and Timeout1. An empty array makes Rows[0] throw.
            DataTable jsonTable = MIROVIA.Services.LY.DAL.ToolClass.Transformation.ToTable(MIROVIA.Services.LY.DAL.ToolClass.Transformation.ToJson1(查询条件.qttjz前台提交值));
            string sql = "";
            DataRow drexpress = jsonTable.Rows[0];
            // The filter and the CTE prefix are reset, so any client values in these fields never
            // reach the SQL. Both are rebuilt below from checked parts only.
            查询条件.fhdtj返回的条件 = "";
            查询条件.withTable = "";
            // sidx is spliced into ORDER BY, so it is accepted only as one identifier, optionally
            // dotted, with an optional asc or desc. "a.FSTORAGEDATE desc" passes; "FID, FQTY" or a
            // blank value falls back to a.FID.
            if (string.IsNullOrWhiteSpace(查询条件.sidx) || !Regex.IsMatch(查询条件.sidx, @"^\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(asc|desc))?\s*$", RegexOptions.IgnoreCase))
            {
                查询条件.sidx = "a.FID";
            }

            // The customer filter applies only when the column exists and is non-blank. long.Parse
            // throws on non-numeric text, so only a number is ever appended.
            if (jsonTable.Columns.Contains("CustomerId") && !string.IsNullOrWhiteSpace(drexpress["CustomerId"].ToString()))
            {
                查询条件.fhdtj返回的条件 += " and a.FCUSTOMERID=" + long.Parse(drexpress["CustomerId"].ToString().Trim());
            }


            // Keeps parcels whose age in whole days since FSTORAGEDATE lies between Timeout0 and
            // Timeout1 inclusive and that are not shipped. Example: with Timeout0 7 and Timeout1
            // 30, a parcel stored 10 days ago is kept and one stored 31 days ago is dropped. ToInt
            // turns the bounds into integers before they are spliced in.
            查询条件.fhdtj返回的条件 += " and (GETDATE()::date - a.FSTORAGEDATE::date)>=" + Transformation.ToInt(drexpress["Timeout0"]) + " and  (GETDATE()::date - a.FSTORAGEDATE::date)<=" + Transformation.ToInt(drexpress["Timeout1"]) + " and a.fstatus!='已出货'";

            // The customer table is left-joined, so parcels without a matching customer still
            // appear, with null number and name.
            查询条件.bm表名 = "T_SAL_DELIVERYEXPRESS  a  left join T_BD_CUSTOMER b on a.FCUSTOMERID=b.FID";
            // Rows with no storage date are excluded explicitly, because their age expression has
            // no value.
            查询条件.fhdtj返回的条件 = 查询条件.fhdtj返回的条件 + " and FSTORAGEDATE IS NOT NULL";

            查询条件.SelectField = " a.FID, a.FEXPRESSNO,(GETDATE()::date - a.FSTORAGEDATE::date) AS TimeoutDays ,a.FIMAGECOUNT,a.FSTORAGEDATE,a.FCUSTOMERID,b.FNUMBER CustomerNumber,b.FNAME CustomerName,a.FWEIGHT,a.FVOLUME,a.FQTY,FSHELFNO";

            String sqltemp;
            // withTable was cleared above, so the statement starts directly with the outer select.
            sqltemp = 查询条件.withTable;
            sqltemp = sqltemp + "select * from ";
            sqltemp += "(";
            // row_number over the checked sort column ranks the filtered rows, so the outer query
            // can page by rank.
            sqltemp += "select " + "row_number() over(order by " + 查询条件.sidx + ") as rownumber," + 查询条件.SelectField + "  from " + 查询条件.bm表名 + " where 1=1" + 查询条件.fhdtj返回的条件;
            sqltemp += ")" + " t ";
            // Pages are 1-based: the query returns rows ranked above (page-1)*limit, at most limit
            // of them. Example: page 3 with limit 20 gives rownumber > 40 limit 20, so ranks 41 to
            // 60.
            sqltemp += "where rownumber>" + (查询条件.page - 1) * 查询条件.limit + " limit " + 查询条件.limit + " ;";


            // A second statement in the same batch counts every matching row without paging, and
            // its result lands in the second table of the DataSet.
            sqltemp += "SELECT count(1)" + " FROM " + 查询条件.bm表名 + " where 1=1" + 查询条件.fhdtj返回的条件 + ";"; ;

            DataSet ds = SqlHelper.Query(sqltemp);

            // Table 1 holds the total and table 0 holds the page, matching the order of the two
            // statements; both go back together.
            Int32 count = Transformation.ToInt(ds.Tables[1].Rows[0][0]);

            result.data = ds.Tables[0];
            result.count = count;
            result.code = HttpResponseCode.Success;

            return Json(result);
        }
        [HttpPost]
        public IHttpActionResult SaveExpressPDF(string ExpressId)
        {
            // Declared outside the try, so the catch block can delete a local file that was
            // written before the failure.
            string sPdfFullPath = null;
            // Files come from the classic ASP.NET request rather than from Web API model binding.
            // With no file attached, the action answers at once with code 1.
            if (System.Web.HttpContext.Current.Request.Files.Count > 0)
            {
                try
                {
                    // 验证会话合法性
                    UserSession User = new UserSession();
                    // The token is read from the multipart form fields, and only the internal
                    // session check is applied to it.
                    string token = System.Web.HttpContext.Current.Request.Form.Get("Token");
                    if (!CommonFunctionHelper.ValidSession(token, out User))
                    {
                        // This action returns anonymous objects with a numeric code, 0 for success
                        // and 1 for failure, instead of HttpResponseModel.
                        return Json(new { code = 1, msg = string.Format("身份识别错误，请重新登录！") });
                    }

                    // 校验 ExpressId
                    if (string.IsNullOrWhiteSpace(ExpressId) || !long.TryParse(ExpressId, out long expressIdValue))
                    {
                        // ExpressId comes from the query string. A blank value, or one
                        // long.TryParse rejects, stops the action before any file is written or
                        // any SQL is built.
                        return Json(new { code = 1, msg = "无效的快递ID" });
                    }

                    // 获取上传的 PDF 文件
                    HttpPostedFile postedFile = System.Web.HttpContext.Current.Request.Files[0];

                    // 安全校验：验证PDF文件（大小和扩展名）
                    var validationResult = MIROVIA.Services.LY.DAL.ToolClass.FileUploadSecurityHelper.ValidateFile(
                        postedFile,
                        MIROVIA.Services.LY.DAL.ToolClass.FileUploadSecurityHelper.FileType.PDF
                    );

                    // ValidateFile checks the upload against the PDF rules. It also supplies
                    // SafeFileName, which becomes both the local file name and the base of the
                    // object name.
                    if (!validationResult.IsValid)
                    {
                        return Json(new { code = 1, msg = validationResult.ErrorMessage });
                    }

                    // 构建存储路径
                    string physicPath = System.Web.HttpContext.Current.Server.MapPath("~/Image/");
                    // The configured base URL is checked before anything is written, so a missing
                    // setting leaves no temporary file behind. It is later prefixed to the object
                    // name to form the stored link.
                    String sPdfPath = MIROVIA.Services.LY.Library.ConfigHelper.GetConfigValue(MIROVIA.Services.LY.Model.ConfigKey.OSSSrvFileVisitUrl);
                    if (string.IsNullOrWhiteSpace(sPdfPath))
                    {
                        // Thrown inside the try, so the client sees only the generic failure text
                        // while the reason stays in the exception.
                        throw new Exception("OSSSrvFileVisitUrl 没有配置，请先配置此值");
                    }

                    // 确保目录存在
                    if (!System.IO.Directory.Exists(physicPath))
                    {
                        // The directory is created on first use, because HttpPostedFile.SaveAs
                        // does not create missing folders.
                        System.IO.Directory.CreateDirectory(physicPath);
                    }

                    // 使用安全的文件名
                    sPdfFullPath = System.IO.Path.Combine(physicPath, validationResult.SafeFileName);
                    // The upload is first saved to disk, because PutObject takes a file path to
                    // upload from.
                    postedFile.SaveAs(sPdfFullPath);

                    // 上传到 OSS
                    string uploadname = "EXPRESS_PDF_" + validationResult.SafeFileName;
                    // The object name is the fixed "EXPRESS_PDF_" prefix plus SafeFileName: a
                    // SafeFileName of "a1.pdf" gives "EXPRESS_PDF_a1.pdf".
                    bool flag = OSSHelper.PutObject(uploadname, sPdfFullPath);
                    // The link is plain concatenation, so the configured base must already end
                    // with whatever separator it needs.
                    string ossUrl = sPdfPath + uploadname;

                    // 清理本地临时文件
                    if (System.IO.File.Exists(sPdfFullPath))
                    {
                        // The local copy is removed whether or not the upload succeeded, so only
                        // the remote copy persists.
                        fileoperate.DeleteFile(sPdfFullPath);
                    }

                    // FPDF is updated only after a successful upload, so a failed upload leaves
                    // the express row untouched.
                    if (flag)
                    {
                        // 防止SQL注入：ExpressId 已经校验过是数字；URL 中包含单引号需要转义
                        string safeToId = ExpressId.Replace("'", "''");
                        string safeUrl = ossUrl.Replace("'", "''");
                        string sqlTemp = "update T_SAL_DELIVERYEXPRESS set FPDF='" + safeUrl + "' where fid=" + safeToId;
                        SqlHelper.ExecuteSQL(sqlTemp);

                        // The size is reported in KB to two decimals: 153600 bytes gives 150 KB
                        // and 1000 bytes gives 0.98 KB.
                        return Json(new { code = 0, msg = "上传成功:" + Math.Round(postedFile.ContentLength / 1024.0, 2) + "KB", sPdfFullFileName = uploadname, sPdfFullPath = ossUrl });
                    }
                    else
                    {
                        return Json(new { code = 1, msg = "上传失败" });
                    }
                }
                catch (Exception ex)
                {
                    // 清理本地临时文件
                    if (!string.IsNullOrEmpty(sPdfFullPath) && System.IO.File.Exists(sPdfFullPath))
                    {
                        // Errors from the cleanup are swallowed, so they cannot replace the
                        // generic failure response.
                        try { fileoperate.DeleteFile(sPdfFullPath); } catch { }
                    }
                    // 生产环境中不返回详细错误信息
                    return Json(new { code = 1, msg = "上传失败，请联系管理员" });
                }
            }
            else
            {
                return Json(new { code = 1, msg = "请选择要上传的PDF文件" });
            }
        }

        [HttpPost]
        public IHttpActionResult ExportExpress()
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            // There is no try block here, so exceptions leave through Web API instead of becoming
            // a Fail response.
            string s = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
            ToolClass.Conditions 查询条件 = MIROVIA.Services.LY.DAL.ToolClass.Transformation.ToObject<ToolClass.Conditions>(s);


            查询条件.Token = 查询条件.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(查询条件.Token, out User) && !CommonFunctionHelper.ExternalValidSession(查询条件.Token, out User))
            {
                result.msg = string.Format("身份识别错误，请重新登录！");
                return Json(result);
            }

            // The tenant name is set on the session before the export, so the DAL receives it
            // through User.
            User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

            // ids is passed through unchanged. Whatever string the DAL returns goes back in msg
            // and is reported as Success, even an empty one.
            string res = ExpressDALHelper.ExportExpress(User, 查询条件.ids);

            result.msg = res;
            result.code = HttpResponseCode.Success;


            return Json(result);
        }

        /// <summary>
        /// 预报快递数据
        /// </summary>
        /// <param name="batchExpressModel">导入信息</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult ExpressForcast(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }



                // The tenant name is set before the forecast call. A false return leaves code at
                // Fail with an empty message.
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = ExpressDALHelper.ExpressForcast(User, batchExpressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "预报快递信息成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ExpressForcast, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快递入库
        /// </summary>
        /// <param name="batchExpressModel">快递信息</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult BatchAddExpress(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                //处理会员Id非本人，应禁止
                UserSession NewUser = new UserSession();
                // A second external check tells whether the token belongs to an external caller.
                // Such callers may only submit for themselves, so CustomerId must equal the
                // session's UserId: a session UserId of 42 with CustomerId "43" is refused.
                if (CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out NewUser))
                {
                    if (StringHelper.ToLong(batchExpressModel.CustomerId) != User.UserId)
                    {
                        result.msg = string.Format("非法请求参数CustomerId！");
                        return Json(result);
                    }
                }
                // initCurrentLoginCompany is called with this request's URI before GetCompanyName
                // reads the name, the same order used by the other entry actions.
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Success is reported whenever the DAL returns, and its list goes back as data
                // whether or not it has entries.
                List<ExpressModel> result1 = ExpressDALHelper.BatchAddExpress(User, batchExpressModel);
                result.code = HttpResponseCode.Success;
                result.data = result1;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ExpressForcast, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 快递批量转团
        /// </summary>
        /// <param name="batchExpressModel">快递信息</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult BatchAddGroupExpress(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<ExpressModel> result1 = ExpressDALHelper.BatchAddGroupExpress(User, batchExpressModel);
                // Unlike BatchAddExpress, a null or empty list counts as failure here and gets a
                // generic message.
                if (result1 != null && result1.Count > 0)
                {
                    result.code = HttpResponseCode.Success;
                    result.data = result1;
                }
                else
                {
                    result.msg = "失败";
                }

            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ExpressForcast, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 拒收快递
        /// </summary>
        /// <param name="batchExpressModel">快递信息</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult RejectExpress(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The session goes to the DAL without a tenant name being set on it first.
                bool res = ExpressDALHelper.RejectExpress(User, batchExpressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "拒收快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("拒收快递异常：{0}！", ex.Message);
                // Logged under the ModifyExpress error type, which most non-entry actions in this
                // controller share.
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 新增到货快递
        /// </summary>
        /// <param name="expressModel">到货快递信息</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult AddExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // Only the internal session check is applied here, so external tokens are refused.
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // CreaterId always comes from the session, overriding any value in the request.
                expressModel.CreaterId = User.UserId;
                // The warehouse defaults to the session's StockId only when the request gives none
                // (ToLong of 0 or less) and the session has a positive one. A request value of 5
                // is kept even when the session says 3.
                if (StringHelper.ToLong(expressModel.StockId) <= 0 && User?.StockId > 0)
                {
                    expressModel.StockId = User.StockId;
                }
                // Same rule for the company: the session's Company fills in only when the request
                // gives no positive value.
                if (StringHelper.ToLong(expressModel.CompanyId) <= 0 && User?.Company > 0) expressModel.CompanyId = User.Company;

                bool res = ExpressDALHelper.AddExpress(expressModel,User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "新增到货快递成功！";
                }
            }
            catch (Exception ex)
            {
                // Duplicate detection relies on the exception text containing "重复". Any such
                // message is replaced by a fixed duplicate notice, and other messages are wrapped
                // with their original text.
                if (ex.Message.Contains("重复"))
                {
                    result.msg = string.Format("快单单号重复入库！");
                }
                else
                {
                    result.msg = string.Format("新增到货快递失败：{0}！", ex.Message);
                }
                CommonController.WriteErroLog(User, ErrorLogType.AddExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 快递入库（PDA集运入库）
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddExpressJY(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Logs the request with its Token property removed, together with the session,
                // before the model is changed.
                logger.Info("AddExpressJY快递入库参数：" + ToLogJson(expressModel) + "操作人信息：" + ToLogJson(User));
                expressModel.CreaterId = User.UserId;
                // The warehouse falls back in order: the request StockId if positive, then the
                // session StockId, then the first id in the comma-separated Stock list. Example:
                // StockId 0, session StockId 0 and Stock "12,15" give 12. A non-numeric first
                // entry makes Convert.ToInt32 throw.
                if (StringHelper.ToLong(expressModel.StockId) <= 0)
                {
                    if (User != null && User.StockId > 0)
                    {
                        expressModel.StockId = User.StockId;
                    }
                    else if (!string.IsNullOrWhiteSpace(User.Stock))
                    {
                        long tempresult = Convert.ToInt32(User.Stock.Split(',')[0]);
                        if (tempresult > 0) expressModel.StockId = tempresult;
                    }
                }

                // The company is always the session's, whatever the request carries.
                expressModel.CompanyId = User.Company;
                // Here the name is read before initCurrentLoginCompany runs, the reverse of the
                // order used in AddExpress.
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // Customer resolution runs only for PDA consolidation entries that carry a
                // non-zero CustomerId. The customer number then decides which id is actually
                // stored.
                if (expressModel.FormNO == "PDA-JYRK" && expressModel.CustomerId != 0)
                {
                    {
                        // A missing customer number is refused even though a CustomerId was given.
                        if (string.IsNullOrWhiteSpace(expressModel.CustomerNumber))
                        {
                            result.code = HttpResponseCode.Fail;
                            result.msg = string.Format("客户参数缺失！");
                            return Json(result);
                        }
                        // The value "0" skips the lookup and keeps the CustomerId that was sent.
                        // Any other number is resolved to an id below.
                        if (expressModel.CustomerNumber != "0")
                        {
                            // For one tenant a check code is required whenever the customer is
                            // resolved by number.
                            if (string.IsNullOrWhiteSpace(expressModel.CustomerCode) && User.LoginCompany == "大管家")
                            {
                                result.code = HttpResponseCode.Fail;
                                result.msg = string.Format("请输入校验码！");
                                return Json(result);
                            }
                            // Only the first customer matching the number is used.
                            CustomerModel tempCustomerResult = CustomerDALHelper.QueryCustomerNumber(new CustomerModel { Number = expressModel.CustomerNumber }, User).FirstOrDefault();
                            if (tempCustomerResult == null)
                            {
                                result.code = HttpResponseCode.Fail;
                                result.msg = string.Format("会员Id/客户代码未找到！");
                                return Json(result);
                            }
                            // The code is compared only when it is supplied, and only for that
                            // same tenant; other tenants accept any code.
                            if (!string.IsNullOrWhiteSpace(expressModel.CustomerCode) && tempCustomerResult.Code != expressModel.CustomerCode && User.LoginCompany == "大管家")
                            {
                                result.code = HttpResponseCode.Fail;
                                result.msg = string.Format("校验码不正确！");
                                return Json(result);
                            }
                            // The resolved id replaces the CustomerId from the request.
                            expressModel.CustomerId = tempCustomerResult.Id;
                        }
                        // The number and the code are cleared after use, so they do not travel on
                        // to the add or modify call.
                        expressModel.CustomerNumber = null;
                        expressModel.CustomerCode = null;
                    }
                }

                // A supplied shelf number goes to CheckShelfNO, whose return value is not read, so
                // any rejection must arrive as an exception. A blank shelf number passes, except
                // for one tenant, which throws.
                if (!string.IsNullOrWhiteSpace(expressModel.ShelfNO))
                {
                    ExpressDALHelper.CheckShelfNO(expressModel.ShelfNO, null, User);
                }
                else
                {
                    if (User.LoginCompany == "大管家")
                    {
                        throw new Exception("货架号不能为空");
                    }
                }

                // Starts as an empty model rather than null. If ExpressNO is blank it stays that
                // way, and the branches below compare against its default Status and IsForecast.
                ExpressModel oldExpressModel = new ExpressModel();
                if (!string.IsNullOrWhiteSpace(expressModel.ExpressNO))
                {
                    // UpdateExpressNO may rewrite the number. The rewritten value is the one
                    // searched for and the one passed on to the write.
                    expressModel.ExpressNO = ExpressDALHelper.UpdateExpressNO(expressModel.ExpressNO, User);

                    // Looks up an existing record by number, with no session. FirstOrDefault gives
                    // null when the number is new.
                    oldExpressModel = ExpressDALHelper.QueryExpress(new ExpressModel { ExpressNO = expressModel.ExpressNO }, null).FirstOrDefault();
                }
                bool siuccess = false;

                // For four tenants, any existing record that is not in Waitstock counts as a
                // duplicate and is refused before any write.
                if (User.LoginCompany.Contains("melbenia") || User.LoginCompany.Contains("taltefen") || User.LoginCompany.Contains("大猫") || User.LoginCompany.Contains("calvitro"))
                {
                    if (oldExpressModel != null && oldExpressModel.Status != ExpressStatus.Waitstock)
                    {
                        result.code = HttpResponseCode.Fail;
                        result.msg = string.Format("快递单号重复入库！");
                        return Json(result);
                    }
                }

                // A forecast parcel that is already in stock is updated in place. CustomerId and
                // Company are set to null on the model before the modify call, and in this branch
                // the model's Id is not copied from the existing record.
                if (oldExpressModel != null && oldExpressModel.IsForecast == 1 && oldExpressModel.Status == ExpressStatus.Instock)
                {
                    expressModel.CustomerId = null;
                    expressModel.Company = null;
                    siuccess = ExpressDALHelper.ModifyExpress(expressModel, User);
                }
                else if (oldExpressModel != null && oldExpressModel.Status == ExpressStatus.Instock && oldExpressModel.IsForecast != 1)
                {
                    // A non-forecast parcel already in stock gets the existing Id copied, so the
                    // modify targets that row. Company is nulled, but the CustomerId from the
                    // request is kept.
                    expressModel.Id = oldExpressModel.Id;
                    expressModel.Company = null;
                    siuccess = ExpressDALHelper.ModifyExpress(expressModel, User);
                }
                else
                {
                    // Everything else is inserted as new: a new number, or a record in another
                    // status for tenants outside the list above.
                    siuccess = ExpressDALHelper.AddExpress(expressModel, User);
                }


                if (siuccess)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "新增到货快递成功！";
                }
            }
            catch (Exception ex)
            {
                // The same "重复" text test as in AddExpress turns a duplicate error into a fixed
                // notice.
                if (ex.Message.Contains("重复"))
                {
                    result.msg = string.Format("快递单号重复入库！");
                }
                else
                {
                    result.msg = string.Format("新增到货快递失败：{0}！", ex.Message);
                }
                CommonController.WriteErroLog(User, ErrorLogType.AddExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快递入库（去掉长宽高全为空的体积行）
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddExpressJYOnePage(ExpressModel expressModel)
        {
            // Drops volume rows that are null or have no positive side before delegating; a null
            // side counts as 0. Example: rows (0,0,0) and (30,0,0) leave only the second.
            if (expressModel.VolumeCollection != null && expressModel.VolumeCollection.Count > 0)
            {
                expressModel.VolumeCollection = expressModel.VolumeCollection.Where(item => item != null && (item.Length.GetValueOrDefault() > 0 || item.Width.GetValueOrDefault() > 0 || item.Height.GetValueOrDefault() > 0)).ToList();
                if (expressModel.VolumeCollection.Count == 0)
                {
                    // A list with no rows left becomes null, so AddExpressJY receives no volumes
                    // rather than an empty list.
                    expressModel.VolumeCollection = null;
                }
            }
            // All session checks, logging and error handling happen in AddExpressJY.
            return AddExpressJY(expressModel);
        }

        /// <summary>
        /// 一体机新增到货快递
        /// </summary>
        /// <param name="expressModel">到货快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddExpressByAIO(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            // The session check and the tenant setup run before the try, so only the add itself is
            // covered by the catch below.
            if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
            {
                result.msg = string.Format("身份识别错误，请重新登录！");
                return Json(result);
            }
            MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
            User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
            try
            {
                expressModel.CreaterId = User.UserId;
                // Every entry from this action is typed 小件货, overriding the request.
                expressModel.ExpressType = "小件货";
                bool res = ExpressDALHelper.AddExpress(expressModel, User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "新增到货快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("新增到货快递失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.AddExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 修改到货快递
        /// </summary>
        /// <param name="expressModel">到货快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The modifier and the time come from the session and the server clock. ModifyDate
                // is DateTime.Now.ToString(), so its text format follows the server's culture.
                expressModel.ModifierId = User.UserId;
                expressModel.ModifyDate = DateTime.Now.ToString();
                // The company cache is initialised from this URI before the tenant name is read,
                // as in the entry actions.
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = ExpressDALHelper.ModifyExpress(expressModel, User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改到货快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("修改到货快递失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 删除快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The tenant name is set so the DAL receives it through User; the model identifies
                // the parcel to delete.
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = ExpressDALHelper.DeleteExpress(User, expressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("删除快递异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量删除快递
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BacthDeleteExpress()
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // Like SaveExpressInfo, this reads the raw form body into Conditions, so the token
                // needs the same re-encoding of plus signs.
                string s = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
                ToolClass.Conditions 查询条件 = MIROVIA.Services.LY.DAL.ToolClass.Transformation.ToObject<ToolClass.Conditions>(s);
                查询条件.Token = 查询条件.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(查询条件.Token, out User) && !CommonFunctionHelper.ExternalValidSession(查询条件.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = false;
                // The whole Conditions object goes to BachDeleteExpress_New, which decides from it
                // which parcels to delete.
                res = ExpressDALHelper.BachDeleteExpress_New(User, 查询条件);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("删除快递异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快递员删除快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpressmanDeleteExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Called with the session as the check returned it; no tenant name is set first.
                bool res = ExpressDALHelper.ExpressmanDeleteExpress(User, expressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("删除快递异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 退回快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ReturnExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The tenant name is set before the return call, so the DAL receives it through
                // User.
                bool res = ExpressDALHelper.ReturnExpress(User, expressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "退回快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("退回快递异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 退回传统快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ReturnTraditionExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.UserId = User.UserId;
                // The session is passed to the DAL without a tenant name being set.
                bool res = ExpressDALHelper.ReturnTraditionExpress(User, expressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "退回传统快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("退回传统快递异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 关联到货快递唛头
        /// </summary>
        /// <param name="relExpressModel">关联信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RelExpressShippingMarks(RelExpressModel relExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(relExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Linking is delegated entirely to RelateShippingMarks, and a false result leaves
                // Fail with an empty message.
                bool res = ExpressDALHelper.RelateShippingMarks(User, relExpressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "关联到货快递唛头成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.RelExpressShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 到货快递上架
        /// </summary>
        /// <param name="onShelfModel">上架信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PutOnShelf(OnShelfModel onShelfModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(onShelfModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                List<string> areaCodes = BaseDataDALHelper.QueryAreaCodeIBatchExpress(onShelfModel);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Shelving is delegated entirely to PutOnShelf; the tenant name was set just
                // before, so it reaches the DAL.
                bool res = ExpressDALHelper.PutOnShelf(User, onShelfModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "到货快递上架成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("到货快递上架失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询货架号
        /// </summary>
        /// <param name="onShelfExpressModel">快递单号</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShelfNO(OnShelfExpressModel onShelfExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(onShelfExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Looks up shelf numbers by express number only. The session serves authentication
                // and error logging and is not passed to the query.
                List<WayBillExpressModel> list = ExpressDALHelper.QueryShelfNO(onShelfExpressModel.ExpressNO);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询货架号失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询客户历史货架号
        /// </summary>
        /// <param name="onShelfExpressModel">客户信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCustomerHistoricalShelfNo(OnShelfExpressModel onShelfExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(onShelfExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Convert.ToInt64 turns a null CustomerId into 0 and throws on non-numeric text,
                // which the catch reports.
                List<WayBillExpressModel> list = ExpressDALHelper.QueryCustomerHistoricalShelfNo(Convert.ToInt64(onShelfExpressModel.CustomerId));
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询货架号失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据唛头查询货架号
        /// </summary>
        /// <param name="onShelfExpressModel">唛头</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShelfNOByMarks(OnShelfExpressModel onShelfExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(onShelfExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Looks up shelf numbers by shipping marks only; the session is not passed on.
                List<WayBillExpressModel> list = ExpressDALHelper.QueryShelfNOByMarks(onShelfExpressModel.Marks);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询货架号失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据客户Id查询货架号
        /// </summary>
        /// <param name="onShelfExpressModel">客户信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShelfNOByCustomerId(OnShelfExpressModel onShelfExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // The token is re-encoded even though it arrives through model binding, matching
                // the form-body actions.
                onShelfExpressModel.Token = onShelfExpressModel.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(onShelfExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                List<WayBillExpressModel> list = ExpressDALHelper.QueryShelfNOByCustomerId(onShelfExpressModel.CustomerId);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询货架号失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据客户查询货架号
        /// </summary>
        /// <param name="onShelfExpressModel">客户信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShelfNOByCustomer(OnShelfExpressModel onShelfExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // Same token re-encoding as the CustomerId lookup above.
                onShelfExpressModel.Token = onShelfExpressModel.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(onShelfExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Unlike the other shelf lookups, this one receives the session with the tenant
                // name set.
                List<WayBillExpressModel> list = ExpressDALHelper.QueryShelfNOByCustomer(onShelfExpressModel.CustomerId, User);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询货架号失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据快递单号查询货架号
        /// </summary>
        /// <param name="onShelfExpressModel">快递单号</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShelfNOByExpressNO(OnShelfExpressModel onShelfExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(onShelfExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Looks up shelf numbers by express number through its own DAL method; the session
                // is not passed on.
                List<WayBillExpressModel> list = ExpressDALHelper.QueryShelfNOByExpressNO(onShelfExpressModel.ExpressNO);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询货架号失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询到货快递
        /// </summary>
        /// <param name="expressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                //处理会员Id非本人，应禁止
                UserSession NewUser = new UserSession();
                // A token the external check accepts belongs to an external caller, who may only
                // query their own parcels: CustomerId must equal the session's UserId.
                if (CommonFunctionHelper.ExternalValidSession(expressModel.Token, out NewUser))
                {
                    if (StringHelper.ToLong(expressModel.CustomerId) != User.UserId)
                    {
                        result.msg = string.Format("非法请求参数CustomerId！");
                        return Json(result);
                    }
                }
                // Internal staff whose session post name contains 销售 get SaleerId set to their own
                // id, which the query receives as a filter value.
                if (User != null && !string.IsNullOrWhiteSpace(User.PostName) && User.PostName.Contains("销售"))
                {
                    expressModel.SaleerId = User.UserId;
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // FIMAGECOUNT is cleared before querying, so no client value for it reaches the
                // DAL.
                expressModel.FIMAGECOUNT = null;
                List<ExpressModel> list = ExpressDALHelper.QueryExpress(expressModel, User);
                // Paging is done in memory after the full query, and count is the total before
                // slicing. Example: 120 rows with page 2 and limit 50 give count 120 and rows 51
                // to 100. A page or limit of 0 returns every row and leaves count unset.
                if (expressModel.page > 0 && expressModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((expressModel.page - 1) * expressModel.limit).Take(expressModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 首页查询到货快递
        /// </summary>
        /// <param name="expressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpress_Index(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Same flow as QueryExpress, but without the external-customer check and with the
                // index-page query.
                if (User != null && !string.IsNullOrWhiteSpace(User.PostName) && User.PostName.Contains("销售"))
                {
                    expressModel.SaleerId = User.UserId;
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                expressModel.FIMAGECOUNT = null;
                List<ExpressModel> list = ExpressDALHelper.QueryExpress_Index(expressModel, User);
                // Same in-memory paging as QueryExpress: count is the full length, taken before
                // the slice.
                if (expressModel.page > 0 && expressModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((expressModel.page - 1) * expressModel.limit).Take(expressModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快速查询到货快递（数据库分页）
        /// </summary>
        /// <param name="expressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressSpeed(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                //处理会员Id非本人，应禁止
                UserSession NewUser = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(expressModel.Token, out NewUser))
                {
                    if (StringHelper.ToLong(expressModel.CustomerId) != User.UserId)
                    {
                        result.msg = string.Format("非法请求参数CustomerId！");
                        return Json(result);
                    }
                }
                if (User != null && !string.IsNullOrWhiteSpace(User.PostName) && User.PostName.Contains("销售"))
                {
                    expressModel.SaleerId = User.UserId;
                }
                int count = 0;
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Nothing is sliced here, unlike QueryExpress: count comes from the out parameter,
                // and the list is returned as the DAL gives it.
                List<ExpressModel> list = ExpressDALHelper.QueryExpressSpeed(expressModel, out count, User);
                result.count = count;
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询拼团到货快递
        /// </summary>
        /// <param name="expressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryGroupExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The sales check runs only for internal tokens, and external callers skip it. The
                // discard means this second call only tests the token and leaves User as set
                // above.
                if (CommonFunctionHelper.ValidSession(expressModel.Token, out _))
                {
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = User.UserId;
                    // Posts are read from the staff record rather than from the session's
                    // PostName. Only the first record returned is inspected.
                    List<StaffModel> staffList = UserDALHelper.QueryStaffInfo(staffModel, null);
                    bool isSaleer = false;
                    if (staffList != null && staffList.Count > 0)
                    {
                        // Stops at the first post whose name contains 销售.
                        for (int i = 0; i < staffList[0].Post.Count; i++)
                        {
                            if (staffList[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaleer = true;
                                break;
                            }
                        }
                    }
                    if (isSaleer)
                    {
                        expressModel.SaleerId = User.UserId;
                    }
                }
                // No tenant name is set on the session before this query.
                List<ExpressModel> list = ExpressDALHelper.QueryGroupExpress(expressModel, User);
                // Same in-memory paging as QueryExpress: count is the full length, taken before
                // the slice.
                if (expressModel.page > 0 && expressModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((expressModel.page - 1) * expressModel.limit).Take(expressModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询拼团到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据Id查询到货快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressById(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Looks up by Id with the tenant-stamped session. The single model is returned as
                // data, even when the DAL finds nothing.
                ExpressModel model = ExpressDALHelper.QueryExpressById(expressModel.Id, User);
                result.code = HttpResponseCode.Success;
                result.data = model;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询申请出货详情
        /// </summary>
        /// <param name="batchSearchById">快递Id（逗号分隔）</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryApplyforShipmentDetail(BatchSearchById batchSearchById)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Id is a comma-separated string, and each piece is passed as text. "5,6," yields
                // "5", "6" and an empty third entry.
                List<ExpressModel> list = ExpressDALHelper.QueryApplyforShipmentDetail(batchSearchById.Id.Split(',').ToList());
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询申请出货详情页信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 大件快递收货
        /// </summary>
        /// <param name="largeExpressModel">大件快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddLargeExpress(LargeExpressModel largeExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(largeExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // CreaterId comes from the session, overriding any value in the request.
                largeExpressModel.CreaterId = User.UserId;
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = ExpressDALHelper.AddLargeExpress(largeExpressModel, User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "大件快递收货成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("大件快递收货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.AddExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询大件快递
        /// </summary>
        /// <param name="largeExpressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryLargeExpress(LargeExpressModel largeExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(largeExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The request model alone is the filter; the session is not passed on.
                List<V_LargeExpressModel> list = ExpressDALHelper.QueryLargeExpress(largeExpressModel);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询大件快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 下载快递标签
        /// </summary>
        /// <param name="expressIdModel">快递Id集合</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DownloadExpressLabel(ExpressIdModel expressIdModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressIdModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                List<long> expressIds = expressIdModel.ExpressIds;
                // Labels are produced for the given id list with the session; the list the DAL
                // returns is sent back as is.
                List<Express_LABELModel> list = ExpressDALHelper.DownloadExpressLabel(User, expressIds);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("下载快递标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 导出到货清单
        /// </summary>
        /// <param name="batchExpressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportDeliveryList(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                string res = ExpressDALHelper.ExportDeliveryList(User, batchExpressModel);
                // A blank return from the DAL leaves Fail with no message. Otherwise the returned
                // string goes back in msg.
                if (!string.IsNullOrWhiteSpace(res))
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = res;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询快递轨迹
        /// </summary>
        /// <param name="kdApiSearchModel">查询信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult KdSearch(KdApiSearchModel kdApiSearchModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // The trace lookup goes straight to KdApiSearchDALHelper with the request model.
                // User stays a fresh session, and that is what the error log receives.
                string traces = KdApiSearchDALHelper.getOrderTracesByJson(kdApiSearchModel);
                // An empty trace string counts as failure with no message.
                if (!string.IsNullOrWhiteSpace(traces))
                {
                    result.code = HttpResponseCode.Success;
                    result.data = traces;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量查询到货快递
        /// </summary>
        /// <param name="batchExpressModel">快递单号（换行分隔）</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressBatch(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // BatchExpressNO holds one express number per line and, when present, replaces
                // ExpressCollection: "A1\nB2" gives "A1" and "B2".
                if (!string.IsNullOrWhiteSpace(batchExpressModel.BatchExpressNO))
                {
                    batchExpressModel.ExpressCollection = batchExpressModel.BatchExpressNO.Split('\n').ToList();
                }
                List<ExpressModel> list = ExpressDALHelper.QueryExpressBatch(batchExpressModel);
                // An empty result leaves code at Fail with no message. Paging and Success apply
                // only when something matched.
                if (list.Count > 0)
                {
                    if (batchExpressModel.page > 0 && batchExpressModel.limit > 0)
                    {
                        result.count = list.Count;
                        list = list.Skip((batchExpressModel.page - 1) * batchExpressModel.limit).Take(batchExpressModel.limit).ToList();
                    }
                    result.code = HttpResponseCode.Success;
                    result.data = list;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询到货快递操作日志
        /// </summary>
        /// <param name="v_OperationLogModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressOperateLog(V_OperationLogModel v_OperationLogModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_OperationLogModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The log query takes the request model alone as its filter.
                List<V_OperationLogModel> list = ExpressDALHelper.QueryExpressOperateLog(v_OperationLogModel);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递操作日志信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询已打包到货快递
        /// </summary>
        /// <param name="expressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressPacked(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Same sales check as QueryGroupExpress: internal tokens whose staff record has a
                // post containing 销售 get SaleerId set.
                if (CommonFunctionHelper.ValidSession(expressModel.Token, out _))
                {
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = User.UserId;
                    List<StaffModel> staffList = UserDALHelper.QueryStaffInfo(staffModel, null);
                    bool isSaleer = false;
                    if (staffList != null && staffList.Count > 0)
                    {
                        for (int i = 0; i < staffList[0].Post.Count; i++)
                        {
                            if (staffList[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaleer = true;
                                break;
                            }
                        }
                    }
                    if (isSaleer)
                    {
                        expressModel.SaleerId = User.UserId;
                    }
                }
                // The session is not passed to this query, so SaleerId on the model is what
                // carries the sales restriction.
                List<ExpressModel> list = ExpressDALHelper.QueryExpressPacked(expressModel);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询未认领到货快递
        /// </summary>
        /// <param name="expressModel">查询条件</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryUnknownExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Unclaimed parcels are queried from the model alone; both internal and external
                // tokens are accepted.
                List<UnknowExpressNOModel> list = ExpressDALHelper.QueryUnknownExpress(expressModel);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询未认领到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 设置分组
        /// </summary>
        /// <param name="batchExpressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SetGroup(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Grouping is delegated with the bare session, and a false result leaves Fail with
                // an empty message.
                bool res = ExpressDALHelper.SetGroup(User, batchExpressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "设置分组成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("设置分组失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 添加传统快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddTraditionalExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The DAL returns a string that is sent back as data. A blank return counts as
                // failure.
                string res = ExpressDALHelper.AddTraditionalExpress(expressModel, User);
                if (!string.IsNullOrWhiteSpace(res))
                {
                    result.code = HttpResponseCode.Success;
                    result.data = res;
                    result.msg = "添加传统快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("添加传统快递失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.AddExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 删除传统快递
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DelTraditionalExpress(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Deletion is delegated with the session as returned by the check, with no tenant
                // name set.
                bool res = ExpressDALHelper.DelTraditionalExpress(User, expressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除快递成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("删除快递异常：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快递下架
        /// </summary>
        /// <param name="_batchExpressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpressOffShelf(BatchExpressModel _batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            // The preset id is set before the session check.
            User.UserId = 1;
            try
            {
                if (!CommonFunctionHelper.ValidSession(_batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The DAL returns the full response model, which replaces the preset Fail result.
                result = ExpressDALHelper.ExpressOffShelf(_batchExpressModel, User);
            }
            catch (Exception ex)
            {
                result.msg = string.Format("设置分组失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 傻瓜识别快递面单页面接口
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpressInspection(ExpressPhotoModel expressPhotoModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressPhotoModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = false;
                string resmsg = "";
                // The success text is assigned whatever the outcome, but code and msg change only
                // when the DAL returns true. False leaves Fail with an empty message.
                res = ExpressDALHelper.ExpressInspection(expressPhotoModel);
                resmsg = "验货拍照成功";
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = resmsg;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递拍照上传失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 傻瓜识别快递面单页面接口one page
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpressInspectionOnePage(ExpressPhotoModel expressPhotoModel)
        {
            // Shares the whole flow of ExpressInspection, session check included.
            return ExpressInspection(expressPhotoModel);
        }
        /// <summary>
        /// 傻瓜识别快递面单页面接口（定制优化版）
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpressInspectionInStock(ExpressModel expressPhotoModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressPhotoModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool res = false;
                string resmsg = "";
                // Takes an ExpressModel rather than a photo model and passes the session, so the
                // DAL receives the tenant name.
                res = ExpressDALHelper.ExpressInspectionInStock(expressPhotoModel, User);
                resmsg = "收货拍照成功";
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = resmsg;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递拍照入库失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 拼团快递验货
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GroupExpressInspection(ExpressPhotoModel expressPhotoModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressPhotoModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Group inspection receives only the photo model; the session is used for
                // authentication and error logging.
                bool res = ExpressDALHelper.GroupExpressInspection(expressPhotoModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "拼团快递验货成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("拼团快递验货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快递图片查询
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressPhotoById(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // The token is DES-decrypted with a fixed key before any check. A failure to
                // decrypt throws into the catch below.
                string 简化adc = MIROVIA.Services.LY.Library.EncryDecryHelper.DESDecrypt(expressModel.Token, "<DES_KEY>");
                long? tokenUserId;

                // The request is refused only when all three checks fail: the internal session,
                // the external session and ProvingToken, which signals acceptance by returning a
                // blank string for the decrypted token. A token accepted by any one of them
                // proceeds.
                if (!MIROVIA.Services.LY.Library.CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !MIROVIA.Services.LY.Library.CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User) && !string.IsNullOrWhiteSpace(ExternalDALHelper.ProvingToken(new BaseModel { Token = 简化adc }, out tokenUserId)))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Photos are looked up by express Id alone.
                List<ExpressPhotoModel> list = ExpressDALHelper.QueryExpressPhotoById(expressModel.Id);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递图片信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 按快递单号查询快递图片
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressPhotoByExpressNO(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!MIROVIA.Services.LY.Library.CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !MIROVIA.Services.LY.Library.CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The model for that number is placed in data as the DAL returns it.
                ExpressModel list = ExpressDALHelper.QueryExpressPhotoByExpressNO(expressModel.ExpressNO);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递图片信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// OCR识别快递图片文字
        /// </summary>
        /// <param name="expressModel">快递信息（Id 与 ImageUri 必填）</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult OcrExpressImage(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!MIROVIA.Services.LY.Library.CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !MIROVIA.Services.LY.Library.CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                List<OcrTextModel> ocrResult;
                // A missing or non-positive Id fails this test. Both Id and ImageUri are required
                // before any network call.
                if (!(expressModel.Id > 0) || string.IsNullOrWhiteSpace(expressModel.ImageUri))
                {
                    result.msg = "传入参数不对，快递Id与图片必传！";
                    return Json(result);
                }

                // The OCR endpoint comes from appSettings. Without it the action stops before
                // downloading anything.
                string ocrUrl = System.Configuration.ConfigurationManager.AppSettings["OcrServiceUrl"];
                if (string.IsNullOrWhiteSpace(ocrUrl))
                {
                    result.msg = "未配置OCR服务地址(OcrServiceUrl)！";
                    return Json(result);
                }

                // IsFetchableUri decides whether the URI may be downloaded; anything it rejects
                // never reaches the HTTP client.
                if (!MIROVIA.Services.LY.DAL.ToolHeple.HttpHelper.IsFetchableUri(expressModel.ImageUri))
                {
                    result.msg = "图片地址不合法！";
                    return Json(result);
                }

                // 拉取图片并转Base64
                byte[] imageBytes;
                // Redirects are disabled, so a redirect response is not followed;
                // GetByteArrayAsync throws on the non-success status, and the catch reports it.
                // The download is limited to 30 seconds.
                using (var dl = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }))
                {
                    dl.Timeout = TimeSpan.FromSeconds(30);
                    // .Result blocks the request thread until the bytes arrive. A failure surfaces
                    // as an AggregateException, whose outer message the catch reports.
                    imageBytes = dl.GetByteArrayAsync(expressModel.ImageUri).Result;
                }
                string b64;
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(60);
                    // The image is sent as JSON with a single imageBase64 field holding the whole
                    // file.
                    var request = new { imageBase64 = Convert.ToBase64String(imageBytes) };
                    // The endpoint is the configured base with its trailing slashes removed plus
                    // "/ocr", so a base ending in "/" or "//" still gives one separator. The body
                    // is read as text and parsed below.
                    var httpResult = httpClient.PostAsJsonAsync(ocrUrl.TrimEnd('/') + "/ocr", request).Result;
                    b64 = httpResult.Content.ReadAsStringAsync().Result;
                }
                // The reply must match OcrServiceResponse, where code 0 means success. Another
                // code reports the service's msg, and an empty body, which deserialises to null,
                // reports the no-response text. Non-JSON text throws into the catch.
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<OcrServiceResponse>(b64);
                if (parsed == null || parsed.code != 0)
                {
                    result.msg = "OCR识别失败：" + (parsed != null ? parsed.msg : "OCR服务无响应！");
                    return Json(result);
                }
                // A successful reply without data yields an empty list rather than null.
                ocrResult = parsed.data ?? new List<OcrTextModel>();

                result.code = HttpResponseCode.Success;
                result.data = ocrResult;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("OCR识别快递品名失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 更新快递品名（支持右侧面板手动编辑品名）
        /// </summary>
        /// <param name="expressModel">快递信息(Id + GoodsName)</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpdateExpressGoodsName(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!MIROVIA.Services.LY.Library.CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !MIROVIA.Services.LY.Library.CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // An id and a non-blank name are both required. The name is trimmed before
                // storage, so "  Shoes " is saved as "Shoes".
                if (!(expressModel.Id > 0) || string.IsNullOrWhiteSpace(expressModel.GoodsName))
                {
                    result.msg = "传入参数不对，快递Id与品名必传！";
                    return Json(result);
                }
                // The session's UserId is passed along with the id and the trimmed name. A false
                // return is read as no matching parcel.
                bool flag = ExpressDALHelper.UpdateExpressGoodsName(expressModel.Id, expressModel.GoodsName.Trim(), User.UserId);
                if (!flag)
                {
                    result.msg = "更新品名失败，未找到对应快递！";
                    return Json(result);
                }
                result.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("更新快递品名失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据运单号查询快递公司
        /// </summary>
        /// <param name="expressModel">运单号</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressCompany(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The carrier is looked up by express number. Whatever string comes back, empty
                // included, is reported as Success.
                string company = KdApiSearchDALHelper.GetExpressCompany(expressModel.ExpressNO);
                result.code = HttpResponseCode.Success;
                result.data = company;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递的快递公司信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// Device entry point for volumes and weights. It authenticates with an interface session
        /// and then either normalises every row or checks only the first row, depending on the
        /// tenant.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AcceptData(ExpressModel expressModel)
        {
            // Each of the three sides is divided by this before they are multiplied into a volume.
            int tq = 100;
            // Logs the incoming model with Token removed, before any validation.
            logger.Info("控制器日志" + ToLogJson(expressModel));
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            // Device calls use interface sessions, not user sessions.
            InterfaceUserSession User = new InterfaceUserSession();
            try
            {

                // ValidInterfaceSession must accept the token first. Then the session's APIName
                // must be AcceptData, or the token must equal one fixed literal.
                if (CommonFunctionHelper.ValidInterfaceSession(expressModel.Token, out User))
                {
                    if (User.APIName == "AcceptData" || expressModel.Token == "<ACCEPT_DATA_TOKEN>")
                    {
                        // The tenant name drives all the branching below. It is computed here
                        // once, and again for newUser in the second branch.
                        string companyname = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                        if (string.IsNullOrWhiteSpace(expressModel.ExpressNO))
                        {
                            result.msg = "快递单号不能为空";
                        }
                        else
                        {
                            // One tenant takes a lenient path: every volume row is normalised
                            // instead of being checked against the first row.
                            if (companyname == "123集运")
                            {
                                // A UserSession is built for the DAL from the interface session.
                                // It gets the UserId only when that is positive, plus a fixed
                                // LoginType and the tenant name.
                                UserSession newUser = new UserSession();

                                if (User.UserId > 0) newUser.UserId = User.UserId;
                                newUser.LoginType = "一体机AcceptData";
                                newUser.LoginCompany = companyname;

                                // VolumeCollection must not be null here; a null list throws, and
                                // the exception text becomes msg.
                                foreach (var item in expressModel.VolumeCollection)
                                {
                                    // Quantity defaults to 1, and missing or non-positive sides
                                    // become 0.
                                    item.QTY = (item.QTY == null || item.QTY <= 0) ? 1 : item.QTY;
                                    item.Length = (item.Length == null || item.Length <= 0) ? 0 : item.Length;
                                    item.Width = (item.Width == null || item.Width <= 0) ? 0 : item.Width;
                                    item.Height = (item.Height == null || item.Height <= 0) ? 0 : item.Height;
                                    // Volume is recomputed only when all three sides are positive;
                                    // otherwise the row keeps the Volume it came with. Example:
                                    // 50, 40 and 30 give 0.5 × 0.4 × 0.3 = 0.06 before VConvert.
                                    if (item.Length > 0 && item.Width > 0 && item.Height > 0)
                                    {
                                        item.Volume = AccuracyConvertHelper.VConvert(item.Length / tq * (item.Width / tq) * (item.Height / tq), 5);
                                    }
                                    // Each row is marked IsFullVolume "0", and its weight goes
                                    // through VConvert like the volume.
                                    item.IsFullVolume = "0";
                                    item.Weight = AccuracyConvertHelper.VConvert(item.Weight,3);

                                }
                                if (ExpressDALHelper.AcceptData(expressModel, newUser))
                                {
                                    result.msg = "录入成功";
                                    result.code = HttpResponseCode.Success;
                                }
                            }else {
                                // Other tenants are checked on the first volume row only; later
                                // rows are not checked.
                                if (!(expressModel.VolumeCollection.Count > 0))
                                {
                                    result.msg = "请提交快递体积信息";
                                }
                                else if (expressModel.VolumeCollection[0].Weight <= 0 && !"calvitro".Contains(companyname))
                                {
                                    // The exemption tests whether the tenant name is contained in
                                    // the literal, not whether it equals it. A name that is a
                                    // substring of the literal also skips the weight check.
                                    result.msg = "重量不正确";
                                }
                                else if (expressModel.VolumeCollection[0].Length <= 0 && !"elnelor,priteto,calvitro,ralnezo".Contains(companyname))
                                {
                                    // Same containment test against a comma-joined list: a tenant
                                    // name that matches any entry, or any run of characters in the
                                    // list, skips the side checks.
                                    result.msg = "长度不正确";
                                }
                                else if (expressModel.VolumeCollection[0].Width <= 0 && !"elnelor,priteto,calvitro,ralnezo".Contains(companyname))
                                {
                                    result.msg = "宽度不正确";
                                }
                                else if (expressModel.VolumeCollection[0].Height <= 0 && !"elnelor,priteto,calvitro,ralnezo".Contains(companyname))
                                {
                                    result.msg = "高度不正确";

                                }
                                else
                                {
                                    UserSession newUser = new UserSession();

                                    if (User.UserId > 0) newUser.UserId = User.UserId;
                                    newUser.LoginType = "一体机AcceptData";
                                    newUser.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                                    // Three tenants always book into StockId 1, overriding the
                                    // request.
                                    if (newUser.LoginCompany == "galtalia" || newUser.LoginCompany == "jalvera" || newUser.LoginCompany == "teldavel")
                                    {
                                        expressModel.StockId = 1;
                                    }
                                    foreach (var item in expressModel.VolumeCollection)
                                    {
                                        
                                        // For one tenant each side is rounded to a whole number,
                                        // midpoints away from zero: 12.5 becomes 13 and 12.4
                                        // becomes 12.
                                        if (companyname == "fenrodor")
                                        {
                                            item.Length = Math.Round(Transformation.ToDecimal(item.Length), 0, MidpointRounding.AwayFromZero);
                                            item.Width = Math.Round(Transformation.ToDecimal(item.Width), 0, MidpointRounding.AwayFromZero);
                                            item.Height = Math.Round(Transformation.ToDecimal(item.Height), 0, MidpointRounding.AwayFromZero);
                                        }
                                        // Quantity is forced to 1 on this path whatever was sent,
                                        // unlike the lenient path, which keeps positive
                                        // quantities.
                                        item.QTY = 1;
                                        // Volume is always recomputed here: a null side makes the
                                        // product null, and a zero side gives 0.
                                        item.Volume = AccuracyConvertHelper.VConvert(item.Length / tq * (item.Width / tq) * (item.Height / tq), 5);
                                        item.IsFullVolume = "0";
                                        item.Weight = AccuracyConvertHelper.VConvert(item.Weight,3);
                                    }
                                    // Requests whose URI contains one particular host fragment
                                    // update the existing record instead of going through
                                    // AcceptData.
                                    if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("xc.tenant.example"))
                                    {
                                        if (ExpressDALHelper.ModifyExpress(expressModel, newUser))
                                        {
                                            result.msg = "录入成功";
                                            result.code = HttpResponseCode.Success;
                                        }
                                    }
                                    else if (ExpressDALHelper.AcceptData(expressModel, newUser))
                                    {
                                        result.msg = "录入成功";
                                        result.code = HttpResponseCode.Success;
                                        //大厂版，录入接口判断客户埋单、非代收，直接出库
                                        if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("yh-wl"))
                                        {
                                            // For another host fragment, a successful accept is
                                            // followed by AcceptDataEnt. Its result does not
                                            // affect the response.
                                            ExpressDALHelper.AcceptDataEnt(expressModel);
                                        }
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        // The token is valid but belongs to a different interface.
                        result.msg = "该token不能访问该接口";
                    }
                }
                else
                {
                    result.msg = "身份验证失败";
                }
            }
            catch (Exception ex)
            {
                // The exception text goes straight to msg; the Fail check below writes the error
                // log entry.
                result.msg = ex.Message;
            }
            // Any Fail outcome, validation messages included, is logged once, with UserId 0 and
            // the express number as the key.
            if (result.code == HttpResponseCode.Fail)
            {
                UserSession userSession = new UserSession();
                userSession.UserId = 0;
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress + "，一体机推送更改体积失败", expressModel.ExpressNO, false, result.msg);
            }
            return Json(result);
        }

        /// <summary>
        /// 将字符串中的特殊字符替换为指定字符
        /// </summary>
        /// <param name="hexData">原字符串</param>
        /// <param name="replaceChar">替换成的字符</param>
        /// <returns></returns>
        public static string RemoveSpecialCharacter(string hexData, string replaceChar = "-")
        {
            // Blank or null input returns an empty string rather than the input.
            if (string.IsNullOrWhiteSpace(hexData)) return "";
            // Each character in this class is replaced one for one. The class covers spaces, tab,
            // brackets, slash, common ASCII symbols and their full-width forms; ASCII letters,
            // digits and the plain hyphen are not in it.
            string rgx = @"[ \[ \] \^ \ _*×――(^)|'$%~!@#$…&%￥—+=<>《》!！??？:：•`·、。，；,.;""‘’“”	 / ]";
            // With replaceChar "", "SF 123-45/6" becomes "SF123-456"; with the default "-", "A B"
            // becomes "A-B".
            return Regex.Replace(hexData, rgx, replaceChar);
        }

        /// <summary>
        /// 一体机设备体积录入
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult InterfaceAcceptData(ExpressModel expressModel)
        {
            // Amount added to the longest side for one tenant.
            int tm = 1;
            // Each side is divided by this before the three are multiplied into a volume.
            int tq = 100;
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                logger.Info("InterfaceAcceptData控制器日志" + ToLogJson(expressModel));
                // The token is re-encoded for each check. Either an internal or an external
                // session is accepted, and the one that succeeds becomes User.
                if (CommonFunctionHelper.ValidSession(expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User)
                    || CommonFunctionHelper.ExternalValidSession(expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User))
                {
                    User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                    if (string.IsNullOrWhiteSpace(expressModel.ExpressNO))
                    {
                        result.msg = "快递单号不能为空";
                    }
                    else
                    {
                        // Special characters are stripped from the number with an empty
                        // replacement, so the stored number can differ from what the device sent.
                        expressModel.ExpressNO = RemoveSpecialCharacter(expressModel.ExpressNO, "");
                        // Only the first volume row is checked. A null VolumeCollection throws,
                        // and its message becomes msg.
                        if (!(expressModel.VolumeCollection.Count > 0))
                        {
                            result.msg = "请提交快递体积信息";
                        }
                        else if (expressModel.VolumeCollection[0].Weight <= 0)
                        {
                            // Reached only for a weight of 0 or less. A null Weight compares false
                            // with 0, so it does not stop here.
                            result.msg = "重量不正确";
                        }
                        else if (expressModel.VolumeCollection[0].Length == null || expressModel.VolumeCollection[0].Length < (User.LoginCompany == "gartemex" ? 0 : 1))
                        {
                            // Sides must be present and at least 1, or at least 0 for one tenant.
                            // A Length of 0.5 fails for most tenants.
                            result.msg = "长度不正确";
                        }
                        else if (expressModel.VolumeCollection[0].Width == null || expressModel.VolumeCollection[0].Width < (User.LoginCompany == "gartemex" ? 0 : 1))
                        {
                            result.msg = "宽度不正确";
                        }
                        else if (expressModel.VolumeCollection[0].Height == null || expressModel.VolumeCollection[0].Height < (User.LoginCompany == "gartemex" ? 0 : 1))
                        {
                            result.msg = "高度不正确";
                        }
                        else
                        {
                            // For one tenant the first row's sides go through carry before the
                            // volume is computed; other rows are not changed here.
                            if (User.LoginCompany == "大管家")
                            {
                                //统一向上取整
                                expressModel.VolumeCollection[0].Width = ExpressDALHelper.carry(expressModel.VolumeCollection[0].Width);
                                expressModel.VolumeCollection[0].Length = ExpressDALHelper.carry(expressModel.VolumeCollection[0].Length);
                                expressModel.VolumeCollection[0].Height = ExpressDALHelper.carry(expressModel.VolumeCollection[0].Height);
                            }
                            // LoginType marks the session for the DAL and appears in the log line
                            // below.
                            User.LoginType = "一体机InterfaceAcceptData";
                            // Four tenants always book into StockId 1, overriding the request.
                            if (User.LoginCompany == "galtalia" || User.LoginCompany == "jalvera" || User.LoginCompany == "dravovia" || User.LoginCompany == "teldavel")
                            {
                                expressModel.StockId = 1;
                            }
                            logger.Info(User.LoginType + "参数：" + ToLogJson(expressModel));

                            foreach (var item in expressModel.VolumeCollection)
                            {
                                // For one tenant, RoundStr first raises any side whose fractional
                                // part is at least 0.1 to the next integer. Then 1 is added to the
                                // longest side, with ties going to Length, then Width. Example:
                                // 30.2 × 20 × 20 becomes 31 × 20 × 20, then 32 × 20 × 20.
                                if (User.LoginCompany == "jalvera")
                                {
                                    // Rows after the first are not checked above. A null side
                                    // reaches RoundStr here as an empty string, and the conversion
                                    // throws.
                                    item.Length = RoundStr(item.Length.ToString());
                                    item.Width = RoundStr(item.Width.ToString());
                                    item.Height = RoundStr(item.Height.ToString());
                                    //最长边加1
                                    if (item.Length >= item.Width && item.Length >= item.Height)
                                    {
                                        item.Length = item.Length + tm;
                                    }
                                    else if (item.Width >= item.Length && item.Width >= item.Height)
                                    {
                                        item.Width = item.Width + tm;
                                    }
                                    else if (item.Height >= item.Length && item.Height >= item.Width)
                                    {
                                        item.Height = item.Height + tm;
                                    }
                                }

                                // Quantity defaults to 1 when it is missing or not positive;
                                // positive values are kept.
                                item.QTY = item.QTY == null || item.QTY <= 0 ? 1 : item.QTY;

                                // Each side is divided by 100 before multiplying, and a null side
                                // makes the volume null. Example: 50, 40 and 30 give 0.06.
                                decimal? l = item.Length / tq;
                                decimal? h = item.Width / tq;
                                decimal? c = item.Height / tq;
                                decimal? volume = l * h * c;

                                item.Volume = AccuracyConvertHelper.VConvert(volume, 5);
                                item.IsFullVolume = "0";
                                item.Weight = AccuracyConvertHelper.VConvert(item.Weight, 3);
                            }
                            // The same host fragment as in AcceptData switches to updating the
                            // existing record.
                            if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("xc.tenant.example"))
                            {
                                if (ExpressDALHelper.ModifyExpress(expressModel, User))
                                {
                                    result.msg = "录入成功";
                                    result.code = HttpResponseCode.Success;
                                }
                            }
                            else if (User.LoginCompany == "603")
                            {
                                // For the tenant named 603 the DAL builds the whole response, so
                                // its code and message are returned as they come.
                                result = ExpressDALHelper.AcceptData_603(expressModel, User);
                            }
                            else if (ExpressDALHelper.AcceptData(expressModel, User))
                            {
                                result.msg = "录入成功";
                                result.code = HttpResponseCode.Success;
                                //大厂版，录入接口判断客户埋单、非代收，直接出库
                                if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("yh-wl"))
                                {
                                    // The extra ENT step runs only after a successful accept on
                                    // the matching host, and its result does not affect the
                                    // response.
                                    ExpressDALHelper.AcceptDataEnt(expressModel);
                                }
                            }
                        }
                    }
                }
                else
                {
                    result.msg = "身份验证失败";
                }
            }
            catch (Exception ex)
            {
                result.msg = ex.Message;
            }
            // Every failure is logged once with UserId 0, keyed by the cleaned express number.
            if (result.code == HttpResponseCode.Fail)
            {
                UserSession userSession = new UserSession();
                userSession.UserId = 0;
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress + "，一体机推送更改体积失败", expressModel.ExpressNO, false, result.msg);
            }
            return Json(result);
        }

        /// <summary>
        /// 顺丰电子面单PDF打印
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SDExpressPdfPrint(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // Uses the same log prefix as InterfaceAcceptData, so entries from both actions
                // look alike in the log.
                logger.Info("InterfaceAcceptData控制器日志" + ToLogJson(expressModel));
                if (CommonFunctionHelper.ValidSession(expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User)
                    || CommonFunctionHelper.ExternalValidSession(expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User))
                {
                    User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                    if (string.IsNullOrWhiteSpace(expressModel.ExpressNO))
                    {
                        result.msg = "快递单号不能为空";
                    }
                    else
                    {
                        // The DAL returns the PDF location, which is wrapped as data.PdfAddress.
                        // Success is set whenever the call returns, without checking the value.
                        string pdfaddress = ExpressDALHelper.SDExpressPdfPrint(expressModel);
                        result.data = new
                        {
                            PdfAddress = pdfaddress
                        };
                        result.code = HttpResponseCode.Success;
                        result.msg = "PDF 生成成功";
                    }
                }
                else
                {
                    result.msg = "身份验证失败";
                }


            }
            catch (Exception ex)
            {
                result.msg = ex.Message;
            }
            if (result.code == HttpResponseCode.Fail)
            {
                UserSession userSession = new UserSession();
                userSession.UserId = 0;
                // Failures are logged under the same volume-push label that InterfaceAcceptData
                // uses.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress + "，一体机推送更改体积失败", expressModel.ExpressNO, false, result.msg);
            }
            return Json(result);
        }

        /// <summary>
        /// Raises a decimal string to the next integer when its fractional part is at least 0.1,
        /// and otherwise truncates it. "12.05" gives 12, "12.1" and "12.10" give 13, and "12" gives
        /// 12. "-3.5" gives -2, because 1 is added to the integer part "-3".
        /// </summary>
        public static decimal RoundStr(string value)
        {
            var r = value.ToString().Split('.');
            if (r.Length > 1)
            {
                var s = r[1];
                // The fraction is rebuilt as "0." plus the digits after the first dot, so "05"
                // becomes 0.05 and "1" becomes 0.1.
                var m = Convert.ToDecimal("0." + s);
                if (m >= Convert.ToDecimal("0.1"))
                {
                    return Convert.ToDecimal(r[0]) + 1;
                }
                else
                {
                    return Convert.ToDecimal(r[0]);
                }
            }
            else
            {
                return Convert.ToDecimal(value);
            }
        }

        /// <summary>
        /// 快递图片录入(一体机+签收快递)
        /// </summary>
        /// <param name="_expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AcceptImage(ExpressModel _expressModel)
        {
            // Logs only the express number on entry, before the token is checked.
            logger.Info("进入接口便开始记录,每次会打一次记录：快递单号"+_expressModel.ExpressNO);
            // Strips a leading data-URL header so only the base64 payload remains; four header
            // spellings are removed, for png and the jpg and jpeg variants. This runs before the
            // try block.
            _expressModel.ExpressImage = _expressModel.ExpressImage.Replace("data:image/png;base64,", "").Replace("data:image/jgp;base64,", "").Replace("data:image/jpg;base64,", "").Replace("data:image/jpeg;base64,", "");
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            InterfaceUserSession User = new InterfaceUserSession();

            try
            {
                // Interface session only, with no APIName test here, unlike AcceptData.
                if (CommonFunctionHelper.ValidInterfaceSession(_expressModel.Token, out User))
                {
                    if (string.IsNullOrWhiteSpace(_expressModel.ExpressNO) || string.IsNullOrWhiteSpace(_expressModel.ExpressImage))
                    {
                        result.msg = "缺少快递单号，或者图片地址";
                    }
                    else
                    {
                        // The DAL returns the full response, which replaces the preset result.
                        result = ExpressDALHelper.AcceptImage(_expressModel);
                        //大厂版，录入接口判断客户埋单、非代收，直接出库
                        if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("yh-wl"))
                        {
                            // On the matching host the ENT step runs after AcceptImage whatever
                            // its outcome.
                            ExpressDALHelper.AcceptImageENT(_expressModel);
                        }
                    }
                }
                else
                {
                    result.msg = "身份验证失败";
                }
            }
            catch (Exception ex)
            {
                result.msg = "发生错误" + ex.Message;
            }

            if (result.code == HttpResponseCode.Fail)
            {
                UserSession userSession = new UserSession();
                userSession.UserId = 0;
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress + "，一体机推送更改图片失败", _expressModel.ExpressNO, false, result.msg);
            }
            return Json(result);
        }
        /// <summary>
        /// 快递图片录入ocr(一体机+签收快递)
        /// </summary>
        /// <param name="_expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AcceptImageByOCR(ExpressModel _expressModel)
        {
            logger.Info("进入接口便开始记录,每次会打一次记录：快递单号" + _expressModel.ExpressNO);
            _expressModel.ExpressImage = _expressModel.ExpressImage.Replace("data:image/png;base64,", "").Replace("data:image/jgp;base64,", "").Replace("data:image/jpg;base64,", "").Replace("data:image/jpeg;base64,", "");
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            InterfaceUserSession User = new InterfaceUserSession();

            try
            {
                // ProvingToken checks the token carried on the model and returns an empty string
                // when it accepts it. Any other text means refusal.
                string tokenres = ExternalDALHelper.ProvingToken(_expressModel);
                UserSession tempuser = new UserSession();
                if (tokenres == "")
                {
                    if (string.IsNullOrWhiteSpace(_expressModel.ExpressNO) || string.IsNullOrWhiteSpace(_expressModel.ExpressImage))
                    {
                        result.msg = "缺少快递单号，或者图片地址";
                    }
                    else
                    {
                        // The OCR variant of the image import builds the whole response itself.
                        result = ExpressDALHelper.AcceptImageByOCR(_expressModel);
                    }
                }
                else
                {
                    result.msg = "身份验证失败";
                }
            }
            catch (Exception ex)
            {
                result.msg = "发生错误" + ex.Message;
            }

            if (result.code == HttpResponseCode.Fail)
            {
                UserSession userSession = new UserSession();
                userSession.UserId = 0;
                // Failures are logged under an OCR-specific label, so they are told apart from
                // device pushes.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress + "，OCR推送更改图片失败", _expressModel.ExpressNO, false, result.msg);
            }
            return Json(result);
        }
        /// <summary>
        /// Same flow as AcceptImage, but authenticated with ordinary internal or external sessions,
        /// with re-encoded tokens, instead of an interface session.
        /// </summary>
        [HttpPost]
        public IHttpActionResult InterfaceAcceptImage(ExpressModel _expressModel)
        {
            logger.Info("进入接口便开始记录,每次会打一次记录：快递单号" + _expressModel.ExpressNO);
            _expressModel.ExpressImage = _expressModel.ExpressImage.Replace("data:image/png;base64,", "").Replace("data:image/jgp;base64,", "").Replace("data:image/jpg;base64,", "").Replace("data:image/jpeg;base64,", "");
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();

            try
            {
                if (CommonFunctionHelper.ValidSession(_expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User)
                    || CommonFunctionHelper.ExternalValidSession(_expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User)
                    )

                {
                    if (string.IsNullOrWhiteSpace(_expressModel.ExpressNO) || string.IsNullOrWhiteSpace(_expressModel.ExpressImage))
                    {
                        result.msg = "缺少快递单号，或者图片地址";
                    }
                    else
                    {
                        // The DAL response replaces the preset result, and the ENT step below
                        // follows on the matching host.
                        result = ExpressDALHelper.AcceptImage(_expressModel);
                        //大厂版，录入接口判断客户埋单、非代收，直接出库
                        if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("yh-wl"))
                        {
                            ExpressDALHelper.AcceptImageENT(_expressModel);
                        }
                    }
                }
                else
                {
                    result.msg = "身份验证失败";
                }
            }
            catch (Exception ex)
            {
                result.msg = "发生错误" + ex.Message;
            }

            if (result.code == HttpResponseCode.Fail)
            {
                UserSession userSession = new UserSession();
                userSession.UserId = 0;
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress + "，一体机推送更改图片失败", _expressModel.ExpressNO, false, result.msg);
            }
            return Json(result);
        }
        /// <summary>
        /// 快递关联客户
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpresssRelateCustomer(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Linking is delegated with the bare session, and the catch logs under the
                // ModifyWayBill error type.
                bool res = ExpressDALHelper.ExpresssRelateCustomer(User, expressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递关联客户成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递关联客户失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 查询快递拆分次数
        /// </summary>
        /// <param name="waybillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpresssSplitTimes(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Convert.ToInt64 turns a null Id into 0. The split count is returned as data,
                // whatever value the DAL gives.
                long temptotoal = ExpressDALHelper.QueryExpresssSplitTimes(Convert.ToInt64(expressModel.Id));
                result.code = HttpResponseCode.Success;
                result.data = temptotoal;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询快递拆分次数：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// 快递包裹拆分
        /// </summary>
        /// <param name="waybillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpressSplitting(ExpressSplitModel expressSplitModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressSplitModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Splitting gets the session directly, with no tenant name set.
                bool res = ExpressDALHelper.ExpressSplitting(expressSplitModel, User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递包裹拆分成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递包裹拆分失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量转团
        /// </summary>
        /// <param name="waybillModel">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchTurnGroup(ExpressIdModel expressIdModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressIdModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Group conversion is delegated with the id list model and the bare session.
                bool res = ExpressDALHelper.BatchTurnGroup(User, expressIdModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递批量转团成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递批量转团失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// 根据单号查询快递状态(新接口)
        /// </summary>
        /// <param name="expressModel">快递单号</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressByExpressNO(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                // Tokens are re-encoded before both checks, because this action is also called
                // with unencoded plus signs.
                if (!CommonFunctionHelper.ValidSession(expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token.Replace("+", "%2B").Replace(" ", "%2B"), out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                
                
                ExpressModel model = null;
                try
                {
                    // The local lookup comes first, and only an exception triggers the external
                    // tracker below. A lookup that returns null without throwing goes back as data
                    // with Success.
                    model = ExpressDALHelper.QueryExpressByExpressNO(expressModel.ExpressNO);
                }
                catch (Exception e)
                {
                    // Fallback: the tracking client is queried synchronously with the session.
                    // GetAwaiter().GetResult() surfaces its exception without wrapping.
                    TrackingAddressApiClient tracker = new MIROVIA.Services.LY.DAL.TrackingAddressApiClient();
                    model = tracker.QueryAsync(expressModel.ExpressNO, User).GetAwaiter().GetResult();
                    if (model == null)
                    {
                       // If the tracker also finds nothing, the original local exception is
                       // rethrown, and the outer catch reports it.
                       throw;
                    }
                }

                result.data = model;
                result.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                // This action writes no error log; only the message is returned.
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
            }
            return Json(result);
        }

        /// <summary>
        /// 快递入库时添加快递体积.
        /// </summary>
        /// <param name="expressVModel">体积</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult AddExpressVolume(ExpressVModel expressVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(expressVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Volume entry gets the tenant-stamped session, and a false return leaves Fail
                // with an empty message.
                bool res = ExpressDALHelper.AddExpressVolume(expressVModel, User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递添加体积成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递添加体积失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 单独开发接口
        /// </summary>
        /// <param name="expressVModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddExpressVolumeOnePage(ExpressVModel expressVModel)
        {
            // Shares the whole flow of AddExpressVolume.
            return AddExpressVolume(expressVModel);
        }

        /// <summary>
        /// 工位体积录入
        /// </summary>
        /// <param name="expressVModel"></param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult AddModifyExpressVolume(ExpressVModel expressVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(expressVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Add-or-modify is decided inside the DAL; this action only authenticates and
                // stamps the tenant name.
                bool res = ExpressDALHelper.AddModifyExpressVolume(expressVModel, User);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "操作成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递添加/修改体积失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 快递入库时删除快递体积.
        /// </summary>
        /// <param name="expressVModel">体积</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult DeleteExpressVolume(ExpressVModel expressVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(expressVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The tenant name is set before the delete; note that the DAL takes the session
                // first here.
                bool res = ExpressDALHelper.DeleteExpressVolume(User, expressVModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递删除体积成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递删除体积失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 到货快递包裹体积录入.
        /// </summary>
        /// <param name="parcelVModel">包裹</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult AddParcelVolume(ParcelVModel parcelVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(parcelVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Parcel volume entry gets the bare session, with no tenant name set.
                bool res = ExpressDALHelper.AddParcelVolume(User, parcelVModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递添加体积成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递添加体积失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 删除到货快递包裹体积.
        /// </summary>
        /// <param name="parcelVModel">包裹</param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult DeleteParcelVolume(ParcelVModel parcelVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(parcelVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Deletes parcel volume with the bare session, with no tenant name set.
                bool res = ExpressDALHelper.DeleteParcelVolume(User, parcelVModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "快递删除体积成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("快递删除体积失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 修改到货快递包裹体积
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult ModifyParcelVolume(ParcelVModel parcelVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(parcelVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Modifies parcel volume with the bare session, with no tenant name set.
                bool res = ExpressDALHelper.ModifyParcelVolume(User, parcelVModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "包裹修改体积信息成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("包裹修改体积信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 根据大小单号查询包裹
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult QueryParcelByParcelNO(ParcelVModel parcelVModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(parcelVModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // StaffId always comes from the session, overriding the request.
                parcelVModel.StaffId = User.UserId;
                List<ParcelVModel> list = ExpressDALHelper.QueryParcelByParcelNO(User, parcelVModel);
                // In-memory paging as in QueryExpress: count is the full length, taken before the
                // slice.
                if (parcelVModel.page > 0 && parcelVModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((parcelVModel.page - 1) * parcelVModel.limit).Take(parcelVModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 小程序、微信公众号首页优惠券、待领取等角标接口
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryExpressCount(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Counts are fetched with the model and the session. Failures here are not written
                // to the error log.
                List<HomePageModel> list = ExpressDALHelper.QueryExpressCount(expressModel, User);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询小程序优惠券角标信息失败：{0}！", ex.Message);
            }
            return Json(result);
        }



        /// <summary>
        /// Returns in msg the result of encrypting a fixed literal under LoginContextEncryKey.Key.
        /// Nothing from the request is read, and no session is checked.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetToken()
        {
            HttpResponseModel result = new HttpResponseModel();
            InterfaceUserSession User = new InterfaceUserSession();
            User.APIName = "AcceptData";
            User.UserId = 13;
            result.msg = EncryDecryHelper.DESEncrypt("<TOKEN_SECRET>", LoginContextEncryKey.Key);
            result.code = HttpResponseCode.Success;
            return Json(result);
        }
        /// <summary>
        /// 获取域名
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult queryDomain()
        {
            // Returns the company server held by CommonCache as it is, without initialising it
            // from this request.
            CompanyServerModel serverModel = MIROVIA.Services.LY.DAL.CommonCache.GetSessionCompanyServer();
            return Json(serverModel);
        }
        [HttpPost]
        public IHttpActionResult refreshDomain()
        {
            // Initialises the cached company from this request's URI before reading it back.
            MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
            CompanyServerModel serverModel = MIROVIA.Services.LY.DAL.CommonCache.GetSessionCompanyServer();
            return Json(serverModel);
        }
        /// <summary>
        /// 预报快递模板数据校验
        /// </summary>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult CheckForecastExpressData(ImportDataModel importDataModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {

                // Messages in this action and in InportExpressData are in English, unlike the rest
                // of the controller.
                if (!CommonFunctionHelper.ValidSession(importDataModel.Token, out User)&& !CommonFunctionHelper.ExternalValidSession(importDataModel.Token, out User))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<BatchForecastExpressModel> res = null;
                // The checked rows come back as data with Success whenever the DAL returns, even
                // if individual rows carry problems.
                res = ExpressDALHelper.CheckForecastExpressData(User, importDataModel);

                result.code = HttpResponseCode.Success;
                result.data = res;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Import failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ImportDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 批量预报快递
        /// </summary>
        /// <param name="expressModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchForecastExpress(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User) && !CommonFunctionHelper.ExternalValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The forecast list the DAL returns is sent back as data with Success whenever the
                // call does not throw.
                List<ExpressModel> res = ExpressDALHelper.BatchForecastExpress(User, batchExpressModel);

                result.code = HttpResponseCode.Success;
                result.data = res;

            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ExpressForcast, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 批量快递关联客户
        /// </summary>
        /// <param name="expressModel">快递信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExpresssBatchRelateCustomer(BatchExpressModel batchExpressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchExpressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Batch linking gets the bare session, and a false result leaves Fail with an
                // empty message.
                bool res = ExpressDALHelper.ExpresssBatchRelateCustomer(User, batchExpressModel);
                if (res)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "批量快递关联客户成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("批量快递关联客户失败：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 查询拆分运单详情
        /// </summary>
        /// <param name="waybill">运单信息</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SplitExpressDetail(ExpressModel expressModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            WayBillModel res = new WayBillModel();
            try
            {
                if (!CommonFunctionHelper.ValidSession(expressModel.Token, out User))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The success message names the express number from the request.
                bool success = ExpressDALHelper.SplitExpressDetail(expressModel, User);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = string.Format("订单{0}拆分成功！", expressModel.ExpressNO);
                }

            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 快递模板批量导入
        /// </summary>
        /// <returns></returns> 
        [HttpPost]
        public IHttpActionResult InportExpressData(ImportDataModel importDataModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession User = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(importDataModel.Token, out User)&& !CommonFunctionHelper.ExternalValidSession(importDataModel.Token, out User))
                {
                    result.msg = string.Format("Identification error, please login again!");
                    return Json(result);
                }
                MIROVIA.Services.LY.DAL.CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                User.LoginCompany = MIROVIA.Services.LY.DAL.CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<BatchForecastExpressModel> res = null;
                // Success is reported whenever the import call returns without throwing, and data
                // stays null.
                bool okimport = ExpressDALHelper.InportExpressData(User, importDataModel);

                result.code = HttpResponseCode.Success;
                result.data = res;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("Import failed with error message：{0}！", ex.Message);
                CommonController.WriteErroLog(User, ErrorLogType.ImportDeliveryNotice, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 日志用JSON（去掉Token）
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private static string ToLogJson(object model)
        {
            // A null model is logged as the word null instead of throwing.
            if (model == null) return "null";
            // FromObject expects a model that serialises to a JSON object. Only the property named
            // exactly "Token" is removed, so a property with different casing would stay.
            JObject json = JObject.FromObject(model);
            json.Remove("Token");
            // Written compactly on one line, so each log entry stays on a single line.
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Shape of the OCR service's JSON reply: code 0 means success, msg carries the failure
        /// text, and data holds the recognised text items.
        /// </summary>
        private class OcrServiceResponse
        {
            public int code { get; set; }
            public string msg { get; set; }
            public List<OcrTextModel> data { get; set; }
        }
    }
}
