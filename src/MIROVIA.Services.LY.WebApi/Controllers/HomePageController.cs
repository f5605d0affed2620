/*
 * Serves the numbers for a mobile client's home page as HTTP POST actions. Each action follows the
 * same steps: it starts a response marked Fail, resolves the caller's token into a UserSession,
 * passes the request model (and sometimes the session) to a HomePageDALHelper query, and then
 * marks the response Success with the query result as data. If the session check rejects the
 * token, the action returns early with a login-error message and the Fail code still set. The four
 * badge-count actions accept a token that passes ValidSession or ExternalValidSession. The
 * statistics actions accept only ValidSession. An exception inside the try block becomes a Fail
 * response whose message includes the exception text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 手机端首页控制器
    /// </summary>
    public class HomePageController : ApiController
    {
        /// <summary>
        /// 查询小程序优惠券数量。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryConponCount(CustomerModel customerModel)
        {
            // The code starts as Fail so that every exit except the success path reports failure
            // without setting the code again, including the early token return and the catch
            // block.
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                // Because of the && short-circuit, ValidSession is tried first and
                // ExternalValidSession runs only when it fails. Either one filling userSesion by
                // ref is enough to continue.
                if (CommonFunctionHelper.ValidSession(customerModel.Token, ref userSesion) == false && CommonFunctionHelper.ExternalValidSession(customerModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // Unlike the other badge-count queries, this one also hands the resolved session
                // to the DAL helper along with the request model.
                var result = HomePageDALHelper.QueryConponCount(customerModel, userSesion);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                // Only the exception text is returned to the client. This controller writes no
                // error log.
                responseModel.msg = string.Format("查询小程序优惠券角标信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询小程序首页身份角标信息。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryHomepageCount(CustomerModel customerModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(customerModel.Token, ref userSesion) == false && CommonFunctionHelper.ExternalValidSession(customerModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // Only the request model reaches the DAL here. The session serves only to admit or
                // reject the caller.
                var result = HomePageDALHelper.QueryHomepageCount(customerModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询小程序角标信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询小程序首页身份角标信息。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryHomepageToBePackCount(CustomerModel customerModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(customerModel.Token, ref userSesion) == false && CommonFunctionHelper.ExternalValidSession(customerModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // Same flow as QueryHomepageCount, calling a different DAL query with the request
                // model alone.
                var result = HomePageDALHelper.QueryHomepageToBePackCount(customerModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询小程序角标信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询小程序拼柜信息。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryHomepageGroupCount(CustomerModel customerModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(customerModel.Token, ref userSesion) == false && CommonFunctionHelper.ExternalValidSession(customerModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The session again only gates access, and the request model goes to the DAL
                // unchanged.
                var result = HomePageDALHelper.QueryHomepageGroupCount(customerModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询小程序拼团角标信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询今日统计模块数据
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStatisticsToday(BaseModel baseModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                // Only internal sessions are accepted here. The external check used by the
                // badge-count actions is not tried.
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // 需要判断下当前登录的人的菜单有没有销售菜单
                // 如果有，那么相应的就是根据他的customerid来统计数据。
                long customerid = 0;
                // The staff record is looked up by the session's UserId, and customerid keeps its
                // default of 0 for anyone without a matching post.
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion))
                {
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = userSesion.UserId;
                    // The filter model has only Id set. A null or empty list leaves isCusService
                    // false, so customerid stays 0.
                    List<StaffModel> staffList = UserDALHelper.QueryStaffInfo(staffModel);
                    bool isCusService = false;
                    if (staffList != null && staffList.Count > 0)
                    {
                        // Only the first staff record returned is inspected. A post counts as
                        // sales when its name contains 销售 anywhere, so a name like 销售经理 matches,
                        // and the loop stops at the first match.
                        for (int i = 0; i < staffList[0].Post.Count; i++)
                        {
                            if (staffList[0].Post[i].PostName.Contains("销售"))
                            {
                                isCusService = true;
                                break;
                            }
                        }
                    }
                    if (isCusService)
                    {
                        customerid = userSesion.UserId;
                    }
                }
                // The DAL receives the full session plus customerid: 0 for non-sales staff, or the
                // user's own id for sales staff.
                var result = HomePageDALHelper.QueryStatisticsToday(userSesion, customerid);                             
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询今日统计失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询7日快递和运单信息。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDataStatistics(BaseModel baseModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // A non-blank LanguageNumber in the request overrides the session's value for this
                // call only, before the session goes to the DAL. A blank or whitespace value keeps
                // the session's language.
                if (string.IsNullOrWhiteSpace(baseModel.LanguageNumber) == false)
                {
                    userSesion.LanguageNumber = baseModel.LanguageNumber;
                }
                var result = HomePageDALHelper.QueryDataStatistics(userSesion);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询7日快递和运单信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询统计报表。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStatisticalReport(BaseModel baseModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The request model goes to the DAL together with the session, so any filters the
                // client sent travel unchanged.
                var result = HomePageDALHelper.QueryStatisticalReport(userSesion, baseModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询7日快递和运单信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询销售数据统计
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStatisticsSaleData(StatisticsSaleDataModel statisticsSaleDataModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(statisticsSaleDataModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The sales-data filters in StatisticsSaleDataModel are passed as received,
                // alongside the session.
                var result = HomePageDALHelper.QueryStatisticsSaleData(userSesion, statisticsSaleDataModel);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询7日快递和运单信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }
    }

}
