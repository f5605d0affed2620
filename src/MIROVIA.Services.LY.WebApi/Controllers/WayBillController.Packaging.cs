/*
 * Two POST actions rewrite a waybill's packaging records and, on request, split one waybill into
 * numbered child waybills; four small helpers format values for inline SQL and hide the token in
 * logs. Both actions parse the URL-decoded body into Conditions, accept the token if either
 * session check passes, collect SQL statements in one string and run it with ExecuteSQL, reporting
 * success when the returned count is above zero. Each child gets a fresh id from getWaybillId, an
 * FNUMBER made from the parent's number plus "-i", and copies of the parent's header, fee,
 * T_SAL_WAYBILL_E and image rows, plus one track row. The first action deletes and rebuilds
 * everything in a single batch. The second runs its volume edit first, then reads the parent rows
 * back before it builds the split batch.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using System.Security.Cryptography;
using MIROVIA.Services.LY.DAL;
using log4net;
using ToolClass = MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// Replaces a waybill's header, volume and image rows from three arrays in the body and
        /// removes any earlier split children. For type "拆包" it then creates one child waybill per
        /// extra volume row. Every statement is appended to sqlall and nothing runs until the
        /// single ExecuteSQL call near the end.
        /// </summary>
        [HttpPost]
        public IHttpActionResult PackagingCompleted_DFT()
        {
            HttpResponseModel response = new HttpResponseModel();
            // Starting as Fail means every early return below reports failure unless the success
            // branch is reached.
            response.code = HttpResponseCode.Fail;

            UserSession form = new UserSession();
            string text;
            ToolClass.Conditions usersModel;
            try
            {
                // The body is read synchronously through .Result and URL-decoded before it is
                // parsed as JSON.
                text = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                usersModel = ToolClass.Transformation.ToObject<ToolClass.Conditions>(text);
                // The token is kept as it appears in the decoded text so MaskToken can find and
                // hide it after the rewrite below.
                string rawToken = usersModel.Token;

                // UrlDecode turns '+' into a space, so both a literal '+' and a space become "%2B"
                // before the session checks; for example "ab c" becomes "ab%2Bc".
                usersModel.Token = usersModel.Token.Replace("+", "%2B").Replace(" ", "%2B");

                // The token is accepted when either check accepts it, and form is filled by
                // whichever check succeeds.
                if (!CommonFunctionHelper.ValidSession(usersModel.Token, ref form) && !CommonFunctionHelper.ExternalValidSession(usersModel.Token, ref form))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Logging happens only after the token has been validated, with the raw token
                // replaced by "***".
                logger.Info(MaskToken(text, rawToken));
                // The company is looked up from the lower-cased request URI.
                form.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string sqlall = "";
                #region 主表1
                // Row 0 of the first array identifies the waybill by FID; an empty array throws
                // here and ends in the catch block.
                DataTable dt = (DataTable)JsonConvert.DeserializeObject(ToolClass.Transformation.ToJson1(usersModel.tjdsz1提交的数组1), (typeof(DataTable)));
                int fid = ToolClass.Transformation.ToInt(dt.Rows[0]["FID"]);//   运单表的FID
                // An FID below 100 returns Fail with an empty message, before any SQL has been
                // built or run.
                if (fid < 100)
                {
                    return Json(response);
                }
                // TurnBatchInserOrUpdateSql receives only the DataTable, so the target table
                // travels in TableName.
                dt.TableName = "T_SAL_WAYBILL";
                string savedIds = null;
                // savedIds is passed by ref into all three generator calls in this method.
                sqlall += ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(dt, ref savedIds, "N", 0);
                #endregion

                #region 绑定的体积
                // The old volume and image rows are deleted before the arrays are written, so the
                // arrays replace them instead of adding to them. Images are matched by number: for
                // fid 1234 this removes "1234" as well as "1234-1", "1234-2" and so on.
                sqlall += "delete from T_SAL_WAYBILL_V where FWAYBILLID=" + fid + ";";
                sqlall += "delete from T_SAL_WAYBILL_I where FWAYBILLNUMBER = '" + fid + "' or FWAYBILLNUMBER like '" + fid + "-%';";

                #region 获取修改的单号的信息
                // The whole volume array is written as given; in the 拆包 branch its rows from index
                // 1 also drive child creation.
                DataTable tjdsz1 = (DataTable)JsonConvert.DeserializeObject(ToolClass.Transformation.ToJson1(usersModel.tjdsz提交的数组), (typeof(DataTable)));

                tjdsz1.TableName = "T_SAL_WAYBILL_V";

                sqlall += ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(tjdsz1, ref savedIds, "N", 0);
                #endregion

                // The image array is written to T_SAL_WAYBILL_I and is copied below before the
                // split uses it.
                DataTable tjdsz = (DataTable)JsonConvert.DeserializeObject(ToolClass.Transformation.ToJson1(usersModel.tjdsz0提交的数组0), (typeof(DataTable)));

                tjdsz.TableName = "T_SAL_WAYBILL_I";

                sqlall += ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(tjdsz, ref savedIds, "N", 0);
                #endregion

                //处理已经失效的数据 邮政明细表
                sqlall += "delete from T_SAL_WAYBILL_E  where FWAYBILLID in(select FID from T_SAL_WAYBILL  where FNUMBER like (select FNUMBER from T_SAL_WAYBILL where FID=" + fid + ") + '-%' );";
                // Children are the rows whose FNUMBER is the parent's FNUMBER followed by "-".
                // Their E rows are deleted before the children themselves, because that delete
                // finds them through this same pattern. Here ids is reduced to digits and commas,
                // and the E delete by fid is skipped when nothing remains.
                if (!string.IsNullOrEmpty(SqlIdList(usersModel.ids)))
                    sqlall += "delete from T_SAL_WAYBILL_E  where fid in(" + SqlIdList(usersModel.ids) + ");";
                // This must come after the E delete above, which locates children through the
                // FNUMBER pattern this statement removes.
                sqlall += "delete from T_SAL_WAYBILL where FNUMBER like (select FNUMBER from T_SAL_WAYBILL where FID=" + fid + ") + '-%' ;"; //   删除拆分出的子运单号
                // Child volume rows are keyed by FREFERENCENUMBER in the form "fid-i".
                sqlall += "delete from T_SAL_WAYBILL_V where FREFERENCENUMBER like '" + fid + "-%' ;"; //   删除拆分出的子运单号的体积

                // tiji0 holds the image rows that are repeated for every child below.
                DataTable tiji0 = tjdsz.Copy();

                #region 拆包
                if (usersModel.type == "拆包")
                {
                    // Index 0 stays with the parent and row i becomes child i. For example, three
                    // volume rows yield children "-1" and "-2".
                    for (int i = 1; i < tjdsz1.Rows.Count; i++)
                    {
                        DataRow dr = tjdsz1.Rows[i];

                        // Each child gets a new id, which its header, volume, fee, E, track and
                        // image rows all share.
                        long waybillId = WayBillDALHelper.getWaybillId();
                        //1, 运单表
                        sqlall += @"insert into T_SAL_WAYBILL(FID,FCUSTOMERID,FNUMBER,FSHIPPINGMETHODID,FQTY,FVOLUME,FWEIGHT,FGOODSNAME,FGOODSNATUREID,FSALERID,FPORTID,FSTATUS,
FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FSHIPPINGCHANNELID,FISCOMBINE,FCOMBINENO,FWRITEOFFSTATUS,FWRITEOFFAMOUNT,FCHANNELSUPPLIERID,FTRACKNO,FCUSTOMERVOLUME
,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FORDERTYPE,FADDITIONCOEFFICIENT,FPACKEDDATE,FDELIVERYDATE,FPSREMARKS,FBILLREMARKS,FCUSTNUMER,FISEXPORT,FAUDITSTATUS,
FSTORAGEDATE,FISUNPACK,FISSEPARATECUSTOMSCLEARANCE,FGROUPID,FSHIPMENTID,FDESTINATIONPORTID,FSHIPMENTPORTID,FCLEARANCEWAY,FCABINETTYPE,FISFUMIGATION,FISINSURANCE,FISCOMPLETE,
FCONFIRMVOLUME,FCONFIRMWEIGHT,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE,FCOMPANYID,FPICKERID,FISCOPY,FISPSEXPORT,FCHANNELHAWBCODE,FORDERID,FPRINTCOUNT,FSIGNREMARKS,FPAYMENTMETHOD,
FVALUEADDEDSERVICES,FEXPRESSBAG,FWOVENBAGS,FCARTONS,FSTATE,FCITY,FCUSTREMARKS,FAREA,FPICKSTATUS,FSHELFNO,FISPUSH,FDELIVERYCOMPANYID,FISPAYMENT_D,FDELIVERYCOMPANYFEE,FENDDELIVERYID,
FTRANSPORTERID,FISREGISTERTRACKS,FRECEVECOMPANY,FDEDUCTIONSTATUS,FISPUSH_TT,FTRACEID,FSTOCKID,FLASTSTATUS,FPACKAGENO,FPACKAGINGTYPEID,FMATERIALQUALITYID,FDELIVERYEXPRESSNO,
FDELIVERYEXPRESSCOMPANY) ";
                        // INSERT…SELECT copies the parent header row, but FQTY, FVOLUME, FWEIGHT
                        // and FGOODSNAME come from volume row i. FNUMBER becomes the parent number
                        // plus "-i", for example "A100" becomes "A100-1". A value that SqlNumber
                        // cannot parse is written as NULL.
                        sqlall += @"select " + waybillId + ",FCUSTOMERID,FNUMBER+'-" + i + @"',FSHIPPINGMETHODID," + SqlNumber(dr["FQTY"]) + "," + SqlNumber(dr["FVOLUME"]) + "," + SqlNumber(dr["FWEIGHT"]) + ",'" + SqlText(dr["FGOODSNAME"]) + @"',FGOODSNATUREID,FSALERID,FPORTID,FSTATUS,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FSHIPPINGCHANNELID,FISCOMBINE,FCOMBINENO,FWRITEOFFSTATUS,FWRITEOFFAMOUNT,FCHANNELSUPPLIERID,FTRACKNO,FCUSTOMERVOLUME,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FORDERTYPE,FADDITIONCOEFFICIENT,FPACKEDDATE,FDELIVERYDATE,FPSREMARKS,FBILLREMARKS,FCUSTNUMER,FISEXPORT,FAUDITSTATUS,FSTORAGEDATE,FISUNPACK,FISSEPARATECUSTOMSCLEARANCE,FGROUPID,FSHIPMENTID,FDESTINATIONPORTID,FSHIPMENTPORTID,FCLEARANCEWAY,FCABINETTYPE,FISFUMIGATION,FISINSURANCE,FISCOMPLETE,FCONFIRMVOLUME,FCONFIRMWEIGHT,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE,FCOMPANYID,FPICKERID,FISCOPY,FISPSEXPORT,FCHANNELHAWBCODE,FORDERID,FPRINTCOUNT,FSIGNREMARKS,FPAYMENTMETHOD,FVALUEADDEDSERVICES,FEXPRESSBAG,FWOVENBAGS,FCARTONS,FSTATE,FCITY,FCUSTREMARKS,FAREA,FPICKSTATUS,FSHELFNO,FISPUSH,FDELIVERYCOMPANYID,FISPAYMENT_D,FDELIVERYCOMPANYFEE,FENDDELIVERYID,FTRANSPORTERID,FISREGISTERTRACKS,FRECEVECOMPANY,FDEDUCTIONSTATUS,FISPUSH_TT,FTRACEID,FSTOCKID,FLASTSTATUS,FPACKAGENO,FPACKAGINGTYPEID,FMATERIALQUALITYID,FDELIVERYEXPRESSNO,FDELIVERYEXPRESSCOMPANY from T_SAL_WAYBILL where  fid=" + fid + ";";
                        //绑定体积
                        sqlall += @"INSERT INTO T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FUNITWEIGHT,FREFERENCENUMBER,FGOODSNAME)" +
                       "VALUES(" + waybillId + "," + SqlNumber(dr["FLENGTH"]) + "," + SqlNumber(dr["FWIDTH"]) + "," + SqlNumber(dr["FHEIGHT"]) + "," + SqlNumber(dr["FVOLUME"]) + "," + SqlNumber(dr["FWEIGHT"]) + "," + SqlNumber(dr["FQTY"]) + ",N'" + SqlText(dr["FREMARKS"]) + "'," + SqlNumber(dr["FUNITWEIGHT"]) + ",'" + fid + "-" + i + "','" + SqlText(dr["FGOODSNAME"]) + "');";

                        //复制应付费用  T_SAL_WAYBILL_FEE
                        sqlall += @"INSERT INTO T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FCOMPANYID,FWRITEOFFSTATUS,FPAYMENTSTATUS,FWRITEOFFAMOUNT,FFREIGHT,FTAX,FEXTRASAMOUNT,FDELIVERYCHARGE,FPACKINGCHARGE,FSPECIALOPERATIONFEE,FPAYCHARGE,FTOTALAMOUNT,FUNITPRICE,FCHARGEVOLUME,FCUSTOMSCLEARANCEFEE,FFUMIGATIONCOST,FINSURANCECOST,FCOSTFREIGHT,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FCUSTOMERTYPE,FPAYMENTSERIALNO,FOUTTRADENO,FPAYMENTDATE,FWRITEOFFDATE,FPREFERENTIALAMOUNT,FACTUALPAYMENT,FCOUPON,ISPAY,FEXTRALONGFEE,FSURCHARGE)  ";
                        // The parent's fee rows are copied to the child with FCHARGEVOLUME set to
                        // 0 instead of the parent's value.
                        sqlall += @"select " + waybillId + ",FCUSTOMERID,FCOMPANYID,FWRITEOFFSTATUS,FPAYMENTSTATUS,FWRITEOFFAMOUNT,FFREIGHT,FTAX,FEXTRASAMOUNT,FDELIVERYCHARGE,FPACKINGCHARGE,FSPECIALOPERATIONFEE,FPAYCHARGE,FTOTALAMOUNT,FUNITPRICE,0,FCUSTOMSCLEARANCEFEE,FFUMIGATIONCOST,FINSURANCECOST,FCOSTFREIGHT,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FCUSTOMERTYPE,FPAYMENTSERIALNO,FOUTTRADENO,FPAYMENTDATE,FWRITEOFFDATE,FPREFERENTIALAMOUNT,FACTUALPAYMENT,FCOUPON,ISPAY,FEXTRALONGFEE,FSURCHARGE from T_SAL_WAYBILL_FEE where  FWAYBILLID=" + fid + ";";

                        //邮政子单的添加
                        sqlall += @"INSERT INTO T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID,FXBWAYBILLID)select " + waybillId + ",FEXPRESSID," + waybillId + @" from T_SAL_WAYBILL_E where FWAYBILLID=" + fid + ";";


                        // One track row per child, whose FTRACKID is looked up from
                        // T_BD_SUPPORTINFO by number 'YDRK' and whose time is getdate().
                        sqlall += @"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATEDATE,FREMARKS,FSTAGE,FLOCATION)values (" + waybillId + ",(select FID from T_BD_SUPPORTINFO where FNUMBER='YDRK'),getdate(),'','','');";

                        // Every image row is repeated for each child under that child's number
                        // "fid-i".
                        for (int j = 0; j < tiji0.Rows.Count; j++)
                        {
                            DataRow drs = tiji0.Rows[j];
                            sqlall += @"INSERT INTO T_SAL_WAYBILL_I(FWAYBILLID,FWAYBILLNUMBER,FIMAGEURI)VALUES(" + waybillId + ",'" + fid + "-" + i + "','" + SqlText(drs["FIMAGEURI"]) + "');";
                        }
                    }
                }
                #endregion
                // The whole batch is logged before it runs.
                logger.Info(sqlall);
                int num = ToolClass.SqlHelper.ExecuteSQL(sqlall);

                // Success depends only on the count returned being above zero; otherwise the batch
                // text is written to the error log.
                if (num > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "打包成功！";
                }
                else
                {
                    CommonController.WriteErroLog(form, "winform打包", "", false, "执行sql:" + sqlall);
                }
            }
            catch (Exception ex)
            {
                // The exception message goes back to the caller in msg, and the full detail goes
                // to the error log.
                response.msg = string.Format("打包异常：{0}！", ex.Message);
                CommonController.WriteErroLog(form, "winform打包", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);

        }

        /// <summary>
        /// First applies a single add/edit or delete of one volume row and runs it straight away.
        /// For type "分包" it then reads the parent back, clears previous children and the parent's
        /// volumes, keeps row 0 as the parent's only volume and creates one child per remaining
        /// row.
        /// </summary>
        [HttpPost]
        public IHttpActionResult PackagingCompleted()
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession form = new UserSession();
            string text;
            ToolClass.Conditions usersModel;
            try
            {
                text = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                usersModel = ToolClass.Transformation.ToObject<ToolClass.Conditions>(text);
                string rawToken = usersModel.Token;

                usersModel.Token = usersModel.Token.Replace("+", "%2B").Replace(" ", "%2B");
                // Unlike the other action, this one logs before the token is validated, still with
                // the token masked.
                logger.Info("接收到的参数：" + MaskToken(text, rawToken));
                if (!CommonFunctionHelper.ValidSession(usersModel.Token, ref form) && !CommonFunctionHelper.ExternalValidSession(usersModel.Token, ref form))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                form.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string sqlall = "";

                // Row 0 of this volume array drives both the edit and the split.
                DataTable dt = (DataTable)JsonConvert.DeserializeObject(ToolClass.Transformation.ToJson1(usersModel.tjdsz提交的数组), (typeof(DataTable)));
                logger.Info(StringUtils.JsonToString(dt));
                dt.TableName = "T_SAL_WAYBILL_V";
                string ids = "";
                string savedIds = null;
                DataRow dr1 = dt.Rows[0];
                // The edit is chosen only by row 0's "type" column. When the column is absent or
                // holds other text, no edit SQL is built.
                if (dt.Columns.Contains("type"))
                {
                    if (dr1["type"].ToString() == "添加或编辑")
                    {
                        // The marker is cleared before the table is turned into SQL, so the text
                        // "添加或编辑" is not passed on from row 0. Other rows keep their type values.
                        dr1["type"] = DBNull.Value;
                        sqlall += ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(dt, ref savedIds, "N", 0);
                    }
                    else if (dr1["type"].ToString() == "删除")
                    {
                        // The delete targets row 0's FID; a non-numeric value becomes NULL, which
                        // matches no row.
                        sqlall += "delete from T_SAL_WAYBILL_V where fid= " + SqlNumber(dr1["FID"]) + " ;";
                    }
                }
                int num1 = 0;
                // The edit runs on its own before the split is built, and num1 keeps its count in
                // case no split SQL follows.
                if (sqlall != "")
                {

                    num1 = ToolClass.SqlHelper.ExecuteSQL(sqlall);
                    sqlall = "";
                }
                if (usersModel.type == "分包")
                {
                    usersModel.type = null;
                    // The parent waybill id comes from row 0's FWAYBILLID.
                    ids = SqlNumber(dr1["FWAYBILLID"]);
                    string sql = "select * from T_SAL_WAYBILL where fid=" + ids + ";"; //  原主表
                    sql += "select * from T_SAL_WAYBILL_V where fwaybillid=" + ids + "; ";//  原体积
                    sql += "select * from T_SAL_WAYBILL_I where fwaybillid=" + ids + "; "; //  原图片
                    // The three SELECTs come back as three result tables, read by position, so
                    // their order must match dt1, dt2 and dt3.
                    DataSet ds = ToolClass.SqlHelper.Query(sql);
                    DataTable dt1 = ds.Tables[0];//原主表
                    DataTable dt2 = ds.Tables[1]; //原体积
                    DataTable dt3 = ds.Tables[2]; //原图片
                    // If no waybill has this id, Rows[0] throws and the catch block reports it.
                    // Children here are found by the parent's FNUMBER, for example "A100-%".
                    string newNumber = dt1.Rows[0]["FNUMBER"].ToString();//获取原单号
                    sqlall += "delete from T_SAL_WAYBILL_E  where FWAYBILLID in(select FID from T_SAL_WAYBILL  where FNUMBER like '" + SqlText(newNumber) + "-%' );";
                    sqlall += "delete from T_SAL_WAYBILL where FNUMBER like '" + SqlText(newNumber) + "-%' ;"; //   删除拆分出的子运单号
                    sqlall += "delete from T_SAL_WAYBILL_V where FREFERENCENUMBER like '" + SqlText(newNumber) + "-%' ;"; //   删除拆分出的子运单号的体积
                    sqlall += "delete from T_SAL_WAYBILL_I where FWAYBILLNUMBER like '" + SqlText(newNumber) + "-%';"; //   删除拆分出的子运单号的图片
                    // All of the parent's volume rows are removed, and only row 0 is re-inserted
                    // with FREFERENCENUMBER set to the parent number.
                    sqlall += " delete from T_SAL_WAYBILL_V where FWAYBILLID=" + ids + "; ";//  清除原单号对应的体积 
                    DataRow dr = dt.Rows[0];
                    sqlall += @"INSERT INTO T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FUNITWEIGHT,FGOODSNAME,FREFERENCENUMBER)" +
                        "VALUES(" + ids + "," + SqlNumber(dr["FLENGTH"]) + "," + SqlNumber(dr["FWIDTH"]) + "," + SqlNumber(dr["FHEIGHT"]) + "," + SqlNumber(dr["FVOLUME"]) + "," + SqlNumber(dr["FWEIGHT"]) + "," + SqlNumber(dr["FQTY"]) + ",N'" + SqlText(dr["FREMARKS"]) + "'," + SqlNumber(dr["FUNITWEIGHT"]) + ",'" + SqlText(dr["FGOODSNAME"]) + "','" + SqlText(newNumber) + "');";
                    // As in the first action, row i becomes child "number-i", starting at 1.
                    for (int i = 1; i < dt.Rows.Count; i++)
                    {
                        DataRow drs = dt.Rows[i];
                        long waybillId = WayBillDALHelper.getWaybillId();
                        sqlall += @"insert into T_SAL_WAYBILL(FID,FCUSTOMERID,FNUMBER,FSHIPPINGMETHODID,FQTY,FVOLUME,FWEIGHT,FGOODSNAME,FGOODSNATUREID,FSALERID,FPORTID,FSTATUS,
FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FSHIPPINGCHANNELID,FISCOMBINE,FCOMBINENO,FWRITEOFFSTATUS,FWRITEOFFAMOUNT,FCHANNELSUPPLIERID,FTRACKNO,FCUSTOMERVOLUME
,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FORDERTYPE,FADDITIONCOEFFICIENT,FPACKEDDATE,FDELIVERYDATE,FPSREMARKS,FBILLREMARKS,FCUSTNUMER,FISEXPORT,FAUDITSTATUS,
FSTORAGEDATE,FISUNPACK,FISSEPARATECUSTOMSCLEARANCE,FGROUPID,FSHIPMENTID,FDESTINATIONPORTID,FSHIPMENTPORTID,FCLEARANCEWAY,FCABINETTYPE,FISFUMIGATION,FISINSURANCE,FISCOMPLETE,
FCONFIRMVOLUME,FCONFIRMWEIGHT,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE,FCOMPANYID,FPICKERID,FISCOPY,FISPSEXPORT,FCHANNELHAWBCODE,FORDERID,FPRINTCOUNT,FSIGNREMARKS,FPAYMENTMETHOD,
FVALUEADDEDSERVICES,FEXPRESSBAG,FWOVENBAGS,FCARTONS,FSTATE,FCITY,FCUSTREMARKS,FAREA,FPICKSTATUS,FSHELFNO,FISPUSH,FDELIVERYCOMPANYID,FISPAYMENT_D,FDELIVERYCOMPANYFEE,FENDDELIVERYID,
FTRANSPORTERID,FISREGISTERTRACKS,FRECEVECOMPANY,FDEDUCTIONSTATUS,FISPUSH_TT,FTRACEID,FSTOCKID,FLASTSTATUS,FPACKAGENO,FPACKAGINGTYPEID,FMATERIALQUALITYID,FDELIVERYEXPRESSNO,
FDELIVERYEXPRESSCOMPANY) ";
                        // The parent header is copied with quantity, volume, weight and goods name
                        // taken from drs.
                        sqlall += @"select " + waybillId + ",FCUSTOMERID,FNUMBER+'-" + i + @"',FSHIPPINGMETHODID," + SqlNumber(drs["FQTY"]) + "," + SqlNumber(drs["FVOLUME"]) + "," + SqlNumber(drs["FWEIGHT"]) + ",'" + SqlText(drs["FGOODSNAME"]) + @"',FGOODSNATUREID,FSALERID,FPORTID,FSTATUS,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FSHIPPINGCHANNELID,FISCOMBINE,FCOMBINENO,FWRITEOFFSTATUS,FWRITEOFFAMOUNT,FCHANNELSUPPLIERID,FTRACKNO,FCUSTOMERVOLUME,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FORDERTYPE,FADDITIONCOEFFICIENT,FPACKEDDATE,FDELIVERYDATE,FPSREMARKS,FBILLREMARKS,FCUSTNUMER,FISEXPORT,FAUDITSTATUS,FSTORAGEDATE,FISUNPACK,FISSEPARATECUSTOMSCLEARANCE,FGROUPID,FSHIPMENTID,FDESTINATIONPORTID,FSHIPMENTPORTID,FCLEARANCEWAY,FCABINETTYPE,FISFUMIGATION,FISINSURANCE,FISCOMPLETE,FCONFIRMVOLUME,FCONFIRMWEIGHT,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE,FCOMPANYID,FPICKERID,FISCOPY,FISPSEXPORT,FCHANNELHAWBCODE,FORDERID,FPRINTCOUNT,FSIGNREMARKS,FPAYMENTMETHOD,FVALUEADDEDSERVICES,FEXPRESSBAG,FWOVENBAGS,FCARTONS,FSTATE,FCITY,FCUSTREMARKS,FAREA,FPICKSTATUS,FSHELFNO,FISPUSH,FDELIVERYCOMPANYID,FISPAYMENT_D,FDELIVERYCOMPANYFEE,FENDDELIVERYID,FTRANSPORTERID,FISREGISTERTRACKS,FRECEVECOMPANY,FDEDUCTIONSTATUS,FISPUSH_TT,FTRACEID,FSTOCKID,FLASTSTATUS,FPACKAGENO,FPACKAGINGTYPEID,FMATERIALQUALITYID,FDELIVERYEXPRESSNO,FDELIVERYEXPRESSCOMPANY from T_SAL_WAYBILL where  fid=" + ids + ";";

                        sqlall += @"INSERT INTO T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FUNITWEIGHT,FREFERENCENUMBER,FGOODSNAME)" +
                        "VALUES(" + waybillId + "," + SqlNumber(drs["FLENGTH"]) + "," + SqlNumber(drs["FWIDTH"]) + "," + SqlNumber(drs["FHEIGHT"]) + "," + SqlNumber(drs["FVOLUME"]) + "," + SqlNumber(drs["FWEIGHT"]) + "," + SqlNumber(drs["FQTY"]) + ",N'" + SqlText(drs["FREMARKS"]) + "'," + SqlNumber(drs["FUNITWEIGHT"]) + ",'" + SqlText(newNumber) + "-" + i + "','" + SqlText(drs["FGOODSNAME"]) + "');";

                        //复制应付费用  T_SAL_WAYBILL_FEE
                        sqlall += @"INSERT INTO T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FCOMPANYID,FWRITEOFFSTATUS,FPAYMENTSTATUS,FWRITEOFFAMOUNT,FFREIGHT,FTAX,FEXTRASAMOUNT,FDELIVERYCHARGE,FPACKINGCHARGE,FSPECIALOPERATIONFEE,FPAYCHARGE,FTOTALAMOUNT,FUNITPRICE,FCHARGEVOLUME,FCUSTOMSCLEARANCEFEE,FFUMIGATIONCOST,FINSURANCECOST,FCOSTFREIGHT,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FCUSTOMERTYPE,FPAYMENTSERIALNO,FOUTTRADENO,FPAYMENTDATE,FWRITEOFFDATE,FPREFERENTIALAMOUNT,FACTUALPAYMENT,FCOUPON,ISPAY,FEXTRALONGFEE,FSURCHARGE)  ";
                        sqlall += @"select " + waybillId + ",FCUSTOMERID,FCOMPANYID,FWRITEOFFSTATUS,FPAYMENTSTATUS,FWRITEOFFAMOUNT,FFREIGHT,FTAX,FEXTRASAMOUNT,FDELIVERYCHARGE,FPACKINGCHARGE,FSPECIALOPERATIONFEE,FPAYCHARGE,FTOTALAMOUNT,FUNITPRICE,0,FCUSTOMSCLEARANCEFEE,FFUMIGATIONCOST,FINSURANCECOST,FCOSTFREIGHT,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FCUSTOMERTYPE,FPAYMENTSERIALNO,FOUTTRADENO,FPAYMENTDATE,FWRITEOFFDATE,FPREFERENTIALAMOUNT,FACTUALPAYMENT,FCOUPON,ISPAY,FEXTRALONGFEE,FSURCHARGE from T_SAL_WAYBILL_FEE where  FWAYBILLID=" + ids + ";";

                        //邮政子单的添加
                        sqlall += @"INSERT INTO T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID,FXBWAYBILLID)select " + waybillId + ",FEXPRESSID," + waybillId + @" from T_SAL_WAYBILL_E where FWAYBILLID=" + ids + ";";

                        //轨迹状态的插入  拆分多个运单后给子单生成轨迹
                        sqlall += @"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATEDATE,FREMARKS,FSTAGE,FLOCATION)values (" + waybillId + ",(select FID from T_BD_SUPPORTINFO where FNUMBER='YDRK'),getdate(),'','','');";
                        // dt3 was read before this batch was built, so each child gets a copy of
                        // the parent's images while the parent's own image rows are left as they
                        // are.
                        for (int j = 0; j < dt3.Rows.Count; j++)
                        {
                            DataRow drss = dt3.Rows[j];
                            sqlall += @"INSERT INTO T_SAL_WAYBILL_I(FWAYBILLID,FWAYBILLNUMBER,FIMAGEURI)VALUES(" + waybillId + ",'" + SqlText(newNumber) + "-" + i + "','" + SqlText(drss["FIMAGEURI"]) + "');";
                        }

                    }
                }

                // If no split SQL was built, the result falls back to the edit's count; for
                // example, an edit alone that affects 1 row reports success.
                int num = num1;
                if (!string.IsNullOrWhiteSpace(sqlall))
                    num = ToolClass.SqlHelper.ExecuteSQL(sqlall);

                if (num > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "打包成功！";
                }
                else
                {
                    CommonController.WriteErroLog(form, "PDA打包", "", false, "执行sql:" + sqlall);
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("打包异常：{0}！", ex.Message);
                CommonController.WriteErroLog(form, "winform打包", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);

        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '…' literal, for example "it's"
        /// becomes "it''s". null gives "", and so does DBNull, whose ToString is empty.
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Parses with the invariant culture and returns the decimal's invariant text, or "NULL"
        /// when parsing fails. For example, "12.50" stays "12.50", "1e3" becomes "1000", and
        /// DBNull, "" or "1,000" become NULL, because Float does not allow thousands separators.
        /// </summary>
        private static string SqlNumber(object value)
        {
            decimal number;
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            return "NULL";
        }

        /// <summary>
        /// Keeps only digits and commas, for example "12, 34;x" becomes "12,34"; null stays null.
        /// </summary>
        private static string SqlIdList(string ids)
        {
            return ids == null ? null : new string(ids.Where(ch => char.IsDigit(ch) || ch == ',').ToArray());
        }

        /// <summary>
        /// Replaces every occurrence of the token with "***"; when either argument is null or empty
        /// the text is returned unchanged.
        /// </summary>
        private static string MaskToken(string text, string token)
        {
            return string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token) ? text : text.Replace(token, "***");
        }
    }
}
