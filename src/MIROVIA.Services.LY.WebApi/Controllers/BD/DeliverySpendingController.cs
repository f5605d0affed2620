/*
 * Exposes HTTP POST endpoints that add, modify, look up, list with optional paging, enable or
 * disable, and delete delivery spending records. Every action has the same shape: it builds a
 * response preset to failure, resolves the caller's session from the request's Token, calls the
 * matching DeliverySpendingDALHelper method, and sets success once that call returns true or, for
 * the two queries, once it returns at all. Exceptions are caught and turned into a failure message
 * that carries the exception text, so each action returns a JSON HttpResponseModel instead of
 * throwing. Only the list action also accepts a token that ExternalValidSession recognizes when
 * ValidSession rejects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// The actions share no instance state, and each one validates its own token, so they can be
    /// called in any order.
    /// </summary>
    public class DeliverySpendingController : ApiController
    {
        #region 派送支出信息
        // 添加派送支出信息
        [HttpPost]
        public IHttpActionResult AddDeliverySpending(DeliverySpendingModel _DeliverySpending)
        {
            HttpResponseModel response = new HttpResponseModel();
            // Because the response starts at Fail, any exit that does not reach the success branch
            // is reported as a failure, whether it comes from a false DAL result or a caught
            // exception. On a false result no msg is set.
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                // A false result ends the request before any data access. Otherwise the session
                // filled here supplies the user id stamped on the record.
                if (CommonFunctionHelper.ValidSession(_DeliverySpending.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The creator comes from the validated session, so any CreaterId the client posted
                // is overwritten.
                _DeliverySpending.CreaterId = _userSession.UserId;
                bool resultBool = DeliverySpendingDALHelper.AddDeliverySpending(_DeliverySpending);
                if (resultBool)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "支出记录添加成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception's Message is embedded in the text returned to the client.
                response.msg = string.Format("支出记录添加失败：{0}！", ex.Message);
            }

            return Json(response);
        }

        // 修改派送支出信息
        [HttpPost]
        public IHttpActionResult ModifyDeliverySpending(DeliverySpendingModel _DeliverySpending)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_DeliverySpending.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                _DeliverySpending.ModifierId = _userSession.UserId;
                // ToString with no format uses local server time and the current culture, so the
                // stored text depends on the server's settings.
                _DeliverySpending.ModifyDate = System.DateTime.Now.ToString();
                bool resultBool = DeliverySpendingDALHelper.ModifyDeliverySpending(_DeliverySpending);
                if (resultBool)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "支出记录修改成功！";
                }

            }
            catch (Exception ex)
            {
                response.msg = string.Format("支出记录修改失败：{0}！", ex.Message);
            }

            return Json(response);
        }

        // 通过Id查询派送支出信息
        [HttpPost]
        public IHttpActionResult QueryDeliverySpendingById(DeliverySpendingModel _DeliverySpending)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_DeliverySpending.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Unlike add and modify, this lookup passes the session to the DAL along with the
                // Id converted to a string. Whatever the DAL returns, including null, is reported
                // as success.
                DeliverySpendingModel model = DeliverySpendingDALHelper.QueryDeliverySpendingById(_userSession, _DeliverySpending.Id.ToString());
                response.data = model;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("支出记录查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }

        // 查询派送支出信息列表
        [HttpPost]
        public IHttpActionResult QueryDeliverySpendingInfoList(V_DeliverySpendingModel _DeliverySpending)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(_DeliverySpending.Token, out _userSession) == false)
                {
                    // Only this action falls back to ExternalValidSession, so a token that
                    // ValidSession rejects can still list records if the external check accepts
                    // it. Either call fills _userSession for the DAL query.
                    if (CommonFunctionHelper.ExternalValidSession(_DeliverySpending.Token, out _userSession) == false)
                    {
                        response.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(response);
                    }
                }

                List<V_DeliverySpendingModel> list = DeliverySpendingDALHelper.QueryDeliverySpendingInfoList(_userSession, _DeliverySpending);
                // Paging happens in memory after the DAL returns the full filtered list. It
                // applies only when page and limit are both positive; otherwise the whole list is
                // returned and count keeps its initial value.
                if (_DeliverySpending.page > 0 && _DeliverySpending.limit > 0)
                {
                    // count holds the total before slicing, so the client can work out how many
                    // pages exist.
                    response.count = list.Count();
                    // page is 1-based: page 3 with limit 20 skips (3-1)*20 = 40 rows and takes
                    // rows 41 to 60. A page past the end yields an empty list.
                    list = list
                        .Skip((_DeliverySpending.page - 1) * _DeliverySpending.limit)
                        .Take(_DeliverySpending.limit)
                        .ToList();
                }
                response.data = list;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("支出记录查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }

        // 禁用/生效派送支出信息
        [HttpPost]
        public IHttpActionResult ForbiddenDeliverySpending(ForbiddenModel forbiddenModel)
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

                // A false result here gets its own message, unlike add, modify and delete, where
                // it leaves msg unset.
                bool issuccess = DeliverySpendingDALHelper.ForbiddenDeliverySpending(_userSession, forbiddenModel);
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
                response.msg = string.Format("禁用反禁用通知：{0}！", ex.Message);
            }
            return Json(response);
        }

        // 删除派送支出信息
        [HttpPost]
        public IHttpActionResult DeleteDeliverySpending(V_DeliverySpendingModel v_DeliverySpending)
        {
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession _userSession = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(v_DeliverySpending.Token, out _userSession) == false)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // Only the model is passed to the DAL. The session serves for the token check and,
                // on failure, for the error log.
                bool resultBool = DeliverySpendingDALHelper.DeleteDeliverySpending(v_DeliverySpending);
                if (resultBool)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "删除派送支出信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("删除派送支出信息失败：{0}！", ex.Message);

                // Only this action writes an error log, recording the session, an operation label,
                // the record's Id and the detailed text from GetExceptionMessage. The client still
                // receives only ex.Message.
                CommonController.WriteErroLog(_userSession, "删除派送支出", v_DeliverySpending.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        #endregion 派送支出信息
    }
}
