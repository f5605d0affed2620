/*
 * Serves the CRM endpoints for potentials (商机), customer service records and their follow-up
 * status entries, each action taking a POST body model that carries a session token. Each action
 * presets the response to Fail and resolves the token through CommonFunctionHelper.ValidSession
 * into a UserSession. An invalid token returns the re-login message without touching data. A valid
 * session is handed, with the model, to the matching CRMDALHelper method, whose bool result sets
 * Success and whose ref message, where there is one, becomes msg. Potential list and detail
 * queries and the service list query narrow data to the caller when the post name contains 销售.
 */
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Model.BD;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Each action builds its own response and UserSession, so the controller keeps no state
    /// between requests.
    /// </summary>
    public class CRMController : ApiController
    {
        /// <summary>
        /// 获取商机信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryPotentialInfo(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            // Fail is the default outcome. Only a completed DAL call below sets Success, so every
            // early return and every false DAL result reaches the client as Fail.
            responseModel.code = HttpResponseCode.Fail;
            // A fresh UserSession is passed by ref so ValidSession can fill or replace it with the
            // session for the token. Later checks still guard against it being null.
            UserSession tokenModel = new UserSession();
            try
            {

                // The token is read from the request body, not a header. An invalid one returns
                // immediately with the re-login message and code Fail.
                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // Scoping rule: if the post name contains 销售, the client-sent CallerId is
                // overwritten with the user's own id. For example, post 区域销售经理 forces CallerId =
                // UserId, while a post without 销售, or a blank post name, keeps whatever CallerId
                // the client sent.
                if (tokenModel != null && !string.IsNullOrWhiteSpace(tokenModel.PostName))
                {
                    if (tokenModel.PostName.Contains("销售"))
                    {
                        potentialModel.CallerId = tokenModel.UserId;
                    }
                }
                // The DAL receives both the scoped model and the full session. Its result is
                // placed in data as it is, and code becomes Success without inspecting it, so an
                // empty result is still a success.
                responseModel.data = CRMDALHelper.QueryPotentialInfo(potentialModel, tokenModel);
                responseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so the Web API pipeline, not this method, produces
                // the error response, and no Json body from here is returned.
                throw ex;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 获取商机信息详情
        /// </summary>
        /// <param name="potentialModel">商机信息id</param>
        [HttpPost]
        public IHttpActionResult QueryPotentialInfodetails(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // This is the same 销售 scoping as the list query: CallerId is forced to the user's
                // id before the detail lookup.
                if (tokenModel != null && !string.IsNullOrWhiteSpace(tokenModel.PostName))
                {
                    if (tokenModel.PostName.Contains("销售"))
                    {
                        potentialModel.CallerId = tokenModel.UserId;
                    }
                }
                // Only the id, converted to Int64, and the CallerId go to the DAL; the session is
                // not passed. The 销售 scoping above is therefore the only session-derived input to
                // the detail query.
                responseModel.data = CRMDALHelper.QueryPotentialInfodetails(Convert.ToInt64(potentialModel.Id), potentialModel.CallerId);
                responseModel.code = HttpResponseCode.Success;
            }
            catch (Exception)
            {
                throw;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 添加商机信息
        /// </summary>
        /// <param name="potentialModel">商机信息 客户名字，联系人和电话，级别，备注，地址，阶段，所属客户</param>
        [HttpPost]
        public IHttpActionResult AddPotentialInfo(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                // This action uses if/else rather than an early return. Both shapes end with the
                // same Json response built from responseModel.
                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    string message = "";
                    // The DAL reports its outcome text through the ref message. message starts
                    // empty, so msg stays empty if the DAL leaves it unchanged.
                    bool bo = CRMDALHelper.AddPotentialInfo(potentialModel, tokenModel, ref message);
                    if (bo)
                    {
                        responseModel.code = HttpResponseCode.Success;
                    }
                    // msg is copied on both success and failure, so the client sees the DAL's text
                    // whichever way bo went.
                    responseModel.msg = message;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 修改商机信息
        /// </summary>
        /// <param name="potentialModel">商机信息 客户名字，联系人和电话，级别，备注，地址，阶段，所属客户</param>
        [HttpPost]
        public IHttpActionResult UpDatePotentialInfo(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                // Early-return form: an invalid token skips the DAL call entirely.
                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string message = "";
                // The whole model plus session go to the DAL. Which fields change is decided
                // there; nothing is validated in this action.
                bool bo = CRMDALHelper.UpDatePotentialInfo(potentialModel, tokenModel, ref message);
                if (bo)
                {
                    responseModel.code = HttpResponseCode.Success;
                }
                responseModel.msg = message;
            }
            catch (Exception)
            {
                throw;
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 修改商机状态
        /// </summary>
        /// <param name="potentialModel">商机id,状态</param>
        [HttpPost]
        public IHttpActionResult UpdatePotentialInfoStatus(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // No message is collected for status changes, so a false result returns Fail
                // without setting msg.
                bool bo = CRMDALHelper.UpdatePotentialInfoStatus(potentialModel, tokenModel);
                if (bo)
                {
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 转审核
        /// </summary>
        [HttpPost]
        public IHttpActionResult ToExaminePotentialInfo(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // Moves the potential to review (转审核). As with status changes, only the bool
                // outcome is reported.
                bool bo = CRMDALHelper.ToExaminePotentialInfo(potentialModel, tokenModel);
                if (bo)
                {
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception)
            {
                throw;
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 删除商机
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeletePotentialInfo(PotentialModel potentialModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(potentialModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string message = "";
                // Here the session comes first and the model second, unlike add and update, which
                // take the model first. DeleteServiceInfo and DeleteDateStatusInfo use the same
                // session-first order.
                bool bo = CRMDALHelper.DeletePotentialInfo(tokenModel, potentialModel, ref message);
                if (bo)
                {
                    responseModel.code = HttpResponseCode.Success;
                }
                responseModel.msg = message;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 商机跟进
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddPotentialDetails(DateStatusModel dateStatusModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                // DateStatusModel carries its own token, so follow-up entries are authenticated
                // the same way as the records they belong to.
                if (!CommonFunctionHelper.ValidSession(dateStatusModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    // Adds a follow-up entry for a potential. Only the bool outcome is used; no
                    // message comes back from the DAL.
                    bool bo = CRMDALHelper.AddPotentialDetails(dateStatusModel, tokenModel);
                    if (bo)
                    {
                        responseModel.code = HttpResponseCode.Success;
                    }
                }

            }
            catch (Exception ex)
            {
                responseModel.msg = ex.Message;
                throw;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 添加客户服务
        /// </summary>
        /// <param name="serviceModel">客户名字，联系人，联系人电话，紧急程度，日期，所属客户，备注</param>
        [HttpPost]
        public IHttpActionResult AddServiceInfo(ServiceModel serviceModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(serviceModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    string message = "";
                    // Service records follow the same add pattern as potentials: the bool result
                    // decides the code, and the DAL's message becomes msg.
                    bool bo = CRMDALHelper.AddServiceInfo(serviceModel, tokenModel, ref message);
                    if (bo)
                    {
                        responseModel.code = HttpResponseCode.Success;
                    }
                    responseModel.msg = message;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 修改客户服务
        /// </summary>
        /// <param name="serviceModel">客户名字，联系人，联系人电话，紧急程度，日期，所属客户，备注</param>
        [HttpPost]
        public IHttpActionResult UpDateServiceInfo(ServiceModel serviceModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(serviceModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    string message = "";
                    // The update mirrors AddServiceInfo, including copying the DAL message into
                    // msg on both outcomes.
                    bool bo = CRMDALHelper.UpDateServiceInfo(serviceModel, tokenModel, ref message);
                    if (bo)
                    {
                        responseModel.code = HttpResponseCode.Success;
                    }
                    responseModel.msg = message;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 删除客户服务
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteServiceInfo(ServiceModel serviceModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(serviceModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    string message = "";
                    // Deletion also follows the session-first argument order, and its message is
                    // returned on success and failure alike.
                    bool bo = CRMDALHelper.DeleteServiceInfo(tokenModel, serviceModel, ref message);
                    if (bo)
                    {
                        responseModel.code = HttpResponseCode.Success;
                    }
                    responseModel.msg = message;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 获取客户服务
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryServiceInfo(ServiceModel serviceModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(serviceModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    // Scoping runs only after a valid session. For a 销售 post, CallerId therefore
                    // always equals the session's UserId when QueryServiceInfo runs.
                    if (tokenModel != null && !string.IsNullOrWhiteSpace(tokenModel.PostName))
                    {
                        if (tokenModel.PostName.Contains("销售"))
                        {
                            serviceModel.CallerId = tokenModel.UserId;
                        }
                    }
                    // As with the potential list, data is set and the code becomes Success without
                    // checking the result, so an empty list is still reported as success.
                    responseModel.data = CRMDALHelper.QueryServiceInfo(serviceModel, tokenModel);
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 客户服务跟进
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddServiceDetails(DateStatusModel dateStatusModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(dateStatusModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    // This is the follow-up for a service record. It has the same shape as
                    // AddPotentialDetails but calls the service-side DAL method.
                    bool bo = CRMDALHelper.AddServiceDetails(dateStatusModel, tokenModel);
                    if (bo)
                    {
                        responseModel.code = HttpResponseCode.Success;
                    }
                }

            }
            catch (Exception ex)
            {
                responseModel.msg = ex.Message;
                throw;
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 删除跟进状态
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteDateStatusInfo(DateStatusModel dateStatusModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(dateStatusModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string message = "";
                // Removes a follow-up status entry. The DAL's message explains the outcome either
                // way.
                bool bo = CRMDALHelper.DeleteDateStatusInfo(tokenModel, dateStatusModel, ref message);
                if (bo)
                {
                    responseModel.code = HttpResponseCode.Success;
                }
                responseModel.msg = message;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 获取客户服务详情
        /// </summary>
        /// <param name="serviceModel">客户服务id</param>
        [HttpPost]
        public IHttpActionResult QueryServiceInfodetails(ServiceModel serviceModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession tokenModel = new UserSession();
            try
            {

                if (!CommonFunctionHelper.ValidSession(serviceModel.Token, ref tokenModel))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                }
                else
                {
                    // Unlike the potential detail query, only the model goes to the DAL. No
                    // session is passed and CallerId is not overwritten, so the result depends
                    // only on the request body.
                    responseModel.data = CRMDALHelper.QueryServiceInfodetails(serviceModel);
                    responseModel.code = HttpResponseCode.Success;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Json(responseModel);
        }
    }
}
