/*
 * Web API actions over customer statement records: two query actions with identical bodies, plus
 * add, modify, delete and cancel-reconciliation actions. Each action starts a response whose code
 * is Fail, checks the request token with CommonFunctionHelper.ValidSession, and then hands the
 * model to CustomerStatementDALHelper. The response switches to Success only when the helper
 * returns true or, for the queries, returns a list. Exceptions are caught, their message goes into
 * msg, and an error log entry is written. Only the query actions accept an external token as a
 * fallback, and they page the result in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Holds no fields, so each request carries its own session and response.
    /// </summary>
    public class CustomerStatementController : ApiController
    {

        /// <summary>
        /// 查询客户往来流水
        /// </summary>
        /// <param name="customerStatementModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryTransactionFlow(CustomerStatementModel customerStatementModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            // With Fail as the default, an early return, an exception or a false helper result all
            // report failure without further changes.
            httpResponseModel.code = HttpResponseCode.Fail;
            // Starts as an empty object that ValidSession fills through ref. The catch block logs
            // whatever the variable holds by then, which can be null after the external fallback
            // below.
            UserSession userSession = new UserSession();
            bool isAO = false;
            try
            {
                // Internal sessions are tried first. isAO marks that the token only passed the
                // external check.
                if (!CommonFunctionHelper.ValidSession(customerStatementModel.Token, ref userSession))
                {
                    isAO = true;
                    if (!CommonFunctionHelper.ExternalValidSession(customerStatementModel.Token, ref userSession))
                    {
                        httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(httpResponseModel);
                    }
                }
                if (isAO)
                {
                    // For externally validated tokens, the DAL query is given null instead of the
                    // external session.
                    userSession = null;
                }
                List<CustomerStatementModel> listCustomerStatement = CustomerStatementDALHelper.QueryCustomerStatement(customerStatementModel, userSession);
                // The full list is always fetched, then sliced here. With page 3, limit 20 and 45
                // rows, count is 45, the first 40 rows are skipped and 5 are returned. A page past
                // the end returns an empty list that is still marked Success. If page or limit is
                // zero or negative, count stays unset and every row is returned.
                if (customerStatementModel.page > 0 && customerStatementModel.limit > 0)
                {
                    // Count is read before slicing, so it reports the total number of rows rather
                    // than the page size.
                    httpResponseModel.count = listCustomerStatement.Count;
                    listCustomerStatement = listCustomerStatement.Skip((customerStatementModel.page - 1) * customerStatementModel.limit).Take(customerStatementModel.limit).ToList();
                }
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = listCustomerStatement;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询银行账户失败：{0}！", ex.Message);
                // Logged with an empty string and false as the third and fourth arguments, the
                // same as in every other action here.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult AddCustomerStatement(CustomerStatementModel customerStatementModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerStatementModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The creator always comes from the session, so any CreaterId sent by the client
                // is overwritten.
                customerStatementModel.CreaterId = userSession.UserId;
                bool isSuccess = CustomerStatementDALHelper.AddCustomerStatement(customerStatementModel);
                // If the helper returns false, the response stays Fail with no msg, because only
                // exceptions fill msg on the failure path.
                if (isSuccess)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("新增银行账户信息成功！");
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("新增银行账户信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult ModifyCustomerStatement(CustomerStatementModel customerStatementModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerStatementModel.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                customerStatementModel.ModifierId = userSession.UserId;
                // Records local server time as a string in the current culture's default DateTime
                // format, replacing any value from the client.
                customerStatementModel.ModifyDate = DateTime.Now.ToString();
                bool isSuccess = CustomerStatementDALHelper.ModifyCustomerStatement(customerStatementModel);
                if (isSuccess)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("修改地址信息成功！");
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("修改地址信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult DeleteCustomerStatement(BatchOperateById batchOperateById)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // A false result leaves the response as Fail with no message.
                bool isSuccess = CustomerStatementDALHelper.DeleteCustomerStatement(batchOperateById);
                if (isSuccess)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("删除银行账户信息成功！");
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("删除银行账户信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.DeleteCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult CancelReconciliation(BatchOperateById batchOperateById)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, ref userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }
                // The outcome depends entirely on the helper's boolean result. Any exception it
                // throws is logged under ErrorLogType.CancelReconciliation.
                bool isSuccess = CustomerStatementDALHelper.CancelReconciliation(userSession, batchOperateById);
                if (isSuccess)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = string.Format("操作成功！");
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.CancelReconciliation, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }

        [HttpPost]
        public IHttpActionResult QueryCustomerStatement(CustomerStatementModel customerStatementModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            bool isAO = false;
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerStatementModel.Token, ref userSession))
                {
                    isAO = true;
                    if (!CommonFunctionHelper.ExternalValidSession(customerStatementModel.Token, ref userSession))
                    {
                        httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(httpResponseModel);
                    }
                }
                if (isAO)
                {
                    // The external session is dropped here as well, so the DAL query receives
                    // null.
                    userSession = null;
                }
                List<CustomerStatementModel> listCustomerStatement = CustomerStatementDALHelper.QueryCustomerStatement(customerStatementModel, userSession);
                if (customerStatementModel.page > 0 && customerStatementModel.limit > 0)
                {
                    // Holds the total before the page is cut. For example, page 1 with limit 10
                    // over 7 rows gives count 7 and returns all 7 rows.
                    httpResponseModel.count = listCustomerStatement.Count;
                    listCustomerStatement = listCustomerStatement.Skip((customerStatementModel.page - 1) * customerStatementModel.limit).Take(customerStatementModel.limit).ToList();
                }
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = listCustomerStatement;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询银行账户失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponseModel);
        }
    }
}
