/*
 * Exposes the HTTP POST endpoints for waybill inspection, waybill photo, file and pack queries,
 * file upload, download and management, packing, invoice import, cargo volume changes, and
 * intercept/un-intercept. Most actions follow one pattern: they start a response marked Fail,
 * authenticate the token into a UserSession, hand the model to the matching WayBillDALHelper
 * method, and switch to Success only when that call returns true or returns data. Exceptions are
 * turned into the response message and, in some actions, written to the error log.
 * UpLoadWayBillFile works differently: it reads a multipart form, stages the file on local disk,
 * rejects Office files with macros using ContainsOfficeMacro and ContainsBytes, pushes the file to
 * OSS, and returns an anonymous object in which 0 means success.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL.DRANEVIK;
using MIROVIA.Services.LY.DAL.ToolClass;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        #region 验货、贴标
        /// <summary>
        /// 验货
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WaybillInspection(WaybillPhotoModel waybillPhotoModel)
        {
            // Starting at Fail means every path that does not set Success reports failure,
            // including a DAL call that returns false without throwing, in which case msg stays
            // unset.
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            // Created outside the try so the catch can pass it to the error log; ValidSession
            // fills it through ref.
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession))
                {
                    // This action accepts only tokens that ValidSession recognises; there is no
                    // ExternalValidSession fallback here.
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The company is taken from the lower-cased full request URI through CommonCache,
                // after validation, so the DAL call sees the company matching the address the
                // request arrived on.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // A false result leaves the code at Fail and the message empty; only a thrown
                // exception produces an error text.
                bool result = WayBillDALHelper.WaybillInspection(waybillPhotoModel, userSession);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "验货成功";
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned to the caller, and the full exception detail goes
                // to the log under ModifyWayBill.
                httpResponseModel.msg = string.Format($"验货失败：{ex.Message}！");
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        #endregion


        #region 运输包装相关接口
        /// <summary>
        /// 查询运单图片
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWaybillPhoto(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession)&&!CommonFunctionHelper.ExternalValidSession(waybillPhotoModel.Token,ref userSession))
                {
                    // ExternalValidSession is tried only when ValidSession fails, and both write
                    // into the same userSession by ref, so a token of either kind is accepted.
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // An empty list still counts as success; the caller must check data rather than
                // code to detect "nothing found".
                List<WaybillPhotoModel> info=WayBillDALHelper.QueryWaybillPhoto(waybillPhotoModel);   
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = info;
            }
            catch (Exception ex)
            {
                // Failures here are reported to the caller but not written to the error log.
                httpResponseModel.msg = string.Format($"{ex.Message}！");
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 查询运单文件
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillFile(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //参数验证
                if (waybillPhotoModel == null)
                {
                    // The null check must come before the token check, because reading
                    // waybillPhotoModel.Token on a null body would throw.
                    httpResponseModel.msg = "参数不能为空！";
                    return Json(httpResponseModel);
                }
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession)&&!CommonFunctionHelper.ExternalValidSession(waybillPhotoModel.Token,ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // Success is set whenever the DAL returns, whatever the list holds.
                List<WaybillPhotoModel> info = WayBillDALHelper.QueryWayBillFile(waybillPhotoModel);
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = info;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format($"{ex.Message}！");
                // Logged under QueryWayBill, unlike the modifying actions, which use
                // ModifyWayBill.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }



        /// <summary>
        /// 上传运单文件
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpLoadWayBillFile()
        {
            UserSession userSession = new UserSession();
            // The request is multipart form data rather than a bound JSON model, so the token is
            // read from the form field.
            string token = HttpContext.Current.Request.Form.Get("Token");
            //验证Token
            if (!CommonFunctionHelper.ValidSession(token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(token, ref userSession))
            {
                // This action answers with an anonymous object instead of HttpResponseModel: code
                // 1 means failure and code 0 means success.
                return Json(new { code = 1, msg = "身份识别错误，请重新登录！" });
            }
            // Only the first posted file is handled; any further files are ignored.
            if (HttpContext.Current.Request.Files.Count > 0)
            {
                // Declared outside the try so the catch can remove a staged file when a later step
                // throws.
                string savePath = null;
                try
                {
                    HttpPostedFile file = HttpContext.Current.Request.Files[0];
                    // Only these five extensions pass FileUploadSecurityHelper.ValidateFile; its
                    // result supplies IsValid, ErrorMessage, SafeFileName and FileExtension, which
                    // the later steps use.
                    var allowedExtensions = new[] { ".xls", ".xlsx", ".doc", ".docx", ".pdf" };
                    var uploadResult = FileUploadSecurityHelper.ValidateFile(file, allowedExtensions);
                    if (!uploadResult.IsValid)
                    {
                        return Json(new { code = 1, msg = uploadResult.ErrorMessage });
                    }
                    // The FileName form field is optional; when it is blank, fileName stays empty
                    // and the key is built from SafeFileName alone.
                    string fileName = "";
                    if (!string.IsNullOrWhiteSpace(HttpContext.Current.Request.Form.Get("FileName")))
                        fileName = FileUploadSecurityHelper.CleanFileName(HttpContext.Current.Request.Form.Get("FileName").Trim());
                    // Files are staged under the application's Image folder, which is created the
                    // first time it is needed.
                    string baseDir = HttpContext.Current.Server.MapPath("~/Image/");
                    if (!Directory.Exists(baseDir))
                    {
                        Directory.CreateDirectory(baseDir);
                    }
                    // The staged name comes from the validator's SafeFileName, not from the
                    // client's file name.
                    savePath = Path.Combine(baseDir, uploadResult.SafeFileName);
                    // The file must be on disk before the macro check, because ContainsOfficeMacro
                    // reads from the path.
                    file.SaveAs(savePath);
                    // A file with a macro, or one that cannot be inspected, is deleted from
                    // staging and rejected before anything is sent to OSS.
                    if (ContainsOfficeMacro(savePath, uploadResult.FileExtension))
                    {
                        if (File.Exists(savePath))
                        {
                            fileoperate.DeleteFile(savePath);
                        }
                        return Json(new { code = 1, msg = "不允许上传带宏的Office文件" });
                    }

                    // With a FileName of "Plan" and a SafeFileName of "a.pdf", the key is
                    // CleanFileName("Plan") + "_a.pdf". fileName was already cleaned when it was
                    // read, so it passes through CleanFileName a second time here.
                    string fileKey = string.IsNullOrEmpty(fileName) ? uploadResult.SafeFileName : FileUploadSecurityHelper.CleanFileName(fileName) + "_" + uploadResult.SafeFileName;
                    // The upload result is kept, and the local copy is deleted next whether or not
                    // PutObject succeeded.
                    bool upOSSRes = OSSHelper.PutObject(fileKey, savePath);
                    if (File.Exists(savePath))
                    {
                        fileoperate.DeleteFile(savePath);
                    }
                    // The visit URL is read after the upload. If it is missing, the exception goes
                    // to the catch and the caller receives a failure message regardless of
                    // upPSSRes.
                    string ossFileUrl = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                    if (string.IsNullOrWhiteSpace(ossFileUrl))
                    {
                        throw new Exception("OSSSrvFileVisitUrl 没有配置，请先配置此值");
                    }
                    // Trailing slashes are trimmed so exactly one separator joins the base and the
                    // key; "base/" or "base" plus "a.pdf" both give "base/a.pdf".
                    ossFileUrl = ossFileUrl.TrimEnd('/') + "/" + fileKey;
                    if (upOSSRes)
                        return Json(new { code = 0, msg = "上传成功", fileName = fileKey, fileUrl = ossFileUrl });
                    else
                        return Json(new { code = 1, msg = "上传失败" });
                }
                catch (Exception ex)
                {
                    // The staged file is removed on any exception, and that delete is wrapped so a
                    // second failure cannot replace the original error message.
                    if (!string.IsNullOrEmpty(savePath) && File.Exists(savePath))
                    {
                        try { fileoperate.DeleteFile(savePath); } catch { }
                    }
                    return Json(new { code = 1, msg = "上传失败：" + ex.Message });
                }
            }
            else
            {
                // A request without any file gets code 1 and no work is done.
                return Json(new { code = 1, msg = "请选择要上传的文件" });
            }
        }

        /// <summary>
        /// 下载运单文件
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DownloadWayBillAllFile(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //参数验证
                if (waybillPhotoModel == null)
                {
                    httpResponseModel.msg = "参数不能为空！";
                    return Json(httpResponseModel);
                }
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The DAL returns a string, and on success the action carries it in msg rather
                // than data. An empty or whitespace result leaves Fail with no message.
                string getDownloadData = WayBillDALHelper.DownloadWayBillAllFile(userSession, waybillPhotoModel);
                if (!string.IsNullOrWhiteSpace(getDownloadData))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = getDownloadData;
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format($"{ex.Message}！");
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 运单文件管理
        /// </summary>
        /// <param name="waybillPhotoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillUploadFile(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //参数验证
                if (waybillPhotoModel == null)
                {
                    httpResponseModel.msg = "参数不能为空！";
                    return Json(httpResponseModel);
                }
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The same DAL call handles both adding and deleting files; which one happens
                // depends on the model.
                bool result = WayBillDALHelper.WayBillUploadFile(userSession, waybillPhotoModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    // The message is chosen by comparing FormNO, ignoring case, with the literal
                    // that marks a deletion; every other value is reported as an upload.
                    httpResponseModel.msg = string.Equals(waybillPhotoModel.FormNO, "删除", StringComparison.OrdinalIgnoreCase) ? "删除成功！" : "上传成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format($"上传失败：{ex.Message}！");
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// Decides by extension. .xlsx and .docx are zip packages and count as macro-bearing if any
        /// entry path ends in vbaProject.bin. .xls and .doc are scanned byte by byte for the
        /// _VBA_PROJECT marker. Any other extension, such as .pdf, returns false. Any exception
        /// returns true, so an unreadable file is treated as containing macros and rejected.
        /// </summary>
        private bool ContainsOfficeMacro(string filePath, string extension)
        {
            try
            {
                if (".xlsx".Equals(extension, StringComparison.OrdinalIgnoreCase)
                    || ".docx".Equals(extension, StringComparison.OrdinalIgnoreCase))
                {
                    // ZipFile.OpenRead throws on a file that is not a valid zip, which sends
                    // control to the catch and yields true.
                    using (var archive = ZipFile.OpenRead(filePath))
                    {
                        return archive.Entries.Any(entry => entry.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (".xls".Equals(extension, StringComparison.OrdinalIgnoreCase)
                    || ".doc".Equals(extension, StringComparison.OrdinalIgnoreCase))
                {
                    // The whole file is loaded into memory, so the scan cost grows with the upload
                    // size.
                    var bytes = File.ReadAllBytes(filePath);
                    // The marker is searched in two encodings: single-byte ASCII, and UTF-16
                    // little-endian, where "_V" becomes 5F 00 56 00. The second call runs only
                    // when the first finds nothing.
                    return ContainsBytes(bytes, Encoding.ASCII.GetBytes("_VBA_PROJECT")) ||
                        ContainsBytes(bytes, Encoding.Unicode.GetBytes("_VBA_PROJECT"));
                }

                return false;
            }
            catch
            {
                // Failing closed: a corrupt or locked file is reported as containing a macro.
                return true;
            }
        }

        /// <summary>
        /// Naive substring search that tries every start offset and compares up to the full pattern
        /// at each; the worst case is source length times pattern length.
        /// </summary>
        private bool ContainsBytes(byte[] source, byte[] pattern)
        {
            // A null input, an empty pattern, or a source shorter than the pattern returns false
            // without looping.
            if (source == null || pattern == null || pattern.Length == 0 || source.Length < pattern.Length)
                return false;

            // The bound is inclusive, so the last window ends exactly at the last byte; for a
            // source of 5 bytes and a pattern of 3, i runs 0, 1, 2.
            for (int i = 0; i <= source.Length - pattern.Length; i++)
            {
                int j = 0;
                for (; j < pattern.Length; j++)
                {
                    // The first mismatch ends the inner loop early, leaving j below
                    // pattern.Length.
                    if (source[i + j] != pattern[j])
                    {
                        break;
                    }
                }
                // j reaches pattern.Length only when every byte matched, which proves a full match
                // at offset i.
                if (j == pattern.Length)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// 查询运单打包信息
        /// </summary>
        /// <param name="waybillPhotoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWaybillPackInfo(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(waybillPhotoModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // As with the photo query, an empty list is still returned with Success.
                List<WaybillPhotoModel> info = WayBillDALHelper.QueryWaybillPackInfo(waybillPhotoModel);
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = info;
            }
            catch (Exception ex)
            {
                // Failures are reported but not logged.
                httpResponseModel.msg = string.Format($"{ex.Message}！");
            }
            return Json(httpResponseModel);
        }


        /// <summary>
        /// 打包
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WaybillPack(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The company is resolved from the request URI before packing so the DAL receives
                // it in userSession.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Only internal tokens are accepted for packing; false from the DAL leaves Fail
                // without a message.
                bool result = WayBillDALHelper.WaybillPack(waybillPhotoModel, userSession);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "打包成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format($"打包失败：{ex.Message}！");
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        #endregion


        #region 发票相关

        /// <summary>
        /// excel导入发票
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportWayBillInvoice(ImportWayBillModel importWayBill)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // CreaterId is overwritten with the session user, so any value sent by the client
                // is discarded.
                importWayBill.CreaterId = userSession.UserId;
                // The DAL returns a BatchWaybillDeclare, which is the same type
                // BatchAddWaybillInvoice accepts, and it is passed back to the caller as data.
                BatchWaybillDeclare batchWaybillDeclare = WayBillDALHelper.ImportWayBillInvoice(importWayBill);
                // Success is set once the DAL returns, whatever the object holds; only an
                // exception reports failure, and that failure is not logged.
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.msg = "导入发票信息成功！";
                httpResponseModel.data = batchWaybillDeclare;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format($"导入发票信息失败：{ex.Message}！");
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// The session only gates access here: the DAL call receives the declaration alone, with no
        /// userSession, and a false result leaves Fail with no message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchAddWaybillInvoice(BatchWaybillDeclare batchWaybillDeclare)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(batchWaybillDeclare.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                bool result = WayBillDALHelper.BatchAddWaybillInvoice(batchWaybillDeclare);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "导入成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format($"导入失败：{ex.Message}！");
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        #endregion

        #region 包裹相关

        /// <summary>
        /// 运单包裹收货
        /// </summary>
        [HttpPost]
        public IHttpActionResult WayBillReceiving(WayBillVolumeModel wayBillVolumeModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(wayBillVolumeModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillVolumeModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // CreaterId comes from the session, which for an external token is whatever
                // ExternalValidSession placed in userSession.
                wayBillVolumeModel.CreaterId = userSession.UserId;
                // The company is set after CreaterId and before the DAL call, which reads both
                // through the model and the session.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool result = WayBillDALHelper.WayBillReceiving(wayBillVolumeModel, userSession);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "收货成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = $"收货失败：{ex.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 修改运单货物
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyWayBillVolume(WayBillVolumeModel wayBillVolumeModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(wayBillVolumeModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillVolumeModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // Internal and external tokens are both allowed, and the company is set from the
                // request URI before the volume change.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool result = WayBillDALHelper.ModifyWayBillVolume(wayBillVolumeModel, userSession);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "修改运单货物信息成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = $"修改运单货物信息失败：{ex.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        /// <summary>
        /// 删除运单货物
        /// </summary>

        [HttpPost]
        public IHttpActionResult DeleteWayBillVolume(WayBillVolumeModel wayBillVolumeModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(wayBillVolumeModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // Deletion accepts only internal tokens; note that the DAL takes userSession first
                // and the model second here.
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // A false result leaves Fail with no message.
                bool result = WayBillDALHelper.DeleteWayBillVolume(userSession, wayBillVolumeModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = $"删除失败：{ex.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }


        /// <summary>
        /// 清除运单货物
        /// </summary>
        [HttpPost]
        public IHttpActionResult ClearWayBillVolume(WayBillVolumeModel wayBillVolumeModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(wayBillVolumeModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The clear action uses the same argument order and the same success text as the
                // single delete, so the caller cannot tell the two apart from the message.
                bool result = WayBillDALHelper.ClearWayBillVolume(userSession, wayBillVolumeModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    // The success text is the same as in DeleteWayBillVolume.
                    httpResponseModel.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = $"删除失败：{ex.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        #endregion

        #region 截单/反截单
        /// <summary>
        /// 修改运单状态
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateCompleteWayBill(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel() { code = HttpResponseCode.Fail };
            UserSession userSession = new UserSession();
            try
            {
                //验证Token
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(forbiddenModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format($"身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // No LoginCompany is set before this call, so the DAL receives userSession exactly
                // as the validation step left it.
                bool result = WayBillDALHelper.UpdateCompleteWayBill(userSession, forbiddenModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    // One message covers both directions; the model passed in decides whether the
                    // waybill is intercepted or released.
                    httpResponseModel.msg = "截单/反截单成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = $"截单/反截单失败：{ex.Message}！";
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
        #endregion
    }
}
