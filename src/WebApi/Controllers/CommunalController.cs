/*
 * Web API actions on the container controller that read a URL-decoded JSON body or a bound model,
 * check the token, and then run SQL built from the submitted rows or call ContainerDALHelper. The
 * fee actions create a payment requisition with a generated serial number and link fees to it, or
 * delete fees. The routing actions save a route line and move waybills onto it, export it as an
 * Excel road map, or roll it back. The container actions add, modify, re-remark and delete
 * containers and export customs lists. ToSqlIdList reduces comma lists to numeric IDs before they
 * go into IN clauses, and every action answers with an HttpResponseModel that starts as Fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.DAL;
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http;
using System.IO.Compression;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Model.Container;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// Builds one requisition from the first row of the first array, then links every fee
        /// listed in the second array to it; there is no try/catch here, so exceptions propagate
        /// out of the action.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GeneratePaymentRequisition()
        {

            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            // The body is read synchronously through .Result, URL-decoded as a whole, and only
            // then deserialized into Conditions.
            string reContent = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
            DAL.ToolClass.Conditions conditions = Transformation.ToObject<DAL.ToolClass.Conditions>(reContent);
            // Replacing both '+' and space with "%2B" means a token containing '+' reaches the
            // session check in percent-encoded form, whether URL-decoding turned that '+' into a
            // space or left it alone.
            conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");
            // The external session check runs only when the internal one fails; either success is
            // enough.
            if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
            {
                result.msg = string.Format("身份识别错误，请重新登录！");
                return Json(result);
            }

            // The first array is the requisition header, and only its row 0 is read. TableName
            // must be set because TurnBatchInserOrUpdateSql and the serial-number query both use
            // it.
            System.Data.DataTable dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));
            dt.TableName = "T_BD_PAYMENTREQUEST";

            // The second array holds the fee rows; each row needs a FEEID column.
            System.Data.DataTable dt1 = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz0提交的数组0));

            // Seeding with "0" keeps the IN list non-empty even when no fee rows are sent. For
            // example, fees 12 and 15 give "0,12,15".
            string FEEID = "0";
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                FEEID += ","+dt1.Rows[i]["FEEID"].ToString();
              
            }



            // A null or zero FID marks a new requisition; the branch at the insert step depends on
            // it.
            int? fid = Transformation.ToInt(dt.Rows[0]["FID"]);
            string fmode = dt.Rows[0]["FMODE"].ToString();


            string sql = "";
            // Only the first fee's allocation is checked. The left join still returns a row for a
            // fee that has no distribution record, just with a null proportion.
            sql = string.Format(@"select b.FPROPORTION from T_SAL_CONTAINER_FEE a left join T_BD_DISTRIBUTION b on a.FID = b.FCONTAINERFEEID where a.FID = {0}", ToSqlIdList(dt1.Rows[0]["FEEID"].ToString()));
            DataTable prop = SqlHelper.Query(sql).Tables[0];
            // A database null comes back as DBNull, whose ToString is "", so the empty-string test
            // also rejects fees whose proportion is null.
            if (prop.Rows.Count == 0 || prop.Rows[0]["FPROPORTION"] == null || prop.Rows[0]["FPROPORTION"].ToString() == "")
            {
                result.msg = "费用未分摊，请先分摊费用。";
                result.code = HttpResponseCode.Fail;

                return Json(result);
            }


            // Skips the first three characters of every FNUMBER, casts the rest to int, takes the
            // maximum and left-pads it to five digits. For example, a highest stored tail of 00042
            // gives "00042". An empty table makes MAX null, so nums below comes back as "".
            sql = "SELECT RIGHT('0000' + CAST(MAX(CAST(SUBSTRING(FNUMBER, 4, length(FNUMBER) - 3) AS INT)) AS VARCHAR), 5) AS SerialNumber from " + dt.TableName;
            string nums = SqlHelper.Query(sql).Tables[0].Rows[0][0].ToString();

            string paraB = "";
            string poreF = fmode + "D";

            int num = 1;

            // For example, nums "00042" gives num 43, and with FMODE "AB" that makes "ABD00043".
            // With no existing numbers the result is "ABD00001". D5 only sets a minimum width, so
            // 100000 would print six digits.
            if (string.IsNullOrEmpty(nums))
            {

                paraB = string.Format("{0}{1:D5}", poreF, num);

            }
            else
            {
                num = int.Parse(nums);
                num = num + 1;
                paraB = string.Format("{0}{1:D5}", poreF, num);
            }

            // The number is written into the row before the SQL is generated, so the insert or
            // update carries it. It is regenerated on every call, even when FID names an existing
            // requisition.
            dt.Rows[0]["FNUMBER"] = paraB;

            String keys = "";


            // The keys output is not used by this action.
            sql = SqlHelper.TurnBatchInserOrUpdateSql(dt, out keys);

            // For a new requisition, the upsert and SCOPE_IDENTITY run in one batch, so the
            // identity belongs to this insert. The SQL is then cleared so the link update below
            // does not run the insert again. For an existing FID, the upsert stays in sql and runs
            // together with the link update.
            if (fid == null || fid == 0)
            {
                sql += "SELECT SCOPE_IDENTITY();";

                fid = Transformation.ToInt(SqlHelper.Query(sql).Tables[0].Rows[0][0]);
                sql = "";
            }
            // Sets FPAYMENTREQUESTID on every fee in the seeded FEEID list.
            sql += " update T_SAL_CONTAINER_FEE set FPAYMENTREQUESTID='"+ fid + "' where fid in("+ ToSqlIdList(FEEID) + ")";



            // Success is reported only when ExecuteSQL returns a positive count; otherwise the
            // code stays Fail with no message.
            int count = SqlHelper.ExecuteSQL(sql);
            if (count > 0)
            {
                result.msg = "操作成功";
                result.code = HttpResponseCode.Success;
            }
            return Json(result);
        }


        [HttpPost]
        public IHttpActionResult DeleteFee()
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            string reContent = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
            DAL.ToolClass.Conditions conditions = Transformation.ToObject<DAL.ToolClass.Conditions>(reContent);
            conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");
            if (!CommonFunctionHelper.ValidSession(conditions.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out userSession))
            {
                result.msg = string.Format("身份识别错误，请重新登录！");
                return Json(result);
            }

            // Only the first submitted row is considered.
            System.Data.DataTable dts = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));

            System.Data.DataRow dtrs = dts.Rows[0];
            String sql = "";

            // A positive ContainerId takes priority and removes every fee of that container; Id is
            // used only when ContainerId is missing or not positive.
            if (dts.Columns.Contains("ContainerId") && Transformation.ToInt(dtrs["ContainerId"]) > 0)
            {
                sql += "delete from T_SAL_CONTAINER_FEE  where FCONTAINERID="+ Transformation.ToInt(dtrs["ContainerId"]);
            }
            else if (dts.Columns.Contains("Id") && Transformation.ToInt(dtrs["Id"]) > 0)
            {
                // If neither column yields a positive value, sql stays empty when it reaches
                // ExecuteSQL.
                sql += "delete from T_SAL_CONTAINER_FEE  where FId="+ Transformation.ToInt(dtrs["Id"])+";";
            }


            // The returned count is ignored; the action reports success whatever was deleted.
            int count = SqlHelper.ExecuteSQL(sql);

            result.msg = "操作成功";
            result.code = HttpResponseCode.Success;

            return Json(result);

        }


       

        /// <summary>
        /// 路单导出Excel
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportPlanningList()
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            // Any exception below, including a failed driver lookup or Excel export, ends in the
            // catch, which logs it and returns Fail.
            try
            {
                string reContent = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
                DAL.ToolClass.Conditions conditions = Transformation.ToObject<DAL.ToolClass.Conditions>(reContent);
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out session) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out session))
                {
                    result.msg = string.Format("Identity recognition error, please log in again!"); ;
                    return Json(result);
                }

                System.Data.DataTable dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));

                // The two ID values are reduced to numeric comma lists. FNUMBER is kept raw and
                // only has its quotes doubled where it is used.
                string CABINETWAYBILLFID = dt.Columns.Contains("CABINETWAYBILLFID") ? ToSqlIdList(dt.Rows[0]["CABINETWAYBILLFID"].ToString()) : "";
                string FID = dt.Columns.Contains("FID") ? ToSqlIdList(dt.Rows[0]["FID"].ToString()) : "";
                string FNUMBER = dt.Columns.Contains("FNUMBER") ? dt.Rows[0]["FNUMBER"].ToString() : "";

                string sql = "";
                string sql_where = "";

                // A value of "0" is treated the same as no filter.
                if (!string.IsNullOrWhiteSpace(CABINETWAYBILLFID) && CABINETWAYBILLFID != "0")
                {
                    sql_where += " and a.fid in(" + CABINETWAYBILLFID + ")";
                }
                if (!string.IsNullOrWhiteSpace(FID) && FID != "0")
                {
                    sql_where += " and b.fid in(" + FID + ")";
                }

                // The first result set holds waybills in the four listed statuses, with route,
                // line and driver codes. For FDONOTYPE 'ENT', the quantity, volume, weight and
                // address columns come from T_SAL_WAYBILL, matched by FDONO against the text form
                // of its FID.
                sql += @" select a.*,b.FNUMBER XLLS,b.FAREA  ,c.FNUMBER XL,d.FNUMBER SJBM,d.FNAME SJMC,d.FCODE SJDH
,case when a.FDONOTYPE='ENT' then e.FQTY else a.FCTN end CTN
,case when a.FDONOTYPE='ENT' then e.FVolume else a.FCBM end CBM
,case when a.FDONOTYPE='ENT' then e.FWeight else a.FWEIGHTA end WEIGHTA
,case when a.FDONOTYPE='ENT' then e.FAddress else a.FADDRESS end ADDRESS
,case when a.FDONOTYPE='ENT' then e.FSTATE else a.FSTATE end STATE
,case when a.FDONOTYPE='ENT' then e.FPOSTCODE else a.FPOSTCODE end POSTCODE
  ,case when a.FDONOTYPE='ENT' then e.FTel else a.FPHONE end PHONE
from T_SAL_CABINETWAYBILL a left join T_SAL_CABINETLINE b on a.FCABINETLINEID=b.fid left join T_BD_SUPPORTINFO c on b.FLINEID=c.FID 
left join T_BD_SUPPORTINFO d on b.FDRIVERID=d.FID left join T_SAL_WAYBILL e  on a.FDONO=cast(e.FID as varchar) where   a.FSTATUS in('已进仓','已安排线路','已出仓','已签收') " + sql_where + @" order by a.FSTATUS;";

                // The second result set holds other route lines with the same FNUMBER, excluding
                // the current FID. For a new line FID is "", so no line is excluded.
                sql += " select * from T_SAL_CABINETLINE where FNUMBER='" + FNUMBER.Replace("'", "''") + "' and cast(fid as varchar)<>'" + FID + "'";


                DataSet ds = SqlHelper.Query(sql);
                DataTable dt1 = ds.Tables[0];
                DataTable dtexit = ds.Tables[1];

     

                // Saving needs at least one eligible waybill and a route name that no other line
                // already uses.
                if (conditions.type == "Save" || conditions.type == "SaveAndPrint")
                {
                    if (dt1.Rows.Count == 0)
                    {
                        result.msg = string.Format("Only data from 'InStock' can be arranged for routing");
                        return Json(result);
                    }

                    if (dtexit.Rows.Count > 0) 
                    {
                        result.msg = string.Format("The route name has already been used!");
                        return Json(result);
                    }

                    String keys = "";

                    dt.TableName = "T_SAL_CABINETLINE";
                    // Upserts the submitted row into T_SAL_CABINETLINE. SCOPE_IDENTITY runs in the
                    // same batch, and its value overwrites keys to become the line ID.
                    sql = SqlHelper.TurnBatchInserOrUpdateSql(dt, out keys);

                    keys = SqlHelper.Query(sql + "SELECT SCOPE_IDENTITY();").Tables[0].Rows[0][0].ToString();

                    // Only waybills in the submitted list that are still in '已进仓' are moved to
                    // '已安排线路' and pointed at the line; the others are left as they are.
                    sql = "update T_SAL_CABINETWAYBILL set FSTATUS='已安排线路',FMODIFYDATE=getdate(),FCABINETLINEID='" + keys + "' where fid in(" + CABINETWAYBILLFID + ") and FSTATUS='已进仓';";

                    int count = SqlHelper.ExecuteSQL(sql);
                }

                if (conditions.type == "SaveAndPrint" || conditions.type == "Print")
                {
                    if (dt1==null)
                    {
                        result.msg = string.Format("No printable data found!");
                        return Json(result);
                    }
                    // dt1 was read before any save, so for a line submitted without FID its line,
                    // area and driver columns do not reflect the submitted values. They are filled
                    // from the submitted row and the cached driver record. FDRIVERID must parse as
                    // Int64.
                    if (string.IsNullOrWhiteSpace(dt.Rows[0]["FID"].ToString()))
                    {
                        SupportInfoModel _Support = CommonCache.GetSupportInfoById(Convert.ToInt64(dt.Rows[0]["FDRIVERID"].ToString()));

                        for (int i = 0; i <dt1.Rows.Count; i++)
                        {
                            dt1.Rows[i]["SJBM"] = _Support.Number;
                            dt1.Rows[i]["SJMC"] = _Support.Name;
                            dt1.Rows[i]["SJDH"] = _Support.Code;
                            dt1.Rows[i]["XL"] = dt.Rows[0]["FNUMBER"];
                            dt1.Rows[i]["FAREA"] = dt.Rows[0]["FAREA"];
                        }
                    }
                    // The exported file path is returned in msg, and the code becomes Success
                    // further down.
                    string path = ExcelHeper.ExportRoadMapENT(dt1);
                    result.msg = path;
                }

                // Query returns the waybill rows themselves as data and stops here.
                if (conditions.type == "Query")
                {
                    result.code = HttpResponseCode.Success;
                    result.data = dt1;
                    return Json(result);
                }

                // Save, Print, SaveAndPrint and any unrecognised type all end here with Success
                // and the filtered waybill ID list as data.
                result.code = HttpResponseCode.Success;
                result.data = CABINETWAYBILLFID;
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller and the full exception details
                // are written to the error log.
                result.msg = string.Format("ExportError：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "Export roadmap failed", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }


            return Json(result);
        }

        /// <summary>
        ///重置流水
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ResetFlowingWater()
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                string reContent = System.Web.HttpContext.Current.Server.UrlDecode(this.Request.Content.ReadAsStringAsync().Result);
                DAL.ToolClass.Conditions conditions = Transformation.ToObject<DAL.ToolClass.Conditions>(reContent);
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out session) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out session))
                {
                    result.msg = string.Format("Identity recognition error, please log in again!"); ;
                    return Json(result);
                }

                System.Data.DataTable dt = Transformation.ToTable(Transformation.ToJson1(conditions.tjdsz提交的数组));

                // The FID is reduced to numeric IDs; it is compared below as a quoted single
                // value.
                string id = ToSqlIdList(dt.Rows[0]["FID"].ToString());

                // A rollback is refused if any waybill on this line is already in the '已卸柜'
                // status.
                System.Data.DataTable dt1 = SqlHelper.Query("select fid from T_SAL_CABINETWAYBILL where FCABINETLINEID ='" + id + "' and FSTATUS='已卸柜'").Tables[0];

                if (dt1.Rows.Count > 0)
                {
                    result.code = HttpResponseCode.Fail;
                    result.msg = "Unloaded cabinet, rollback failed";
                    return Json(result);
                }

                string sql = "";
                // Waybills on the line go back to '已进仓' and are unlinked, then the line itself is
                // deleted, all in one batch. Success is reported without checking the count.
                sql += " update T_SAL_CABINETWAYBILL set FSTATUS='已进仓',FMODIFYDATE=getdate(),FCABINETLINEID=null where FCABINETLINEID ='" + id + "';";
                sql += "delete from T_SAL_CABINETLINE where FID='" + id + "';";

                int count = SqlHelper.ExecuteSQL(sql);

                result.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("重置失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "重置失败", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }


            return Json(result);
        }


        #region 集装箱
        /// <summary>
        /// 添加集装箱信息
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddContainer(ContainerModel containerModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // Only the internal session check is used here, unlike the body-parsing actions
                // that also try the external one.
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The creator is taken from the session, not from the client model.
                containerModel.CreaterId = userSession.UserId;
                bool isSuccess = ContainerDALHelper.AddContainer(containerModel);
                if (isSuccess)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "新增柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("新增柜子信息失败：{0}！", ex.Message);
                // InsideNO may be null, so an empty string is logged in its place.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddContainer, containerModel.InsideNO ?? "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }


        /// <summary>
        /// 编辑集装箱信息
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyContainer(ContainerModel containerModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The company name is derived from the lowercased request URI and stored on the
                // session before the session is passed to the DAL.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool isSuccess = ContainerDALHelper.ModifyContainer(containerModel, userSession);
                if (isSuccess)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("修改柜子信息失败：{0}！", ex.Message);
                string InsideNO = !String.IsNullOrWhiteSpace(containerModel.InsideNO) ? containerModel.InsideNO : "";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, "修改柜子" + InsideNO, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 更新柜子备注信息
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyContainerRemarks(ContainerModel containerModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                // A null model is rejected with the same message as a bad token.
                if (containerModel == null || !CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    result.msg = "身份识别错误，请重新登录！";
                    return Json(result);
                }

                // The ID must be present and positive before the DAL is called.
                if (!containerModel.Id.HasValue || containerModel.Id.Value <= 0)
                {
                    result.msg = "请选择要修改备注的柜子！";
                    return Json(result);
                }

                bool isSuccess = ContainerDALHelper.ModifyContainerRemarks(containerModel, userSession);
                if (isSuccess)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改柜子备注成功！";
                    // A success is also recorded through WriteErroLog, with the success flag set
                    // to true and the remark text.
                    CommonController.WriteErroLog(userSession, "修改柜子备注", containerModel.Id.Value.ToString(), true, "备注：" + (containerModel.Remarks ?? string.Empty));
                }
                else
                {
                    // A false result from the DAL is reported as the container not being found.
                    result.msg = "未找到要修改的柜子！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("修改柜子备注失败：{0}！", ex.Message);
                string id = containerModel == null || !containerModel.Id.HasValue ? string.Empty : containerModel.Id.Value.ToString();
                CommonController.WriteErroLog(userSession, "修改柜子备注", id, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 删除柜子信息
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteContainer(ContainerModel containerModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The modifier and a local-time modify date string are set from the server side
                // before the DAL delete.
                containerModel.ModifierId = userSession.UserId;
                containerModel.ModifyDate = DateTime.Now.ToString();

                bool isSuccess = ContainerDALHelper.DeleteContainer(containerModel);
                if (isSuccess)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("删除柜子信息失败：{0}！", ex.Message);
                // For a null Id, Nullable ToString yields "", so the log entry has an empty key.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, containerModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 导出报关清单到Excel
        /// </summary>
        /// <param name="containerModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportAccountStatement_FenriRex(List<NewContainerModel> containerModels)
        {
            // Only the first model in the list supplies the token and export criteria; an empty
            // list leaves containerModel null.
            NewContainerModel containerModel = containerModels.FirstOrDefault();
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The current login company is initialised from the request URI before the
                // session's company name is resolved from that same URI.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string filePath = "";

                // Mode "1" is passed here; the _two variant is identical except that it passes
                // "2".
                filePath = ContainerDALHelper.ExportAccountStatement_FenriRex(userSession, containerModel, "1");


                // A blank path leaves the result at Fail with an empty message.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = filePath;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}！", ex.Message);
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(userSession, "", "导预装柜或装柜完成打印的报关清单(示例客户) ExportAccountStatement_FenriRex ", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 导出报关清单到Excel
        /// </summary>
        /// <param name="containerModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportAccountStatement_FenriRex_two(List<NewContainerModel> containerModels)
        {
            // Same flow as ExportAccountStatement_FenriRex above; only the mode string passed to
            // the DAL differs.
            NewContainerModel containerModel = containerModels.FirstOrDefault();
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out userSession))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }


                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());


                string filePath = "";

                // Mode "2" is the only difference from the first export action.
                filePath = ContainerDALHelper.ExportAccountStatement_FenriRex(userSession, containerModel, "2");

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = filePath;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("{0}！", ex.Message);
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(userSession, "", "导预装柜或装柜完成打印的报关清单(示例客户) ExportAccountStatement_FenriRex ", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        #endregion

        /// <summary>
        /// 只保留逗号分隔的数字ID
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string ToSqlIdList(string value)
        {
            // Null, empty or whitespace input gives "", which callers treat as no filter.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            // Splits on commas, trims each item and keeps only those that parse as long. For
            // example, " 12, abc,7 ,-3" becomes "12,7,-3". Empty items from ",," are dropped, and
            // if no item survives the result is "".
            return string.Join(",", value.Split(',').Select(v => v.Trim()).Where(v => { long n; return long.TryParse(v, out n); }));
        }
    }

}
