/*
 * Exposes the container (cabinet) workflow as HTTP POST endpoints: pushing container data,
 * checking and scanning loading and unloading, storage, unloading, moving waybills into and out of
 * the warehouse, sign-for, attachments, and returning waybills to the warehoused state. Most
 * actions follow one path. They build a response that starts as Fail, validate the request token
 * into a UserSession, sometimes tag that session with a company name taken from the request URL,
 * and pass the work to ContainerDALHelper. The helper's result is turned into Success, and
 * exceptions become a Fail message, usually also written to the error log. Two list queries page
 * their results in memory, and one upload action reads the multipart form directly and answers in
 * a different JSON shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.DRANEVIK;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// 推送柜子信息
        /// </summary>
        /// <param name="batchWaybillDeclare"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchPushContainer_YH(BatchWaybillDeclare batchWaybillDeclare)
        {
            // The response is Fail by default and switches to Success only when the DAL call
            // returns true. A false result therefore comes back as Fail with no message set, so
            // clients must treat an empty msg as a failure too.
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            // The session is created up front rather than left null so the catch block can always
            // hand an object to the error log. This matters when the exception occurs before
            // ValidSession fills it, for example when a null request body makes the .Token access
            // throw.
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(batchWaybillDeclare.Token, out currentMember))
                {
                    // The token check comes first, and an invalid token returns here without
                    // reaching the DAL or the error log.
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }

                // The company name is resolved from the full request URL after lowercasing it, so
                // the address the client called decides the company. This DAL call takes only the
                // request model, so here the session is used by the error log below.
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                bool flag = ContainerDALHelper.BatchPushContainer_YH(batchWaybillDeclare);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"推送柜子信息到TT成功！";
                }
            }
            catch (Exception ex)
            {
                // The client gets only the exception message, while the fuller detail from
                // GetExceptionMessage goes to the error log with an empty waybill number.
                httpRes.msg = $"推送恒达柜子信息到TT失败：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 检查装柜信息
        /// </summary>
        /// <param name="containerLoadingModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckContainerLoadingInfo(ContainerLoadingModel containerLoadingModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();

            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(containerLoadingModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                var res = ContainerDALHelper.CheckContainerLoadingInfo(containerLoadingModel, currentMember);
                // Unlike the push and scan actions, success here does not depend on the value
                // returned. Any result that comes back without throwing, including null or an
                // empty list, is reported as Success and sent as data.
                httpRes.code = HttpResponseCode.Success;
                httpRes.data = res;
            }
            catch (Exception ex)
            {
                // A failed check is reported as Fail with the exception text, and the result data
                // is left unset.
                httpRes.msg = $"检查装柜信息结果：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 柜子运单装车扫描
        /// </summary>
        /// <param name="containerLoadingModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ContainerLoadingScan(ContainerLoadingModel containerLoadingModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            // opType starts as the loading label and serves both as the message prefix and as the
            // log category string, so it has to be settled before the DAL call and before any
            // exception can reach the catch block.
            string opType = "柜子装车扫描";
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(containerLoadingModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                // Only the exact string "2" switches to the unloading label, and any other value,
                // including null, keeps the loading label. The same model, IsLoading included,
                // goes to ContainerDALHelper.ContainerLoadingScan in both cases.
                if (containerLoadingModel.IsLoading == "2")
                {
                    opType = "柜子卸车扫描";
                }
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                bool flag = ContainerDALHelper.ContainerLoadingScan(containerLoadingModel, currentMember);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"{opType}成功！";
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"{opType}失败：{ex.Message}！";
                // This log call passes the opType text instead of an ErrorLogType value and
                // records the scanned WayBillNumber, so a failed scan can be traced by waybill.
                CommonController.WriteErroLog(currentMember, opType, containerLoadingModel.WayBillNumber, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 查询柜子待入库/待出仓列表
        /// </summary>
        /// <param name="containerStorage"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryContainerStorage(ContainerStorageModel containerStorage)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(containerStorage.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                // initCurrentLoginCompany is called with the request URI before the company name
                // is resolved. Only the two list queries and the download action make this call.
                CommonCache.initCurrentLoginCompany(Request.RequestUri);
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                List<ContainerStorageModel> res = ContainerDALHelper.QueryContainerStorage(containerStorage, currentMember);

                //如果查询参数有分页，则用客户端分页处理
                if (containerStorage.page > 0 && containerStorage.limit > 0)
                {
                    // Paging happens in memory after the whole result set is fetched: count holds
                    // the total before slicing, and page is 1-based. For example, with 95 rows,
                    // page 3 and limit 20 give count 95, skip 40 rows and return rows 41 to 60.
                    // Page 6 skips 100 and returns an empty list with count still 95. When page or
                    // limit is zero or negative, the whole list is returned and count is left
                    // unset.
                    httpRes.count = res.Count;
                    res = res.Skip((containerStorage.page - 1) * containerStorage.limit).Take(containerStorage.limit).ToList();
                }

                httpRes.code = HttpResponseCode.Success;
                httpRes.data = res;
            }
            catch (Exception ex)
            {
                httpRes.msg = $"查询待入库柜子信息：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 柜子入库
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ContainerStorage(ContainerModel containerModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                // The creator id is overwritten with the logged-in user's id, so any CreaterId
                // sent by the client is replaced before the DAL sees the model.
                containerModel.CreaterId = currentMember.UserId;
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                bool flag = ContainerDALHelper.ContainerStorage(containerModel);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"柜子入库成功！";
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"柜子入库失败：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 查询柜子的待卸车运单列表
        /// </summary>
        /// <param name="cabinetWaybillModel">如果传了柜号，则返回该柜号的待卸柜运单列表，否则只返回已入库状态的所有柜的运单列表</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryContainerUnLoadingInfo(CabinetWaybillModel cabinetWaybillModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(cabinetWaybillModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                CommonCache.initCurrentLoginCompany(Request.RequestUri);
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                var res = ContainerDALHelper.QueryContainerUnLoadingInfo(cabinetWaybillModel,currentMember);

                //如果查询参数有分页，则用客户端分页处理
                if (cabinetWaybillModel.page > 0 && cabinetWaybillModel.limit > 0)
                {
                    // This uses the same in-memory paging as the storage query: the total goes
                    // into count, then a 1-based page slice is returned. No paging happens unless
                    // both page and limit are positive.
                    httpRes.count = res.Count;
                    res = res.Skip((cabinetWaybillModel.page - 1) * cabinetWaybillModel.limit).Take(cabinetWaybillModel.limit).ToList();
                }

                httpRes.code = HttpResponseCode.Success;
                httpRes.data = res;
            }
            catch (Exception ex)
            {
                httpRes.msg = $"查询待卸柜运单信息：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 批量修改备注
        /// </summary>
        /// <param name="batchCabinetWaybill"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchModifyCabinetWaybillRemark(BatchCabinetWaybill batchCabinetWaybill)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(batchCabinetWaybill.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                //执行业务
                var res = ContainerDALHelper.BatchModifyCabinetWaybillRemark(batchCabinetWaybill,currentMember);

                // The success text is placed in data rather than msg here. A false result returns
                // Fail with neither data nor msg set.
                if (res == true)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.data = "修改备注成功";
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"修改备注失败：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 卸柜
        /// </summary>
        /// <param name="cabinetWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ContainerUnLoading(CabinetWaybillModel cabinetWaybillModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(cabinetWaybillModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                //执行业务
                var res = ContainerDALHelper.ContainerUnLoading(cabinetWaybillModel, currentMember);
                // As with the remark update, the success text goes into data, and a false result
                // leaves the response as Fail with no message.
                if (res == true)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.data = "卸柜成功";
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"卸柜失败：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 柜子运单进仓
        /// </summary>
        /// <param name="onShelfModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ContainerWaybillWarehousing(OnShelfModel onShelfModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                // This action and the two after it do not set LoginCompany from the request URL
                // before calling the DAL. The session goes to the helper as ValidSession returned
                // it.
                if (!CommonFunctionHelper.ValidSession(onShelfModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                // The helper takes the session first and the model second, the reverse of the
                // loading and query helpers.
                bool flag = ContainerDALHelper.ContainerWaybillWarehousing(currentMember, onShelfModel);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"进仓成功";
                }
            }
            catch (Exception ex)
            {
                // Failures of the warehouse in, out and sign-for actions are all logged under the
                // ModifyExpress category with an empty waybill number.
                httpRes.msg = $"进仓失败,错误：{ex.Message}";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 柜子运单出仓
        /// </summary>
        /// <param name="cabinetWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ContainerWaybillOutOfWarehouse(CabinetWaybillModel cabinetWaybillModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(cabinetWaybillModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                //执行业务
                bool flag = ContainerDALHelper.ContainerWaybillOutOfWarehouse(currentMember, cabinetWaybillModel);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"出仓成功";
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"出仓失败,错误：{ex.Message}";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 柜子运单签收
        /// </summary>
        /// <param name="waybillPhotoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ContainerWaybillSignFor(WaybillPhotoModel waybillPhotoModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(waybillPhotoModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                //执行业务
                bool flag = ContainerDALHelper.ContainerWaybillSignFor(currentMember, waybillPhotoModel);
                // Sign-for succeeds only when the helper returns true. The photo model is passed
                // through unchanged with the session.
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"签收成功";
                }

            }
            catch (Exception ex)
            {
                httpRes.msg = $"签收失败,错误：{ex.Message}";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 查询柜子附件列表
        /// </summary>
        /// <param name="cabinetPhotoModel">柜号为必填</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCabinetPhoto(CabinetPhotoModel cabinetPhotoModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(cabinetPhotoModel.Token, out currentMember) && !CommonFunctionHelper.ExternalValidSession(cabinetPhotoModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                //执行业务
                var res = ContainerDALHelper.QueryCabinetPhoto(cabinetPhotoModel);
                httpRes.code = HttpResponseCode.Success;
                httpRes.data = res;
            }
            catch (Exception ex)
            {
                // Failures here return the bare exception message and are not written to the error
                // log.
                httpRes.msg = $"{ex.Message}！";
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 上传柜子档案附件（用于功能菜单测试）
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpLoadContainerFile()
        {
            UserSession userSession = new UserSession();
            // This action reads the multipart request straight from HttpContext instead of binding
            // a model. It replies with an anonymous object whose result is 0 for success and 1 for
            // any failure, not the HttpResponseModel shape used elsewhere. When no file is
            // attached, it returns before the token is checked.
            if (HttpContext.Current.Request.Files.Count > 0)
            {
                // The token comes from the form field named Token, because there is no bound model
                // to carry it.
                string token = HttpContext.Current.Request.Form.Get("Token");
                if (!CommonFunctionHelper.ValidSession(token, out userSession))
                {
                    return Json(new { result = 1, msg = $"身份识别错误，请重新登录！" });
                }
                // filePath is declared outside the try so the catch block can remove the local
                // copy. It stays null until the path is combined, so a failure before that point
                // skips deletion.
                string filePath = null;
                try
                {
                    // Only the first posted file is processed, and any further files in the
                    // request are ignored.
                    HttpPostedFile httpPostedFile = HttpContext.Current.Request.Files[0];
                    // 使用增强的文件验证
                    var validationResult = FileUploadSecurityHelper.ValidateFile(httpPostedFile, "All");
                    // The validator is called with the "All" category. When it rejects the file,
                    // its own error message is returned and nothing has been written to disk yet.
                    if (!validationResult.IsValid)
                    {
                        return Json(new { result = 1, msg = validationResult.ErrorMessage });
                    }

                    // The optional FileName form field is trimmed and cleaned here, then cleaned
                    // again when the storage key is built.
                    string customFileName = "";
                    if (!string.IsNullOrWhiteSpace(HttpContext.Current.Request.Form.Get("FileName")))
                        customFileName = FileUploadSecurityHelper.CleanFileName(HttpContext.Current.Request.Form.Get("FileName").Trim());

                    // The file is first written to the site's ~/Image/ folder, which is created
                    // when missing, as a local copy for the object storage upload.
                    string path = HttpContext.Current.Server.MapPath("~/Image/");
                    if (!System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }

                    // 使用安全的文件名
                    filePath = System.IO.Path.Combine(path, validationResult.SafeFileName);
                    // The name on disk is the validator's SafeFileName, not the name the client
                    // sent.
                    httpPostedFile.SaveAs(filePath);

                    // Key example: a custom name "invoice" that cleaning leaves unchanged and a
                    // safe name "a1.jpg" give the key "invoice_a1.jpg". With no custom name, the
                    // key is just "a1.jpg". The key is both the object name in storage and the
                    // fileName returned to the client.
                    string saveKey = string.IsNullOrEmpty(customFileName) ? validationResult.SafeFileName : $"{FileUploadSecurityHelper.CleanFileName(customFileName)}_{validationResult.SafeFileName}";
                    var flag = OSSHelper.PutObject(saveKey, filePath);

                    // 安全删除临时文件
                    if(System.IO.File.Exists(filePath))
                    {
                        // The local copy is deleted whether or not PutObject succeeded, so a
                        // failed upload leaves nothing on disk.
                        fileoperate.DeleteFile(filePath);
                    }
                    var fileVisitPath = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                    // The configured visit URL is joined directly to the key with no separator
                    // added, so any separator has to be part of the configured value.
                    var fileUrl = $"{fileVisitPath}{saveKey}";
                    if (flag)
                        return Json(new { result = 0, msg = "上传成功", fileName = saveKey, fileUrl = fileUrl });
                    else return Json(new { result = 1, msg = "上传失败" });
                }
                catch (Exception)
                {
                    // 安全清理：确保临时文件被删除
                    if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
                    {
                        // Errors while deleting are swallowed so the client still gets the generic
                        // failure reply instead of a second exception.
                        try
                        {
                            fileoperate.DeleteFile(filePath);
                        }
                        catch { /* 忽略删除失败 */ }
                    }

                    // 不记录详细异常信息到日志，避免敏感信息泄露
                    return Json(new { result = 1, msg = "上传失败，请联系管理员" });
                }
            }
            else
            {
                return Json(new { result = 1, msg = "请选择要上传的文件" });
            }
        }

        /// <summary>
        /// 下载柜子附件
        /// </summary>
        /// <param name="containerModel">柜号为必填</param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DownloadCabinetAllFile(ContainerModel containerModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                // Only initCurrentLoginCompany runs here, and LoginCompany is not set from the URL
                // before the DAL call.
                CommonCache.initCurrentLoginCompany(Request.RequestUri);
                //执行业务
                string fileData = ContainerDALHelper.DownloadCabinetAllFile(currentMember,containerModel);
                // The file data returned by the helper is sent back in msg, not data. An empty or
                // whitespace result leaves the response as Fail with no message.
                if (!string.IsNullOrWhiteSpace(fileData))
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = fileData;
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// This action passes cabinet attachment data and the session to
        /// ContainerDALHelper.CabinetUploadFile and reports success only when the helper returns
        /// true. Unlike UpLoadContainerFile, it binds a CabinetPhotoModel instead of reading posted
        /// files, and it answers in the HttpResponseModel shape.
        /// </summary>
        [HttpPost]
        public IHttpActionResult CabinetUploadFile(CabinetPhotoModel cabinetPhotoModel)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(cabinetPhotoModel.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }
                //执行业务
                bool flag = ContainerDALHelper.CabinetUploadFile(currentMember, cabinetPhotoModel);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"上传成功！";
                }
            }
            catch (Exception ex)
            {
                httpRes.msg = $"上传失败：{ex.Message}！";
                CommonController.WriteErroLog(currentMember, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpRes);
        }

        /// <summary>
        /// 运单从已出仓或已签收返回到已进仓
        /// </summary>
        /// <param name="batchOperateById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ReturnInStock(BatchOperateById batchOperateById)
        {
            HttpResponseModel httpRes = new HttpResponseModel();
            httpRes.code = HttpResponseCode.Fail;
            UserSession currentMember = new UserSession();
            try
            {
                //身份识别
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, out currentMember))
                {
                    httpRes.msg = $"身份识别错误，请重新登录！";
                    return Json(httpRes);
                }

                // The company name from the request URL is set on the session before the session
                // is passed to the helper along with the batch of ids.
                currentMember.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
                //执行业务
                bool flag = ContainerDALHelper.ReturnInStock(batchOperateById, currentMember);
                if (flag)
                {
                    httpRes.code = HttpResponseCode.Success;
                    httpRes.msg = $"返回到已进仓成功！";
                }
            }
            catch (Exception ex)
            {
                // A failed return to the warehoused state is reported to the client with the
                // exception text but is not written to the error log.
                httpRes.msg = $"返回到已进仓失败：{ex.Message}！";
            }
            return Json(httpRes);
        }
    }
}
