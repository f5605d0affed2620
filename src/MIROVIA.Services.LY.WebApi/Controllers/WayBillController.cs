/*
 * Web API actions for waybills and delivery express records. Each action resolves the caller's
 * session from a token, trying the regular session check first and the external one only if that
 * fails, before it touches any data. The PDF upload saves the posted file to a local folder,
 * pushes it to OSS, deletes the local copy and stores the public URL on the waybill row. XML
 * generation, export and IO/DO updates set the login company from the request URL and pass the
 * work to WayBillDALHelper. Unclaimed-package queries and claims run SQL against
 * T_SAL_DELIVERYEXPRESS directly, and the device push endpoint uses the interface session check;
 * failures come back as JSON with a failure code, not as HTTP errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.DRANEVIK;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes.
        /// </summary>
        const int MaxFileSize = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// Takes the waybill id from the query string and the token and file from the multipart
        /// form; returns code 0 with the stored file name and public URL, or code 1 with a message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveWayBillPDF(string ExpressId)
        {
            UserSession userSession = new UserSession();
            // The body is a file upload with no bound model, so the token is read from the form
            // field "Token".
            string token = HttpContext.Current.Request.Form.Get("Token");
            //验证Token
            if (!CommonFunctionHelper.ValidSession(token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(token, ref userSession))
            {
                return Json(new { code = 1, msg = "身份识别错误，请重新登录！" });
            }
            // Only the first posted file is handled; a request with no file falls through to the
            // failure message at the end.
            if (HttpContext.Current.Request.Files.Count > 0)
            {
                try
                {
                    var file = HttpContext.Current.Request.Files[0];
                    string fileName = "";//两类图片的命名方式需要单独处理
                    string rawName = System.IO.Path.GetFileName(file.FileName).Replace(" ", "");
                    // The local name is a new GUID plus the original extension, so two uploads
                    // with the same client file name never overwrite each other on disk.
                    string fullName = HttpContext.Current.Server.MapPath("~/Image/") + Guid.NewGuid().ToString() + System.IO.Path.GetExtension(rawName);
                    //本地文件访问路径
                    string visitUrl = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                    // A missing visit URL throws here; the catch below turns it into a code 1
                    // reply carrying this message.
                    if (string.IsNullOrWhiteSpace(visitUrl))
                    {
                        throw new Exception("OSSSrvFileVisitUrl 没有配置，请先配置此值");
                    }
                    // The limit here is 10 × 1024 × 1000 = 10,240,000 bytes and is checked before
                    // saving, so a file of 10,300,000 bytes is rejected and never written to disk.
                    if (file.ContentLength > 10 * 1024 * 1000)
                    {

                        return Json(new { code = 1, msg = "文件太大，已超过10M.上传失败" });
                    }
                    //保存到本地
                    file.SaveAs(fullName);

                    {
                        Random rand = new Random();
                        // fileName is still empty at this point, so the OSS key is always built as
                        // "FIN_" + timestamp + random int + byte length + "_" + the space-stripped
                        // name; for example, a 2048-byte "a b.pdf" gives a key ending in
                        // "2048_ab.pdf".
                        if (string.IsNullOrEmpty(fileName))
                            fileName = string.Format("FIN_{0}{1}{2}_{3}", DateTime.Now.ToString("yyyyMMddHHmmssms"), rand.Next(), file.ContentLength, rawName);
                    }
                    //上传到OSS
                    bool result = OSSHelper.PutObject(fileName, fullName);
                    //访问地址
                    string visitAddress = visitUrl + fileName;
                    // The local copy is deleted after the OSS attempt whether or not it succeeded,
                    // so the OSS object is the only copy kept.
                    fileoperate.DeleteFile(fullName);

                    //保存至数据库
                    if (result)
                    {
                        long expressFid;
                        // The id is parsed only after the upload, so a non-numeric id returns
                        // failure after the object is already in OSS.
                        if (!long.TryParse(ExpressId, out expressFid))
                            return Json(new { code = 1, msg = "上传失败" });
                        // Single quotes are doubled so the URL can sit inside an N'...' SQL
                        // literal.
                        string sqlAddress = visitAddress.Replace("'", "''");

                        string sql = "update T_SAL_WayBill set FPDF= N'" + sqlAddress + "' where fid=" + expressFid;

                        // The current FPDF value decides whether the URL replaces it or is added
                        // to it.
                        DataTable dt = SqlHelper.Query("select FPDF from T_SAL_WayBill where fid=" + expressFid).Tables[0];
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            string Longurl = dt.Rows[0]["FPDF"] != null ? dt.Rows[0]["FPDF"].ToString() : "";
                            // An existing value gets the new URL appended after a '?' separator,
                            // so "u1" becomes "u1?u2"; an empty value is overwritten. If no row
                            // matches the id, the plain update affects nothing and the reply is
                            // still success.
                            if (string.IsNullOrEmpty(Longurl))
                            { }
                            else
                                sql = "update T_SAL_WayBill set FPDF = FPDF + N'?" + sqlAddress + "' where fid=" + expressFid;

                        }
                        SqlHelper.ExecuteSQL(sql);
                        // Size is reported in KB rounded to two places, e.g. 1536 bytes gives
                        // "1.5KB".
                        return Json(new { code = 0, msg = "上传成功:" + Math.Round(file.ContentLength / 1024.00, 2) + "KB", fileName = fileName, networkPath = visitAddress });
                    }
                    return Json(new { code = 1, msg = "上传失败" });
                }
                catch (Exception ex)
                {
                    return Json(new { code = 1, msg = ex.Message });
                }
            }
            return Json(new { code = 1, msg = "上传图片失败" });
        }




        /// <summary>
        /// The token comes from the first list element only; an empty list leaves wayBillModel
        /// null, and the token access inside the try then fails and comes back as the error
        /// message.
        /// </summary>
        public IHttpActionResult GenerateXml(List<V_WayBillModel> wayBillModelList)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            V_WayBillModel wayBillModel = wayBillModelList.FirstOrDefault();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format(@"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The DAL code reads the login company from the session, and that company is
                // derived from the lowercased request URI.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                string msg = "";
                // The helper returns a file path, or "" with the reason written into msg.
                string filepath = WayBillDALHelper.GenerateXml(userSession, wayBillModelList, ref msg);
                if (filepath != "")
                {
                    // On success the message field carries the generated file path rather than
                    // text.
                    httpResponseModel.code = HttpResponseCode.Success;
                    //消息内容为文件路径
                    httpResponseModel.msg = filepath;
                }
                else
                {
                    httpResponseModel.msg = msg;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("生成XMl：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "生成XMl", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }
        /// <summary>
        /// Exports waybills by creation date; the path comes back in msg as in GenerateXml.
        /// </summary>
        public IHttpActionResult WaybillExportbyCreateDate(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format(@"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                string msg = "";
                // This helper does not fill msg, so an empty path is returned as failure with an
                // empty message.
                string filepath = WayBillDALHelper.WaybillExportbyCreateDate(userSession, v_WayBillModel);
                if (filepath != "")
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    //消息内容为文件路径
                    httpResponseModel.msg = filepath;
                }
                else
                {
                    httpResponseModel.msg = msg;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("导出运单失败，原因：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "导出运单失败", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// Updates IO/DO data for waybills; which DAL routine runs depends on the login company
        /// resolved from the request URL.
        /// </summary>
        public IHttpActionResult updateIIODO(UpdateIODOMODEL updateIODOMODEL)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(updateIODOMODEL.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(updateIODOMODEL.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format(@"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                string msg = "";
                bool result = false;
                // One fixed company name is sent to the PelvoLin variant; every other company uses
                // the general update.
                if (userSession.LoginCompany=="东马")
                {
                    result = WayBillDALHelper.updateIIODO_PelvoLin(userSession,updateIODOMODEL);

                }
                else
                {
                    result = WayBillDALHelper.updateIIODO(userSession, updateIODOMODEL);
                }
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "成功";
                }
                else
                {
                    httpResponseModel.msg = "失败";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("导出运单失败，原因：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "导出运单失败", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// Returns the receipt linked to a waybill through T_SAL_WayBill_R, or success with null
        /// data when no link exists.
        /// </summary>
        public IHttpActionResult QueryWayBill_R(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format(@"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // bresult is never set false, so the code is success unless an exception is
                // thrown.
                bool bresult = true;

                // Only the first link row is used when a waybill has several.
                DataTable dt = SqlHelper.Query("select * from T_SAL_WayBill_R where FwayBillId=" + wayBillModel.Id).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    string rid = dt.Rows[0]["FRECEIPTID"].ToString();
                    // long.Parse throws on an empty or non-numeric receipt id, and the catch turns
                    // that into a failure reply.
                    ReceiptModel receiptModel = new ReceiptModel() { Id = long.Parse(rid) };
                    List<ReceiptModel> DTreceipt = ReceiptDALHelper.QueryReceipt(userSession, receiptModel);
                    // The first receipt whose CancelStatus is not "1" is returned; if all are
                    // cancelled, data is null.
                    httpResponseModel.data = DTreceipt.Where(s => s.CancelStatus != "1").FirstOrDefault();

                }
                if (bresult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format(@"认领包裹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "认领包裹", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 查询未认领快递单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        public Response QueryPackingNoCustomer(WayBillModel wayBillModel)
        {
            // Returns a Response object directly instead of IHttpActionResult; code 1 marks
            // failure.
            Response response = new Response();
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref userSession))
                {
                    response.code = 1;
                    response.msg = "身份识别错误，请重新登录！";
                    return response;
                }
                // Unclaimed express records are those with FCUSTOMERID = 0; the stock name comes
                // from a left join, so records with no matching stock are still listed.
                string fieldString = @"select a.FID,a.FEXPRESSNO,a.FSTORAGEDATE,b.FNAME StockName,a.FREMARKS
                                                    from  T_SAL_DELIVERYEXPRESS a left join  T_BD_STOCK b on a.FSTOCKID=b.FID 
                                                     where  1=1 and a.FCUSTOMERID=0 ";
                if (!string.IsNullOrEmpty(wayBillModel.ExpressNo))
                {
                    // Partial match on the express number, with quotes doubled for the LIKE
                    // literal.
                    fieldString += string.Format(" and a.FEXPRESSNO like '%{0}%'", wayBillModel.ExpressNo.Replace("'", "''"));
                }
                fieldString += " order by  a.FID desc";
                DataTable dtDetail = SqlHelper.Query(fieldString).Tables[0];
                // The whole result is serialized first and kept as-is unless both paging values
                // are set and there are more rows than one page.
                object obj = Transformation.ToObject<object>(Transformation.ToJson1(dtDetail));
                if (wayBillModel.limit != 0 && wayBillModel.page != 0)
                {
                    if (dtDetail != null && dtDetail.Rows.Count > wayBillModel.limit)
                    {
                        // Example: page 3, limit 20 skips 40 rows and takes 20, so 45 rows yield
                        // rows 41–45. A page past the end gives an empty sequence, which
                        // CopyToDataTable rejects with an exception, so the reply becomes an
                        // error.
                        DataTable dtnew = dtDetail.AsEnumerable().Skip((wayBillModel.page - 1) * wayBillModel.limit).Take(wayBillModel.limit).CopyToDataTable();
                        obj = Transformation.ToObject<object>(Transformation.ToJson1(dtnew));
                    }
                }
                // Total counts all matching rows before paging, so the client can compute the page
                // count.
                var total = dtDetail.Rows.Count;

                response = response.ReturnMsg("查询成功", obj, total);
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, goes back to the caller.
                response.msg = ex.ToString();
                response.code = 1;
                CommonController.WriteErroLog(userSession, "查询未认领包裹", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return response;
        }
        /// <summary>
        /// Assigns a customer to one or more unclaimed express numbers and reports the result of
        /// each number.
        /// </summary>
        [HttpPost]

        public IHttpActionResult ClaimPackingNoCustomer(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format(@"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append("UPDATE  T_SAL_DELIVERYEXPRESS SET  ");
                // The SET clause is built once and reused for every number; a null remark formats
                // as an empty string, so FREMARKS is cleared.
                stringBuilder.Append(string.Format(" FCUSTOMERID='{0}',FREMARKS='{1}' ", wayBillModel.CustomerId, wayBillModel.Remarks == null ? null : wayBillModel.Remarks.Replace("'", "''")));
                //客户信息
                DataTable dtCen = SqlHelper.Query("select * from T_BD_CUSTOMER where fid=" + wayBillModel.CustomerId).Tables[0];
                // The company id is added only when the customer exists; otherwise only the
                // customer and remarks are set.
                if (dtCen.Rows.Count > 0)
                {
                    stringBuilder.Append(string.Format(",FCOMPANYID='{0}' ", dtCen.Rows[0]["FCOMPANY"]));
                }
                bool bresult = true;
                string msg = "";
                string whereString = "";
                string strs = "";
                // ids is a comma-separated list of express numbers; empty entries are skipped, so
                // "A1,,B2" runs two updates.
                foreach (var strPackingNo in wayBillModel.ids.Split(','))
                {
                    if (string.IsNullOrEmpty(strPackingNo)) { continue; }
                    // The FCUSTOMERID = 0 condition makes a claim take effect only on a record
                    // that is still unclaimed, so a number that is already claimed or unknown
                    // updates 0 rows and is reported as failed.
                    whereString = " where FCUSTOMERID=0 and FEXPRESSNO='" + strPackingNo.Trim().Replace("'", "''") + "'";
                    int iresult = SqlHelper.ExecuteSQL(stringBuilder.ToString() + whereString);
                    if (iresult <= 0)
                    {
                        bresult = false;
                        strs += "单号" + strPackingNo.Trim() + " 认领失败<br />";
                    }
                    else
                    {
                        strs += "单号" + strPackingNo.Trim() + " 认领成功<br />";
                    }
                }
                httpResponseModel.msg = strs;
                // Success requires every number to succeed; msg lists the outcome of each one,
                // separated by HTML line breaks.
                if (bresult)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format(@"认领包裹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, "认领包裹", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// Receives a waybill pushed by an all-in-one device, validated with the interface session
        /// type rather than the user session.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AcceptWaybillInfo(WayBillModel wayBillModel)
        {
            logger.Info("进入接口便开始记录,每次会打一次记录" + wayBillModel);
            // Known data-URI prefixes are stripped so only raw base64 remains; this runs before
            // the try block.
            wayBillModel.Img = wayBillModel.Img.Replace("data:image/png;base64,", "").Replace("data:image/jgp;base64,", "")
                .Replace("data:image/jpg;base64,", "").Replace("data:image/jpeg;base64,", "");
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            InterfaceUserSession userSession = new InterfaceUserSession();

            try
            {
                if (CommonFunctionHelper.ValidInterfaceSession(wayBillModel.Token, ref userSession))
                {
                    if (string.IsNullOrWhiteSpace(wayBillModel.Number))
                    {
                        httpResponseModel.msg = "请输入运单号";
                    }
                    else
                    {
                        // The DAL reply replaces the whole response, including its code and
                        // message.
                        httpResponseModel = WayBillDALHelper.AcceptWaybillInfo(wayBillModel);
                    }
                }
                else
                {
                    httpResponseModel.msg = "身份验证失败";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = "发生错误"+ex.Message;
            }
            // Any failed push, including a failed token check or a missing number, is logged under
            // user id 0 with the waybill number and the failure message.
            if (httpResponseModel.code == HttpResponseCode.Fail)
            {
                UserSession user = new UserSession();
                user.UserId = 0;
                CommonController.WriteErroLog(user, ErrorLogType.ModifyExpress +"，一体机推送运单失败",
                                wayBillModel.Number, false, httpResponseModel.msg);
            }
            return Json(httpResponseModel);
        }
    }






}
