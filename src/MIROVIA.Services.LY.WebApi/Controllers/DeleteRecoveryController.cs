/*
 * Web API endpoints for a recycle bin of deleted express records and waybills: list them, restore
 * chosen ones, purge chosen ones, or purge all of one kind. Every action follows the same path.
 * The posted model's Token is checked by CommonFunctionHelper.ValidSession, the login company is
 * resolved from the request URL and stored on the session, and the work goes to
 * DeleteRecoveryDALHelper. Results are wrapped in an HttpResponseModel whose code starts as Fail
 * and becomes Success only after the DAL call returns without throwing. Exceptions become a
 * message for the caller plus an error log entry, so none reach the framework.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 恢复已删除
    /// </summary>
    public class DeleteRecoveryController : ApiController
    {
        /// <summary>
        /// 日志
        /// </summary>
        private ILog logger = LogManager.GetLogger("logger");


        /// <summary>
        /// 查询已删除的快递
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeleteExpress(DeleteRecoveryExpress recoveryExpress)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            // The code starts as Fail, so the bad-token and exception paths return Fail without
            // setting it again.
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryExpress.Token, out session))
            {
                // On a bad token the method returns before the company lookup and before any DAL
                // call.
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            // The company comes from the lowercased full request URL, not from the token. It is
            // set before the DAL call so that it travels with the session passed in.
            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                // The DAL fills count through the out parameter. It goes to the response's count,
                // and the list goes to data.
                List<DeleteRecoveryExpress> recoveryExpressesList = DeleteRecoveryDALHelper.QueryDeleteExpress(session, recoveryExpress, out count);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = recoveryExpressesList;
            }
            catch (Exception ex)
            {
                // The caller sees only ex.Message, formatted into this text. The fuller text from
                // GetExceptionMessage goes to the error log, tagged QueryWayBill as in every
                // action of this controller.
                httpResponse.msg = string.Format("查询快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 查询已删除的运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeleteWayBill(DeleteRecoveryWayBill recoveryWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryWayBill.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                // This is the waybill counterpart of QueryDeleteExpress: the same steps with a
                // DeleteRecoveryWayBill model and its own DAL query.
                List<DeleteRecoveryWayBill> recoveryWayBillList = DeleteRecoveryDALHelper.QueryDeleteWayBill(session, recoveryWayBill, out count);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = recoveryWayBillList;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 恢复已删除的快递
        /// </summary>
        [HttpPost]
        public IHttpActionResult RecoveryDeleteExpress(DeleteRecoveryExpress recoveryExpress)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryExpress.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                bool result = false;
                // data carries the DAL's boolean. A Success code with data false means the call
                // finished without throwing but reported false. count stays 0 for the restore and
                // remove actions.
                result = DeleteRecoveryDALHelper.RecoveryDeleteExpress(session, recoveryExpress);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }



        /// <summary>
        /// 恢复已删除的运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult RecoveryDeleteWaybill(DeleteRecoveryWayBill recoveryWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryWayBill.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                bool result = false;
                // The waybill restore maps the DAL boolean to data in the same way as the express
                // restore.
                result = DeleteRecoveryDALHelper.RecoveryDeleteWaybill(session, recoveryWayBill);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 移除已删除的快递
        /// </summary>
        [HttpPost]
        public IHttpActionResult RemoveDeleteExpress(DeleteRecoveryExpress recoveryExpress)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryExpress.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                bool result = false;
                // The DAL gets the session, including the company set above, and the posted model
                // that identifies what to remove.
                result = DeleteRecoveryDALHelper.RemoveDeleteExpress(session, recoveryExpress);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 清空已删除
        /// </summary>
        [HttpPost]
        public IHttpActionResult RemoveAllDeleteExpress(DeleteRecoveryExpress recoveryExpress)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryExpress.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                bool result = false;
                // Only the session is passed to the DAL, so the Token is the only field of the
                // posted body that is read. The scope of the purge is whatever the DAL derives
                // from the session.
                result = DeleteRecoveryDALHelper.RemoveAllDeleteExpress(session);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 移除已删除的运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult RemoveDeleteWaybill(DeleteRecoveryWayBill recoveryWayBill)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryWayBill.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                bool result = false;
                // This is the waybill counterpart of RemoveDeleteExpress: the posted
                // DeleteRecoveryWayBill selects what to remove.
                result = DeleteRecoveryDALHelper.RemoveDeleteWaybill(session, recoveryWayBill);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 清空已删除的运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult RemoveAllDeleteWaybill(DeleteRecoveryExpress recoveryExpress)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            //验证Token 是否有效，并根据Token 返回登录信息
            if (!CommonFunctionHelper.ValidSession(recoveryExpress.Token, out session))
            {
                httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                return Json(httpResponse);
            }

            session.LoginCompany = CommonCache.GetCompanyName(Request.RequestUri.ToString().ToLower());
            try
            {
                int count = 0;
                bool result = false;
                // The body is bound as DeleteRecoveryExpress even though waybills are purged. Only
                // its Token is read, and the DAL receives just the session.
                result = DeleteRecoveryDALHelper.RemoveAllDeleteWaybill(session);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.count = count;
                httpResponse.data = result;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }
    }
}
