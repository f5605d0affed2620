/*
 * Provides HTTP POST endpoints to add, modify, fetch one, list all, and enable or disable notices,
 * each returning a JSON HttpResponseModel. Every action resolves the caller's session from the
 * request's Token and calls the matching NoticeDALHelper method. Add, modify and disable mark
 * success only when the DAL returns true, while the two reads mark it as soon as the call returns.
 * The two reads also accept a token that ExternalValidSession recognizes when ValidSession rejects
 * it, but the writes accept only ValidSession. Exceptions are caught, and their message is placed
 * in the failure text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;
using MIROVIA.Services.LY.WebApi.Controllers;

namespace MIROVIA.Services.LY.WebApi
{
    /// <summary>
    /// Each action builds its own response and session, so no state is kept between requests.
    /// </summary>
    public class NoticeController : ApiController
    {
        #region 公告
        // 添加公告信息
        [HttpPost]
        public IHttpActionResult AddNotice(Notice _Notice)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_Notice.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // CreaterId is taken from the session and replaces any value in the posted notice.
                // A false result from AddNotice leaves the code at Fail with no msg.
                _Notice.CreaterId = _userSession.UserId;
                bool resultBool = NoticeDALHelper.AddNotice(_Notice);
                if (resultBool)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "公告添加成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("公告添加失败：{0}！", ex.Message);
            }
            return Json(response);
        }

        // 修改公告信息
        [HttpPost]
        public IHttpActionResult ModifyNotice(Notice _Notice)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_Notice.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                _Notice.ModifierId = _userSession.UserId;
                // ModifyDate is set on the server as local time, formatted by the current culture.
                _Notice.ModifyDate = DateTime.Now.ToString();
                bool resultBool = NoticeDALHelper.ModifyNotice(_Notice);
                if (resultBool)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "公告修改成功！";
                }
            } 
            catch (Exception ex)
            {
                response.msg = string.Format("公告修改失败：{0}！", ex.Message);
            }
            return Json(response);
        }

        // 查询公告信息
        [HttpPost]
        public IHttpActionResult QueryNotice(Notice _Notice)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_Notice.Token, out _userSession) == false)
                {
                    // This is the fallback check. Whichever validator succeeds fills _userSession,
                    // which the DAL query then receives.
                    if (CommonFunctionHelper.ExternalValidSession(_Notice.Token, out _userSession) == false)
                    {
                        response.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(response);
                    }
                }

                // No fields of the posted notice are passed here, so the single notice returned
                // depends only on the session. A null result still reports success.
                Notice model = NoticeDALHelper.QueryNotice(_userSession);
                response.data = model;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("公告查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }

        // 查询所有公告通知信息
        [HttpPost]
        public IHttpActionResult QueryAllNotice(Notice _Notice)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_Notice.Token, out _userSession) == false)
                {
                    if (CommonFunctionHelper.ExternalValidSession(_Notice.Token, out _userSession) == false)
                    {
                        response.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(response);
                    }
                }

                // Unlike QueryNotice, this passes the posted notice to the DAL along with the
                // session. The resulting list is returned whole, with no paging applied in this
                // controller.
                List<Notice> list = NoticeDALHelper.QueryAllNotice(_userSession, _Notice);
                response.data = list;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("公告查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }


        // 禁用/生效公告通知
        [HttpPost]
        public IHttpActionResult ForbiddenNotice(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // A false result gets an explicit message telling the user to contact an
                // administrator, so the client always receives a msg on this path.
                bool issuccess = NoticeDALHelper.ForbiddenNotice(_userSession, forbiddenModel);
                if (issuccess)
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
                // A caught exception returns the prefixed exception message, with the code still
                // at Fail.
                response.msg = string.Format("禁用反禁用通知：{0}！", ex.Message);
            }
            return Json(response);
        }

        #endregion 公告
    }

}
