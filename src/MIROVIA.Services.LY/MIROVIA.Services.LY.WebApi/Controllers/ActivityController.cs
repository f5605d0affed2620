/*
 * Exposes POST endpoints that add, change, delete and list activity records and list service
 * links, each a thin wrapper around ActivityDALHelper. Every action starts from a Fail response
 * and switches to Success only after the data layer reports success, so an invalid token, a false
 * result or a caught exception all come back as Fail with a message. The write actions resolve the
 * caller from the body's token through CommonFunctionHelper.ValidSession and stamp that user's id
 * on the record. The two activity queries check no token and instead take the company from the
 * request URL. No exception escapes an action; it becomes the reply's msg text.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 活动记录
    /// </summary>
    public class ActivityController : ApiController
    {
        /// <summary>
        /// Shared log4net logger; only the three query actions write to it, and only when they
        /// fail.
        /// </summary>
        readonly ILog logger = LogManager.GetLogger("logger");

        #region 增删改
        /// <summary>
        /// 新增活动
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddActivity(ActivityModel activityModel)
        {
            // With Fail as the default, the invalid-token return and the catch block both report
            // failure without setting the code themselves.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            // ValidSession overwrites this through its out parameter before the user id is read
            // below.
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(activityModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The creator id comes from the validated session, so any CreaterId sent in the
                // body is overwritten.
                activityModel.CreaterId = session.UserId;
                // The session is passed along with the model, and a false return is reported as a
                // plain failure with no reason attached.
                bool success = ActivityDALHelper.AddActivity(activityModel, session);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "添加成功！";
                }
                else
                {
                    result.msg = "添加失败！";
                }
            }
            catch (Exception e)
            {
                // The exception text goes back to the client, e.g. an exception with message
                // "timeout" yields "添加失败：timeout！".
                result.msg = string.Format("添加失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 修改活动
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyActivity(ActivityModel activityModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(activityModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The modifier and the timestamp are set on the server; ModifyDate is the server's
                // local time formatted as a string in the current culture.
                activityModel.ModifierId = session.UserId;
                activityModel.ModifyDate = DateTime.Now.ToString();
                // There is no else branch here, so a false return leaves code Fail and msg unset.
                bool success = ActivityDALHelper.ModifyActivity(activityModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改成功！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("修改失败：{0}！", e.Message);
            }

            return Json(result);
        }

        /// <summary>
        /// 删除活动
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteActivity(ActivityModel activityModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(activityModel.Token, out session))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // Id is nullable, and null, zero or negative values are rejected by throwing,
                // which the catch turns into a reply: Id = 0 gives "删除失败：需要指定删除记录的ID！！".
                if (activityModel.Id == null || activityModel.Id <= 0)
                {
                    throw new Exception("需要指定删除记录的ID！");
                }

                bool success = ActivityDALHelper.DeleteActivity(activityModel);
                if (success)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除成功！";
                }
            }
            catch (Exception e)
            {
                result.msg = string.Format("删除失败：{0}！", e.Message);
            }

            return Json(result);
        }
        #endregion

        /// <summary>
        /// 查询活动，无token
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryActivityNoToken(ActivityModel activityModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                // No token is checked; the company name handed to the DAL is looked up through
                // CommonCache from the lower-cased full request URI.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<ActivityModel> list = ActivityDALHelper.QueryActivity(activityModel, session);
                // Success is reported even for an empty or null list, and no count is filled in,
                // unlike QueryServiceLinksByType.
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception e)
            {
                result.msg = string.Format("查询活动失败：{0}！", e.Message);
                logger.Error(result.msg);
            }

            return Json(result);
        }

        /// <summary>
        /// 查询活动
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryActivity(ActivityModel activityModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                // The body matches QueryActivityNoToken: the token in activityModel is not
                // validated, and the session carries only the company taken from the URL.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<ActivityModel> list = ActivityDALHelper.QueryActivity(activityModel, session);
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception e)
            {
                result.msg = string.Format("查询活动失败：{0}！", e.Message);
                logger.Error(result.msg);
            }

            return Json(result);
        }

        /// <summary>
        /// 根据服务链接类型查询服务链接
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryServiceLinksByType(ServiceLinkQueryCondition queryCondition)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession session = new UserSession();
            try
            {
                // The internal session is tried first, with ExternalValidSession as a fallback, so
                // a token accepted by either check reaches the query; the identity error is
                // returned only when both fail.
                if (!CommonFunctionHelper.ValidSession(queryCondition.Token, out session))
                {
                    if (!CommonFunctionHelper.ExternalValidSession(queryCondition.Token, out session))
                    {
                        result.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(result);
                    }
                }

                List<ActivityModel> list = ActivityDALHelper.QueryServiceLinksByType(queryCondition, session);
                result.code = HttpResponseCode.Success;
                result.data = list;
                // count mirrors the list size and is 0 when the DAL returns null; no paging is
                // applied.
                result.count = list == null ? 0 : list.Count;
            }
            catch (Exception e)
            {
                result.msg = string.Format("查询我的服务链接失败：{0}！", e.Message);
                logger.Error(result.msg);
            }

            return Json(result);
        }

        
    }
}
