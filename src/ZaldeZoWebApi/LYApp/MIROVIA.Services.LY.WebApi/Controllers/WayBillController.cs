/*
 * Three POST endpoints on a partial Web API controller read the request body, URL-decode it, parse
 * it into Conditions, repair the token and check it against the internal session store and then
 * the external one before doing any work. Each builds SQL text by interpolation, doubling single
 * quotes in text values, and runs it through SqlHelper. One counts per-staff warehouse work over a
 * date range. One records a print of an express parcel, may move its waybill to 待出货, and fetches
 * the parcel's PDF from OSS into the export folder. The last rewrites a waybill's volume and image
 * rows and, for a split, clones it into numbered child waybills.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Linq;
using System.IO.Compression;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using System.Data.SqlClient;
using System.Web.Http.Cors;
using ToolClass = MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {

        /// <summary>
        /// 员工统计
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public Response EmployeeStatistics()
        {
            string message = "序列化参数异常";
            Response response = new Response();
            try
            {
                UserSession session = new UserSession();
                // UrlDecode turns any literal '+' in the body into a space, which is why the token
                // is repaired right after parsing.
                string para = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = para.ToObject<Conditions>();
                
                // After this line every '+' or space in the token reads '%2B'. A token sent as
                // "a+b" that arrived as "a b" becomes "a%2Bb", the same as one that kept its '+'.
                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");//兼容API参数传输时+号被转成空格问题
                // The external check runs only when the internal one fails. If both fail, the
                // method returns code 1 without touching the database.
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out session) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out session))
                {
                    response.code = 1;
                    response.msg = "身份识别错误，请重新登录！";
                    return response;
                }

                // Only the first row of the submitted array is read. An empty array makes Rows[0]
                // throw, and the catch below turns that into "查询异常".
                DataTable dt = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(conditions.qttjz前台提交值));
                DataRow dr = dt.Rows[0];

                //多个参数用and追加拼接sql
                string kssj = "2023-01-01";
                // These defaults apply only when no kssj column is sent. If kssj is present but
                // jssj is missing, dr["jssj"] throws and the catch handles it.
                string jssj = "2099-01-01";
                if (dt.Columns.Contains("kssj"))
                {
                    kssj = dr["kssj"].ToString().Replace("'", "''");
                    //结束时间加1天再查询
                    DateTime jssjDate = dr["jssj"].ToDate();
                    // The end bound is used with '<', so adding a day includes the whole end date.
                    // For example, jssj 2024-03-31 becomes 2024-04-01 00:00, so a row stamped
                    // 2024-03-31 23:59 is still counted.
                    jssjDate = jssjDate.AddDays(1);
                    jssj = jssjDate.ToString();
                }

                string where = "";
                // Without a ygid column, every staff row is returned; with one, the result is
                // limited to the staff row whose FID matches.
                if (dt.Columns.Contains("ygid"))
                {
                    string ygid = dr["ygid"].ToString().Replace("'", "''");
                    where = $@"{where} and a.fid='{ygid}'";
                }

                // Each staff row is left-joined to five grouped counts, and each count uses its
                // own date column: storage, put-away, creation, packing and delivery. ISNULL
                // reports 0 for a staff member with no rows in a group, so every selected staff
                // member appears even with no activity.
                string sql = $@"select 
a.FNAME,ISNULL(b.PackNum,0) PackNum,ISNULL(c.ListingNum,0) ListingNum,ISNULL(d.ProxyCustomerNum,0) ProxyCustomerNum,ISNULL(e.PickerNum,0) PickerNum,ISNULL(f.DeliveryNum,0) DeliveryNum 
from T_BD_STAFF a  
--入库查询
left join (select t.FSTORAGEID,count(1) PackNum from T_SAL_DELIVERYEXPRESS t  where 1=1 and t.FSTORAGEDATE>='{kssj}' and t.FSTORAGEDATE<'{jssj}' group by t.FSTORAGEID) b on a.FID=b.FSTORAGEID
--上架包裹
left join (select t.FPUTAWAYID,count(1) ListingNum from T_SAL_DELIVERYEXPRESS t where 1=1 and t.FPUTAWAYDATE>='{kssj}' and t.FPUTAWAYDATE<'{jssj}' group by t.FPUTAWAYID) c on a.FID=c.FPUTAWAYID
--代客户下单
left join (select FCREATERID,count(1) ProxyCustomerNum from T_SAL_WAYBILL t where 1=1 and t.FCREATERID<9998 and t.FCREATEDATE>='{kssj}' and t.FCREATEDATE<'{jssj}' group by FCREATERID) d on a.FID=d.FCREATERID
--拣货包裹
left join (select FPICKERID,count(1) PickerNum from T_SAL_WAYBILL t where 1=1 and t.FPACKEDDATE>='{kssj}' and t.FPACKEDDATE<'{jssj}' group by FPICKERID) e on a.FID=e.FPICKERID
--出货
left join (select t.FDELIVERYID,count(1) DeliveryNum from T_SAL_WAYBILL t where 1=1 and t.FDELIVERYDATE>='{kssj}' and t.FDELIVERYDATE<'{jssj}' group by t.FDELIVERYID) f on a.FID=f.FDELIVERYID where 1=1 {where}";
                // Only the first result table is returned as the response data.
                DataTable data = SqlHelper.Query(sql).Tables[0];
                response = response.ReturnMsg("成功", data);
            }
            catch (Exception e)
            {
                // Any failure, including a bad body or a missing column, gives the same generic
                // message with no detail.
                response = response.ReturnMsg("查询异常");
            }

            return response;
        }

        /// <summary>
        /// 打印供应商小包面单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PrintBaiHe()
        {
            // The response starts as Fail and is switched to Success only after the PDF download
            // step.
            HttpResponseModel response = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();
            try
            {
                string para = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = para.ToObject<Conditions>();

                

                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");//兼容API参数传输时+号被转成空格问题
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out session) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                #region 操作逻辑
                string sql = "";
                // The express number comes from the first submitted row, trimmed and with quotes
                // doubled.
                DataTable dt = ToolClass.Transformation.ToTable(ToolClass.Transformation.ToJson1(conditions.tjdsz提交的数组));
                DataRow dr = dt.Rows[0];
                string ExpressNo = dr["ExpressNo"].ToString().Trim().Replace("'", "''");//快递单号

                // The left joins keep a parcel that has no waybill link, so that case yields a row
                // with a null FWAYBILLID. This separates "not found" (no rows) from "not ordered"
                // (empty id). If several links exist, only the first row is used.
                sql = $"select b.FWAYBILLID from T_SAL_DELIVERYEXPRESS a left join T_SAL_WAYBILL_E b on a.FID=b.FEXPRESSID left join T_SAL_DELIVERYEXPRESS c on b.FEXPRESSID=c.FID where a.FEXPRESSNO='{ExpressNo}';";
                DataSet ds0 = SqlHelper.Query(sql);
                DataTable dt0 = ds0.Tables[0];

                if (dt0.Rows.Count == 0)
                {
                    response.msg = "找不到该快递单号，请检查.";
                    return Json(response);
                }
                DataRow dr0 = dt0.Rows[0];
                string tmpfid = dr0["FWAYBILLID"].ToString();

                if (string.IsNullOrWhiteSpace(tmpfid))
                {
                    response.msg = "未下单的快递不允许打单";
                    return Json(response);
                }

                //修改打单次数、打单后面自动变成待出货
                sql = $"update T_SAL_DELIVERYEXPRESS set FPRINTCOUNT=FPRINTCOUNT+1 where FEXPRESSNO='{ExpressNo}';";
                // The print count is raised first so that the current parcel already counts as
                // printed when the subquery runs. For example, with two linked parcels, printing
                // the first leaves one at FPRINTCOUNT=0 and the status is kept. Printing the
                // second leaves none at zero, and the status becomes 待出货.
                sql = sql + $"update T_SAL_WAYBILL set FSTATUS=(case when (select COUNT(1) from T_SAL_WAYBILL_E a  left join T_SAL_DELIVERYEXPRESS b on a.FEXPRESSID=b.FID where a.FWAYBILLID={tmpfid} and b.FPRINTCOUNT=0 )=0 then '待出货' else FSTATUS end)  where fid={tmpfid};";
              
                // The update statements return no result sets, so the first table from Query holds
                // this select, including the new FPRINTCOUNT.
                sql = sql + $"select * from T_SAL_DELIVERYEXPRESS where FEXPRESSNO='{ExpressNo}';";
                DataTable dt2 = SqlHelper.Query(sql).Tables[0];//查询打单次数
                response.data = dt2;
                #endregion


                //下载客户小包面单到本地，返回文件路径
                string pdf = dt2.Rows[0]["FPDF"].ToString();
                // The OSS key is the text after the last '/' in FPDF. For example, "a/b/c.pdf"
                // gives "c.pdf"; a value with no '/' is used whole.
                string FILE = pdf.Split('/')[pdf.Split('/').Length - 1].ToString();

                // The timestamp plus a GUID without hyphens gives each download its own local file
                // name, so repeated prints do not overwrite each other.
                string filename = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N") + ".pdf";

                string downloadPath = $"{ConfigHelper.GetConfigValue(ConfigKey.ExportFilePath)}\\Export\\{filename}";

                // The GetObject result is only logged. The response reports Success and returns
                // the generated file name whatever the download returned.
                bool respnseBit = OSSHelper.GetObject(FILE, downloadPath);
                logger.Info($"oss文件：{FILE},上传结果:{respnseBit},保存的路径:{downloadPath}");
                response.msg = $"{filename}";
                response.code = HttpResponseCode.Success;
                return Json(response);
            }
            catch (Exception e)
            {
                // Unlike the other two endpoints, exceptions here are rethrown, so the caller gets
                // Web API's error response instead of a Fail model.
                throw;
            }
        }


        /// <summary>
        /// 拆包后重新打包
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PackagingCompleted_All()
        {
            HttpResponseModel response = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession session = new UserSession();
            try
            {
                string para = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
                Conditions conditions = para.ToObject<Conditions>();

                conditions.Token = conditions.Token.Replace("+", "%2B").Replace(" ", "%2B");//兼容API参数传输时+号被转成空格问题
                if (!CommonFunctionHelper.ValidSession(conditions.Token, out session) && !CommonFunctionHelper.ExternalValidSession(conditions.Token, out session))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The decoded body is logged only after authentication succeeds.
                logger.Info(para);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                #region 操作逻辑
                string sql = "";
                string objid = null;
                // The main waybill comes from the tjdsz1 array. Its first row supplies the id used
                // in every statement below and the number used to name child rows.
                DataTable dt1 = JsonConvert.DeserializeObject<DataTable>(ToolClass.Transformation.ToJson1(conditions.tjdsz1提交的数组1));
                int id = ToolClass.Transformation.ToInt(dt1.Rows[0]["FID"]);
                string number = dt1.Rows[0]["FNUMBER"].ToString().Replace("'", "''");
                // Ids below 100 return the Fail response with no message, and no SQL runs.
                if (id < 100)
                {
                    return Json(response);
                }
                // Each DataTable is named after its target table before it is passed to
                // TurnBatchInserOrUpdateSql.
                dt1.TableName = "T_SAL_WAYBILL";

                // Statements are only added to one string here. Nothing reaches the database until
                // the single ExecuteSQL call at the end.
                sql = sql + ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(dt1, ref objid);
                // The parent's volume and image rows are deleted before the submitted sets are
                // added. Image rows are matched by the number BWQ{id} and by child numbers
                // BWQ{id}-n.
                sql = sql + $"delete from T_SAL_WAYBILL_V where FWAYBILLID={id};";
                sql = sql + $"delete from T_SAL_WAYBILL_I where FWAYBILLNUMBER='BWQ{id}' or FWAYBILLNUMBER like 'BWQ{id}-%';";

                DataTable dt2 = JsonConvert.DeserializeObject<DataTable>(ToolClass.Transformation.ToJson1(conditions.tjdsz提交的数组));
                dt2.TableName = "T_SAL_WAYBILL_V";
                sql = sql + ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(dt2, ref objid);
                DataTable dt3 = JsonConvert.DeserializeObject<DataTable>(ToolClass.Transformation.ToJson1(conditions.tjdsz0提交的数组0));//快递退货图片
                dt3.TableName = "T_SAL_WAYBILL_I";
                sql = sql + ToolClass.SqlHelper.TurnBatchInserOrUpdateSql(dt3, ref objid);
                /*清空运单表快递表中的订单数据*/
                sql = sql + $"delete from T_SAL_WAYBILL_E  where FWAYBILLID in(select FID from T_SAL_WAYBILL  where FNUMBER like 'BWQ{id}-%' );";
                // Only comma-separated parts that are all digits are kept. For example, " 12,
                // a3,,45" becomes "12,45", and a null or fully rejected list skips this delete.
                string ids = string.Join(",", (conditions.ids ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0 && x.All(char.IsDigit)));
                if (ids.Length > 0)
                {
                    sql = sql + $"delete from T_SAL_WAYBILL_E  where fid in({ids});";
                }
                sql = sql + $"delete from T_SAL_WAYBILL where FNUMBER like 'BWQ{id}-%' ;";
                sql = sql + $"delete from T_SAL_WAYBILL_V where FREFERENCENUMBER like 'BWQ{id}-%' ;";
                DataTable T_SAL_WAYBILL_V = dt2.Clone();

                // This copy of the submitted image rows is the image source for every child made
                // in the loop below.
                DataTable T_SAL_WAYBILL_I = dt3.Copy();
                // Children are built only for type "拆包". Any other type just rewrites the parent
                // and clears the old children.
                if (conditions.type == "拆包")
                {
                    // Row 0 stays with the parent, and each later row i becomes child FNUMBER-i.
                    // For example, three volume rows give children -1 and -2.
                    for (int i = 1; i < dt2.Rows.Count; i++)
                    {
                        DataRow tmp = dt2.Rows[i];
                        // Each child gets a fresh id from WayBillDALHelper.getWaybillId, and that
                        // id keys all rows inserted for it.
                        long tmpid = WayBillDALHelper.getWaybillId();
                        sql = sql + @"insert into T_SAL_WAYBILL(FID,FCUSTOMERID,FNUMBER,FSHIPPINGMETHODID,FQTY,FVOLUME,FWEIGHT,FGOODSNAME,FGOODSNATUREID,FSALERID,FPORTID,FSTATUS,
FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FSHIPPINGCHANNELID,FISCOMBINE,FCOMBINENO,FWRITEOFFSTATUS,FWRITEOFFAMOUNT,FCHANNELSUPPLIERID,FTRACKNO,FCUSTOMERVOLUME
,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FORDERTYPE,FADDITIONCOEFFICIENT,FPACKEDDATE,FDELIVERYDATE,FPSREMARKS,FBILLREMARKS,FCUSTNUMER,FISEXPORT,FAUDITSTATUS,
FSTORAGEDATE,FISUNPACK,FISSEPARATECUSTOMSCLEARANCE,FGROUPID,FSHIPMENTID,FDESTINATIONPORTID,FSHIPMENTPORTID,FCLEARANCEWAY,FCABINETTYPE,FISFUMIGATION,FISINSURANCE,FISCOMPLETE,
FCONFIRMVOLUME,FCONFIRMWEIGHT,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE,FCOMPANYID,FPICKERID,FISCOPY,FISPSEXPORT,FCHANNELHAWBCODE,FORDERID,FPRINTCOUNT,FSIGNREMARKS,FPAYMENTMETHOD,
FVALUEADDEDSERVICES,FEXPRESSBAG,FWOVENBAGS,FCARTONS,FSTATE,FCITY,FCUSTREMARKS,FAREA,FPICKSTATUS,FSHELFNO,FISPUSH,FDELIVERYCOMPANYID,FISPAYMENT_D,FDELIVERYCOMPANYFEE,FENDDELIVERYID,
FTRANSPORTERID,FISREGISTERTRACKS,FRECEVECOMPANY,FDEDUCTIONSTATUS,FISPUSH_TT,FTRACEID,FSTOCKID,FLASTSTATUS,FPACKAGENO,FPACKAGINGTYPEID,FMATERIALQUALITYID,FDELIVERYEXPRESSNO,
FDELIVERYEXPRESSCOMPANY) ";
                        // The child copies every column of the parent row as it stands when the
                        // batch runs, after the upsert above. The exceptions are the id, the
                        // number suffix, and quantity, volume, weight and goods name, which come
                        // from the child's volume row.
                        sql = sql + $@"select {tmpid},FCUSTOMERID,FNUMBER+'-{i}',FSHIPPINGMETHODID,{SqlNumber(tmp["FQTY"])},{SqlNumber(tmp["FVOLUME"])},{SqlNumber(tmp["FWEIGHT"])},'{SqlText(tmp["FGOODSNAME"])}',FGOODSNATUREID,FSALERID,FPORTID,FSTATUS,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FSHIPPINGCHANNELID,FISCOMBINE,FCOMBINENO,FWRITEOFFSTATUS,FWRITEOFFAMOUNT,FCHANNELSUPPLIERID,FTRACKNO,FCUSTOMERVOLUME,FMARKS,FConsignees,FTEL,FAddress,FPostcode,FORDERTYPE,FADDITIONCOEFFICIENT,FPACKEDDATE,FDELIVERYDATE,FPSREMARKS,FBILLREMARKS,FCUSTNUMER,FISEXPORT,FAUDITSTATUS,FSTORAGEDATE,FISUNPACK,FISSEPARATECUSTOMSCLEARANCE,FGROUPID,FSHIPMENTID,FDESTINATIONPORTID,FSHIPMENTPORTID,FCLEARANCEWAY,FCABINETTYPE,FISFUMIGATION,FISINSURANCE,FISCOMPLETE,FCONFIRMVOLUME,FCONFIRMWEIGHT,FTOTALDECLAREDVALUE,FACTUALDECLAREDVALUE,FCOMPANYID,FPICKERID,FISCOPY,FISPSEXPORT,FCHANNELHAWBCODE,FORDERID,FPRINTCOUNT,FSIGNREMARKS,FPAYMENTMETHOD,FVALUEADDEDSERVICES,FEXPRESSBAG,FWOVENBAGS,FCARTONS,FSTATE,FCITY,FCUSTREMARKS,FAREA,FPICKSTATUS,FSHELFNO,FISPUSH,FDELIVERYCOMPANYID,FISPAYMENT_D,FDELIVERYCOMPANYFEE,FENDDELIVERYID,FTRANSPORTERID,FISREGISTERTRACKS,FRECEVECOMPANY,FDEDUCTIONSTATUS,FISPUSH_TT,FTRACEID,FSTOCKID,FLASTSTATUS,FPACKAGENO,FPACKAGINGTYPEID,FMATERIALQUALITYID,FDELIVERYEXPRESSNO,FDELIVERYEXPRESSCOMPANY from T_SAL_WAYBILL where  fid={id};";

                        /*添加运单表材积表*/
                        sql += $@"INSERT INTO T_SAL_WAYBILL_V(FWAYBILLID,FLENGTH,FWIDTH,FHEIGHT,FVOLUME,FWEIGHT,FQTY,FREMARKS,FUNITWEIGHT,FREFERENCENUMBER,FGOODSNAME)VALUES({tmpid},{SqlNumber(tmp["FLENGTH"])},{SqlNumber(tmp["FWIDTH"])},{SqlNumber(tmp["FHEIGHT"])},{SqlNumber(tmp["FVOLUME"])},{SqlNumber(tmp["FWEIGHT"])},{SqlNumber(tmp["FQTY"])},N'{SqlText(tmp["FREMARKS"])}',{SqlNumber(tmp["FUNITWEIGHT"])},'{number}-{i}','{SqlText(tmp["FGOODSNAME"])}');";

                        sql += @"INSERT INTO T_SAL_WAYBILL_FEE(FWAYBILLID,FCUSTOMERID,FCOMPANYID,FWRITEOFFSTATUS,FPAYMENTSTATUS,FWRITEOFFAMOUNT,FFREIGHT,FTAX,FEXTRASAMOUNT,FDELIVERYCHARGE,FPACKINGCHARGE,FSPECIALOPERATIONFEE,FPAYCHARGE,FTOTALAMOUNT,FUNITPRICE,FCHARGEVOLUME,FCUSTOMSCLEARANCEFEE,FFUMIGATIONCOST,FINSURANCECOST,FCOSTFREIGHT,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FCUSTOMERTYPE,FPAYMENTSERIALNO,FOUTTRADENO,FPAYMENTDATE,FWRITEOFFDATE,FPREFERENTIALAMOUNT,FACTUALPAYMENT,FCOUPON,ISPAY,FEXTRALONGFEE,FSURCHARGE)  ";
                        // The fee row is copied from the parent with FCHARGEVOLUME set to 0.
                        sql = sql + $@"select {tmpid},FCUSTOMERID,FCOMPANYID,FWRITEOFFSTATUS,FPAYMENTSTATUS,FWRITEOFFAMOUNT,FFREIGHT,FTAX,FEXTRASAMOUNT,FDELIVERYCHARGE,FPACKINGCHARGE,FSPECIALOPERATIONFEE,FPAYCHARGE,FTOTALAMOUNT,FUNITPRICE,0,FCUSTOMSCLEARANCEFEE,FFUMIGATIONCOST,FINSURANCECOST,FCOSTFREIGHT,FREMARKS,FCREATERID,FCREATEDATE,FMODIFIERID,FMODIFYDATE,FCUSTOMERTYPE,FPAYMENTSERIALNO,FOUTTRADENO,FPAYMENTDATE,FWRITEOFFDATE,FPREFERENTIALAMOUNT,FACTUALPAYMENT,FCOUPON,ISPAY,FEXTRALONGFEE,FSURCHARGE from T_SAL_WAYBILL_FEE where  FWAYBILLID={id};";

                        /*处理快递表生成的新订单关联关系*/
                        sql = sql + @"INSERT INTO T_SAL_WAYBILL_E(FWAYBILLID,FEXPRESSID,FXBWAYBILLID)select " + tmpid + ",FEXPRESSID,"+ tmpid + " from T_SAL_WAYBILL_E where FWAYBILLID=" + id +";";
                        
                        /*添加一条已入库轨迹*/
                        sql = sql + $"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATEDATE,FREMARKS,FSTAGE,FLOCATION)values ({tmpid},(select FID from T_BD_SUPPORTINFO where FNUMBER='YDRK'),getdate(),'','','');";

                        /*添加图片表*/
                        for ( var c = 0; c < T_SAL_WAYBILL_I.Rows.Count; c++)
                        {
                            // Every submitted image is attached to every child, so two images and
                            // two children give four rows.
                            var p = T_SAL_WAYBILL_I.Rows[c];
                            
                            sql = sql + $"INSERT INTO T_SAL_WAYBILL_I(FWAYBILLID,FWAYBILLNUMBER,FIMAGEURI)VALUES({tmpid},'{number}-{i}','{SqlText(p["FIMAGEURI"])}');";

                        }

                    }
                }
                logger.Info(sql);
                // The whole batch runs in one call. Success requires a positive affected-row
                // count; otherwise the full SQL is written to the error log, and the response
                // stays Fail with no message.
                int obj = SqlHelper.ExecuteSQL(sql, null);
                if (obj > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "打包成功！";
                }
                else
                {
                    CommonController.WriteErroLog(session, "winform打包", "", false, $"执行sql:{sql}");
                }
                #endregion
            }
            catch (Exception e)
            {
                // The exception text goes to the caller, and the full exception detail goes to the
                // error log.
                response.msg = $"打包异常：{e.Message}！";
                CommonController.WriteErroLog(session, "winform打包", "", false, CommonFunctionHelper.GetExceptionMessage(e));
            }
            return Json(response);
        }
    }
}
