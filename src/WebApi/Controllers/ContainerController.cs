/*
 * Serves the container pages as HTTP POST actions: exporting a freight statement, listing and
 * paging containers, time statistics, adding and editing containers, reading details and status,
 * disabling containers, and listing waybills to ship or to pre-load. Each action starts its
 * HttpResponseModel as Fail and checks the request token through
 * CommonFunctionHelper.ValidSession, which fills the local UserSession by reference. It usually
 * sets session.LoginCompany from the request URI, then calls a ContainerDALHelper method and wraps
 * the result as JSON. Any exception is caught, its message goes into msg, and
 * CommonController.WriteErroLog records it, so callers get a Fail code rather than an HTTP error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using log4net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MIROVIA.Services.LY.Model.Container;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 柜子信息管理控制器
    /// </summary>
    public partial class ContainerController : ApiController
    {
        #region 导运费清单

        /// <summary>
        /// Takes a list but exports only its first element's container. The token comes from that
        /// element, so an empty list leaves containerModel null and the Token read throws inside
        /// the try, which ends in the catch with a Fail response.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportAccountStatement_LuTe_three(List<NewContainerModel> containerModels)
        {
            NewContainerModel containerModel = containerModels.FirstOrDefault();
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            // Stays Fail unless the DAL returns a usable path, so every early exit and every
            // exception reports failure without resetting the code.
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // Must run first, because the session it fills supplies the user data that the DAL
                // export and the error log use.
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Prepares the company cache from the request URI before the lookup below reads
                // the company name from the same URI, lowercased, so the two calls keep this
                // order.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                string strPath = "";
                // Passes the fixed string "3" as the third argument, which selects which statement
                // the shared LuTe export produces; the result is a file path string.
                strPath = ContainerDALHelper.ExportAccountStatement_LuTe(session, containerModel, "3");
                // A blank or whitespace path is treated as failure: code stays Fail and msg stays
                // unset, since only the exception path writes a message.
                if (!string.IsNullOrWhiteSpace(strPath))
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = strPath;
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("{0}！", ex.Message);
                // Written to both the class logger and the shared error log; the second gets an
                // empty key argument and the exception text from GetExceptionMessage.
                logger.Error("ExportAccountStatement Error ", ex);
                CommonController.WriteErroLog(session, "", "导预装柜或装柜完成打印的报关清单(陆特) ExportAccountStatement_LuTe ", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        #endregion
        /// <summary>
        /// 查询柜子
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryContainer(ContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // A user whose post name equals "派送商" has the Deliver filter overwritten with
                // their own user id. Whatever the client sent is replaced, so such users see only
                // their own containers.
                if (session.PostName == "派送商")
                {
                    containerModel.Deliver = session.UserId.ToString();
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                int count = 0;
                // The DAL fills count by reference, so response.count comes from the query itself
                // and not from the length of the returned list.
                List<ContainerModel> listContainer = ContainerDALHelper.QueryContainer(containerModel, ref count, session);
                response.count = count;
                response.code = HttpResponseCode.Success;
                response.data = listContainer;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Returns time statistics for containers, choosing the DAL query by the company resolved
        /// from the request URI. On error it reuses the container query message and the
        /// QueryContainer log type.
        /// </summary>
        [HttpPost]
        public IHttpActionResult TimeStatistics(TimeStatisticsModel timeModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(timeModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                int count = 0;
                List<TimeStatisticsModel> listContainer = new List<TimeStatisticsModel>();
                // Requests served under the company names "威达" or "亚泽" use TimeStatisticsTable;
                // every other company uses TimeStatistics. Both fill count by reference.
                if (session.LoginCompany == "威达"|| session.LoginCompany == "亚泽")
                {
                    listContainer = ContainerDALHelper.TimeStatisticsTable(timeModel, session, ref count);
                }
                else
                {
                    listContainer = ContainerDALHelper.TimeStatistics(timeModel, session, ref count);
                }
                response.count = count;
                response.code = HttpResponseCode.Success;
                response.data = listContainer;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Lists containers through QueryNewContainer and, unlike QueryContainer, pages the full
        /// result in memory here instead of taking a count from the DAL.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryNewContainer(ContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                if (session.PostName == "派送商")
                {
                    containerModel.Deliver = session.UserId.ToString();
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<NewContainerModel> listContainers = ContainerDALHelper.QueryNewContainer(containerModel, session);
                // Paging applies only when both page and limit are positive. Otherwise the whole
                // list is returned and response.count is never assigned.
                if (containerModel.page > 0 && containerModel.limit > 0)
                {
                    response.count = listContainers.Count;
                    // Example: 45 rows, page 2, limit 20 gives count 45, skips 20 and takes 20,
                    // returning rows 21 to 40. Page 3 returns the last 5 rows, and page 4 returns
                    // an empty list while count still says 45.
                    listContainers = listContainers.Skip((containerModel.page - 1) * containerModel.limit).Take(containerModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = listContainers;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 添加柜子
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddNewContainer(NewContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The creator is always taken from the validated session, overriding any CreaterId
                // sent by the client.
                containerModel.CreaterId = session.UserId;
                // Unlike the query actions, this does not call initCurrentLoginCompany first; it
                // only reads the company name for the URI.
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = ContainerDALHelper.AddNewContainer(containerModel, session);
                // A false result from the DAL leaves code Fail and msg empty, so the caller gets
                // no explanation.
                if (isSuccess)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "新增柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("新增柜子信息失败：{0}！", ex.Message);
                // The container's InsideNO, or an empty string when it is null, becomes the log
                // key so the failed insert can be traced.
                CommonController.WriteErroLog(session, ErrorLogType.AddContainer, containerModel.InsideNO ?? "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改柜子
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyNewContainer(NewContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = ContainerDALHelper.ModifyNewContainer(containerModel, session);
                if (isSuccess)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改柜子信息失败：{0}！", ex.Message);
                // Falls back to an empty string for a blank InsideNO, so the log text is then just
                // the fixed prefix.
                var id = !string.IsNullOrWhiteSpace(containerModel.InsideNO) ? containerModel.InsideNO : "";
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "修改柜子" + id, false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 修改柜子日期
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyContainerDate(NewContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Uses the same flow as ModifyNewContainer but calls the DAL method that updates
                // only the container's dates. Success and failure messages and the log type are
                // shared with the full modify.
                bool isSuccess = ContainerDALHelper.ModifyContainerDate(containerModel, session);
                if (isSuccess)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "修改柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("修改柜子信息失败：{0}！", ex.Message);
                var id = !string.IsNullOrWhiteSpace(containerModel.InsideNO) ? containerModel.InsideNO : "";                
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "修改柜子" + id, false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Returns one container view by the id in batchSearchById.Id. The session is used only for
        /// the token check and for error logging, and LoginCompany is not set.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryNewContainerDetail(BatchSearchById batchSearchById)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(batchSearchById.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The id string goes to the DAL unchanged; the action does no parsing or
                // validation of it here.
                V_NewContainerModel newContainerDetail = ContainerDALHelper.QueryNewContainerDetail(batchSearchById.Id);
                response.code = HttpResponseCode.Success;
                response.data = newContainerDetail;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询柜子详情信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        /// <summary>
        /// 查询柜子状态
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryContainerStatus(ContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Applies the same "派送商" restriction as QueryContainer before asking the DAL for
                // status data. The result is returned as an untyped object.
                if (session.PostName == "派送商")
                {
                    containerModel.Deliver = session.UserId.ToString();
                }
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                object obj = ContainerDALHelper.QueryContainerStatus(containerModel, session);
                response.code = HttpResponseCode.Success;
                response.data = obj;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        [HttpPost]
        public IHttpActionResult QueryContainerDetail(BatchSearchById batchSearchById)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(batchSearchById.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The empty string is passed as the second argument, and the id is passed through
                // unparsed.
                V_ContainerModel containerDetail = ContainerDALHelper.QueryContainerDetail(batchSearchById.Id,"");
                // Visibility flags are set only when the container holds more than one waybill.
                // With zero or one waybill, IsShow is left as the DAL returned it.
                if(containerDetail!=null && containerDetail.WayBillCollection != null
                    && containerDetail.WayBillCollection.Count>1)
                {
                    if(session != null && !string.IsNullOrWhiteSpace(session.AllCompany))
                    {
                        // AllCompany is a comma-separated list of company ids, matched exactly as
                        // strings. For example, "3,7" matches CompanyId 7 but not 37, and a list
                        // written with a space after a comma would not match.
                        List<string> companyList = session.AllCompany.Split(',').ToList();
                        foreach (V_WayBillModel v_WayBillModel in containerDetail.WayBillCollection)
                        {
                            // A waybill of one of the user's companies gets IsShow "1"; every
                            // other waybill gets "0".
                            if(companyList.Contains(v_WayBillModel.CompanyId.ToString()))
                            {
                                v_WayBillModel.IsShow = "1";
                            }
                            else
                            {
                                v_WayBillModel.IsShow = "0";
                            }
                        }
                    }
                }
                response.code = HttpResponseCode.Success;
                response.data = containerDetail;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询柜子详情信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// Disables or re-enables a container as ForbiddenModel describes. This is one of the few
        /// actions that gives an explicit message when the DAL reports failure.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ForbiddenContainer(ForbiddenModel forbiddenModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(forbiddenModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Company is not resolved from the URI here; the DAL receives the session as
                // ValidSession left it.
                bool isSuccess = ContainerDALHelper.ForbiddenContainer(session, forbiddenModel);
                if (isSuccess)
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
                response.msg = string.Format("禁用反禁用柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        [HttpPost]
        public IHttpActionResult QueryWaitShipWayBill(V_WayBillModel v_WayBillModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Repeats the token check; within this block the session is used to look up the
                // caller's staff record.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session))
                {
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = session.UserId;
                    // Looks up staff by the session user id alone, passing null as the second
                    // argument, and only the first returned record is inspected.
                    List<StaffModel> listStaff = UserDALHelper.QueryStaffInfo(staffModel, null);
                    bool isXiaoShou = false;
                    if (listStaff != null && listStaff.Count > 0)
                    {
                        // Scans that staff member's posts and stops at the first post name
                        // containing "销售"; a substring match, so any post name that includes it
                        // counts.
                        for (int i = 0; i < listStaff[0].Post.Count; i++)
                        {
                            // 销售默认只看到自己的数据
                            if (listStaff[0].Post[i].PostName.Contains("销售"))
                            {
                                isXiaoShou = true;
                                break;
                            }
                        }
                    }
                    // Such users get SalerId forced to their own id, so the DAL returns only
                    // waybills tied to them.
                    if (isXiaoShou)
                    {
                        v_WayBillModel.SalerId = session.UserId;
                    }
                }
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<V_WayBillModel> listModel = ContainerDALHelper.QueryWaitShipWayBill(v_WayBillModel, session);
                // Pages in memory the same way as QueryNewContainer: count is the full total and
                // only positive page and limit values trigger slicing.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    response.count = listModel.Count;
                    listModel = listModel.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                response.code = HttpResponseCode.Success;
                response.data = listModel;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        [HttpPost]
        public IHttpActionResult QueryWaitLoadingWayBill(BatchSearchById batchSearchById)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(batchSearchById.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Id is a comma-separated list of waybill ids. An empty string still yields one
                // empty id, and a null Id throws and ends in the catch.
                List<string> listWayBillIds = batchSearchById.Id.Split(',').ToList();
                List<V_WayBillModel> waitLoadingWayBill = new List<V_WayBillModel>();
                // 超过2000条的话分批次查询
                if (listWayBillIds.Count <= 2000)
                {
                    waitLoadingWayBill = ContainerDALHelper.QueryWaitLoadingWayBill(listWayBillIds);
                }
                else
                {
                    // Lists longer than 2000 ids are split into batches of at most 2000 per DAL
                    // call. For example, 4500 ids give Ceiling(2.25) = 3 batches: ids 0 to 1999,
                    // 2000 to 3999 and 4000 to 4499.
                    int batchSize = (int)Math.Ceiling(listWayBillIds.Count / 2000.0);
                    for (int i = 0; i < batchSize; i++)
                    {
                        // 分批次截取
                        List<string> idList = listWayBillIds.Skip(i * 2000).Take(2000).ToList();
                        // Each batch's rows are appended in batch order, so the combined list
                        // keeps batch sequence; duplicate ids in the input are not removed.
                        List<V_WayBillModel> listModel = ContainerDALHelper.QueryWaitLoadingWayBill(idList);
                        waitLoadingWayBill.AddRange(listModel);
                    }
                }
                // Unlike the container detail, flags are set whenever at least one waybill was
                // found, using the same exact comparison against AllCompany.
                if (session != null && !string.IsNullOrWhiteSpace(session.AllCompany)
                    && waitLoadingWayBill != null && waitLoadingWayBill.Count > 0)
                {
                    List<string> companyList = session.AllCompany.Split(',').ToList();
                    foreach (V_WayBillModel v_WayBillModel in waitLoadingWayBill)
                    {
                        if (companyList.Contains(v_WayBillModel.CompanyId.ToString()))
                        {
                            v_WayBillModel.IsShow = "1";
                        }
                        else
                        {
                            v_WayBillModel.IsShow = "0";
                        }
                    }
                }
                response.code = HttpResponseCode.Success;
                response.data = waitLoadingWayBill;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("查询预装柜运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 预装柜
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult EstimatedContainer(ContainerModel containerModel)
        {
            // 生成模型
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidToken = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidToken)
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Records the session user as creator before pre-loading, ignoring any client-sent
                // CreaterId.
                containerModel.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The DAL receives the model with the session whose LoginCompany was just set from
                // the URI; initCurrentLoginCompany is not called first.
                bool isSuccess = ContainerDALHelper.EstimatedContainer(containerModel, session);
                if (isSuccess)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "预装柜成功！";
                }
            }
            catch (Exception ex)
            {
                // A false result leaves Fail with no message, while exceptions are logged under
                // the ModifyContainer type with an empty key.
                response.msg = string.Format("预装柜：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false,
                    Library.CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
    }
}
