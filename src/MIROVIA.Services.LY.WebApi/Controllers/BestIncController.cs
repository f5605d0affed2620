/*
 * A Web API controller that imports area codes and self-pickup points from an uploaded Excel
 * sheet, queries waybills, pushes orders in batches and fetches label data, replying to each call
 * with an HttpResponseModel serialized as JSON. Both import actions load reference rows in one
 * batched query, check every sheet row in memory, and add one INSERT per row to a single SQL
 * string. That string runs only when every row passed. The waybill, order and label actions
 * validate the token, then hand the work to BestIncDALHelper. Every action except Test starts with
 * code set to Fail and turns exceptions into a failure message.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
   /// <summary>
   /// Best
   /// </summary>
    public class BestIncController : ApiController
    {
        /// <summary>
        /// Named log4net logger; only the order-push and label actions write to it, recording each
        /// final response and any failures.
        /// </summary>
        ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// Takes no token and makes no session check; it returns a newly created response model as
        /// JSON.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Test()
        {
            HttpResponseModel responseModel = new HttpResponseModel();


            BestIncWayBillModel wayBillModel = new BestIncWayBillModel

            {
                
            };

             return Json(responseModel);
        }

        /// <summary>
        /// 导入邮编
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportArea(string Token)
        {


            HttpResponseModel responseModel = new HttpResponseModel();
            // Starting at Fail means an early return or a caught exception reports failure unless
            // a later step sets Success.
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            CurrencyController currencyController = new CurrencyController();
            try
            {
                // A '+' in a query-string token arrives decoded as a space, so both are mapped to
                // "%2B" before the session lookups.
                Token = Token.Replace("+","%2B").Replace(" ", "%2B");
                // The internal session is checked first and the external one second; the request
                // is rejected only when both fail.
                if (!CommonFunctionHelper.ValidSession(Token, ref user))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(Token, ref user))
                    {
                        responseModel.msg = "身份识别错误，请重新登录！";
                        return Json(responseModel);
                    }
                }
                string filePath = currencyController.GetUploadFile();
                // The first sheet (index 0) of the uploaded file is read; its header row must
                // supply the 目的地, 邮编, 省, 市 and 区 columns used below.
                DataTable dataTable = ExcelHelper.ReadExcelFileAll(filePath, 0);
                    
                  // Each stored area row puts its name only in the column for its FLEVEL (1
                  // country, 2 province, 3 city, 4 district), leaving the other three as empty
                  // strings.
                  string sql = @"select  b.FNAME PortName,a.FPORTID,  a.FCODE 邮编,case when a.FLEVEL=1 then a.FNAME else '' end 国家,case when a.FLEVEL=2 then a.FNAME else '' end 省,case when a.FLEVEL=3 then a.FNAME else '' end 市,case when a.FLEVEL=4 then a.FNAME else '' end 区 from T_BD_AREACODE a left join T_BD_SUPPORTINFO b on a.FPORTID=b.FID;";
                    // The second statement loads the enabled destinations (type 3,
                    // FFORBIDSTATUS=0), used to turn a destination name into FPORTID.
                    sql+= " select FID,FNAME from T_BD_SUPPORTINFO where FSUPPORTINFOTYPEID=3 and FFORBIDSTATUS=0 ;";
                    
                System.Data.DataSet ds = SqlHelper.Query(sql);
                DataTable dt = ds.Tables[0];
                DataTable dt2 = ds.Tables[1];
                // dt3 starts as a copy of the sheet and then has every stored area row appended,
                // so the duplicate checks below see the file's rows and the stored rows together.
                DataTable dt3 = dataTable.Copy();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow dr = dt3.NewRow();
                    dr["邮编"] = dt.Rows[i]["邮编"].ToString();
                    dr["省"] = dt.Rows[i]["省"].ToString();
                    dr["市"] = dt.Rows[i]["市"].ToString();
                    dr["区"] = dt.Rows[i]["区"].ToString();
                    dt3.Rows.Add(dr);
                }
                    
                    // sql2 collects one INSERT per sheet row; countn stays 0 unless a duplicate is
                    // found, when it holds that row's 1-based number; county holds the name being
                    // inserted and is reused in the error message.
                    string sql2 = "";
                    int countn=0;
                    string county = "";
                    
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        string guo = dataTable.Rows[i]["目的地"].ToString();
                        string postcode = dataTable.Rows[i]["邮编"].ToString();
                        string sheng = dataTable.Rows[i]["省"].ToString();
                        string shi = dataTable.Rows[i]["市"].ToString();
                        string qu = dataTable.Rows[i]["区"].ToString();
                        string parentname = "";
                        int level = 0;

                        // Doubling quotes keeps a name such as O'Hara a valid literal inside the
                        // DataTable.Select filter; an unknown destination aborts the whole import
                        // at once, before anything is written.
                        DataRow[] drsPort = dt2.Select(" FNAME='" + EscapeFilterValue(guo) + "'");
                        if (drsPort.Count()==0)
                        {
                        responseModel.code = HttpResponseCode.Fail;
                        responseModel.msg = "第("+ (i + 1).ToString() + ")行的"+ guo + "不存在";
                        return Json(responseModel);
                        }
                        int portid = Transformation.ToInt(drsPort[0]["FID"]);

                        // The deepest non-empty column decides the level and parent. For example,
                        // 省 "P", 市 "C" and an empty 区 give level 3, with name "C" and parent "P".
                        if (!string.IsNullOrWhiteSpace(qu))
                        {
                            // dt3 contains the current row itself, so a count of 1 is that row
                            // alone; more than 1 means the same district, city and province appear
                            // again, and the loop stops.
                            int count = dt3.Select(" 区='"+ EscapeFilterValue(qu) + "' and 市='"+ EscapeFilterValue(shi) + "' and  省='"+ EscapeFilterValue(sheng) + "'  ").Count();
                            county = qu;
                        if(count>1)
                        {
                            countn = i + 1;
                            break;
                        }
                            parentname = shi;
                            level = 4;
                        }
                            
                        else if (!string.IsNullOrWhiteSpace(shi))
                        {
                            // Requiring 区='' limits the comparison to city-level rows, so a
                            // district row under the same city is not counted as a duplicate.
                            int count = dt3.Select("  区='' and 市='" + EscapeFilterValue(shi) + "' and  省='" + EscapeFilterValue(sheng) + "'  ").Count();
                            county = shi;
                            if (count > 1)
                            {
                                countn = i + 1;
                                break;
                            }
                            parentname = sheng;
                            level = 3;
                        }
                        else if (!string.IsNullOrWhiteSpace(sheng))
                        {
                            int count = dt3.Select(" 区='' and  市='' and 省='" + EscapeFilterValue(sheng) + "'   ").Count();
                            county = sheng;
                            if (count > 1)
                            {
                                countn = i + 1;
                                break;
                            }
                            parentname = guo;
                            level = 2;
                        }
                        else
                        {
                            // A row with no province, city or district is stored at level 1 with
                            // parent name "无".
                            parentname = "无";
                        level =1;
                        }
                        // Text values go through EscapeSql and names are trimmed; portid and level
                        // are numbers and are placed in the SQL unquoted.
                        sql2+= "INSERT INTO T_BD_AREACODE(FPORTID,FCODE,FNAME,FPARENTNAME ,FLEVEL) VALUES('"+ portid + "','"+ EscapeSql(postcode) + "','"+ EscapeSql(county.Trim()) + "','"+ EscapeSql(parentname.Trim()) + "',"+ level + ");";
                    }
                    // Nothing is written unless every row passed; the value returned by ExecuteSQL
                    // is reported to the caller as the number of imported rows.
                    if (countn == 0)
                    {
                        int num = SqlHelper.ExecuteSQL(sql2);
                        responseModel.code = HttpResponseCode.Success;
                        responseModel.msg = "导入成功条数" + num;
                    }
                    else
                    {
                        responseModel.code = HttpResponseCode.Fail;
                        responseModel.msg = "第(" + countn + ")行的" + county + "已存在或已重复";
                    }
                   
                string sqlstr2 = "";

                    string result = SqlHelper.TurnBatchInserOrUpdateSql(dataTable, ref sqlstr2, "Y");

                }
                catch (Exception ex)
                {
                    // The exception text goes back to the caller and is also logged against the
                    // session user under ErrorLogType.QueryWayBill.
                    responseModel.msg = string.Format("导入失败：{0}！", ex.Message);
                    CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
                }

            return Json(responseModel);
        }


        /// <summary>
        /// 导入自提点的Excel，
        /// 目的地需要关联销售渠道，
        /// 城市需要确认exceL填写的城市是否存在当前地区
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportSelfpickupPoint(string Token)
        {


            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            CurrencyController currencyController = new CurrencyController();
            try
            {
                Token = Token.Replace("+", "%2B").Replace(" ", "%2B");
                if (!CommonFunctionHelper.ValidSession(Token, ref user))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(Token, ref user))
                    {
                        responseModel.msg = "身份识别错误，请重新登录！";
                        return Json(responseModel);
                    }
                }
                string filePath = currencyController.GetUploadFile();
                DataTable dataTable = ExcelHelper.ReadExcelFileAll(filePath, 0);

                // The self-joins follow FPARENTNAME to the parent's FNAME three times, producing
                // one row per district with its city, province and country names and ids; left
                // joins leave a missing ancestor as null.
                string sql = @"select d.FNAME GUO,d.FID GUOID,c.FNAME SHENG,c.FID SHENGID,b.FNAME SHI,b.FID SHIID,a.FNAME QU,a.FID QUID from T_BD_AREACODE a 
left  join T_BD_AREACODE b  on a.FPARENTNAME=b.FNAME 
left  join T_BD_AREACODE c  on b.FPARENTNAME=c.FNAME
left  join T_BD_AREACODE d  on c.FPARENTNAME=d.FNAME
where a.FLEVEL=4;";
                // All shipping channel entries are loaded, without any filter, for matching the
                // sales-channel names given in the sheet.
                sql += "select FID,FNAME from T_BD_SHIPPINGCHANNELENTRY ;";

                DataTableCollection dtc = SqlHelper.Query(sql).Tables;
                DataTable dt = dtc[0];
                DataTable dt2 = dtc[1];

                string sql2 = "";
                // count holds the 1-based number of the first failing row, or 0 when every row
                // matched; area holds the text shown in the failure message.
                int count = 0;
                string area = "";
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    // A cell may list several channels separated by full-width or ASCII commas.
                    // "A，B" becomes A','B, which gives the filter FNAME in ('A','B') and
                    // valueCount 2; finding fewer matches than names fails the row.
                    string value = dataTable.Rows[i]["销售渠道"].ToString().Replace("，", ",").Replace(",", "','");
                    int valueCount = dataTable.Rows[i]["销售渠道"].ToString().Replace("，", ",").Split(',').Count();
                    // Quotes are doubled before the commas are turned into quote separators, so an
                    // apostrophe inside a channel name cannot break the IN list.
                    string inList = EscapeFilterValue(dataTable.Rows[i]["销售渠道"].ToString()).Replace("，", ",").Replace(",", "','");
                    DataRow[] drSC = dt2.Select(" FNAME in ('"+ inList + "')");
                    if (drSC.Count() < valueCount)
                    {
                        area = value + "销售渠道";
                        count = i + 1;
                        break;
                    }
                    string arrFID="";
                    string arrName = "";
                    // Split always yields at least one element, so valueCount is at least 1 here
                    // and drSC is never empty; the Substring calls that drop the trailing comma
                    // therefore have a comma to remove.
                    for(int j = 0; j < drSC.Count(); j++)
                    {
                        arrFID += drSC[j]["FID"]?.ToString()+",";
                        arrName+= drSC[j]["FNAME"]?.ToString() + ",";
                    }
                    arrFID = arrFID.Substring(0, arrFID.Length-1);
                    arrName = arrName.Substring(0, arrName.Length - 1);
                        string guo = dataTable.Rows[i]["目的地"].ToString();
                        string sheng = dataTable.Rows[i]["省"].ToString();
                        string shi = dataTable.Rows[i]["市"].ToString();
                        string qu = dataTable.Rows[i]["区"].ToString();
                        string S_name = dataTable.Rows[i]["自提点"].ToString();
                        string S_address = dataTable.Rows[i]["详细地址"].ToString();
                        string U_name = dataTable.Rows[i]["姓名/企业名"].ToString();
                        string Phone = dataTable.Rows[i]["手机"].ToString();
                        string Telephone = dataTable.Rows[i]["电话"].ToString();
                        string S_postcode = dataTable.Rows[i]["邮政编码"].ToString();
                        string areaName = "";
                        // The location is matched by province, city and district names only, and
                        // the first match is used; area is set before the check so that the
                        // failure message shows the row's full location.
                        DataRow[] drsPort = dt.Select("  SHENG='" + EscapeFilterValue(sheng) + "' and SHI='" + EscapeFilterValue(shi) + "' and QU='" + EscapeFilterValue(qu) + "' ");
                        area = guo+","+sheng + "," + shi + "," + qu;
                        if (drsPort.Count() == 0)
                        {
                            count = i + 1;
                            break;
                        }
                        // The ids are joined from country down to district and keep a trailing
                        // comma, for example "1,5,9,12,".
                        areaName = drsPort[0]["GUOID"]?.ToString() + "," + drsPort[0]["SHENGID"]?.ToString() + "," + drsPort[0]["SHIID"]?.ToString() + "," + drsPort[0]["QUID"]?.ToString() + ",";
                        
                        // Each row adds one INSERT; every text value, the joined id and name lists
                        // included, is passed through EscapeSql.
                        sql2 += @"INSERT INTO T_BD_SELFPICKUPPOINT(FSELFPICKUPPOINT ,FDETAILLADDRESS ,FFORAREA ,FFORAREAID,FFULLNAME,FTEL ,FPHONE,FPOSTALCODE,FSHIPPINGIDS,FSHIPPINGNAMES)VALUES('" + EscapeSql(S_name) + "','" + EscapeSql(S_address) + "','" + EscapeSql(area) + "','" + EscapeSql(areaName) + "','" + EscapeSql(U_name) + "','" + EscapeSql(Phone) + "','" + EscapeSql(Telephone) + "','" + EscapeSql(S_postcode) + "','" + EscapeSql(arrFID) + "','" + EscapeSql(arrName) + "');";
                }
                // As in ExportArea, the batch runs only when no row failed its channel or location
                // lookup.
                if (count == 0)
                {
                    int num = SqlHelper.ExecuteSQL(sql2);
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "导入成功条数" + num;
                }
                else
                {
                    responseModel.code = HttpResponseCode.Fail;
                    responseModel.msg = "第(" + count + ")行的" + area + "未找到";
                }

                string sqlstr2 = "";

                string result = SqlHelper.TurnBatchInserOrUpdateSql(dataTable, ref sqlstr2, "Y");

            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("导入失败：{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }



        /// <summary>
        /// 获取百世的运单详细信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFromBestInc(BestIncWayBillModel BestIncWayBill)
        {

            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(BestIncWayBill.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }

                // Users whose post name contains "销售" have SalerId set to their own user id before
                // the query runs.
                if (CommonFunctionHelper.ValidSession(BestIncWayBill.Token, ref user))
                {
                    if (user != null)
                    {
                        if (!string.IsNullOrWhiteSpace(user.PostName) && user.PostName.Contains("销售"))
                        {
                            BestIncWayBill.SalerId = user.UserId;
                        }
                    }
                }
                // The DAL returns the full result list; any paging happens afterwards, in memory.
                List<BestIncWayBillModel> reqs = BestIncDALHelper.QueryWayBillFromBestInc(BestIncWayBill, user);

                // Paging applies only when page and limit are both positive; count then holds the
                // total before paging. With page 3 and limit 20, rows 41 to 60 are returned.
                // Otherwise count is left unset and every row is returned.
                if (BestIncWayBill.page > 0 && BestIncWayBill.limit > 0)
                {
                    responseModel.count = reqs.Count;
                    reqs = reqs.Skip((BestIncWayBill.page - 1) * BestIncWayBill.limit).Take(BestIncWayBill.limit).ToList();
                }
              
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = reqs;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.QueryWayBill, "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }


        /// <summary>
        /// 百世快递批量下单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder(WayBillModels wayBillModels)
        {

            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(responseModel);
                }
                int total = wayBillModels.BestIncWayBills.Count;
                int successCount = 0;
                int failCount = 0;
                string msg = "";
                // The company is looked up in CommonCache from the lower-cased request URL before
                // any item is pushed.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<BestIncWayBillModel> reqs = new List<BestIncWayBillModel>();
             
                // Each item is pushed on its own. An exception counts as a failure and adds the
                // item's Id and message to msg; a false return adds to neither counter.
                foreach (BestIncWayBillModel item in wayBillModels.BestIncWayBills)
                {
                    try
                    {
                        bool isOK = BestIncDALHelper.BatchCreateOrder(item, user);
                        if (isOK) successCount++;
                    }
                    catch (Exception exa)
                    {
                        failCount++;
                        msg = msg + string.Format("；{0}异常,{1}",item.Id, exa.Message);
                    }
                }
                // Any shortfall against total reports Fail along with the counts. An empty list
                // also lands here, because total 0 leaves successCount at 0.
                if(successCount==0 || successCount != total)
                {
                    // The anonymous type's property names become the JSON keys that clients read
                    // in data.
                    var resultSummary = new
                    {
                        total = total,
                        success = successCount,
                        faiil = failCount
                    };
                    responseModel.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", msg);
                    responseModel.data = resultSummary;
                    responseModel.code = HttpResponseCode.Fail;
                    logger.Info("CheckWaybill完成，" + JsonConvert.SerializeObject(responseModel));
                    return Json(responseModel);
                }

                var result = new
                {
                    total = total,
                    success= successCount,
                    faiil=failCount
                };
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
                responseModel.msg = "推送完成";
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }

            logger.Info("推送完成，" + JsonConvert.SerializeObject(responseModel));
            return Json(responseModel);
        }

        /// <summary>
        /// Validates the token, sets the company from the request URL, and returns the DAL's label
        /// string as data; the final response is logged whether it succeeded or failed.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetBestIncLabelFile(BestIncWayBillModel BestIncWayBill)
        {

            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(BestIncWayBill.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string result = BestIncDALHelper.BatchGetOrderLabel(BestIncWayBill, user);
                responseModel.data = result;
                responseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("打单失败：{0}！", ex.Message);
                logger.Error("打单失败", ex);
            }

            logger.Info("打单完成，" + JsonConvert.SerializeObject(responseModel));
            return Json(responseModel);
        }

        /// <summary>
        /// Doubles single quotes so that a value can sit inside a single-quoted SQL literal; null
        /// is returned unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Applies the same doubling for DataTable.Select filter expressions, where a doubled
        /// apostrophe inside a quoted string also stands for one apostrophe.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
