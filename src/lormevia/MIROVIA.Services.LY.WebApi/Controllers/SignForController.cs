/*
 * Handles waybill sign-for: it uploads sign-for images to object storage, records them against
 * waybills, and passes sign-for queries and inserts to SigForDALHelpr. Each action checks a
 * session token with CommonFunctionHelper.ValidSession before it touches storage or the database.
 * Image uploads save the posted file under ~/Image/, push it with OSSHelper.PutObject, and then
 * delete the local copy. The public URL is the configured OSSSrvFileVisitUrl value with the object
 * name appended. Batch signing runs the single-waybill DAL insert once per normalized number and
 * collects the per-number results.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL.JYWMS;
using System.Data.SqlClient;
using MIROVIA.Services.LY.DAL.ToolClass;
using System.Data;
using System.Data.SqlTypes;

namespace MIROVIA.Services.LY.WebApi
{
    /// <summary>
    /// 签收模块接口
    /// </summary>
    public class SignForController : ApiController
    {
        /// <summary>
        /// Shared by all requests; in this class it only logs the SQL batch built by
        /// UpMultipleSignForImage.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");
        /// <summary>
        /// 上传批量运单签收图片
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpMultipleSignForImage(string WaybillId)
        {
            // Holds the local path of every saved upload so that each early return and the catch
            // block can delete them. It is declared outside the try so the catch can reach it.
            var tempFiles = new List<string>();

            // 获取公司名称
            string Name = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
            // The company name is resolved before the try, so an exception from GetCompanyName is
            // not turned into the JSON error reply.
            try
            {
                // The files come from the current HttpContext, not from a bound parameter, while
                // WaybillId is a simple type that Web API binds from the query string.
                var files = System.Web.HttpContext.Current.Request.Files;

                //获取访问者账户
                UserSession us = new UserSession();
                string Token = System.Web.HttpContext.Current.Request.Form.Get("Token");
                bool flag = CommonFunctionHelper.ValidSession(Token, out us);
                if (!flag)
                {
                    return Json(new { code = 1, msg = string.Format("身份识别错误，请重新登录！") });
                }

                // 校验运单ID参数
                if (string.IsNullOrWhiteSpace(WaybillId))
                {
                    return Json(new { code = 1, msg = "运单ID不能为空" });
                }
                // Empty entries are dropped, so "12,,34" yields the two ids "12" and "34".
                var waybillIds = WaybillId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var id in waybillIds)
                {
                    // A single id that does not parse as a 64-bit integer rejects the whole
                    // request before any file is saved or any SQL is built.
                    if (!long.TryParse(id, out _))
                    {
                        return Json(new { code = 1, msg = "无效的运单ID格式" });
                    }
                }
                // Quotes are doubled for use as SQL text, and the ids are rejoined with commas to
                // form the IN list of the delete.
                string ids = string.Join(",", waybillIds.Select(id => id.Replace("'", "''")));

                // Every statement is appended to this one string and executed in a single call at
                // the end. The delete comes first, so existing SignFor file rows for these
                // waybills are replaced by the inserts that follow.
                string sql = "";
                // 删除现有图片
                sql += $"delete from T_BD_FILE where TABLEDATAID IN ({ids}) and TYPE='SignFor' and FORTABLE='T_SAL_WAYBILL';";

                // 创建临时目录
                string temPath = System.Web.HttpContext.Current.Server.MapPath("~/Image/");
                if (!System.IO.Directory.Exists(temPath))
                {
                    System.IO.Directory.CreateDirectory(temPath);
                }

                // The host is joined to the object name by plain concatenation, with no separator
                // added.
                string host = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);

                // 处理每个文件
                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];

                    // 文件安全验证
                    var validation = FileUploadSecurityHelper.ValidateFile(file, "Image");
                    // On a validation failure, the files saved so far are deleted. The message
                    // index is 1-based, so i = 0 reports file 1.
                    if (!validation.IsValid)
                    {
                        CleanTempFiles(tempFiles);
                        return Json(new { code = 1, msg = $"第{i + 1}个文件验证失败：{validation.ErrorMessage}" });
                    }

                    // 使用安全的文件名保存文件
                    string fileFullName = Path.Combine(temPath, validation.SafeFileName);
                    // The path is recorded before SaveAs, so a partly written file is still
                    // cleaned up if a later step fails.
                    tempFiles.Add(fileFullName);
                    file.SaveAs(fileFullName);

                    // 上传到OSS
                    string objectName = "SIG_" + validation.SafeFileName;
                    // If any upload fails, the method returns before the SQL runs, so the database
                    // is unchanged even if earlier files already reached storage.
                    bool isUploadSuccess = OSSHelper.PutObject(objectName, fileFullName);
                    if (!isUploadSuccess)
                    {
                        CleanTempFiles(tempFiles);
                        return Json(new { code = 1, msg = $"第{i + 1}个文件上传到云存储失败" });
                    }

                    string fileUrl = host + objectName;

                    // 构建批量插入的SQL语句 - 使用安全的文件名
                    string safeFileName = FileUploadSecurityHelper.CleanFileName(file.FileName).Replace("'", "''");
                    // Every file produces statements for every waybill. For example, 2 files and 3
                    // waybills give 6 inserts, and each waybill's status update is repeated once
                    // per file.
                    foreach (var id in waybillIds)
                    {
                        string safeId = id.Replace("'", "''");
                        sql += $" INSERT INTO T_BD_FILE(TABLEDATAID,FORTABLE,TYPE,FILENAME,FILEURL)" +
                            $"VALUES({safeId},'T_SAL_WAYBILL','SignFor','{safeFileName}','{fileUrl.Replace("'", "''")}');";
                        //运单签收时，插入到轨迹信息里

                        if (Name == "CYVIMEX")
                        {
                            // Deleting before inserting leaves exactly one track row with this
                            // track id per waybill, even though this block repeats for each file.
                            sql += $"delete from T_SAL_WAYBILL_T where FWAYBILLID={safeId} and FTRACKID=21598;";
                            sql += $"insert into T_SAL_WAYBILL_T(FWAYBILLID,FTRACKID,FCREATEDATE,FREMARKS,FSTAGE,FLOCATION) SELECT {safeId},'21598',getdate(),'','','';";
                        }

                        // Sets the waybill status to WayBillStatus.SignFor inside the same batch
                        // as the file rows.
                        sql += $"update T_SAL_WAYBILL set FSTATUS='{WayBillStatus.SignFor}' where FID ={safeId};";
                    }
                }

                // 清理临时文件
                CleanTempFiles(tempFiles);

                // 执行数据库操作
                int result = SqlHelper.ExecuteSQL(sql);

                // 审计日志
                CommonDALHelper.WriteOperateLog(new OperationLogModel()
                {
                    UserId = Transformation.ToInt(waybillIds[0]),
                    BillId = Transformation.ToInt(waybillIds[0]),
                    TableName = DBTableName.WAYBILL,
                    OperateDate = DateTime.Now.ToString(),
                    OperateType = "运单批量签收UpMultipleSignForImage",
                    Contents = string.Format("{0}运单上传签收图片", WaybillId),
                    JsonData = result > 0 ? "上传成功" : "上传失败"
                });

                // Logs the entire SQL batch, after execution and after the audit entry, which
                // takes both UserId and BillId from the first waybill id.
                logger.Info("运单批量签收图片sql" + JsonConvert.SerializeObject(sql));

                // Success is judged only by SqlHelper.ExecuteSQL returning a positive number.
                if (result > 0)
                {
                    return Json(new { code = 0, msg = "上传成功" });
                }
                else
                {
                    return Json(new { code = 1, msg = "上传失败" });
                }
            }
            catch (Exception ex)
            {
                // Any exception deletes the local files and returns a generic message; no
                // exception detail reaches the client.
                CleanTempFiles(tempFiles);
                return Json(new { code = 1, msg = $"上传失败，请联系管理员" });
            }
        }

        /// <summary>
        /// 清理临时文件
        /// </summary>
        /// <param name="files"></param>
        private void CleanTempFiles(List<string> files)
        {
            // Each path is checked and deleted on its own, and a failure is swallowed so the
            // remaining paths are still tried.
            foreach (var file in files)
            {
                try
                {
                    if (System.IO.File.Exists(file))
                    {
                        fileoperate.DeleteFile(file);
                    }
                }
                catch
                {
                    // 忽略文件删除错误
                }
            }
        }

        /// <summary>
        /// 上传签收图片
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpLoadSignForImage()
        {
            // Declared outside the try so the catch block can delete the saved file.
            string temFile = null;
            // Only Files[0] is processed and any further files are ignored; a request with no file
            // gets the message in the else branch.
            if (System.Web.HttpContext.Current.Request.Files.Count > 0)
            {
                try
                {
                    System.Web.HttpPostedFile file = System.Web.HttpContext.Current.Request.Files[0];
                    UserSession us = new UserSession();
                    string Token = System.Web.HttpContext.Current.Request.Form.Get("Token");
                    bool flag = CommonFunctionHelper.ValidSession(Token, out us);
                    if (!flag)
                    {
                        return Json(new { code = 1, msg = string.Format("身份识别错误，请重新登录！") });
                    }

                    // 文件安全验证
                    var validation = FileUploadSecurityHelper.ValidateFile(file, "Image");
                    // The validator's message is returned as is, and nothing has been written to
                    // disk at this point.
                    if (!validation.IsValid)
                    {
                        return Json(new { code = 1, msg = validation.ErrorMessage });
                    }

                    // 防止路径遍历攻击 - 文件名安全处理
                    string justName = System.Web.HttpContext.Current.Request.Form.Get("FileName");
                    // The optional FileName form field is cleaned and becomes the object-name
                    // prefix; a blank value leaves FileName empty.
                    string FileName = string.IsNullOrEmpty(justName) ? "" : FileUploadSecurityHelper.CleanFileName(justName.Trim());
                    
                    // 创建安全的保存路径
                    string temPath = System.Web.HttpContext.Current.Server.MapPath("~/Image/");
                    if (!System.IO.Directory.Exists(temPath))
                    {
                        System.IO.Directory.CreateDirectory(temPath);
                    }
                    temFile = Path.Combine(temPath, validation.SafeFileName);
                    file.SaveAs(temFile);

                    // With FileName "A1" and SafeFileName "x.jpg", the object name is "A1_x.jpg";
                    // without FileName it is "SIG_x.jpg".
                    string objectName = string.IsNullOrEmpty(FileName) ? "SIG_" + validation.SafeFileName : FileName + "_" + validation.SafeFileName;
                    // 上传并返回文件的HTTP URL
                    bool Result = OSSHelper.PutObject(objectName, temFile);
                    // The local copy is deleted whether or not the upload succeeded, before the
                    // result is checked.
                    if (System.IO.File.Exists(temFile))
                    {
                        fileoperate.DeleteFile(temFile);
                    }
                    string host = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                    // The returned filename is the storage object name, the value that
                    // DeleteSignForImage passes to OSSHelper.DeleteObject.
                    string url = host + objectName;
                        // 保持原有返回格式兼容性
                        if (Result)
                            return Json(new { code = 0, msg = "上传成功", filename = objectName, url = url });
                        else
                            return Json(new { code = 1, msg = "上传失败" });
                }
                catch (Exception ex)
                {
                    // 清理临时文件
                    if (!string.IsNullOrEmpty(temFile) && System.IO.File.Exists(temFile))
                    {
                        // The nested try keeps a failed delete from replacing the JSON error
                        // reply.
                        try
                        {
                            fileoperate.DeleteFile(temFile);
                        }
                        catch
                        {
                            // 忽略文件删除错误
                        }
                    }
                    // The exception detail is not returned to the caller.
                    return Json(new { code = 1, msg = "上传失败，请联系管理员" });
                }
            }
            else
            {
                return Json(new { code = 1, msg = "请选择要上传的图片" });
            }
        }

        /// <summary>
        /// 删除图片
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteSignForImage(V_WayBillModel_SignFor _WayBillModel_SignFor)
        {
            UserSession us = new UserSession();
            // The token comes from the posted model body rather than from a form field.
            bool isOk = CommonFunctionHelper.ValidSession(_WayBillModel_SignFor.Token, out us);
            if (!isOk) { return Json(new { code = 1, msg = "登录信息错误" }); }
            // Only the storage object is removed; no T_BD_FILE row is changed by this method.
            bool Result = OSSHelper.DeleteObject(_WayBillModel_SignFor.fileName);
            if (Result)
            {
                return Json(new { code = 0, msg = "删除成功" });
            }
            else
            {
                return Json(new { code = 1, msg = "删除失败" });
            }
        }

        //运单页面加载 - Required签收信息展示
        [HttpPost]
        public IHttpActionResult SelectSignForMsg(V_WayBillModel_SignFor _WayBillModel)
        {
            // The model starts as Fail, so an invalid session returns Fail with the message;
            // otherwise the DAL result replaces it entirely.
            var responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            bool isOk = CommonFunctionHelper.ValidSession(_WayBillModel.Token, out us);
            if (!isOk) { responseModel.msg = "登录信息错误"; return Json(responseModel); }

            // No company name or IsPush flag is set before this query, unlike the insert actions.
            responseModel = SigForDALHelpr.SelectSignForMsg(_WayBillModel, us);

            return Json(responseModel);
        }

        //运签收信息完善页面提交
        [HttpPost]
        public IHttpActionResult InsertSignForMsg(V_WayBillModel_SignFor _WayBillModel)
        {
            var responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            bool isOk = CommonFunctionHelper.ValidSession(_WayBillModel.Token, out us);
            if (!isOk) { responseModel.msg = "登录信息错误"; return Json(responseModel); }

            // LoginCompany is taken from the request URI and passed to the DAL through the session
            // object.
            us.LoginCompany = CommonCache.GetCompanyName(
                ControllerContext.Request.RequestUri.ToString().ToLower());
            _WayBillModel.IsPush = 0;

            // IsPush becomes 1 only when the lowercased request URI contains this host fragment;
            // otherwise it stays 0.
            if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("push.tenant.example"))
            {
                _WayBillModel.IsPush = 1;
            }

            responseModel = SigForDALHelpr.InsertSignForMsg(_WayBillModel, us);

            return Json(responseModel);
        }

        /// <summary>
        /// Like SelectSignForMsg, this forwards the model unchanged and sets neither LoginCompany
        /// nor IsPush.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QuerySignForMsg(V_WayBillModel_SignFor _WayBillModel)
        {
            var responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            bool isOk = CommonFunctionHelper.ValidSession(_WayBillModel.Token, out us);
            if (!isOk) { responseModel.msg = "登录信息错误"; return Json(responseModel); }

            responseModel = SigForDALHelpr.QuerySignForMsg(_WayBillModel, us);

            return Json(responseModel);
        }

        /// <summary>
        /// 运单管理页面 - 登记签收/补签收新增签收信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult InsertWaybillSignForMsg(V_WayBillModel_SignFor _WayBillModel)
        {
            var responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            bool isOk = CommonFunctionHelper.ValidSession(_WayBillModel.Token, out us);
            if (!isOk) { responseModel.msg = "登录信息错误"; return Json(responseModel); }

            us.LoginCompany = CommonCache.GetCompanyName(
                ControllerContext.Request.RequestUri.ToString().ToLower());
            _WayBillModel.IsPush = 0;

            // Uses the same host-fragment rule as InsertSignForMsg to decide the IsPush flag.
            if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("push.tenant.example"))
            {
                _WayBillModel.IsPush = 1;
            }

            responseModel = SigForDALHelpr.InsertWaybillSignForMsg(_WayBillModel, us);

            return Json(responseModel);
        }

        /// <summary>
        /// 批量签收的统一入口（JSON）
        /// </summary>
        public class BatchWaybillSignForRequest
        {
            public string Token { get; set; }
            /// <summary>
            /// Numbers and the split Number string are merged by GetBatchWaybillNumbers rather than
            /// one being preferred over the other.
            /// </summary>
            public List<string> Numbers { get; set; }
            public string Number { get; set; } // 字符串形式，可逗号/换行分割
            /// <summary>
            /// The same image list is attached to every waybill in the batch.
            /// </summary>
            public List<string> ImageUri { get; set; }
            public string SignRemarks { get; set; }
        }

        [HttpPost]
        public IHttpActionResult BatchInsertWaybillSignForMsg(BatchWaybillSignForRequest model)
        {
            var responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            // A null body is rejected before the token is read, which avoids dereferencing model.
            if (model == null) { responseModel.msg = "请求参数不能为空"; return Json(responseModel); }

            UserSession us = new UserSession();
            bool isOk = CommonFunctionHelper.ValidSession(model.Token, out us);
            if (!isOk) { responseModel.msg = "登录信息错误"; return Json(responseModel); }

            // 规范化集合来源：优先 numbers，其次拆分 number
            var all = GetBatchWaybillNumbers(model);
            // Counts after trimming and de-duplication, so a body holding only separators or
            // blanks is rejected here.
            if (all.Count <= 0) { responseModel.msg = "运单号不能为空"; return Json(responseModel); }
            // At least one image URI is required before any waybill is processed.
            if (model.ImageUri == null || model.ImageUri.Count <= 0) { responseModel.msg = "请上传签收图片"; return Json(responseModel); }

            // 设置公司信息
            us.LoginCompany = CommonCache.GetCompanyName(
                ControllerContext.Request.RequestUri.ToString().ToLower());

            // Counts successes; failures are derived later as all.Count minus okCount.
            int okCount = 0;
            var resultList = new List<object>();
            var msgList = new List<string>();

            // Waybills are signed one at a time and independently, so successes stay in place when
            // a later number fails.
            foreach (var waybillNumber in all)
            {
                // 创建对应的单个签收模型
                var singleModel = new V_WayBillModel_SignFor();
                singleModel.Token = model.Token;
                singleModel.Number = waybillNumber;
                singleModel.ImageUri = model.ImageUri;
                singleModel.SignRemarks = model.SignRemarks;
                singleModel.IsPush = 0;

                // The URI does not change between iterations, so every number gets the same IsPush
                // value.
                if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("push.tenant.example"))
                {
                    singleModel.IsPush = 1;
                }

                // 使用现有的SigForDALHelpr方法
                var singleResult = SigForDALHelpr.InsertWaybillSignForMsg(singleModel, us);

                // A null DAL result counts as a failure, and its message falls back to the default
                // text.
                bool singleSuccess = singleResult != null && singleResult.code == HttpResponseCode.Success;
                if (singleSuccess)
                {
                    okCount++;
                }
                else
                {
                    var failureMsg = singleResult?.msg ?? "签收失败";
                    msgList.Add($"{waybillNumber}:{failureMsg}");
                }

                // The per-number success field uses 0 for success and 1 for failure, matching the
                // code values of the JSON replies.
                resultList.Add(new
                {
                    waybillNumber = waybillNumber,
                    success = singleSuccess ? 0 : 1,
                    message = singleResult?.msg ?? "签收失败"
                });
            }

            // total holds the success count, not the input count. For example, 5 numbers with 3
            // successes give total 3 and failed 2.
            responseModel.data = new
            {
                total = okCount,
                failed = all.Count - okCount,
                details = resultList
            };

            // The batch reports success only when every number succeeded; otherwise each failure
            // is listed as "number:message", joined with full-width semicolons.
            if (okCount == all.Count)
            {
                responseModel.code = HttpResponseCode.Success;
                responseModel.msg = "批量签收成功";
            }
            else
            {
                responseModel.code = HttpResponseCode.Fail;
                responseModel.msg = "部分或全部运单签收失败：" + string.Join("；", msgList);
            }

            return Json(responseModel);
        }

        /// <summary>
        /// 从 numbers 或 拆分的 number 中获取去重后的集合
        /// </summary>
        private static List<string> GetBatchWaybillNumbers(BatchWaybillSignForRequest model)
        {
            // Both sources are merged into one list before normalization.
            var list = new List<string>();
            if (model.Numbers != null && model.Numbers.Count > 0)
            {
                list.AddRange(model.Numbers);
            }
            if (!string.IsNullOrWhiteSpace(model.Number))
            {
                // Splits on CR, LF, tab and ASCII or full-width commas and semicolons. Spaces are
                // not separators, so "A1 B2" stays a single entry until trimming.
                var split = model.Number.Split(new char[] { '\r', '\n', ',', '，', ';', '；', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                list.AddRange(split);
            }
            // 去重 & 规范化
            return list
                .Select(s => (s ?? "").Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// 派送扫描，自动签收
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliveryScan(V_WayBillModel_SignFor _WayBillModel)
        {
            // DeliveryScan sets IsPush but, unlike the insert actions, does not set LoginCompany
            // before calling the DAL.
            var responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            bool isOk = CommonFunctionHelper.ValidSession(_WayBillModel.Token, out us);
            if (!isOk) { responseModel.msg = "登录信息错误"; return Json(responseModel); }

            _WayBillModel.IsPush = 0;

            if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("push.tenant.example"))
            {
                _WayBillModel.IsPush = 1;
            }

            // Whatever SigForDALHelpr.DeliveryScan returns replaces the preset Fail model and is
            // sent back unchanged.
            responseModel = SigForDALHelpr.DeliveryScan(_WayBillModel, us);

            return Json(responseModel);
        }

        
    }
}
