using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using Newtonsoft.Json;
using log4net;
using System.Net.Http.Headers;
using MIROVIA.Services.LY.Model.WayBill;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController: ApiController
    {
        #region 云打印面单
        /// <summary>
        /// 同行导出面单接口
        /// </summary>
        /// <param name="printFaceSheetModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DGJPrintWayBillFaceSheet(DGJPrintFaceSheetWaybillModel printFaceSheetModel)
        {
            // Starting at Fail means any path that does not explicitly succeed reports failure
            // without further assignments: a rejected token, a blank helper result, or an
            // exception.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            // A null request body makes the Token read below throw; that lands in the catch and is
            // returned as an export failure instead of escaping the action.
            try
            {
                // ProvingToken works on a BaseModel, so only the token is copied into a fresh one;
                // a non-empty error string means the token was rejected and the request stops
                // here.
                BaseModel baseModel = new BaseModel();
                baseModel.Token = printFaceSheetModel.Token;
                long? userId;
                string error = ExternalDALHelper.ProvingToken(baseModel, out userId);
                if (!string.IsNullOrEmpty(error))
                {
                    model.msg = "身份识别错误，请重新登录";
                    return Json(model);
                }

                // The helper returns JSON text. A null or whitespace-only result leaves code at
                // Fail with msg unset, so the caller sees a failure with no explanation. On
                // success the JSON goes into data, while the session-based exports further down
                // put their result in msg.
                var json = WayBillDALHelper.DGJPrintWayBillFaceSheet(printFaceSheetModel);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    model.code = HttpResponseCode.Success;
                    model.data = json;
                }
            }
            catch (Exception ex)
            {
                // Logged at Info level, and the same exception message is echoed back to the
                // caller inside the formatted failure text.
                logger.Info("同行导出客户甲面单接口异常：" + ex.Message);
                model.msg = string.Format("导出面单失败：{0}！", ex.Message);
                model.code = HttpResponseCode.Fail;
            }

            return Json(model);
        }

        /// <summary>
        /// 同行导出面单接口ByExpressNO
        /// </summary>
        /// <param name="printFaceSheetModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DGJPrintWayBillFaceSheetByExpressNO(DGJPrintFaceSheetWaybillModel printFaceSheetModel)
        {
            // Same token check and response handling as DGJPrintWayBillFaceSheet; only the
            // WayBillDALHelper call differs, so changes to the response envelope need to be made
            // in both actions.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = printFaceSheetModel.Token;
                long? userId;
                string error = ExternalDALHelper.ProvingToken(baseModel, out userId);
                if (!string.IsNullOrEmpty(error))
                {
                    model.msg = "身份识别错误，请重新登录";
                    return Json(model);
                }

                // The non-blank test decides success exactly as in the sibling action, with the
                // JSON again carried in data.
                var json = WayBillDALHelper.DGJPrintWayBillFaceSheetByExpressNO(printFaceSheetModel);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    model.code = HttpResponseCode.Success;
                    model.data = json;
                }
            }
            catch (Exception ex)
            {
                logger.Info("同行导出客户甲面单接口异常：" + ex.Message);
                model.msg = string.Format("导出面单失败：{0}！", ex.Message);
                model.code = HttpResponseCode.Fail;
            }

            return Json(model);
        }
        #endregion

        #region 云打印面单导出
        /// <summary>
        /// 导出面单
        /// </summary>
        /// <param name="batchWaybillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PrintWayBillFaceSheet(BatchWaybillModel batchWaybillModel)
        {
            // This export authenticates through the session helpers instead of ProvingToken and
            // hands the resulting UserSession to the DAL layer.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Because && short-circuits, ExternalValidSession runs only when ValidSession
                // fails, and the request is rejected only when both reject the token. Both receive
                // the same userSession by ref, so the session that reaches the helper is the one
                // filled by whichever check accepted the token.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(batchWaybillModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // The company is looked up from the lowercased request URI rather than from the
                // validated session, and it is set before the helper call so the DAL layer can
                // read it from userSession.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var json = WayBillDALHelper.PrintWayBillFaceSheet(userSession, batchWaybillModel);

                if (!string.IsNullOrWhiteSpace(json))
                {
                    model.code = HttpResponseCode.Success;
                    // Here the JSON result is returned in msg, not data, and that is where clients
                    // of this endpoint must read it.
                    model.msg = json;
                }
            }
            catch (Exception ex)
            {
                // Only the short exception message reaches the caller; the fuller text from
                // GetExceptionMessage goes to the error log, tagged with userSession, which is
                // still the blank instance created above if the failure happened before validation
                // filled it.
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        } 
        #endregion

        #region DHL重打标签逻辑
        /// <summary>
        /// 重打新版
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PrintWayBillFaceSheet_DHL(V_WayBillModel model)
        {
            // Mirrors PrintWayBillFaceSheet but takes a single V_WayBillModel and calls its own
            // helper; the result string again travels in msg, not data.
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Same two-step check as the batch export: the internal session first, the
                // external one only as a fallback.
                if (!CommonFunctionHelper.ValidSession(model.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(model.Token, ref userSession))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var json = WayBillDALHelper.PrintWayBillFaceSheet_DHL(userSession, model);

                if (!string.IsNullOrWhiteSpace(json))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = json;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(responseModel);
        } 
        #endregion

        #region 运单推送

        /// <summary>
        /// 运单推送
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DaGuanJiaWaybillPush(DaGuanJiaWayBillPush wayBillModel)
        {
            // Pushes a waybill on behalf of the user identified by the token, returning the
            // helper's JSON in data.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            try
            {
                // The explicit null check is needed because the token is read from the model
                // immediately after; the thrown message reaches the catch and is returned to the
                // caller inside the failure text.
                if (wayBillModel == null) throw new Exception("数据似乎有误。请检查您的输入数据，或者联系技术支持以获取帮助");

                BaseModel baseModel = new BaseModel();
                baseModel.Token = wayBillModel.Token;
                // The initial 0 is always overwritten by the out parameter; the id ProvingToken
                // resolves is passed to the push helper as the acting user.
                long? userId = 0;
                string error = ExternalDALHelper.ProvingToken(baseModel, out userId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                // No session validation fills this UserSession; it is a fresh object carrying only
                // the company name, while the caller's identity travels separately as userId.
                UserSession userSession = new UserSession();
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var json = WayBillDALHelper.DaGuanJiaWaybillPush(wayBillModel, userId, userSession);
                // An empty result gets an explicit failure message here, unlike the print
                // endpoints. The test is IsNullOrEmpty, so only null or an empty string counts as
                // failure.
                if (!string.IsNullOrEmpty(json))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "同步运单成功！";
                    model.data = json;
                }
                else
                {
                    model.msg = "同步运单失败！";
                }
            }
            catch (Exception ex)
            {
                // The catch wording refers to order creation and matches the catch in
                // AddWayBillByApi, so log searches for that prefix find failures from both
                // actions.
                logger.Info("接口推送录单异常：" + ex.Message);
                model.msg = string.Format("创建订单失败：{0}！", ex.Message);
                model.code = HttpResponseCode.Fail;
            }

            return Json(model);
        }


        #endregion

        #region 录单

        /// <summary>
        /// 运单推送
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWayBillByApi(WayBillModelApi wayBillModel)
        {
            // Creates a waybill for an API caller, choosing a company-specific helper and
            // returning the generated express number in data.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            try
            {
                // Null is rejected before the token is read, with the message returned through the
                // catch.
                if (wayBillModel == null) throw new Exception("数据似乎有误。请检查您的输入数据，或者联系技术支持以获取帮助");

                BaseModel baseModel = new BaseModel();
                baseModel.Token = wayBillModel.Token;
                long? userId = 0;
                string error = ExternalDALHelper.ProvingToken(baseModel, out userId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // The token is cleared before the model is serialised for the log and restored
                // right after, so the logged JSON omits it while the helpers below still receive
                // the model with its token in place.
                var token = wayBillModel.Token;
                wayBillModel.Token = null;
                logger.Info("接口推送录单" + StringUtils.JsonToString(wayBillModel));
                wayBillModel.Token = token;
                // CustomerId is overwritten with the id ProvingToken resolved, so any customer id
                // the caller put in the body is replaced before the helper sees it.
                wayBillModel.CustomerId = userId;
                // initCurrentLoginCompany receives the request URI before GetCompanyName reads the
                // company from the same URI; AddWayBillByExternal and AdditionalExpress make the
                // same pair of calls in the same order.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                UserSession session = new UserSession();
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                string expressNo = "";
                long reId = 0;
                // Two specific company names each get their own helper and every other company
                // falls through to the generic AddWayBillByApi. Matching is an exact string
                // comparison against what GetCompanyName returned, so any difference in spelling
                // or case sends the request to the generic path.
                if (session.LoginCompany == "集豹")
                {
                    reId = WayBillDALHelper.AddWayBillByApi_JB(wayBillModel, ref expressNo, session);
                }
                else if (session.LoginCompany == "大管家")
                {
                    reId = WayBillDALHelper.AddWayBillByApi_DGJ(wayBillModel, ref expressNo, session);
                }
                else
                {
                    reId = WayBillDALHelper.AddWayBillByApi(wayBillModel, ref expressNo, session);
                }

                // Success is judged by whether an express number came back through the ref
                // parameter, not by the returned id in reId; the express number is what the caller
                // receives in data.
                if (!string.IsNullOrWhiteSpace(expressNo))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "创建订单成功！";
                    model.data = expressNo;
                }
            }
            catch (Exception ex)
            {
                logger.Info("接口推送录单异常：" + ex.Message);
                model.msg = string.Format("创建订单失败：{0}！", ex.Message);
            }

            return Json(model);
        }

        /// <summary>
        /// 外部录单
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWayBillByExternal(V_WayBillModel v_WayBillModel)
        {
            // Creates a waybill from an external caller's V_WayBillModel and returns the new
            // record's identifier in data.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Only ExternalValidSession is consulted here, unlike the export endpoints, which
                // fall back between both checks.
                if (!CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("partner-b.example"))
                {
                    userSession.LoginCompany = "银合";
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                string res = "0";
                // One specific company gets a helper that returns its result as a string directly;
                // all others use the generic helper below.
                if (userSession.LoginCompany == "ENT")
                {
                    res = WayBillDALHelper.AddWayBillByExternal_ENT(userSession, v_WayBillModel);

                }
                else
                {
                    // The generic helper returns a numeric id; a positive id such as 1024 becomes
                    // the string "1024" sent back in data.
                    var id = WayBillDALHelper.AddWayBillByExternal(userSession, v_WayBillModel);
                    if (id > 0) { res = id.ToString(); }
                }
                if (!string.IsNullOrWhiteSpace(res))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "录单成功！";
                    model.data = res;
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("录单失败：{0}！", ex.Message);
                // The failure is logged under the AddWayBill type with the full exception text,
                // while the caller sees only ex.Message.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        #endregion

        #region 海运小包转海运大包

        /// <summary>
        /// 海运小包转海运大包
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TransferToSeaBigParcel(WayBillModel wayBillModel)
        {
            // Converts a waybill through the DAL helper for a caller holding an internal session.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Only ValidSession is accepted for this operation; there is no external fallback.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // CreaterId is taken from the validated session, replacing anything the caller
                // sent, so the operation is recorded against the logged-in user.
                wayBillModel.CreaterId = userSession.UserId;
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var res = WayBillDALHelper.TransferToSeaBigParcel(wayBillModel, userSession);
                // The helper reports a bool; false leaves code at Fail with no message, while an
                // exception supplies one through the catch.
                if (res)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "海运小包转海运大包成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("海运小包转海运大包失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        #endregion

        #region 通达海追加

        /// <summary>
        /// 通达海追加
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult SeaBigParcelAdditional(WayBillModel wayBillModel)
        {
            // Same shape as TransferToSeaBigParcel, including identical success and failure texts
            // and log type, but calls SeaBigParcelAdditional; callers can tell the two apart only
            // by the endpoint they called.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // As in the conversion action, the creator comes from the session and replaces any
                // value from the request.
                wayBillModel.CreaterId = userSession.UserId;
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var res = WayBillDALHelper.SeaBigParcelAdditional(wayBillModel, userSession);
                if (res)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "海运小包转海运大包成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("海运小包转海运大包失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        /// <summary>
        /// 查询海运小包转海运大包详情页
        /// </summary>
        /// <param name="batchSearchById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryTransferToSeaBigParcelDetail(BatchSearchById batchSearchById)
        {
            // Looks up details for one or more waybills by id; this action resolves no company
            // name before calling its helper.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                // Id is a comma-separated list: "12,15" becomes ["12","15"], and the pieces are
                // passed on as strings with no trimming or parsing. An empty Id yields a
                // one-element list holding "", and a null Id throws here and is reported through
                // the catch.
                var wayBillList = WayBillDALHelper.QueryTransferToSeaBigParcelDetail(batchSearchById.Id.Split(',').ToList());

                // Success is set whenever the helper returns without throwing, so an empty list
                // still counts as success.
                model.code = HttpResponseCode.Success;
                model.data = wayBillList;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询海运小包转海运打包详情页信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        #endregion

        #region 打包，追加，拣货

        /// <summary>
        /// 完成拣货
        /// </summary>
        /// <param name="batchSearchById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CompletePicking(BatchSearchById batchSearchById)
        {
            // Marks picking complete for the waybills described by the request.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The whole BatchSearchById goes to the helper together with the session;
                // ExpressNO from the same model is used here only to build the success message.
                var isSuccess = WayBillDALHelper.CompletePicking(userSession, batchSearchById);

                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    // With ExpressNO "A1" the message reads 快递单A1完成拣货！; a null ExpressNO formats
                    // as an empty string.
                    model.msg = string.Format("快递单{0}完成拣货！", batchSearchById.ExpressNO);
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("完成拣货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        /// <summary>
        /// 完成包裹
        /// </summary>
        /// <param name="batchSearchById"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult FinishPacking(BatchSearchById batchSearchById)
        {
            // Marks packing complete; a false result from the helper leaves the response at Fail
            // without a message.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var isSuccess = WayBillDALHelper.FinishPacking(userSession, batchSearchById);

                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "完成打包！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("完成打包失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        /// <summary>
        /// 追加包裹
        /// </summary>
        /// <param name="additionalPackageModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AdditionalPackage(AdditionalPackageModel additionalPackageModel)
        {
            // Appends a package through the helper; the success message reports both the append
            // and the picking as done.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(additionalPackageModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var isSuccess = WayBillDALHelper.AdditionalPackage(userSession, additionalPackageModel);

                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "完成追加并拣货！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("追加失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        #endregion

        #region 追加快递面单
        /// <summary>
        /// 追加快递
        /// </summary>
        /// <param name="additionalPackageModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AdditionalExpress(AdditionalPackageModel additionalPackageModel)
        {
            // Appends an express sheet; this action accepts both session kinds and derives the
            // customer id from the session.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();

            try
            {
                // The order is reversed from the export endpoints: ExternalValidSession is tried
                // first and ValidSession only if it fails, so for a token both would accept, the
                // session is filled by the external check.
                if (!CommonFunctionHelper.ExternalValidSession(additionalPackageModel.Token, ref userSession) && !CommonFunctionHelper.ValidSession(additionalPackageModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // Company initialisation from the URI happens before the lookup, the same order
                // used by the waybill-creation actions.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Session user ids above 9999 are sent as CustomerID and anything lower becomes 0:
                // UserId 10000 gives CustomerID 10000, UserId 9999 gives 0. Whatever CustomerID
                // the caller sent is replaced either way.
                additionalPackageModel.CustomerID = userSession.UserId > 9999 ? userSession.UserId : 0;
                var isSuccess = WayBillDALHelper.AdditionalExpress(userSession, additionalPackageModel);

                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "追加快递成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("追加快递失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        #endregion

        #region 面单数据

        /// <summary>
        /// 获取面单数据
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetPrintDataCOMONE(WayBillModel wayBillModel)
        {
            // Returns label print data for one or more waybills as the data payload.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // A non-negative Id takes precedence over ids: Id 5 replaces ids with "5", Id 0
                // with "0", and only a negative Id such as -1 keeps whatever ids the caller sent.
                if (wayBillModel.Id > -1)
                {
                    wayBillModel.ids = wayBillModel.Id.ToString();
                }
                var data = WayBillDALHelper.GetPrintDataCOMONE(userSession, wayBillModel.ids);

                // Any return without an exception counts as success, including null or empty data.
                model.code = HttpResponseCode.Success;
                model.data = data;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("下载运单标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }

        #endregion

        #region 云打印面单数据
        /// <summary>
        /// 导出面单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GetPrintDataCOMONE_FY(WayBillModel wayBillModel)
        {
            // Same flow as GetPrintDataCOMONE, except that ids is passed straight through with no
            // Id override and the _FY helper builds the data.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var data = WayBillDALHelper.GetPrintDataCOMONE_FY(userSession, wayBillModel.ids);

                // As with the other print-data action, success means only that the helper did not
                // throw.
                model.code = HttpResponseCode.Success;
                model.data = data;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("下载运单标签失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }
        #endregion
    }


}
