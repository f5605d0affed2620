/*
 * Exposes container endpoints over Web API: adding and removing container tracks, exporting
 * invoices and delivery-note summaries, confirming containers and undoing confirmation, querying
 * waybill freight, customer waybill counts and container receivables, and batch-saving
 * receivables, cabinet types and time statistics. Each action follows the same path: it starts a
 * response marked as failed, validates the token from the request body into a UserSession, and,
 * for most actions, stamps the company resolved from the request URL onto that session. It then
 * delegates the real work to ContainerDALHelper. Failures are always reported inside the JSON body
 * rather than through the HTTP status, and every caught exception is also written through
 * CommonController.WriteErroLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using System.Web.Http.Results;
using log4net;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model.WayBill;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// One static log4net logger shared by every request to this controller. Only the two track
        /// endpoints write to it, logging the incoming payload.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");


        #region 按柜号添加柜子轨迹
        [HttpPost]
        public IHttpActionResult BatchAddContainerTrackByInsideNO(InsideNOCollectionModel insideNOCollectionModel)
        {
            // The response starts as a failure, so it stays failed unless the DAL call below
            // returns true. A false result yields Fail with no message set.
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            // A fresh session object that ValidSession fills through its ref parameter. The catch
            // block reuses it, so error logs carry whatever session data had been loaded when the
            // exception happened.
            UserSession us = new UserSession();
            try
            {
                
                // The whole request is serialized and logged before the token is checked, so
                // requests that are later rejected still appear in the log.
                logger.Info("接收信息：" + StringUtils.JsonToString(insideNOCollectionModel));
                // Only the internal session check is used here. Tokens that pass only
                // ExternalValidSession are rejected by this endpoint, unlike the export and query
                // endpoints.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref us))
                {
                    rm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rm);
                }

                // This endpoint does not set LoginCompany before the DAL call, so the DAL receives
                // the session exactly as ValidSession produced it.
                bool flag = ContainerDALHelper.BatchAddContainerTrackByInsideNO(us, insideNOCollectionModel);

                if (flag )
                {
                    rm.code = HttpResponseCode.Success;
                    
                        rm.msg = "添加柜子轨迹成功！";
                    
                }

            }
            catch (Exception ex)
            {
                // The exception text goes back to the caller, while the full exception detail goes
                // to the error log along with the comma-joined container numbers from the request.
                rm.msg = string.Format("添加柜子轨迹失败：{0}！", ex.Message);
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "按柜号添加柜子轨迹", string.Join(",", insideNOCollectionModel.InsideNOCollection.ToArray()), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion
        #region 按柜号删除柜子轨迹
        [HttpPost]
        public IHttpActionResult BatchDelContainerTrackByInsideNO(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                
                // Same order as the add endpoint: the payload is logged first, then the token is
                // validated, then the delete runs in the DAL.
                logger.Info("接收到的信息：" + StringUtils.JsonToString(insideNOCollectionModel));
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref us))
                {
                    rm.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(rm);
                }

                bool flag = ContainerDALHelper.BatchDelContainerTrackByInsideNO(us, insideNOCollectionModel);

                if (flag )
                {
                    rm.code = HttpResponseCode.Success;
                    
                        rm.msg = "删除柜子轨迹成功！";
                    
                }

            }
            catch (Exception ex)
            {
                // The catch mirrors the add endpoint. The log subject differs and the request's
                // container numbers are recorded for tracing.
                rm.msg = string.Format("删除柜子轨迹失败：{0}！", ex.Message);
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "按柜号删除柜子轨迹", string.Join(",",insideNOCollectionModel.InsideNOCollection.ToArray()), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion
        #region 轨迹页面 导发票
        [HttpPost]
        public IHttpActionResult ExportInvoice_Quasadex(List<V_WayBillModel> wayBillModelList)
        {           
            // The same response pattern is used for invoice export, but success here depends on a
            // non-empty string from the DAL rather than on a bool.
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            // The session token is read only from the first waybill in the list. If the list is
            // empty, firstWayBill is null, and dereferencing its Token inside the try raises an
            // exception that the catch turns into a failed response. A null list throws here,
            // outside the try.
            var firstWayBill = wayBillModelList.FirstOrDefault();
            try
            {
                // 获取会话信息

                if (!CommonFunctionHelper.ValidSession(firstWayBill.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(firstWayBill.Token, ref us))
                {
                    // The internal check runs first, and because && short-circuits,
                    // ExternalValidSession is called only when the internal one fails. Either kind
                    // of session is therefore accepted.
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }

                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string message = "";
                // The DAL returns a message string. A null or whitespace result leaves the
                // response as Fail with no msg, while any text counts as success and is passed to
                // the client unchanged.
                message = ContainerDALHelper.ExportInvoice_Quasadex(us, wayBillModelList);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = message;
                }
            }
            catch (Exception ex)
            {
                // Only the raw exception message is returned. The log records the operation as a
                // container invoice export with an empty detail field.
                rm.msg = $"{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "柜子_导发票", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion
        #region 轨迹页面 导发票
        [HttpPost]
        public IHttpActionResult ExportInvoice_Pelvolin(List<V_WayBillModel> wayBillModelList)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            // Same first-waybill token source as the Quasadex export, with the same behaviour for
            // an empty or null list.
            var firstWayBill = wayBillModelList.FirstOrDefault();
            try
            {
                // 获取会话信息
                //必要参数校验            
                if (!CommonFunctionHelper.ValidSession(firstWayBill.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(firstWayBill.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }

                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string message = "";
                // Passing false selects the non-discount variant. ExportDiscountInvoice_Pelvolin
                // calls this same DAL method with true.
                message = ContainerDALHelper.ExportInvoice_Pelvolin(us, wayBillModelList, false);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = message;
                }
            }
            catch (Exception ex)
            {
                rm.msg = $"{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "柜子_导发票", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);

        }
        #endregion
        #region 轨迹页面 导发票_折扣价
        [HttpPost]
        public IHttpActionResult ExportDiscountInvoice_Pelvolin(List<V_WayBillModel> wayBillModelList)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            var firstWayBill = wayBillModelList.FirstOrDefault();
            try
            {
                // 获取会话信息
                //必要参数校验            
                if (!CommonFunctionHelper.ValidSession(firstWayBill.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(firstWayBill.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }

                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string message = "";
                // The true flag is the only difference from ExportInvoice_Pelvolin. Session
                // handling, company lookup and the result handling are identical.
                message = ContainerDALHelper.ExportInvoice_Pelvolin(us, wayBillModelList, true);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = message;
                }
            }
            catch (Exception ex)
            {
                rm.msg = $"{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "柜子_导发票", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);

        }
        #endregion
        #region 轨迹页面 整柜导发票_折扣价
        [HttpPost]
        public IHttpActionResult ExportTotalInvoice_Pelvolin(ContainerModel containerModel)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // 获取会话信息
                //必要参数校验            
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(containerModel.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }

                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string message = "";
                // As with the other exports, success is decided only by whether the returned
                // message has visible text.
                message = ContainerDALHelper.ExportTotalInvoice_Pelvolin(us, containerModel);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = message;
                }
            }
            catch (Exception ex)
            {
                // All four invoice exports log under the same operation label, so the log entries
                // alone do not say which export failed.
                rm.msg = $"{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "柜子_导发票", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);

        }
        #endregion
        #region 批量确认柜子 
        [HttpPost]
        public IHttpActionResult BatchConfirmContainer(ContainerModel cm)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Confirming containers requires an internal session. External tokens fail here
                // even if ExternalValidSession would accept them.
                if (!CommonFunctionHelper.ValidSession(cm.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // No LoginCompany is set before this call. A false result leaves the response
                // failed with no message.
                bool flag = ContainerDALHelper.BatchConfirmContainer(us, cm); 
                if (flag)
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = "确认柜子成功";
                }
            }
            catch (Exception ex)
            {
                rm.msg = $"确认柜子失败：{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion
        #region 查询运单运费
        [HttpPost]
        public IHttpActionResult QueryWayBillFreight(WaybillReceivableModel waybillReceivable)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // This acts as a gate: at least one of the two session checks must succeed before
                // the role checks below run.
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                //登录的是客户，按登录Id查询
                if (!CommonFunctionHelper.ValidSession(waybillReceivable.Token, ref us) && CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, ref us))
                {
                    waybillReceivable.CustomerId = us.UserId;
                }
                //登录的是员工，如果是销售员，则按登录Id查询
                else if(!CommonFunctionHelper.ExternalValidSession(waybillReceivable.Token, ref us) && CommonFunctionHelper.ValidSession(waybillReceivable.Token, ref us))
                {
                    // The post name is compared as an exact string with the salesperson title. Any
                    // other post name leaves SalerId as sent by the client.
                    if(us.PostName=="销售员")
                    {
                        waybillReceivable.SalerId = us.UserId;
                    }
                }
                // The DAL returns the full matching list, and paging is applied afterwards in
                // memory.
                List<WaybillReceivableModel> listWaybill = ContainerDALHelper.QueryWayBillFreight(us, waybillReceivable);
                // Paging applies only when both page and limit are positive. Otherwise count is
                // never set and the entire list is returned.
                if (waybillReceivable.page > 0 && waybillReceivable.limit > 0)
                {
                    // The count is taken before slicing so the client gets the total number of
                    // matching rows, not the page size.
                    rm.count = listWaybill.Count;

                    // Pages are 1-based. For example, page 3 with limit 20 skips 40 rows and takes
                    // rows 41 to 60. A page past the end produces an empty list while count still
                    // holds the total.
                    listWaybill = listWaybill.Skip((waybillReceivable.page - 1) * waybillReceivable.limit).Take(waybillReceivable.limit).ToList();
                }
                rm.code = HttpResponseCode.Success;
                rm.data = listWaybill;
            }
            catch (Exception ex)
            {
                rm.msg = $"查询运单信息失败：{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion

        #region 查询客户运单票数统计
        [HttpPost]
        public IHttpActionResult QueryCustoemrFreightCount(CustomerModel customerModel)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Either internal or external sessions are accepted for the count query.
                if (!CommonFunctionHelper.ValidSession(customerModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(customerModel.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // Salespersons are restricted to their own customers by overwriting SaleerId with
                // their user id. Any other post name keeps the client's value. No
                // customer-specific filter is applied here, unlike QueryWayBillFreight.
                if(us.PostName=="销售员")
                {
                    customerModel.SaleerId = us.UserId;
                }
                List<CustomerFeightCount> listCounts = ContainerDALHelper.QueryCustoemrFreightCount(us, customerModel);
                rm.code = HttpResponseCode.Success;
                rm.data = listCounts;
            }
            catch (Exception ex)
            {
                rm.msg = $"查询客户运单票数失败：{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion
        #region 回退柜子确认状态
        [HttpPost]
        public IHttpActionResult BackConfirmContainer(ContainerModel cm)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Undoing a confirmation, like confirming, accepts only internal sessions.
                if (!CommonFunctionHelper.ValidSession(cm.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // A false result leaves the response failed without a message, and the success
                // text is returned only on true.
                bool flag = ContainerDALHelper.BackConfirmContainer(us, cm);
                if (flag)
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = "回退到确认柜子成功";
                }
            }
            catch (Exception ex)
            {
                rm.msg = $"回退到确认柜子失败：{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion

        #region 查询柜子应收单信息
        [HttpPost]
        public IHttpActionResult QueryContainerReceivableById(ContainerModel containerModel)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref us) && !CommonFunctionHelper.ExternalValidSession(containerModel.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The returned list, empty or not, is always a success once no exception occurs.
                List<ReceivableInfoModel> listReceivable = ContainerDALHelper.QueryContainerReceivableById(us, containerModel.Id.ToString());
                rm.code = HttpResponseCode.Success;
                rm.data = listReceivable;
            }
            catch (Exception ex)
            {
                rm.msg = $"查询柜子应收单信息失败：{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion
        #region 批量保存应收单信息
        [HttpPost]
        public IHttpActionResult BatchModifyReceivableInfo(BatchReceivables batchReceivables)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Saving receivables accepts only internal sessions.
                if (!CommonFunctionHelper.ValidSession(batchReceivables.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The DAL builds the whole response, so code, msg and data come entirely from it
                // and this method adds nothing on success. If the DAL throws, the assignment never
                // happens and the original failed response gets the catch message.
                rm = ContainerDALHelper.BatchModifyReceivableInfo(batchReceivables, us);
            }
            catch (Exception ex)
            {
                rm.msg = $"保存失败：{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion



        #region 柜子轨迹 导出派送单汇总
        [HttpPost]
        public IHttpActionResult ExportDeliveryNote(ContainerModel containerModel)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // 获取会话信息
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                string message = "";
                // Success depends on a non-empty returned string, the same rule the invoice
                // exports follow.
                message = ContainerDALHelper.ExportDeliveryNote(us, containerModel);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = message;
                }
            }
            catch (Exception ex)
            {
                rm.msg = $"{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "导出派送单汇总", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion

        #region 批量修改柜型
        [HttpPost]
        public IHttpActionResult BatchModifyCabinetType(BatchCabinetType batchCabinetType)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Batch cabinet-type changes accept only internal sessions, and the company is set
                // before the DAL call.
                if (!CommonFunctionHelper.ValidSession(batchCabinetType.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // A false result leaves the response failed with no message. Only true produces
                // the success text.
                bool flag = ContainerDALHelper.BatchModifyCabinetType(us, batchCabinetType);
                if (flag)
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = "修改柜型成功";
                }
            }
            catch (Exception ex)
            {
                rm.msg = $"修改柜型失败{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "修改柜型", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion

        #region 客户在库时效
        [HttpPost]
        public IHttpActionResult ModifyTimeStatistics(TimeStatisticsModel timeModel)
        {
            HttpResponseModel rm = new HttpResponseModel();
            rm.code = HttpResponseCode.Fail;
            UserSession us = new UserSession();
            try
            {
                // Saving time statistics accepts only internal sessions.
                if (!CommonFunctionHelper.ValidSession(timeModel.Token, ref us))
                {
                    rm.msg = $"身份识别错误，请重新登录！";
                    return Json(rm);
                }
                // 获取会话存储的公司信息
                us.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The argument order here is model first, then session, which is the reverse of
                // most DAL calls in this controller.
                bool flag = ContainerDALHelper.ModifyTimeStatistics(timeModel, us);
                if (flag)
                {
                    rm.code = HttpResponseCode.Success;
                    rm.msg = "保存成功";
                }
            }
            catch (Exception ex)
            {
                // The message concatenates the failure prefix and exception text with no
                // separator, and the log records the operation under its own label.
                rm.msg = $"保存失败{ex.Message}！";
                //出现异常时 错误日志
                CommonController.WriteErroLog(us, "保存时效", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(rm);
        }
        #endregion

    }
}
