/*
 * Exposes POST endpoints to add, modify, query, disable or re-enable, and give member cards, and
 * to query cards by customer. Each action starts a HttpResponseModel at Fail, checks the request
 * Token through CommonFunctionHelper, then calls the matching MemberCardInfoDALHelper method. The
 * code is set to Success only when that call returns true or returns data. The four write actions
 * need an internal session whose PostName is the administrator post, while both query actions also
 * accept an external session. Exceptions raised inside each action are caught and returned as a
 * Fail JSON body carrying the exception message, not as an HTTP error status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.WebApi.Controllers;

namespace MIROVIA.Services.LY.WebApi
{
    public class MemberCardInfoController : ApiController
    {
        [HttpPost]
        public IHttpActionResult AddMemberCard(MemberCardInfoModel memberCardInfo)
        {
            // The code starts at Fail, so an early return, a false DAL result or a caught
            // exception all leave it Fail; only the success branch changes it.
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            // This placeholder is replaced through the out parameter of the session check.
            UserSession user = new UserSession();
            try
            {
                //token效验
                if (!CommonFunctionHelper.ValidSession(memberCardInfo.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                // The session is checked a second time to get the user for the role test. A
                // PostName other than the administrator post throws, and the catch turns that into
                // a Fail response carrying the permission message. A null user skips the test.
                if (CommonFunctionHelper.ValidSession(memberCardInfo.Token, out user))
                {
                    if (user != null && user.PostName != "管理员")
                    {
                        throw new Exception("您没有新增会员卡的权限！！！");
                    }
                }

                // The creator id comes from the session, not from the client body.
                memberCardInfo.CreaterId = user.UserId;

                // A false result leaves the code at Fail with no message set, because this action
                // has no else branch.
                bool result = MemberCardInfoDALHelper.AddMemberCard(memberCardInfo);
                if (result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "会员卡添加成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception text is embedded in the message, so a permission refusal reads as
                // an add failure followed by its reason.
                model.msg = string.Format("会员卡添加失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        [HttpPost]
        public IHttpActionResult ModifyMemberCard(MemberCardInfoModel memberCardInfo)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //token效验
                if (!CommonFunctionHelper.ValidSession(memberCardInfo.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                if (CommonFunctionHelper.ValidSession(memberCardInfo.Token, out user))
                {
                    if (user != null && user.PostName != "管理员")
                    {
                        throw new Exception("您没有修改会员卡的权限！！！");
                    }
                }

                memberCardInfo.ModifierId = user.UserId;
                // The modify date is server local time formatted by DateTime.ToString, so its text
                // follows the server's current culture.
                memberCardInfo.ModifyDate = System.DateTime.Now.ToString();

                bool result = MemberCardInfoDALHelper.ModifyMemberCard(memberCardInfo);
                if (result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "会员卡修改成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("会员卡修改失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// 会员卡查询
        /// </summary>
        /// <param name="memberCardInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryMemberCard(MemberCardInfoModel memberCardInfo)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                // The external session is tried first, and the internal ValidSession only if that
                // fails. Either success lets the query go on with the user it returned.
                if (!CommonFunctionHelper.ExternalValidSession(memberCardInfo.Token, out user))
                {
                    if (!CommonFunctionHelper.ValidSession(memberCardInfo.Token, out user))
                    {
                        model.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(model);
                    }
                }
                // LoginCompany is overwritten with the company that CommonCache resolves from the
                // lowercased request URI, whatever the session held. For example, a URI mapping to
                // the key tested below uses QueryMemberCard, and any other value, including null,
                // uses QueryMemberCard_YDAPI.
                user.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                List<MemberCardInfoModel> list = new List<MemberCardInfoModel>();
                if (user.LoginCompany == "dalsalix")
                {
                    list = MemberCardInfoDALHelper.QueryMemberCard(memberCardInfo, user);
                }
                else
                {
                    list = MemberCardInfoDALHelper.QueryMemberCard_YDAPI(memberCardInfo, user);
                }
                // An empty list still counts as Success.
                model.data = list;
                model.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("会员卡查询失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        [HttpPost]
        public IHttpActionResult ForbiddenMemberCard(ForbiddenModel forbiddenModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //token效验
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                if (CommonFunctionHelper.ValidSession(forbiddenModel.Token, out user))
                {
                    if (user != null && user.PostName != "管理员")
                    {
                        throw new Exception("您没有禁用会员卡的权限！！！");
                    }
                }

                // The session user is passed with the request model. Unlike add and modify, a
                // false result sets an explicit failure message.
                bool result = MemberCardInfoDALHelper.ForbiddenMemberCard(user, forbiddenModel);
                if (result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "操作成功！";
                }
                else
                {
                    model.msg = "禁用/反禁用失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("禁用反禁用客户：{0}！", ex.Message);
                // Failures here are also logged through WriteErroLog under the ModifyCustomer
                // type, with the full exception text from GetExceptionMessage.
                CommonController.WriteErroLog(user, ErrorLogType.ModifyCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// 赠送客户会员卡
        /// </summary>
        /// <param name="customerMemberCardModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult GiveMemberCard(CustomerMemberCardModel customerMemberCardModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //token效验
                if (!CommonFunctionHelper.ValidSession(customerMemberCardModel.Token, out user))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }

                if (CommonFunctionHelper.ValidSession(customerMemberCardModel.Token, out user))
                {
                    if (user != null && user.PostName != "管理员")
                    {
                        throw new Exception("您没有修改会员卡的权限！！！");
                    }
                }
                // The creator id of the gift record is taken from the session user.
                customerMemberCardModel.CreaterId = user.UserId;

                // A false result gets its own message in the else branch, so the client can tell a
                // refused gift from an exception.
                bool result = MemberCardInfoDALHelper.GiveMemberCard(customerMemberCardModel);
                if (result)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "操作成功！";
                }
                else
                {
                    model.msg = "赠送客户会员卡失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("赠送客户会员卡失败：{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.ModifyCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// 会员卡查询
        /// </summary>
        /// <param name="customerMemberCardDetails"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryMemberCardbyCustomer(CustomerMemberCardDetailsModel customerMemberCardDetails)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                // This uses the same session fallback as QueryMemberCard, external first and then
                // internal, but with no company lookup. The user is passed straight to the DAL.
                if (!CommonFunctionHelper.ExternalValidSession(customerMemberCardDetails.Token, out user))
                {
                    if (!CommonFunctionHelper.ValidSession(customerMemberCardDetails.Token, out user))
                    {
                        model.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(model);
                    }
                }

                var list = MemberCardInfoDALHelper.QueryMemberCardbyCustomer(customerMemberCardDetails, user);
                model.data = list;
                // Success is set once the DAL returns, whatever number of rows the list holds.
                model.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("会员卡查询失败：{0}！", ex.Message);
            }
            return Json(model);
        }
    }
}
