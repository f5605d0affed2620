/*
 * Gathers unrelated POST endpoints: importing zone rows from an uploaded Excel file into
 * T_BD_ZONEINFO, rendering a QR code as a base64 image, saving a recommendation with its attached
 * file URLs, maintaining per-staff column display settings through OtherHelp, and registering a
 * test-environment server URL in CommonCache. Every action defaults its response to Fail, and most
 * validate a session token before doing any work. The QR code and recommendation actions read and
 * URL-decode the raw request body themselves and accept either an internal or an external session.
 * SQL text is assembled by concatenation, with EscapeSql doubling single quotes in text values.
 */
using log4net;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Timers;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public class OtherController : ApiController
    {
        /// <summary>
        /// This log4net logger records the exceptions caught by the staff column actions and the
        /// test server action. The import action logs through CommonController instead.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// Converts the value with Convert.ToString and doubles each single quote so it can sit
        /// inside a quoted SQL literal or a DataTable.Select filter. For example, O'Neil becomes
        /// O''Neil, and null becomes an empty string.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// 导入分区
        /// </summary>
        /// <param name="importWayBill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult FenQuExport(ImportWayBillModel importWayBill)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, ref us))
                {
                    httpResponseModel.msg = string.Format("身份识别错误");
                    return Json(httpResponseModel);
                }
                importWayBill.CreaterId = us.UserId;    //操作人Id
                us.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool IsError = false;
                string remark = "";
                //需要读取的文件路径
                string filePath = string.Format("{0}{1}", ConfigHelper.GetConfigValue(ConfigKey.ImportFilePath), importWayBill.FilePath);
                // The combined path must pass InImportFolder and also exist on disk. Otherwise the
                // thrown not-found message is reported through the catch below.
                if (!MIROVIA.Services.LY.DAL.JYWMS.fileoperate.InImportFolder(filePath) || !File.Exists(filePath))
                {
                    throw new Exception("找不到上传文件!");
                }
                else
                {
                    DataTable dt = new DataTable();
                    // ReadExcelFile fills dt by ref. The sheet must provide columns named exactly
                    // as they are read below: zone name, destination, city, start postcode and end
                    // postcode.
                    ExcelHeper.ReadExcelFile(filePath, ref dt);
                    // The two SELECTs run as one batch that returns two result sets: table 0 holds
                    // zones and table 1 holds destinations.
                    string sql = "select * from T_BD_SUPPORTINFO where FSUPPORTINFOTYPEID=60;";//分区
                    sql += "select * from T_BD_SUPPORTINFO where FSUPPORTINFOTYPEID=3;";//目的地
                    DataTable dtzone = SqlHelper.Query(sql).Tables[0];
                    DataTable dtdestination = SqlHelper.Query(sql).Tables[1];
                    string sqlstr = "";
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Zone and destination names must match FNAME exactly. A name with no
                        // match makes [0] throw IndexOutOfRangeException, which aborts the whole
                        // import before any insert is sent.
                        var zoneid = dtzone.Select(" FNAME='" + EscapeSql(dr["分区名"]) + "'")[0]["FID"];
                        var destinationid = dtdestination.Select(" FNAME='" + EscapeSql(dr["目的地"]) + "'")[0]["FID"];
                        // The looked-up FIDs go in unquoted, while city and postcodes are quoted
                        // and escaped. Each Excel row adds one INSERT to a single growing batch.
                        sqlstr += " INSERT INTO T_BD_ZONEINFO(FZONEID ,FPORTID,FCITY,FSTARTPOSTCODE,FENDPOSTCODE)" +
                            "VALUES (" + zoneid + "," + destinationid + ",'" + EscapeSql(dr["城市"]) + "','" + EscapeSql(dr["开始邮编"]) + "','" + EscapeSql(dr["截至邮编"]) + "');";
                    }
                    // The whole batch is sent in one ExecuteSQL call, and only after every row has
                    // resolved both of its ids.
                    SqlHelper.ExecuteSQL(sqlstr);
                    if (!IsError)
                    {
                        httpResponseModel.code = HttpResponseCode.Success;
                        httpResponseModel.msg = "导入成功";
                    }
                    else
                    {
                        httpResponseModel.msg = "导入信息:<br />" + remark;
                    }
                }

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format(string.Format("导入收入失败:{0}", ex.Message));
                // The full exception text is logged under the FenQuExport type through
                // CommonController.
                CommonController.WriteErroLog(us, "FenQuExport", "",false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 根据指定的内容生成二维码
        /// </summary>
        [HttpPost]
        public IHttpActionResult GenerateQRCode()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            // The raw body is read synchronously with .Result instead of through model binding. It
            // is URL-decoded before being converted to Conditions.
            string body = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            UserSession us = new UserSession();
            Conditions ConditionsModel = Transformation.ToObject<Conditions>(body);

            //token中包含+号传到后台会变成空格 这里做转换
            ConditionsModel.Token = ConditionsModel.Token.Replace("+", "%2B").Replace(" ", "%2B");
            // The token is accepted if either check passes. The internal check runs first, and the
            // external one runs only when the internal one fails.
            if (!CommonFunctionHelper.ValidSession(ConditionsModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(ConditionsModel.Token, ref us))
            {
                httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponseModel);
            }
            // The submitted array becomes a DataTable, and only row 0 is used. Its url column is
            // the QR content, and an optional Size column overrides the default size of 50.
            DataTable dt = Transformation.ToTable(Transformation.ToJson1(ConditionsModel.tjdsz提交的数组));
            int size = 50;
            int margin = 5;
            if (dt.Columns.Contains("Size"))
            {
                size = Transformation.ToInt(dt.Rows[0]["Size"]);
            }

            // The margin stays at 5. The returned Bitmap is converted to a base64 string and
            // placed in data.
            Bitmap img = QRCodeHelper.CreateQRCode(dt.Rows[0]["url"].ToString(), size, margin);

            httpResponseModel.data = Flow.ImgToBase64String(img);

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 推荐合作单位
        /// </summary>
        /// <returns></returns>
        public IHttpActionResult PostRecommendation()
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            string body = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            UserSession us = new UserSession();
            Conditions ConditionsModel = Transformation.ToObject<Conditions>(body);

            //token中包含+号传到后台会变成空格 这里做转换
            ConditionsModel.Token = ConditionsModel.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(ConditionsModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(ConditionsModel.Token, ref us))
            {
                httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponseModel);
            }
            else {
                string SQL = "";
                // Rows from the first submitted array are written to T_BD_Recommendation, using
                // the SQL text returned by TurnBatchInserOrUpdateSql.
                DataTable DTmain = Transformation.ToTable(Transformation.ToJson1(ConditionsModel.tjdsz提交的数组));
                DTmain.TableName = "T_BD_Recommendation";
                SQL = SqlHelper.TurnBatchInserOrUpdateSql(DTmain, ref SQL);
                // SCOPE_IDENTITY runs in the same batch, so it returns the identity from this
                // insert. With several rows, that is the last one inserted. It is read from the
                // first cell of the first result set.
                SQL += "SELECT SCOPE_IDENTITY();";

                string id = SqlHelper.Query(SQL).Tables[0].Rows[0][0].ToString();

                DataTable DTfile = Transformation.ToTable(Transformation.ToJson1(ConditionsModel.tjdsz1提交的数组1));
                SQL = "";
                // Each file URL from the second array becomes one T_BD_FILE row linked to that id,
                // with fixed table and type tags.
                for (int i = 0; i < DTfile.Rows.Count; i++)
                {
                    SQL += "INSERT INTO T_BD_FILE(TABLEDATAID,FORTABLE,TYPE ,FILEURL) VALUES(" + "'" + id + "','T_BD_Recommendation'" + ",'Recommendation','" + EscapeSql(DTfile.Rows[i]["fileUrl"]) + "');";
                }
                int rst = SqlHelper.ExecuteSQL(SQL);
                httpResponseModel.code = HttpResponseCode.Success;
                return Json(httpResponseModel);
            }
        }

        /// <summary>
        /// 添加对一个员工某一个列表的自定义列显示
        /// </summary>
        /// <param name="StaffColumnIndexModel">员工列显示列表的映射的数据结构</param>
        /// <returns></returns>
        public IHttpActionResult AddStaffColumnIndex(StaffColumnIndex StaffColumnIndexModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            // A null token or an empty TableNumber is rejected before any session check runs.
            if (StaffColumnIndexModel.Token == null || string.IsNullOrEmpty(StaffColumnIndexModel.TableNumber))
            {
                httpResponseModel.msg = "缺少token";
            }
            else
            {
                try
                {
                    UserSession us = new UserSession();
                    if (!CommonFunctionHelper.ValidSession(StaffColumnIndexModel.Token, ref us))
                    {
                        httpResponseModel.msg = "token验证失败";
                        return Json(httpResponseModel);
                    }
                    // StaffId always comes from the session, overriding any client value, so the
                    // settings are keyed to the logged-in user.
                    StaffColumnIndexModel.StaffId = us.UserId;

                    // This is an upsert: an empty query result means no saved setting exists for
                    // this staff and TableNumber, so one is added. Any other result leads to an
                    // update.
                    if (OtherHelp.QueryStaffColumnIndex(StaffColumnIndexModel) == "")
                    {
                        OtherHelp.AddStaffColumnIndex(StaffColumnIndexModel);
                    }
                    else
                    {
                        OtherHelp.UpdateStaffColumnIndex(StaffColumnIndexModel);

                    }
                    httpResponseModel.code = HttpResponseCode.Success;
                }
                catch (Exception e)
                {
                    // The client gets a generic message, and the exception detail goes only to the
                    // log.
                    httpResponseModel.msg = "出现错误请联系管理员";
                    logger.Error("Catch an error", e);
                }
            }
           
            return Json(httpResponseModel);
        }



        /// <summary>
        /// 根据对应的TableNumber和员工Id删除对应的列
        /// </summary>
        /// <param name="StaffColumnIndexModel">员工列显示列表的映射的数据结构</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteStaffColumnIndex(StaffColumnIndex StaffColumnIndexModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            if (!CommonFunctionHelper.ValidSession(StaffColumnIndexModel.Token, ref us))
            {
                httpResponseModel.msg = "token验证失败";
            }
            else {
                // As in the other column-setting actions, StaffId is taken from the session before
                // OtherHelp is called.
                StaffColumnIndexModel.StaffId = us.UserId;
                try
                {
                    // Whatever OtherHelp returns is passed straight through as data.
                    httpResponseModel.data = OtherHelp.DeleteStaffColumnIndex(StaffColumnIndexModel);
                    httpResponseModel.code = HttpResponseCode.Success;
                }
                catch (Exception e)
                {
                    httpResponseModel.msg = "出现错误请联系管理员";
                    logger.Error("Catch an error", e);
                }
            }
           
            return Json(httpResponseModel);
        }


        /// <summary>
        /// 根据对应的TableNumber和员工Id进行数据列更新
        /// </summary>
        /// <param name="StaffColumnIndexModel">员工列显示列表的映射的数据结构</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpdateStaffColumnIndex(StaffColumnIndex StaffColumnIndexModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            if (!CommonFunctionHelper.ValidSession(StaffColumnIndexModel.Token, ref us))
            {
                httpResponseModel.msg = "token验证失败";
            }
            else {
                StaffColumnIndexModel.StaffId = us.UserId;
                try
                {
                    // The update targets the session user's own row for the given TableNumber, and
                    // its result becomes data.
                    httpResponseModel.data = OtherHelp.UpdateStaffColumnIndex(StaffColumnIndexModel);
                    httpResponseModel.code = HttpResponseCode.Success;

                }
                catch (Exception e)
                {
                    httpResponseModel.msg = "出现错误请联系管理员";
                    logger.Error("Catch an error", e);
                }
            }
            return Json(httpResponseModel);
        }


        /// <summary>
        /// 根据对应的TableNumber和员工Id查询
        /// </summary>
        /// <param name="StaffColumnIndexModel">员工列显示列表的映射的数据结构</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryStaffColumnIndex(StaffColumnIndex StaffColumnIndexModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            if (!CommonFunctionHelper.ValidSession(StaffColumnIndexModel.Token, ref us))
            {
                httpResponseModel.msg = "token验证失败";
            }
            else {
                StaffColumnIndexModel.StaffId = us.UserId;
                try
                {
                    // The stored setting for this staff and TableNumber becomes data. Add uses
                    // this same query to choose between insert and update.
                    httpResponseModel.data = OtherHelp.QueryStaffColumnIndex(StaffColumnIndexModel);
                    httpResponseModel.code = HttpResponseCode.Success;

                }
                catch (Exception e)
                {
                    httpResponseModel.msg = "出现错误请联系管理员";
                    logger.Error("Catch an error", e);
                }
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 申报公司测试环境的服务器Url
        /// </summary>
        /// <param name="companyAndUrl">公司与服务器Url</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeclareTestEnvCompanyServer(CompanyServerModel companyAndUrl)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            try
            {
                // There is no token check here. The model goes straight to CommonCache, its return
                // value becomes data, and any exception message is returned in msg.
                httpResponseModel.data = CommonCache.DeclareTestEnvCompanyServer(companyAndUrl);
                httpResponseModel.code = HttpResponseCode.Success;

            }
            catch (Exception e)
            {
                logger.Error("Catch an error", e);
                httpResponseModel.msg = e.Message;
            }

            return Json(httpResponseModel);
        }
    }
}
