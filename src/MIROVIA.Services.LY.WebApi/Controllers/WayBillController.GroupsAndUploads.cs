/*
 * Web API actions on the waybill controller take a posted model carrying a session token, check
 * the token, and pass the request to WayBillDALHelper. Two further multipart actions stage an
 * uploaded file on disk and push it to OSS storage. The JSON actions share one shape: an
 * HttpResponseModel starts as Fail, the token is checked with ValidSession (several actions also
 * accept ExternalValidSession), and the helper's bool, list or URL result decides whether code
 * flips to Success. An exception becomes a message and, for write actions, an error log entry, and
 * some actions first stamp the session with a company name taken from the lowercased request URI.
 * The upload actions reply with anonymous objects where code 0 means success and 1 failure, and
 * remove the staged local file, if present, in a finally block.
 */
namespace MIROVIA.Services.LY.WebApi.Controllers {
    using Library;
    using Model;
    using DAL;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.Http.Results;
    /// <summary>
    /// 运单类
    /// </summary>
    public partial class WayBillController : ApiController {
        /// <summary>
        /// 头回归客户[2018-9-21]
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RelateCustomer(WayBillModels wayBillModels) {
            // Starts as Fail so every path that does not reach the success branch, including the
            // early token return and a false result from the helper, answers with a failure code.
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            // Created before the try so the catch block can pass it to the error log even when the
            // token check fails or throws; ValidSession fills it through the ref parameter.
            UserSession user = new UserSession();
            try {
                // Only internal sessions are accepted here; an invalid token returns at once, with
                // no data access and no log entry.
                if(!CommonFunctionHelper.ValidSession(wayBillModels.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The company name is looked up from the full request URI in lower case and stored
                // on the session, and the branch below depends on it.
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSucceed = false;
                // One specific company name gets its own data-access routine; every other value,
                // including a null name, falls through to the general RelateCustomer.
                if(user.LoginCompany == "东马") {
                    isSucceed = WayBillDALHelper.RelateCustomer_DM(user,wayBillModels);
                } else {
                    isSucceed = WayBillDALHelper.RelateCustomer(user,wayBillModels);
                }
                // A false result leaves code as Fail and msg unset, so the caller gets a failure
                // with no text.
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "关联客户成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"关联客户失败：{ex.Message}！";
                // The caller sees only the exception's own message, while the log receives the
                // fuller text built by GetExceptionMessage.
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 大贸类型运单头回归品牌供应商[2019-7-23]
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RelateQuality(WayBillModels wayBillModels) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillModels.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // Unlike RelateCustomer, no company lookup is done, so the helper receives the
                // session exactly as ValidSession filled it.
                bool isSucceed = WayBillDALHelper.RelateQuality(user,wayBillModels);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "关联客户成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"关联客户失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 审核成本[2018-12-11]
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AuditWaybillCost(ForbiddenModel forbiddenModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(forbiddenModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The messages cover both audit and reverse audit; this action passes the posted
                // model through unchanged and only reports the helper's bool.
                bool isSucceed = WayBillDALHelper.AuditWaybillCost(user,forbiddenModel);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "操作成功！";
                } else {
                    // Unlike the neighbouring actions, a false result here sets an explicit
                    // failure message asking the user to contact an administrator.
                    responseModel.msg = "审核/反审核成本费用，请联系管理员！";
                }
            } catch(Exception ex) {
                responseModel.msg = $"审核/反审核成本费用：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyShippingMarks,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 绑定业务员[2018-10-22]
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RelateSaler(WayBillModels wayBillModels) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillModels.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // Success depends only on the helper's bool; the posted model is passed through
                // without changes.
                bool isSucceed = WayBillDALHelper.RelateSaler(user,wayBillModels);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "关联业务员成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"关联业务员失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团查询[2018-10-22]
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryShippingChannelGroup(WayBillModel wayBillModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                // Either an internal or an external session is accepted; with short-circuit
                // evaluation ExternalValidSession runs only after ValidSession fails, and both
                // fill the same user variable.
                if(!CommonFunctionHelper.ValidSession(wayBillModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // initCurrentLoginCompany receives the request URI before GetCompanyName reads the
                // lowercased URI string, so the helper gets a session carrying that company name.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The list goes into data as returned, so an empty result still reports Success.
                List<TryFreightResultModel> accountModel = WayBillDALHelper.QueryShippingChannelGroup(wayBillModel,user);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = accountModel;
            } catch(Exception ex) {
                // Query actions only echo the exception message back; nothing is written to the
                // error log.
                responseModel.msg = $"{ex.Message}！";
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团添加[2018-10-22]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddGroup(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The creator is taken from the validated session, replacing any CreaterId the
                // client posted.
                wayBillGroupModel.CreaterId = user.UserId;
                bool isSucceed = WayBillDALHelper.AddGroup(wayBillGroupModel);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "添加拼团成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"添加拼团失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团维护[2018-10-22]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyGroup(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The model is passed on as posted; unlike AddGroup, no session value is copied
                // into it.
                bool isSucceed = WayBillDALHelper.ModifyGroup(wayBillGroupModel);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "修改拼团成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"修改拼团失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团状态设置[2018-10-22]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyGroupStatus(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // As in AddGroup, the session user id overwrites CreaterId before the status
                // change is passed to the helper.
                wayBillGroupModel.CreaterId = user.UserId;
                bool isSucceed = WayBillDALHelper.ModifyGroupStatus(wayBillGroupModel);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "修改拼团状态成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"修改拼团状态失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团包裹添加/退拼[2018-10-22]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult JoinWaybillGroup(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The session goes to the helper together with the model; the summary names both
                // adding a parcel to a group and leaving it.
                bool isSucceed = WayBillDALHelper.JoinWaybillGroup(user,wayBillGroupModel);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "修改拼团成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"修改拼团失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyWayBill,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团删除[2018-10-22]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DelGroup(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                bool isSucceed = WayBillDALHelper.DelGroup(wayBillGroupModel);
                if(isSucceed) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "删除拼团成功";
                }
            } catch(Exception ex) {
                responseModel.msg = $"删除拼团失败：{ex.Message}！";
                // Failures here are logged under the DelGroup log type rather than ModifyWayBill.
                CommonController.WriteErroLog(user,ErrorLogType.DelGroup,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团查询[2018-10-22]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryGroup(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                // Either session kind passes this gate; the next check decides whether a sales
                // filter is applied.
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // ValidSession is called a second time so that only internal staff sessions reach
                // the post lookup; an external session skips it and the query runs with whatever
                // SalerId was posted.
                if(CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user)) {
                    StaffModel staff = new StaffModel();
                    staff.Id = user.UserId;
                    List<StaffModel> staffs = UserDALHelper.QueryStaffInfo(staff);
                    bool flag = false;
                    if(staffs != null && staffs.Count > 0) {
                        // Only the first staff record returned is examined, and the loop stops at
                        // the first post whose name contains the sales keyword.
                        for(int i = 0;i < staffs[0].Post.Count;i++) {
                            if(staffs[0].Post[i].PostName.Contains("销售")) {
                                flag = true;
                                break;
                            }
                        }
                    }
                    // For a sales user the own user id is written into SalerId, replacing any
                    // posted value; for other users the posted value is kept.
                    if(flag) {
                        wayBillGroupModel.SalerId = user.UserId;
                    }
                }
                // The list goes into data unchanged; an empty list still reports Success.
                List<GroupModel> accountModel = WayBillDALHelper.QueryGroup(wayBillGroupModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = accountModel;
            } catch(Exception ex) {
                responseModel.msg = $"{ex.Message}！";
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拼团详细查询[2018-11-6]
        /// </summary>
        /// <param name="wayBillGroupModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryGroupDetails(GroupModel wayBillGroupModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(wayBillGroupModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(wayBillGroupModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                // The posted group model goes to the helper as is; this action adds no company
                // name and no sales filter.
                List<V_WayBillModel> accountModel = WayBillDALHelper.QueryGroupDetails(wayBillGroupModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = accountModel;
            } catch(Exception ex) {
                responseModel.msg = $"{ex.Message}！";
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 拣货标签打印[2020-8-13]
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PrintPickingLabel(BatchWaybillModel batchWaybillModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                if(!CommonFunctionHelper.ValidSession(batchWaybillModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The helper returns a URL string rather than a bool, and it is carried back in
                // msg, not in data.
                string url = WayBillDALHelper.ExportPickingLabel(user,batchWaybillModel);
                // A null, empty or whitespace URL leaves code as Fail with no message.
                if(!string.IsNullOrWhiteSpace(url)) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            } catch(Exception ex) {
                responseModel.msg = $"打印失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyExpress,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 标签打印_h5[2021-4-29]
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PrintMarksLabel_h5(BatchWaybillModel batchWaybillModel) {
            HttpResponseModel responseModel = new HttpResponseModel() {
                code = HttpResponseCode.Fail
            };
            UserSession user = new UserSession();
            try {
                // Unlike PrintPickingLabel, this action also accepts external sessions.
                if(!CommonFunctionHelper.ValidSession(batchWaybillModel.Token,ref user) && !CommonFunctionHelper.ExternalValidSession(batchWaybillModel.Token,ref user)) {
                    responseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // As with the picking label, a non-blank URL placed in msg is the only success
                // signal.
                string url = WayBillDALHelper.PrintMarksLabel_h5(user,batchWaybillModel);
                if(!string.IsNullOrWhiteSpace(url)) {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            } catch(Exception ex) {
                responseModel.msg = $"打印失败：{ex.Message}！";
                CommonController.WriteErroLog(user,ErrorLogType.ModifyExpress,"",false,CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 通用的图片上传接口
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult uploadfile() {
            UserSession userSession = new UserSession();
            // The token is read from the multipart form field named Token, because the body is a
            // file upload and is not bound to a model.
            string token = System.Web.HttpContext.Current.Request.Form.Get("Token");
            //验证Token
            if(!CommonFunctionHelper.ValidSession(token,ref userSession) && !CommonFunctionHelper.ExternalValidSession(token,ref userSession)) return Json(new { code = 1,msg = "身份识别错误，请重新登录！" });
            // A request without any file is rejected before the size and type checks.
            if(System.Web.HttpContext.Current.Request.Files.Count == 0) return Json(new { code = 1,msg = "未选择文件" });

            // Only the first file in the request is used; any further files are ignored.
            var file = System.Web.HttpContext.Current.Request.Files[0];
            // The limit is 10,240,000 bytes: a file of exactly that length passes, one byte more
            // is refused.
            if(file.ContentLength > 10240000) {
                return Json(new { code = 1,msg = "文件太大，已超过10M.上传失败" });
            }

            // 允许的图片类型白名单
            var allowedExt = new System.Collections.Generic.HashSet<string> { ".jpg",".jpeg",".png",".gif" };
            // The extension is lowercased, so names ending in .JPG or .Png match the lowercase
            // list; a name without an extension yields an empty string and is rejected.
            var ext = System.IO.Path.GetExtension(file.FileName).ToLowerInvariant();
            if(!allowedExt.Contains(ext)) return Json(new { code = 1,msg = "仅支持 JPG/PNG/GIF" });

            // 使用GUID生成唯一文件名
            string guidName = Guid.NewGuid().ToString() + ext;
            
            // 临时保存文件用于上传
            string serverPath = System.Web.HttpContext.Current.Server.MapPath("~/Image/") + guidName;
            if(System.Web.HttpContext.Current.Request.Files.Count > 0) {
                try {
                    // The file is written under the GUID name in the Image folder first, because
                    // OSSHelper.PutObject is given a local path.
                    file.SaveAs(serverPath);

                    #region OSS上传
                    // The storage key equals the local GUID file name, so the returned url and
                    // guidName point at the same object.
                    bool flag = OSSHelper.PutObject(guidName,serverPath);
                    string OSSUrlKey = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                    // The URL is a plain concatenation of the configured prefix and the key, so
                    // the prefix must end with its own separator: a prefix ending in /files/ and
                    // key abc.png give /files/abc.png.
                    string FileUrl = OSSUrlKey + guidName;
                    // A false result from PutObject returns a failure, and the URL computed above
                    // is discarded.
                    if(!flag) return Json(new { code = 1,msg = "上传失败" });
                    #endregion

                    // The success message has the byte count appended, so a 2048-byte image gives
                    // msg 上传成功2048.
                    return Json(new { code = 0,msg = "上传成功" + file.ContentLength,guidName,url = FileUrl });
                } catch(Exception) {
                    // Any exception during saving or uploading becomes a generic failure with no
                    // details and no log entry.
                    return Json(new { code = 1,msg = "uploadfile上传失败" });
                } finally {
                    // Runs on every exit from the try, including the success return, so a staged
                    // copy does not stay in the Image folder.
                    if(System.IO.File.Exists(serverPath)) {
                        DAL.JYWMS.fileoperate.DeleteFile(serverPath);
                    }
                }
            }
            return Json(new { code = 0,msg = "上传图片失败" });
        }

        /// <summary>
        /// 批量换标质检视频上传接口
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult uploadVideofile() {
            UserSession userSession = new UserSession();
            // As in uploadfile, the token comes from the Token form field of the multipart
            // request.
            string token = System.Web.HttpContext.Current.Request.Form.Get("Token");
            //验证Token
            if(!CommonFunctionHelper.ValidSession(token,ref userSession) && !CommonFunctionHelper.ExternalValidSession(token,ref userSession)) return Json(new { code = 1,msg = "身份识别错误，请重新登录！" });
            if(System.Web.HttpContext.Current.Request.Files.Count == 0) return Json(new { code = 1,msg = "未选择视频文件" });

            var file = System.Web.HttpContext.Current.Request.Files[0];
            // 1024 * 1024 * 50 is 52,428,800 bytes; the message quotes the limit as the string 50.
            if(file.ContentLength > 1024 * 1024 * 50) return Json(new { code = 1,msg = string.Format("视频文件不能超过 {0}MB","50") });

            // 视频格式白名单
            var allowedExt = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4",".mov",".avi",".wmv",".flv",".mkv" };
            string originalFileName = file.FileName;
            // The extension keeps its original case; the set's OrdinalIgnoreCase comparer lets
            // .MP4 or .Mov pass, and that case is carried into the stored file name.
            string ext = System.IO.Path.GetExtension(originalFileName);
            // A missing extension is rejected explicitly before the set lookup.
            if(string.IsNullOrEmpty(ext) || !allowedExt.Contains(ext)) return Json(new { code = 1,msg = "仅支持 MP4/MOV/AVI/WMV/FLV/MKV 视频格式" });

            // 生成服务器文件名（智能换标业务场景）
            string businessPrefix = "InspectVideo"; // 业务场景：质检视频
            // The timestamp has 17 digits down to milliseconds and uses server local time.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // Format N gives 32 hex digits without hyphens and the first 8 are kept, so a name is
            // InspectVideo_, the 17 digits, an underscore, 8 hex digits and the extension.
            string uniqueId = System.Guid.NewGuid().ToString("N").Substring(0,8);
            // 使用时间戳和GUID确保文件名绝对唯一
            string guidName = $"{businessPrefix}_{timestamp}_{uniqueId}{ext}";

            // 临时保存到服务器
            string tempDir = System.Web.HttpContext.Current.Server.MapPath("~/Uploads/TempVideos/");
            // The temporary folder is created on demand, so the first upload works on a fresh
            // deployment.
            if(!System.IO.Directory.Exists(tempDir)) System.IO.Directory.CreateDirectory(tempDir);
            // GetFileName strips any directory part, so the resulting path stays inside tempDir.
            string serverPath = System.IO.Path.Combine(tempDir,System.IO.Path.GetFileName(guidName));
            try {
                // 保存文件到服务器
                file.SaveAs(serverPath);

                // 验证视频文件完整性
                if(ext.Equals(".mp4",StringComparison.OrdinalIgnoreCase)) {
                    // Only .mp4 uploads get a content check; the other allowed formats are
                    // accepted on their extension alone.
                    bool isValidVideo = IsValidMp4File(serverPath);
                    // Returning here still runs the finally block, which deletes the saved file.
                    if(!isValidVideo) return Json(new { code = 1,msg = "上传的文件不是有效的 MP4 视频" });
                }

                // 上传到OSS
                bool flag = OSSHelper.PutObject(guidName,serverPath);
                // The object key is the generated name, the same value later returned as guidName.
                if(!flag) return Json(new { code = 1,msg = "视频上传到存储服务失败" });

                // 生成访问URL
                string OSSUrlKey = ConfigHelper.GetConfigValue(ConfigKey.OSSSrvFileVisitUrl);
                // Trimming trailing slashes before adding one yields exactly one separator whether
                // or not the configured prefix ends with a slash.
                string fileUrl = OSSUrlKey.TrimEnd('/') + "/" + guidName;

                return Json(new { code = 0,msg = "视频上传成功",guidName,url = fileUrl });
            } catch(Exception ex) {
                // 记录错误日志
                System.Diagnostics.Trace.WriteLine($"视频上传异常: {ex}");
                // The full exception goes only to trace output; the caller gets a fixed message.
                return Json(new { code = 1,msg = "视频上传失败，请稍后重试" });
            } finally {
                // 清理临时文件
                if(System.IO.File.Exists(serverPath)) {
                    // A failed delete is caught and traced so that it cannot replace the response
                    // already produced by the try or catch block.
                    try {
                        System.IO.File.Delete(serverPath);
                    } catch(Exception ex) {
                        System.Diagnostics.Trace.WriteLine($"清理临时视频文件失败: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// 验证MP4文件是否有效
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns></returns>
        private bool IsValidMp4File(string filePath) {
            try {
                // MP4文件头特征：第5-8字节为ftyp
                using(FileStream fs = new FileStream(filePath,FileMode.Open,FileAccess.Read)) {
                    // Files shorter than 8 bytes cannot hold the checked bytes and are rejected
                    // without reading.
                    if(fs.Length < 8) return false;

                    byte[] buffer = new byte[8];
                    // The first 8 bytes are read into the buffer; the bytes at offsets 4 to 7 are
                    // then compared with four fixed values.
                    fs.Read(buffer,0,8);

                    // 检查是否包含MP4标识（ftyp）
                    if(buffer[4] == 0x66 && buffer[5] == 0x74 && buffer[6] == 0x79 && buffer[7] == 0x70) {
                        // A match at offsets 4 to 7 is enough; the first four bytes and the rest
                        // of the file are not examined.
                        return true;
                    }
                }
                return false;
            } catch {
                // Any error opening or reading the file counts as an invalid video instead of
                // propagating to the upload action.
                return false;
            }
        }

    }
}
