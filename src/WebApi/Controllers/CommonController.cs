/*
 * Exposes HTTP POST endpoints that create, modify, query, enable or disable and delete shared
 * reference data and price lists, and that set or clear table locks, each answering with an
 * HttpResponseModel serialized through Json. Every action follows one path: start a response whose
 * code is Fail, turn the request's Token into a UserSession through CommonFunctionHelper, stamp
 * creator or modifier fields from that session where the action writes, hand the model to
 * CommonDALHelper, PriceListDALHelper or UserDALHelper, and switch the code to Success only after
 * the data layer returns. Several query and modify actions also accept a token through
 * ExternalValidSession when the internal check fails. Exceptions become a failure message for the
 * client and, in most actions, an entry written through WriteErroLog, which itself never throws.
 * List endpoints with page and limit fetch the whole list and slice it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Data;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using System.Data.SqlClient;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Web API controller whose instance actions are all marked HttpPost and each bind one model
    /// object from the request. It declares no fields, so a request works only with its own model,
    /// a fresh UserSession and static helpers, and nothing is carried from one call to the next.
    /// </summary>
    public class CommonController : ApiController
    {
        /// <summary>
        /// 写入系统错误日志
        /// </summary>
        /// <param name="userSession">操作人信息</param>
        /// <param name="sourceType">日志类型</param>
        /// <param name="sourceNO">日志内容NO</param>
        /// <param name="isSuccess">是否成功</param>
        /// <param name="errorMessage">失败原因</param> 
        public static void WriteErroLog(UserSession userSession, string sourceType, string sourceNO, bool isSuccess, string errorMessage)
        {
            // The try block keeps a failure while recording an error, such as the log write itself
            // throwing, from escaping into the caller's catch block and replacing the response
            // that caller is about to return. The cost is that a lost log entry leaves no trace
            // anywhere.
            try
            {
                // A new CommonDALHelper instance is built for each call and the five arguments
                // pass through unchanged, so sourceNO can be an empty string when the calling
                // action has no record key to report.
                new CommonDALHelper().WriteErroLog(userSession, sourceType, sourceNO, isSuccess, errorMessage);
            }
            catch (Exception)
            {
                // 吞掉异常
            }
        }

        #region 辅助资料类型
        /// <summary>
        /// 新增辅助资料类型
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddSupportInfoType(SupportInfoTypeModel supportInfoTypeModel)
        {
            // The response starts at Fail so that every early return and every caught exception
            // already reports failure; only the success branch further down changes the code.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            // The session is created before the try block so the catch can hand it to
            // WriteErroLog; if the failure happens before ValidSession fills it, the log receives
            // this default instance.
            UserSession userSession = new UserSession();
            try
            {
                // ValidSession fills userSession through its ref parameter; a false return ends
                // the request with the re-login message and writes no log entry, so a rejected
                // token is not recorded as an error.
                if (CommonFunctionHelper.ValidSession(supportInfoTypeModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId comes from the validated session and overwrites whatever the client
                // put in the model, so the creator sent to the data layer always matches the
                // token's user.
                supportInfoTypeModel.CreaterId = userSession.UserId;
                bool result = CommonDALHelper.AddSupportInfoType(supportInfoTypeModel);
                // A false result leaves code at Fail and msg unset, so the client receives a
                // failure with no text; only an exception produces a message in this action.
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增辅助资料类型成功！";
                }
            }
            catch (Exception ex)
            {
                // The client sees only ex.Message with a prefix, while the log receives the fuller
                // text from GetExceptionMessage, keyed by the type's Name.
                response.msg = string.Format("新增辅助资料类型：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddSupportInfoType, supportInfoTypeModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改辅助资料类型
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifySupportInfoType(SupportInfoTypeModel supportInfoTypeModel)
        {
            // Same response and session setup as the add action; the differences are the audit
            // fields stamped and the data-layer call.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(supportInfoTypeModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // ModifierId is taken from the session rather than the client, and ModifyDate is
                // produced on the server with DateTime.Now.ToString(), which uses the server's
                // local time and current culture, so the stored text format follows the host
                // settings.
                supportInfoTypeModel.ModifierId = userSession.UserId;
                supportInfoTypeModel.ModifyDate = DateTime.Now.ToString();
                bool result = CommonDALHelper.ModifySupportInfoType(supportInfoTypeModel);
                // As with the add action, a false result returns Fail with no message; only the
                // success branch fills msg.
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改辅助资料类型成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改辅助资料类型失败：{0}！", ex.Message);
                // The log entry uses the model's Name as the record key, so the name the client
                // sent is what identifies the failed change.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifySupportInfoType, supportInfoTypeModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询辅助资料类型
        /// </summary>
        [HttpPost]
        public IHttpActionResult QuerySupportInfoType(SupportInfoTypeModel supportInfoTypeModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // The internal check runs first; because the condition uses && on two false tests,
                // ExternalValidSession is called only when ValidSession has already failed, and
                // the request is rejected only when both reject the token.
                if (CommonFunctionHelper.ValidSession(supportInfoTypeModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(supportInfoTypeModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The whole model acts as the filter. The list is returned unpaged, and an empty
                // list is still a Success.
                List<SupportInfoTypeModel> supportInfoTypes = CommonDALHelper.QuerySupportInfoType(supportInfoTypeModel);
                response.code = HttpResponseCode.Success;
                response.data = supportInfoTypes;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询辅助资料类别：{0}！", ex.Message);
                // Query failures have no single record to name, so the key passed to the log is an
                // empty string.
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfoType, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 辅助资料
        /// <summary>
        /// 根据NO批量查询辅助资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchQuerySupportInfo(BatchOperateByNO batchOperateByNO)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Only internal sessions are accepted here, unlike the single-type query above,
                // which also tries ExternalValidSession.
                if (CommonFunctionHelper.ValidSession(batchOperateByNO.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The BatchOperateByNO model goes straight to the data layer; the session is used
                // only for the check and for logging.
                List<SupportInfoModel> supportInfos = CommonDALHelper.BatchQuerySupportInfo(batchOperateByNO);
                response.code = HttpResponseCode.Success;
                response.data = supportInfos;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询辅助资料：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用辅助资料类型
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenSupportType(ForbiddenModel forbiddenModel)
        {
            // Toggles the disabled state of support-info types through CommonDALHelper and reports
            // an explicit failure text when the data layer answers false.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session is passed to the data layer together with the ForbiddenModel, so the
                // caller's identity reaches the disable or enable write without being stamped onto
                // the model first.
                bool result = CommonDALHelper.ForbiddenSupportType(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    // Unlike the add and modify actions, a false result here gets its own message
                    // asking the user to contact an administrator, so code Fail always comes with
                    // text on this path.
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用资料类别：{0}！", ex.Message);
                // Errors are recorded under the ModifySupportInfoType log type with an empty key,
                // because the ForbiddenModel carries no single name to report.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifySupportInfoType, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 新增辅助资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddSupportInfo(SupportInfoModel supportInfoModel)
        {
            // Creates one support-info record owned by the caller; shape and failure handling
            // match AddSupportInfoType.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(supportInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId is set from the validated session before the insert, replacing any
                // value in the request body.
                supportInfoModel.CreaterId = userSession.UserId;
                bool result = CommonDALHelper.AddSupportInfo(supportInfoModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增辅助资料成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增辅助资料：{0}！", ex.Message);
                // The record's Name identifies the failed insert in the error log.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddSupportInfo, supportInfoModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改辅助资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifySupportInfo(SupportInfoModel supportInfoModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Modification accepts external tokens too; whichever validator succeeds fills
                // userSession, so ModifierId below comes from the internal or the external
                // session.
                if (CommonFunctionHelper.ValidSession(supportInfoModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(supportInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                supportInfoModel.ModifierId = userSession.UserId;
                // ModifyDate is a server-side, culture-formatted local time string, not a value
                // taken from the client.
                supportInfoModel.ModifyDate = DateTime.Now.ToString();
                bool result = CommonDALHelper.ModifySupportInfo(supportInfoModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改辅助资料成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改辅助资料：{0}！", ex.Message);
                // The log key is the model's Name, matching the add action.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifySupportInfo, supportInfoModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询辅助资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult QuerySupportInfo(SupportInfoModel supportInfoModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Both internal and external tokens are accepted; the external check runs only
                // after the internal one returns false.
                if (CommonFunctionHelper.ValidSession(supportInfoModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(supportInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // LoginCompany is resolved from the full request URI after lower-casing, so the
                // CommonCache lookup sees the address in lower case whatever casing the client
                // used; the result overwrites the LoginCompany held in the session.
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                // For a caller whose PostName contains 销售 and a request whose FormNO is exactly
                // BJFACX, CreaterId is replaced by the caller's own id before the query; any other
                // post or form keeps the CreaterId the client sent. The comparison on FormNO is
                // case-sensitive.
                if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售") && supportInfoModel.FormNO == "BJFACX")
                {
                    supportInfoModel.CreaterId = userSession.UserId;
                }
                // The session goes to the data layer with the model, so the LoginCompany set above
                // is available to the query.
                List<SupportInfoModel> supportInfos = CommonDALHelper.QuerySupportInfo(supportInfoModel, userSession);
                response.code = HttpResponseCode.Success;
                response.data = supportInfos;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询辅助资料：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用辅助资料
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenSupportInfo(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables support-info records; same flow as ForbiddenSupportType with
            // a different data-layer call.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session is passed alongside the ForbiddenModel so the data layer receives
                // the acting user directly.
                bool result = CommonDALHelper.ForbiddenSupportInfo(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    // A false result produces the administrator message while code stays Fail.
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用资料：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用报价方案
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenQuotationScheme(ForbiddenModel forbiddenModel)
        {
            // Toggles quotation schemes, checking for a missing request body before anything else.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // This null check returns a parameter error before forbiddenModel.Token is read,
                // so an empty request body in this action gets its own message rather than ending
                // in the catch block.
                if (forbiddenModel == null)
                {
                    response.msg = "请求参数不能为空！";
                    return Json(response);
                }

                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = "身份识别错误，请重新登录！";
                    return Json(response);
                }
                // The toggle is routed to PriceListDALHelper, not CommonDALHelper, even though the
                // action sits among the support-info endpoints.
                bool result = PriceListDALHelper.ForbiddenQuotationScheme(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                // Here the raw ex.Message is returned without the prefix the other actions add.
                response.msg = ex.Message;
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 币别
        /// <summary>
        /// 新增币别
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddCurrency(CurrencyModel currencyModel)
        {
            // Creates a currency owned by the calling user; same structure as the other add
            // actions.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(currencyModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId comes from the session, overriding any client value.
                currencyModel.CreaterId = userSession.UserId;
                bool result = CommonDALHelper.AddCurrency(currencyModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增币别成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增币别：{0}！", ex.Message);
                // The currency's Name is the log key for a failed insert.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCurrency, currencyModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改币别
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyCurrency(CurrencyModel currencyModel)
        {
            // Updates a currency with server-stamped modifier and time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(currencyModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Both audit fields are filled from the session and the server clock, so client
                // values for them are discarded.
                currencyModel.ModifierId = userSession.UserId;
                currencyModel.ModifyDate = DateTime.Now.ToString();
                bool result = CommonDALHelper.ModifyCurrency(currencyModel);
                // A false result leaves code Fail with no message.
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改币别成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改币别：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyCurrency, currencyModel.Name, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询币别
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCurrency(CurrencyModel currencyModel)
        {
            // Lists currencies for internal or external callers.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // The external check runs only when the internal one fails; rejection requires
                // both to fail.
                if (CommonFunctionHelper.ValidSession(currencyModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(currencyModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The model itself is the filter and the full list is returned without paging.
                List<CurrencyModel> currencys = CommonDALHelper.QueryCurrency(currencyModel);
                response.code = HttpResponseCode.Success;
                response.data = currencys;  
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询币别：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCurrency, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        /// <summary>
        /// 根据币别查询汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryCurrencyExchangeRate(CurrencyModel currencyModel)
        {
            // Same authentication and response shape as QueryCurrency; only the data-layer call
            // differs.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(currencyModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(currencyModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The exchange-rate list is returned whole, and an empty list still yields
                // Success.
                List<CurrencyModel> currencys = CommonDALHelper.QueryCurrencyExchangeRate(currencyModel);
                response.code = HttpResponseCode.Success;
                response.data = currencys;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询币别：{0}！", ex.Message);
                // Errors are logged under the QueryCurrency type with an empty key, so they appear
                // alongside plain currency query failures.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCurrency, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询所有币别汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryALLCurrencyExchangeRate(CurrencyModel currencyModel)
        {
            // Returns exchange rates from QueryALLCurrencyExchangeRate, again open to internal and
            // external tokens.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(currencyModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(currencyModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The model is passed through unchanged; no company or user fields are stamped
                // before this query.
                List<CurrencyModel> currencys = CommonDALHelper.QueryALLCurrencyExchangeRate(currencyModel);
                response.code = HttpResponseCode.Success;
                response.data = currencys;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询币别：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCurrency, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用币别
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenCurrency(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables currencies; only internal sessions are accepted.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session and ForbiddenModel go to the data layer together.
                bool result = CommonDALHelper.ForbiddenCurrency(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    // A false result gives the contact-administrator message with code Fail.
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用币别：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyCurrency, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 汇率
        /// <summary>
        /// 新增汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddRate(RateModel rateModel)
        {
            // Creates an exchange-rate record, first turning a combined date-range string into two
            // bounds.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(rateModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // BegEndDate carries a range as one string; when it holds any non-whitespace text
                // it is split on the exact separator space-hyphen-space. For the input "A - B" the
                // result is BegDate "A" and EndDate "B"; for "A - B - C" the third part is
                // dropped.
                if (string.IsNullOrWhiteSpace(rateModel.BegEndDate) == false)
                {
                    // With no such separator Split returns one element, begendates[1] throws
                    // IndexOutOfRangeException and the request fails through the catch block with
                    // that message.
                    string[] begendates = rateModel.BegEndDate.Split(new string[] { " - " }, System.StringSplitOptions.None);
                    rateModel.BegDate = begendates[0];
                    rateModel.EndDate = begendates[1];
                    // BegEndDate is cleared after splitting, so the model reaches the data layer
                    // with only the separate bounds set.
                    rateModel.BegEndDate = string.Empty;
                }
                // CreaterId is stamped after the date handling; a range error above stops the
                // request before this point.
                rateModel.CreaterId = userSession.UserId;
                bool result = CommonDALHelper.AddRate(rateModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增汇率成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增汇率：{0}！", ex.Message);
                // The log key is the CurrencyId converted to a string, since a rate record has no
                // name of its own.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddRate, rateModel.CurrencyId.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyRate(RateModel rateModel)
        {
            // Updates an exchange-rate record, applying the same date-range split as AddRate
            // before stamping the audit fields.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(rateModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The same separator rule applies: "A - B" becomes two bounds, and a value without
                // space-hyphen-space throws and is reported by the catch.
                if (string.IsNullOrWhiteSpace(rateModel.BegEndDate) == false)
                {
                    string[] begendates = rateModel.BegEndDate.Split(new string[] { " - " }, System.StringSplitOptions.None);
                    rateModel.BegDate = begendates[0];
                    rateModel.EndDate = begendates[1];
                    rateModel.BegEndDate = string.Empty;
                }
                rateModel.ModifierId = userSession.UserId;
                // ModifyDate uses the server's local time formatted by the current culture.
                rateModel.ModifyDate = DateTime.Now.ToString();
                bool result = CommonDALHelper.ModifyRate(rateModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改汇率成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改汇率：{0}！", ex.Message);
                // Failed updates are keyed by the record Id in the log.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyRate, rateModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryRate(RateModel rateModel)
        {
            // Lists exchange rates for internal or external callers.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(rateModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(rateModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The session is passed together with the filter model, so the query can use the
                // caller's data.
                List<RateModel> rates = CommonDALHelper.QueryRate(rateModel, userSession);
                response.code = HttpResponseCode.Success;
                response.data = rates;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询汇率：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryRate, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用汇率
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenRate(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables exchange rates through CommonDALHelper.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // A false answer from the data layer leads to the administrator message rather
                // than a silent failure.
                bool result = CommonDALHelper.ForbiddenRate(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用汇率：{0}！", ex.Message);
                // Errors are logged under ModifyRate with an empty key.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyRate, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 出货渠道
        /// <summary>
        /// 新增出货渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddShippingChannel(ShippingChannelModel shippingChannelModel)
        {
            // Creates a shipping channel owned by the caller.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(shippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId is stamped from the session before the insert.
                shippingChannelModel.CreaterId = userSession.UserId;
                bool result = CommonDALHelper.AddShippingChannel(shippingChannelModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增出货渠道成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增出货渠道：{0}！", ex.Message);
                // The log key is empty here, unlike the support-info and currency add actions,
                // which log the Name.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改出货渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyShippingChannel(ShippingChannelModel shippingChannelModel)
        {
            // Updates a shipping channel with session-based modifier and server time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(shippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Audit fields come from the session and the server clock; any client values are
                // replaced.
                shippingChannelModel.ModifierId = userSession.UserId;
                shippingChannelModel.ModifyDate = DateTime.Now.ToString();
                bool result = CommonDALHelper.ModifyShippingChannel(shippingChannelModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改出货渠道成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改出货渠道：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询出货渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryShippingChannel(V_ShippingChannelModel v_ShippingChannelModel)
        {
            // Lists shipping channels, filling a company filter from the session when the client
            // gave none, then sorting the result.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Internal tokens are tried first, external ones only when the internal check
                // fails.
                if (CommonFunctionHelper.ValidSession(v_ShippingChannelModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(v_ShippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The company context in CommonCache is initialised from this request's URI after
                // the session check and before the query.
                CommonCache.initCurrentLoginCompany(base.ControllerContext.Request.RequestUri);
                // A null, empty or whitespace CompanyIds is replaced by userSession.AllCompany; a
                // non-blank client value is kept as sent.
                if (string.IsNullOrWhiteSpace(v_ShippingChannelModel.CompanyIds))
                {
                    v_ShippingChannelModel.CompanyIds = userSession.AllCompany;
                }
                List<V_ShippingChannelModel> shippingChannels = CommonDALHelper.QueryShippingChannel(v_ShippingChannelModel);
                // Sorting by Seq happens in memory after the query. OrderBy is stable, so rows
                // with equal Seq keep the order the data layer returned: Seq values 3, 1, 3 come
                // back as 1, 3, 3 with the two 3s in their original order.
                shippingChannels = shippingChannels.OrderBy(s => s.Seq).ToList();
                response.code = HttpResponseCode.Success;
                response.data = shippingChannels;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询出货渠道：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询所有的出货渠道(price new)
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAllShippingChannel(V_AllShippingChannelModel v_AllShippingChannelModel)
        {
            // Lists channels from QueryAllShippingChannel with the same company-filter default as
            // QueryShippingChannel but without sorting.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // The company context is initialised before the session check here, so it runs
                // even for requests that are then rejected.
                CommonCache.initCurrentLoginCompany(base.ControllerContext.Request.RequestUri);
                if (CommonFunctionHelper.ValidSession(v_AllShippingChannelModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(v_AllShippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // As in QueryShippingChannel, a blank CompanyIds falls back to the session's
                // AllCompany value.
                if (string.IsNullOrWhiteSpace(v_AllShippingChannelModel.CompanyIds))
                {
                    v_AllShippingChannelModel.CompanyIds = userSession.AllCompany;
                }
                // No ordering is applied, so the list keeps the order returned by the data layer.
                List<V_AllShippingChannelModel> shippingChannels = CommonDALHelper.QueryAllShippingChannel(v_AllShippingChannelModel);
                response.code = HttpResponseCode.Success;
                response.data = shippingChannels;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询出货渠道：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Returns the default channel supplier rows for the given channel model, accepting
        /// internal or external tokens.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeFaultChannelSupplier(V_AllShippingChannelModel v_AllShippingChannelModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_AllShippingChannelModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(v_AllShippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The model is passed unchanged; no company filter is filled in before this call.
                List<V_AllShippingChannelModel> shippingChannels = CommonDALHelper.QueryDeFaultChannelSupplier(v_AllShippingChannelModel);
                response.code = HttpResponseCode.Success;
                response.data = shippingChannels;
            }
            catch (Exception ex)
            {
                // The catch only sets the message; there is no WriteErroLog call, so a failure of
                // this action leaves no log entry.
                response.msg = string.Format("{0}！", ex.Message);
            }
            return Json(response);
        }

        /// <summary>
        /// 查询出货渠道明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryShippingChannelDetail(ShippingChannelModel shippingChannelModel)
        {
            // Fetches one shipping channel by Id for internal callers.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(shippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the Id is read from the request, converted to a string for the lookup; the
                // other fields of the model are ignored, and the single object returned is sent as
                // data.
                ShippingChannelModel shippingChannel = CommonDALHelper.QueryShippingChannelDetail(shippingChannelModel.Id.ToString());
                response.code = HttpResponseCode.Success;
                response.data = shippingChannel;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询出货渠道：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询所有出货渠道明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAllShippingChannelDetail(ShippingChannelModel shippingChannelModel)
        {
            // Returns channel detail entities for the filter in the request model.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(shippingChannelModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Here the whole model is the filter, and the result is a list of
                // ShippingChannelEntityModel instead of one object.
                List<ShippingChannelEntityModel> shippingChannel = CommonDALHelper.QueryAllShippingChannelDetail(shippingChannelModel);
                response.code = HttpResponseCode.Success;
                response.data = shippingChannel;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询出货渠道明细：{0}！", ex.Message);
                // Errors share the QueryShippingChannel log type with the other channel queries.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用出货渠道
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenShippingChannel(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables shipping channels.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session and ForbiddenModel go to the data layer together; a false result
                // yields the administrator message below.
                bool result = CommonDALHelper.ForbiddenShippingChannel(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用出货渠道：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyShippingChannel, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 海运价目
        /// <summary>
        /// 新增海运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddMarinePriceList(MarinePriceListModel marinePriceListModel)
        {
            // Creates a sea-freight price list through PriceListDALHelper and returns the value it
            // produces.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marinePriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // CreaterId is stamped from the session before the insert.
                marinePriceListModel.CreaterId = userSession.UserId;
                // This data-layer call returns an int rather than a bool; any value above zero
                // counts as success and is echoed to the client in data, while zero or a negative
                // value leaves code Fail with no message.
                int result = PriceListDALHelper.AddMarinePriceList(marinePriceListModel);
                if (result > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.data = result;
                    response.msg = "新增海运价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增海运价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 导入海运价目表记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportMarinePriceList(ImportMarinePriceListModel importMarinePriceList)
        {
            // Imports sea-freight price-list records for the caller.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(importMarinePriceList.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The session is passed with the import model, so the acting user reaches the data
                // layer without being stamped onto each record here.
                bool result = PriceListDALHelper.ImportMarinePriceList(userSession, importMarinePriceList);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "导入海运价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("导入海运价目表失败：{0}！", ex.Message);
                // Import failures are logged under the AddMarinePriceList type.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改海运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyMarinePriceList(MarinePriceListModel marinePriceListModel)
        {
            // Updates a sea-freight price list with session-based modifier and server time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marinePriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                marinePriceListModel.ModifierId = userSession.UserId;
                marinePriceListModel.ModifyDate = DateTime.Now.ToString();
                // A false result leaves code Fail without text.
                bool result = PriceListDALHelper.ModifyMarinePriceList(marinePriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改海运价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改海运价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询海运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMarinePriceList(V_MarinePriceListModel v_MarinePriceList)
        {
            // Lists sea-freight price lists, restricting them to the caller as salesperson when
            // the caller holds a sales post, then pages the result.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_MarinePriceList.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // This block is reached only after the session check above has passed; it looks up
                // the caller's staff record by UserId to decide whether to restrict by
                // salesperson.
                if (CommonFunctionHelper.ValidSession(v_MarinePriceList.Token, ref userSession))
                {
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = userSession.UserId;
                    List<StaffModel> _staffInfo = UserDALHelper.QueryStaffInfo(staffModel);
                    bool isSaller = false;
                    // A null or empty staff list skips the post scan and leaves isSaller false, so
                    // no salesperson restriction is applied.
                    if (_staffInfo != null && _staffInfo.Count > 0)
                    {
                        // Only the first staff record's Post list is scanned, stopping at the
                        // first PostName containing 销售; with posts named X, 销售主管 and Y the loop
                        // sets isSaller at index 1 and never reads Y.
                        for (int i = 0; i < _staffInfo[0].Post.Count; i++)
                        {
                            if (_staffInfo[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaller = true;
                                break;
                            }
                        }
                    }
                    if (isSaller)
                    {
                        // For a sales user SalerId is overwritten with the caller's own id; other
                        // users keep whatever SalerId the client sent.
                        v_MarinePriceList.SalerId = userSession.UserId;
                    }
                }
                List<V_MarinePriceListModel> marinePriceLists = PriceListDALHelper.QueryMarinePriceList(v_MarinePriceList);
                // Paging applies only when page and limit are both positive. response.count is the
                // full list size taken before slicing: with 45 rows, page 3 and limit 20, count is
                // 45 and Skip(40).Take(20) returns rows 41 to 45. A page past the end gives an
                // empty list, still Success; with either value zero or below, count stays unset
                // and the whole list is returned.
                if (v_MarinePriceList.page > 0 && v_MarinePriceList.limit > 0)
                {
                    response.count = marinePriceLists.Count;
                    marinePriceLists = marinePriceLists.Skip((v_MarinePriceList.page - 1) * v_MarinePriceList.limit).Take(v_MarinePriceList.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = marinePriceLists;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询海运价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询海运价目表明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMarinePriceListDetail(MarinePriceListModel marinePriceListModel)
        {
            // Fetches one sea-freight price list by Id.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marinePriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the Id is used, converted to a string; the data layer's single result
                // becomes data.
                MarinePriceListModel marinePriceList = PriceListDALHelper.QueryMarinePriceListDetail(marinePriceListModel.Id.ToString());
                response.code = HttpResponseCode.Success;
                response.data = marinePriceList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询海运价目表明细失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 删除海运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult DelMarinePriceList(MarinePriceListModel marinePriceListModel)
        {
            // Deletes sea-freight price lists on behalf of the caller.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marinePriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session and the model go to the data layer; a false result leaves code Fail
                // without a message.
                bool result = PriceListDALHelper.DelMarinePriceList(userSession, marinePriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除失败：{0}！", ex.Message);
                // The log type is a literal Chinese string rather than an ErrorLogType member;
                // WriteErroLog accepts sourceType as any string.
                CommonController.WriteErroLog(userSession, "删除海运价目表", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用海运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenMarinePriceList(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables sea-freight price lists.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // A false answer produces the administrator message below rather than an empty
                // failure.
                bool result = PriceListDALHelper.ForbiddenMarinePriceList(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用海运价目表：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 空运价目
        /// <summary>
        /// 新增空运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddAirPriceList(AirPriceListModel airPriceListModel)
        {
            // Creates an air-freight price list; success handling mirrors AddMarinePriceList.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                airPriceListModel.CreaterId = userSession.UserId;
                // The int returned by the data layer must be above zero to count as success, and
                // that value is echoed in data.
                int result = PriceListDALHelper.AddAirPriceList(airPriceListModel);
                if (result > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.data = result;
                    response.msg = "新增空运价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增空运价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddAirPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 导入空运价目表记录
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportAirPriceList(ImportAirPriceListModel importAirPriceList)
        {
            // Imports air-freight price-list records, attaching the company derived from the
            // request address to the session first.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(importAirPriceList.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The shared company context and userSession.LoginCompany are both derived from
                // the request URI, the latter after lower-casing, so the import receives a session
                // that carries the company of the address used.
                CommonCache.initCurrentLoginCompany(base.ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(base.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool result = PriceListDALHelper.ImportAirPriceList(userSession, importAirPriceList);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "导入空运价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("导入空运价目表失败：{0}！", ex.Message);
                // Import failures are recorded under the AddMarinePriceList log type.
                CommonController.WriteErroLog(userSession, ErrorLogType.AddMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改空运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyAirPriceList(AirPriceListModel airPriceListModel)
        {
            // Updates an air-freight price list with session-based modifier and server time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // ModifierId and ModifyDate are filled on the server; client values are replaced.
                airPriceListModel.ModifierId = userSession.UserId;
                airPriceListModel.ModifyDate = DateTime.Now.ToString();
                bool result = PriceListDALHelper.ModifyAirPriceList(airPriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改空运价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改空运价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyAirPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询空运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAirPriceList(V_AirPriceListModel airPriceListModel)
        {
            // Lists air-freight price lists with the same salesperson restriction and in-memory
            // paging as the sea-freight query.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Reached only with a valid session; the caller's staff record is read to detect a
                // sales post.
                if (CommonFunctionHelper.ValidSession(airPriceListModel.Token, ref userSession))
                {
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = userSession.UserId;
                    List<StaffModel> _staffInfo = UserDALHelper.QueryStaffInfo(staffModel);
                    bool isSaller = false;
                    if (_staffInfo != null && _staffInfo.Count > 0)
                    {
                        // Only the first staff record's posts are checked, and the loop stops at
                        // the first PostName containing 销售.
                        for (int i = 0; i < _staffInfo[0].Post.Count; i++)
                        {
                            if (_staffInfo[0].Post[i].PostName.Contains("销售"))
                            {
                                isSaller = true;
                                break;
                            }
                        }
                    }
                    if (isSaller)
                    {
                        // A sales user's own id replaces any SalerId sent by the client.
                        airPriceListModel.SalerId = userSession.UserId;
                    }
                }
                List<V_AirPriceListModel> airPriceLists = PriceListDALHelper.QueryAirPriceList(airPriceListModel);
                // With page 2 and limit 10 over 25 rows, count is 25 and Skip(10).Take(10) returns
                // rows 11 to 20; page or limit at zero or below returns everything with count
                // unset.
                if (airPriceListModel.page > 0 && airPriceListModel.limit > 0)
                {
                    response.count = airPriceLists.Count;
                    airPriceLists = airPriceLists.Skip((airPriceListModel.page - 1) * airPriceListModel.limit).Take(airPriceListModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = airPriceLists;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询空运价目表失败：{0}！", ex.Message);
                // Errors are logged under the QueryMarinePriceList type.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询空运价目表明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAirPriceListDetail(AirPriceListModel airPriceListModel)
        {
            // Fetches one air-freight price list by Id.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the Id is read from the request; the other fields are ignored.
                AirPriceListModel airPriceList = PriceListDALHelper.QueryAirPriceListDetail(airPriceListModel.Id.ToString());
                response.code = HttpResponseCode.Success;
                response.data = airPriceList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询空运价目表明细失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryAirPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 删除空运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult DelAirPriceList(V_AirPriceListModel v_AirPriceListModel)
        {
            // Deletes air-freight price lists; this action binds V_AirPriceListModel rather than
            // the plain price-list model.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_AirPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session and model go to the data layer; a false result gives Fail with no
                // text.
                bool result = PriceListDALHelper.DelAirPriceList(userSession, v_AirPriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除失败：{0}！", ex.Message);
                // As in the sea-freight delete, a literal string serves as the log type.
                CommonController.WriteErroLog(userSession, "删除空运价目表", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用空运价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenAirPriceList(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables air-freight price lists.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session and ForbiddenModel go to the data layer; a false result yields the
                // administrator message.
                bool result = PriceListDALHelper.ForbiddenAirPriceList(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用空运价目表：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyAirPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 同行地址
        /// <summary>
        /// 新增地址信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddPeersInfo(PeersInfoModel peersInfoModel)
        {
            // Creates a peer address record owned by the caller.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(peersInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId is stamped from the session before the insert.
                peersInfoModel.CreaterId = userSession.UserId;
                bool result = CommonDALHelper.AddPeersInfo(peersInfoModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增地址信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增地址信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddPeersInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改地址信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyPeersInfo(PeersInfoModel peersInfoModel)
        {
            // Updates a peer address record with session-based modifier and server time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(peersInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                peersInfoModel.ModifierId = userSession.UserId;
                // The time string follows the server's current culture, since
                // DateTime.Now.ToString() is called without a format.
                peersInfoModel.ModifyDate = DateTime.Now.ToString();
                bool result = CommonDALHelper.ModifyPeersInfo(peersInfoModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改地址信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改地址信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyPeersInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 删除地址信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeletePeersInfo(BatchOperateById batchOperateById)
        {
            // Deletes a batch of peer address records by id.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(batchOperateById.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Only BatchOperateById goes to the data layer; the session is used only for the
                // check and for logging.
                bool result = CommonDALHelper.DeletePeersInfo(batchOperateById);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "删除地址信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除地址信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.DeletePeersInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询地址信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryPeersInfo(PeersInfoModel peersInfoModel)
        {
            // Lists peer address records with optional in-memory paging.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(peersInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                List<PeersInfoModel> peersInfos = CommonDALHelper.QueryPeersInfo(peersInfoModel);
                // With page 1 and limit 10, Skip(0).Take(10) returns the first ten rows while
                // count holds the full total; without positive page and limit the list is returned
                // whole.
                if (peersInfoModel.page > 0 && peersInfoModel.limit > 0)
                {
                    response.count = peersInfos.Count;
                    peersInfos = peersInfos.Skip((peersInfoModel.page - 1) * peersInfoModel.limit).Take(peersInfoModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = peersInfos;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询同行地址失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryPeersInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 海运成本价目
        /// <summary>
        /// 新增海运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddMarineShippingPriceList(MarineCostPriceListModel marineShippingPriceListModel)
        {
            // Creates a sea-freight cost price list for the caller.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marineShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                marineShippingPriceListModel.CreaterId = userSession.UserId;
                // Unlike AddMarinePriceList, this data-layer call returns a bool, so nothing is
                // echoed in data on success.
                bool result = PriceListDALHelper.AddMarineShippingPriceList(marineShippingPriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增海运成本价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增海运成本价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddMarineShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改海运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyMarineShippingPriceList(MarineCostPriceListModel marineShippingPriceListModel)
        {
            // Updates a sea-freight cost price list with session-based modifier and server time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marineShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Both audit fields replace any values the client sent.
                marineShippingPriceListModel.ModifierId = userSession.UserId;
                marineShippingPriceListModel.ModifyDate = DateTime.Now.ToString();
                bool result = PriceListDALHelper.ModifyMarineShippingPriceList(marineShippingPriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改海运成本价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改海运成本价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyMarineShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询海运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMarineShippingPriceList(V_MarineCostPriceListModel v_MarineShippingPriceList)
        {
            // Lists sea-freight cost price lists with optional in-memory paging.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_MarineShippingPriceList.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session is passed to the data layer with the filter; this controller applies
                // no salesperson restriction of its own here.
                List<V_MarineCostPriceListModel> marinePriceLists = PriceListDALHelper.QueryMarineShippingPriceList(v_MarineShippingPriceList, userSession);
                // count is the total before slicing, and a page beyond the last gives an empty
                // list with Success.
                if (v_MarineShippingPriceList.page > 0 && v_MarineShippingPriceList.limit > 0)
                {
                    response.count = marinePriceLists.Count;
                    marinePriceLists = marinePriceLists.Skip((v_MarineShippingPriceList.page - 1) * v_MarineShippingPriceList.limit).Take(v_MarineShippingPriceList.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = marinePriceLists;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询海运成本价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryMarineShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用海运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenMarineShippingPriceList(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables sea-freight cost price lists.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // A false answer produces the administrator message below.
                bool result = PriceListDALHelper.ForbiddenMarineShippingPriceList(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用海运成本价目表：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyMarineShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询海运成本价目表明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryMarineShippingPriceListDetail(MarineCostPriceListModel marineShippingPriceListModel)
        {
            // Fetches one sea-freight cost price list by Id.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(marineShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the Id is used, converted to a string for the lookup.
                MarineCostPriceListModel marineShippingPriceList = PriceListDALHelper.QueryMarineShippingPriceListDetail(marineShippingPriceListModel.Id.ToString());
                response.code = HttpResponseCode.Success;
                response.data = marineShippingPriceList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询海运成本价目表明细失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryMarineShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 空运成本价目
        /// <summary>
        /// 新增空运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddAirShippingPriceList(AirCostPriceListModel airShippingPriceListModel)
        {
            // Creates an air-freight cost price list for the caller.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // CreaterId is stamped from the session, and the bool result decides success.
                airShippingPriceListModel.CreaterId = userSession.UserId;
                bool result = PriceListDALHelper.AddAirShippingPriceList(airShippingPriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增空运成本价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增空运成本价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddAirShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改空运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyAirShippingPriceList(AirCostPriceListModel airShippingPriceListModel)
        {
            // Updates an air-freight cost price list with session-based modifier and server time.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                airShippingPriceListModel.ModifierId = userSession.UserId;
                airShippingPriceListModel.ModifyDate = DateTime.Now.ToString();
                // A false result leaves code Fail and msg unset.
                bool result = PriceListDALHelper.ModifyAirShippingPriceList(airShippingPriceListModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改空运成本价目表成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改空运成本价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyAirShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询空运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAirShippingPriceList(V_AirCostPriceListModel _AirShippingPriceListModel)
        {
            // Lists air-freight cost price lists with optional in-memory paging.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_AirShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session goes to the data layer with the filter model, as in the sea-freight
                // cost query.
                List<V_AirCostPriceListModel> airPriceLists = PriceListDALHelper.QueryAirShippingPriceList(_AirShippingPriceListModel, userSession);
                // Paging runs only when page and limit are both positive; count records the
                // unsliced total.
                if (_AirShippingPriceListModel.page > 0 && _AirShippingPriceListModel.limit > 0)
                {
                    response.count = airPriceLists.Count;
                    airPriceLists = airPriceLists.Skip((_AirShippingPriceListModel.page - 1) * _AirShippingPriceListModel.limit).Take(_AirShippingPriceListModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = airPriceLists;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询空运成本价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryAirShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询空运成本价目表明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAirShippingPriceListDetail(AirCostPriceListModel airShippingPriceListModel)
        {
            // Fetches one air-freight cost price list by Id.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airShippingPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the Id is read from the request and converted to a string.
                AirCostPriceListModel airShippingPriceList = PriceListDALHelper.QueryAirShippingPriceListDetail(airShippingPriceListModel.Id.ToString());
                response.code = HttpResponseCode.Success;
                response.data = airShippingPriceList;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询空运成本价目表明细失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryAirShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 禁用空运成本价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenAirShippingPriceList(ForbiddenModel forbiddenModel)
        {
            // Disables or re-enables air-freight cost price lists.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session and ForbiddenModel go to the data layer; a false result gives the
                // administrator message.
                bool result = PriceListDALHelper.ForbiddenAirShippingPriceList(userSession, forbiddenModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                {
                    response.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("禁用反禁用空运成本价目表：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyAirShippingPriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 操作日志
        /// <summary>
        /// 查询操作日志
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryOperateLog(V_OperationLogModel v_OperationLogModel)
        {
            // Lists operation log entries with optional in-memory paging.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_OperationLogModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The inferred type of data supports Count and is reassigned from ToList, so the
                // data layer returns a List and slicing replaces it with a shorter one.
                var data = CommonDALHelper.QueryOperateLog(v_OperationLogModel);
                // With 120 entries, page 4 and limit 30, count is 120 and Skip(90).Take(30)
                // returns entries 91 to 120.
                if (v_OperationLogModel.page > 0 && v_OperationLogModel.limit > 0)
                {
                    response.count = data.Count;
                    data = data.Skip((v_OperationLogModel.page - 1) * v_OperationLogModel.limit).Take(v_OperationLogModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = data;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询操作日志信息失败：{0}！", ex.Message);
                // Errors are logged under the QueryExpress type.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }


        /// <summary>
        /// 查询操作日志
        ///  不需要关联的其他表，减少数据库检索 速度更快
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryOperateLog_D(V_OperationLogModel v_OperationLogModel)
        {
            // Same flow and paging as QueryOperateLog, but the rows come from QueryOperateLog_D.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_OperationLogModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Paging and count work exactly as in QueryOperateLog, so clients can switch
                // between the two actions without changing how they page.
                var data = CommonDALHelper.QueryOperateLog_D(v_OperationLogModel);
                if (v_OperationLogModel.page > 0 && v_OperationLogModel.limit > 0)
                {
                    response.count = data.Count;
                    data = data.Skip((v_OperationLogModel.page - 1) * v_OperationLogModel.limit).Take(v_OperationLogModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = data;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询操作日志信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 查询操作日志JsonData
        ///  不需要关联的其他表，减少数据库检索 速度更快
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryOperateLogJsonData(V_OperationLogModel v_OperationLogModel)
        {
            // Returns operation log data from QueryOperateLogJsonData without any paging, even if
            // page and limit are sent.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_OperationLogModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The result is passed through as data unchanged; response.count is never set
                // here.
                var data = CommonDALHelper.QueryOperateLogJsonData(v_OperationLogModel);
                response.code = HttpResponseCode.Success;
                response.data = data;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询操作日志信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        #endregion

        #region 方案价目表
        /// <summary>
        /// 查询方案价目表
        /// </summary>
        [HttpPost]
        public IHttpActionResult QuerySchemePriceList(V_AirPriceListModel airPriceListModel)
        {
            // Lists scheme price lists with optional in-memory paging, accepting only internal
            // sessions.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(airPriceListModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The V_AirPriceListModel is the filter; unlike QueryAirPriceList, no salesperson
                // restriction is added before this call.
                List<V_AirPriceListModel> airPriceLists = PriceListDALHelper.QuerySchemePriceList(airPriceListModel);
                // count holds the unsliced total whenever page and limit are both positive.
                if (airPriceListModel.page > 0 && airPriceListModel.limit > 0)
                {
                    response.count = airPriceLists.Count;
                    airPriceLists = airPriceLists.Skip((airPriceListModel.page - 1) * airPriceListModel.limit).Take(airPriceListModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = airPriceLists;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询方案价目表失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryMarinePriceList, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 删除辅料信息
        /// <summary>
        /// Deletes a quotation scheme described by a SupportInfoModel, accepting internal or
        /// external tokens.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DelQuotationScheme(SupportInfoModel supportInfoModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(supportInfoModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(supportInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The session and the model both go to the data layer.
                bool result = CommonDALHelper.DelQuotationScheme(userSession, supportInfoModel);
                response.code = HttpResponseCode.Success;
                response.msg = "删除报价方案成功";
            }
            catch (Exception ex)
            {
                // An exception produces the failure message and a log entry under the
                // QuerySupportInfo type.
                response.msg = string.Format("删除报价方案失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        /// <summary>
        /// 删除返利方案
        /// </summary>
        /// <param name="supportInfoModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DelReturnScheme(SupportInfoModel supportInfoModel)
        {
            // Deletes a rebate scheme described by a SupportInfoModel; authentication and response
            // handling match DelQuotationScheme.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(supportInfoModel.Token, ref userSession) == false && CommonFunctionHelper.ExternalValidSession(supportInfoModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // The session and model go to CommonDALHelper.DelReturnScheme.
                bool result = CommonDALHelper.DelReturnScheme(userSession, supportInfoModel);
                response.code = HttpResponseCode.Success;
                response.msg = "删除返利方案成功";
            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除返利方案失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion

        #region 报价方案复制

        /// <summary>
        /// 报价方案复制
        /// </summary>
        [HttpPost]
        public IHttpActionResult CopyQuotationScheme(SupportInfoModel supportInfo)
        {
            // Copies a quotation scheme identified only by the request's Id.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;


            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(supportInfo.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only supportInfo.Id is passed with the session; the other fields of the model
                // are ignored, and a false result leaves code Fail with no message.
                bool result = PriceListDALHelper.CopyQuotationScheme(userSession, supportInfo.Id);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "复制报价方案信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("复制报价方案信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.DeleteBankAccount, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 报价方案复制（支持有效期后，优先按有效期复制）
        /// </summary>
        [HttpPost]
        public IHttpActionResult CopyQuotationSchemeWithValidity(SupportInfoModel supportInfo)
        {
            // Copies a quotation scheme using its validity data, and may answer that the caller
            // must confirm before the copy proceeds.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // A null body is rejected with a parameter message before supportInfo.Token is
                // read.
                if (supportInfo == null)
                {
                    response.msg = "请求参数不能为空！";
                    return Json(response);
                }

                if (CommonFunctionHelper.ValidSession(supportInfo.Token, ref userSession) == false)
                {
                    response.msg = "身份识别错误，请重新登录！";
                    return Json(response);
                }

                // The data layer returns a result object rather than a bool; it is sent to the
                // client as data in full.
                var result = PriceListDALHelper.CopyQuotationSchemeWithValidity(userSession, supportInfo);
                response.code = HttpResponseCode.Success;
                response.data = result;
                // code is Success in both branches, so the client must read RequiresConfirmation
                // in data to tell a finished copy from one waiting for confirmation; in the latter
                // case msg carries the data layer's ConfirmationMessage.
                response.msg = result.RequiresConfirmation
                    ? result.ConfirmationMessage
                    : "复制报价方案信息成功！";
            }
            catch (Exception ex)
            {
                response.msg = string.Format("复制报价方案信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.DeleteBankAccount, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }


        #endregion

        #region 表锁定 解锁
        /// <summary>
        /// 表解锁
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteTableLock(TableLockModel tableLockModel)
        {
            // Removes a table lock held for the calling user.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(tableLockModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The comparison is exact and case-sensitive: only the literal WAYBILL is mapped
                // to DBTableName.WAYBILL, while any other spelling, such as waybill, is passed on
                // as sent.
                if (tableLockModel.TableName == "WAYBILL")
                {
                    tableLockModel.TableName = DBTableName.WAYBILL;// 今日运单与submitWaybill锁定同一个表
                }
                // UserId is taken from the session, so the data layer receives the caller's id
                // rather than one sent by the client.
                tableLockModel.UserId = userSession.UserId;
                bool result = CommonDALHelper.DeleteTableLock(tableLockModel);
                // A false result leaves code Fail without a message.
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "解锁成功";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("解锁失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 表锁
        /// </summary>
        [HttpPost]
        public IHttpActionResult WriteTableLock(TableLockModel tableLockModel)
        {
            // Creates a table lock for the calling user, applying the same table-name mapping as
            // DeleteTableLock.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(tableLockModel.Token, ref userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Using the same mapping as DeleteTableLock keeps the name written here equal to
                // the name the unlock action later looks for.
                if (tableLockModel.TableName == "WAYBILL")
                {
                    tableLockModel.TableName = DBTableName.WAYBILL;// 今日运单与submitWaybill锁定同一个表
                }
                // UserId and CreaterId both come from the session, and CreateDate is the server's
                // local time formatted by the current culture.
                tableLockModel.UserId = userSession.UserId;
                tableLockModel.CreaterId = userSession.UserId;
                tableLockModel.CreateDate = DateTime.Now.ToString();
                // A false result from the data layer leaves code Fail with no message, so the
                // client sees a failed lock without text.
                bool result = CommonDALHelper.WriteTableLock(tableLockModel);
                if (result)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "锁定成功";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("锁定失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QuerySupportInfo, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        #endregion
    }
}
