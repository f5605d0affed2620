/*
 * Exposes container operations as POST actions that share one shape: turn the request token into a
 * UserSession, in some actions prepare the company database context or company name from the
 * request URI, hand the request model to a ContainerDALHelper method, and wrap the outcome in an
 * HttpResponseModel returned as JSON. Each action sets the response code to Fail first and changes
 * it to Success only on its success path, so an early return or an exception leaves it at Fail.
 * Exceptions are caught inside each action; their message goes into msg and fuller details are
 * written through CommonController.WriteErroLog. The completed-container queries fetch the full
 * list and then page it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 柜子信息操作
    /// </summary>
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// 出口柜子分摊处理
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportIncoming(InsideNOCollectionModel insideNOCollectionModel)
        {
            // Fail is set up front so every exit other than the explicit success branch reports
            // failure without setting the code again.
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            // The session object is created before the try block so the catch can still pass it to
            // the error log, even when token validation itself throws; ValidSession fills it
            // through the ref parameter.
            UserSession userSession = new UserSession();
            try
            {
                // An invalid token returns at once, before any company or database setup, with the
                // code still Fail and a fixed re-login message.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // The data layer reports its outcome as a string: any non-blank text counts as
                // success and is passed back to the caller as msg, while null, empty or
                // whitespace-only text leaves the response at Fail with msg unassigned.
                string strResult = ContainerDALHelper.ExportIncoming(userSession, insideNOCollectionModel);
                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                // The client gets the bare exception message with a full-width exclamation mark
                // appended, while the log gets the fuller text from GetExceptionMessage, filed
                // under ModifyContainer with an empty key.
                responseMessage.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 出口基柜装箱
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult ExportPackingIncoming(InsideNOCollectionModel insideNOCollectionModel)
        {
            // Same order as ExportIncoming: session check, company initialization, then the data
            // call, with a Fail default until the call succeeds.
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // As in ExportIncoming, non-blank text from the data layer means success and
                // becomes the message shown to the caller; blank text leaves Fail.
                string strResult = ContainerDALHelper.ExportPackingIncoming(userSession, insideNOCollectionModel);
                if (!string.IsNullOrWhiteSpace(strResult))
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = strResult;
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("{0}！", ex.Message);
                // Packing failures are logged under the same ModifyContainer type and empty key as
                // the other export and distribution actions.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 查询分摊列表
        /// </summary>
        /// <param name="distributionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult QueryDistributionList(DistributionModel distributionModel)
        {
            // Token validation and company initialization run in the same order as in the export
            // actions before the list is fetched.
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(distributionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // Success is reported whenever the call returns without throwing, so an empty list
                // is still a successful answer; the list goes into data rather than msg, and no
                // paging or count is applied.
                List<DistributionModel> strResult = ContainerDALHelper.QueryDistributionList(userSession, distributionModel);
                responseMessage.code = HttpResponseCode.Success;
                responseMessage.data = strResult;
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 分摊处理
        /// </summary>
        /// <param name="startDistributionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult StartDistribution(StartDistributionModel startDistributionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(startDistributionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // The data layer answers with a flag: true gives Success with a fixed completion
                // message, false keeps Fail and leaves msg unassigned, so the caller gets no
                // reason text.
                bool blDone = ContainerDALHelper.StartDistribution(userSession, startDistributionModel);
                if (blDone)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "分摊完成";
                }
                else
                {
                    // Fail is already the starting value, so this branch only restates it.
                    responseMessage.code = HttpResponseCode.Fail;
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 删除付款申请 修改返点
        /// </summary>
        /// <param name="requestPayment"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult DeletePaymentReqyestFeeData(PrintRequestPayment requestPayment)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(requestPayment.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // The flag from the data layer does not choose the code: the response is Success
                // whenever no exception occurs and the flag itself is returned in data, so callers
                // must read data to know whether the deletion took effect.
                bool blDone = ContainerDALHelper.DeletePaymentReqyestFeeData(userSession, requestPayment);
                responseMessage.code = HttpResponseCode.Success;
                responseMessage.data = blDone;
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("{0}！", ex.Message);
                // Errors here are logged with the same ModifyContainer type and empty key as the
                // container actions above.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 查询已完成处理的柜子
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult QueryCompletedContainer(ContainerModel containerModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }

                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);

                /* 原来在实例化中返回当前登陆的公司,现在作为数据库的参数进行提取, */
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Starts as an empty list; one of the two branches below always replaces it before
                // paging.
                List<ContainerModel> lisResult = new List<ContainerModel>();

                /* 因为在 yh 仓库里面已经有了查询的服务,所以 这边 修改为 相对应的函数 方便调试和快速 统一 */
                if (userSession.LoginCompany == "ENT" && (containerModel.ReconciliationStatus == "已入仓" || containerModel.ReconciliationStatus == "已卸载"))
                {
                    // Only the company ENT with a status filter of exactly 已入仓 or 已卸载 goes to the
                    // YD query; any other company, or ENT with any other status or none, uses the
                    // general query below. Both checks are exact ordinal string matches on the
                    // name GetCompanyName returned.
                    lisResult = ContainerDALHelper.YDQueryCompletedContainer(containerModel, userSession);
                }
                else
                {
                    // The general query path taken for every request the condition above does not
                    // match.
                    lisResult = ContainerDALHelper.QueryCompletedContainer(containerModel, userSession);
                }
                // Paging is applied only when both page and limit are positive; otherwise the
                // whole list is returned and count is not assigned.
                if (containerModel.page > 0 && containerModel.limit > 0)
                {
                    // count is taken before slicing, so it holds the total number of matches
                    // rather than the size of the returned page.
                    responseMessage.count = lisResult.Count;
                    // Pages are 1-based: page 3 with limit 20 skips (3-1)*20 = 40 rows and takes
                    // the next 20, so with 45 rows the client gets rows 41 to 45 and count 45. A
                    // page past the end gives an empty list while count still holds the full
                    // total.
                    lisResult = lisResult.Skip((containerModel.page - 1) * containerModel.limit).Take(containerModel.limit).ToList();
                }
                responseMessage.code = HttpResponseCode.Success;
                responseMessage.data = lisResult;
            }
            catch (Exception ex)
            {
                // Query failures use their own message prefix and the QueryContainer log type,
                // which keeps them apart from the modify actions in the log.
                responseMessage.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }


        /// <summary>
        /// 查询已完成处理的柜子 yd
        /// </summary>
        /// <param name="containerModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult YDQueryCompletedContainer(ContainerModel containerModel)
        {
            // Same flow as QueryCompletedContainer, except the YD query is always used, whatever
            // the company or status in the request.
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }

                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);

                /* 原来在实例化中返回当前登陆的公司,现在作为数据库的参数进行提取, */
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

               
                // The company name set just above is read by the data call, so that assignment
                // must stay before this line.
                List<ContainerModel> lisResult = ContainerDALHelper.YDQueryCompletedContainer(containerModel, userSession);
                // Same 1-based in-memory paging as the general query: count is the full total and
                // the slice is taken afterwards.
                if (containerModel.page > 0 && containerModel.limit > 0)
                {
                    responseMessage.count = lisResult.Count;
                    lisResult = lisResult.Skip((containerModel.page - 1) * containerModel.limit).Take(containerModel.limit).ToList();
                }
                responseMessage.code = HttpResponseCode.Success;
                responseMessage.data = lisResult;
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 查询已完成处理的柜子
        /// </summary>
        /// <param name="deliverModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult QueryCompletedContainerStatus(DeliveryOrderModel deliverModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliverModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                /* 在 每一个 方法前添加 公司的初始方法,用于初始化 当前的公司的数据库使用,避免空实例对象*/
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // The company name is put on the session before the call; the result goes back in
                // data exactly as returned, with no paging or count.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                var lisResult = ContainerDALHelper.QueryCompletedContainerStatus(deliverModel, userSession);
                responseMessage.code = HttpResponseCode.Success;
                responseMessage.data = lisResult;
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 柜子批处理其文件上传后数据入柜处理
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult CabinetStorage(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // The session goes to the data layer as ValidSession filled it; this action
                // neither calls initCurrentLoginCompany nor sets LoginCompany from the request
                // URI.
                bool blResult = ContainerDALHelper.CabinetStorage(userSession, insideNOCollectionModel);
                // Only true gives Success with a fixed message; false leaves Fail with msg
                // unassigned.
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "柜子入仓成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("柜子入仓数据失败：{0}！", ex.Message);
                // The container numbers are joined with commas, so a list of A1 and B2 becomes
                // "A1,B2", and that string is the key of the log entry; the category here is a
                // literal string rather than an ErrorLogType value.
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                CommonController.WriteErroLog(userSession, "柜子入仓", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 批次同步派送仓数
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult SynchronizingContainerData(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // Before the data call, the company name from the lower-cased request URI is put
                // on the session, but initCurrentLoginCompany is not called in this action.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // A true result gives Success and a fixed message; false leaves Fail with no msg.
                bool blResult = ContainerDALHelper.SynchronizingContainerData(userSession, insideNOCollectionModel);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "柜子同步成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("柜子同步数据失败：{0}！", ex.Message);
                // The comma-joined container numbers become the key of the log entry, so the
                // failed batch can be found in the log.
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                CommonController.WriteErroLog(userSession, "柜子入仓", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 取消同步柜子数据
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult UnsynchronizingContainerData(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // The company name is set the same way as in SynchronizingContainerData before the
                // unsync data call.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // True gives Success with a fixed message; false keeps Fail and leaves msg
                // unassigned.
                bool blResult = ContainerDALHelper.UnsynchronizingContainerData(userSession, insideNOCollectionModel);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "取消同步柜子数据成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("取消同步柜子数据失败：{0}！", ex.Message);
                // As in the other batch actions, the container numbers joined with commas identify
                // the batch in the log entry.
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                CommonController.WriteErroLog(userSession, "取消同步柜子数据", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 删除柜子数据
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult DeleteContainerData(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // The session is passed without company initialization or a company name; true
                // gives Success, false leaves Fail with no msg.
                bool blResult = ContainerDALHelper.DeleteContainerData(userSession, insideNOCollectionModel);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "取消同步柜子数据成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("取消同步柜子数据失败：{0}！", ex.Message);
                // The client sees the exception message with this action's prefix, and the log
                // receives the comma-joined container numbers as its key.
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                CommonController.WriteErroLog(userSession, "取消同步柜子数据", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 迪派运单地址修改单号集合
        /// </summary>
        /// <param name="diPaiOrderAddress"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult BatchModifyDiPaiWayBillAddress(BatchDiPaiOrderAddress diPaiOrderAddress)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderAddress.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                bool blResult = false;
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "操作成功！派送订单批量修改地址成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("操作失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 修改柜子提货信息
        /// </summary>
        /// <param name="deliverContainerModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult ModifyDeliverInfo(DeliverContainerModel deliverContainerModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliverContainerModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // The company name is attached to the session before the data call, without
                // calling initCurrentLoginCompany.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // True gives Success with a fixed message; false keeps Fail and leaves msg
                // unassigned.
                bool blResult = ContainerDALHelper.ModifyDeliverInfo(deliverContainerModel, userSession);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "操作成功！派送订单修改体积成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("操作失败：{0}！", ex.Message);
                // Failures are logged as ModifyWayBill with an empty key, since this model is not
                // reduced to a joined number list here.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 柜子卸载处理
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult CabinetUnloading(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // The session passes through without company setup; a true result gives Success
                // with the fixed unload message, false leaves Fail.
                bool blResult = ContainerDALHelper.CabinetUnloading(userSession, insideNOCollectionModel);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "柜子卸载成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("柜子卸载数据失败：{0}！", ex.Message);
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                // Unload failures are logged under their own literal category with the
                // comma-joined container numbers as key.
                CommonController.WriteErroLog(userSession, "柜子卸载", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 柜子卸载处理 yd
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult YDCabinetUnloadingSige(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // Response handling matches CabinetUnloading, including the success text and the
                // log category, but a different data call does the work.
                bool blResult = ContainerDALHelper.YDCabinetUnloadingSige(userSession, insideNOCollectionModel);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "柜子卸载成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("柜子卸载数据失败：{0}！", ex.Message);
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                // The same category text as CabinetUnloading is used, so entries from both unload
                // actions share one log category.
                CommonController.WriteErroLog(userSession, "柜子卸载", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

        /// <summary>
        /// 柜子推送到派送仓
        /// </summary>
        /// <param name="insideNOCollectionModel"></param>
        /// <returns></returns>
        [HttpPost]

        public IHttpActionResult SynchronizingContainerData_YH(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseMessage = new HttpResponseModel();
            responseMessage.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref userSession))
                {
                    responseMessage.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseMessage);
                }
                // The session is passed without company setup; only true from the data layer gives
                // Success with the fixed message, false leaves Fail.
                bool blResult = ContainerDALHelper.SynchronizingContainerData_YH(userSession, insideNOCollectionModel);
                if (blResult)
                {
                    responseMessage.code = HttpResponseCode.Success;
                    responseMessage.msg = "柜子推送到派送仓成功！";
                }
            }
            catch (Exception ex)
            {
                responseMessage.msg = string.Format("柜子推送到派送仓失败：{0}！", ex.Message);
                string strInsideNOList = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                // Push failures are logged under their own literal category, with the comma-joined
                // container numbers as key.
                CommonController.WriteErroLog(userSession, "柜子推送到派送仓", strInsideNOList, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseMessage);
        }

    }


}
