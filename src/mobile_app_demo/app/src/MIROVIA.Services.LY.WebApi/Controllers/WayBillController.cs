/*
 * Exposes HTTP POST actions of a partial Web API controller for waybill invoice detail records,
 * declaration and charge reports, batch channel-supplier binding, logistics waybill lookup and a
 * customer volume export. Each action builds an HttpResponseModel preset to Fail, checks the
 * request's Token through CommonFunctionHelper, passes the request model to a WayBillDALHelper
 * method and returns the response as JSON. An exception inside any action becomes a Fail response
 * carrying the exception message and is written to the error log through
 * CommonController.WriteErroLog. Some list actions slice the DAL result in memory using page and
 * limit, while others take their count straight from the DAL.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {

        #region 发票明细
        /// <summary>
        /// 添加发票明细
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            // Starting as Fail means every exit that does not explicitly succeed reports failure:
            // a rejected token, a DAL call returning false, or an exception.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            // Pre-built so the catch block has a session to log with, even when the model is null
            // and reading Token throws before any validation assigns it.
            UserSession userSession = new UserSession();
            try
            {
                // The request is rejected only when both checks fail. ExternalValidSession runs
                // only after the internal check fails, and its out value then replaces the one
                // ValidSession wrote. A null request model throws here and goes to the catch
                // block.
                if (!CommonFunctionHelper.ValidSession(wayBillDeclareModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillDeclareModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    // Returning here means the DAL is never reached for an unidentified caller.
                    return Json(httpResponseModel);
                }


                // The whole write is left to the DAL. A false result keeps code as Fail, and this
                // method sets no message for that case.
                bool b = WayBillDALHelper.AddWayBillInvoice(wayBillDeclareModel);
                if (b)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "发票明细添加成功";
                }
            }
            catch (Exception ex)
            {
                // The client sees only ex.Message, while the fuller text from GetExceptionMessage
                // goes to the log under ModifyWayBill.
                httpResponseModel.msg = string.Format("发票明细添加失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);

        }

        /// <summary>
        /// 修改发票明细
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Same two-step identity check as the add action: internal session first, external
                // session as fallback.
                if (!CommonFunctionHelper.ValidSession(wayBillDeclareModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillDeclareModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }


                // Unlike the delete action, no session is passed here, so the DAL works from the
                // request model alone.
                bool b = WayBillDALHelper.ModifyWayBillInvoice(wayBillDeclareModel);
                if (b)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "修改运单发票明细成功";
                }
            }
            catch (Exception ex)
            {
                // Update failures are logged under the same ModifyWayBill type as add and delete.
                httpResponseModel.msg = string.Format("修改运单发票明细失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);

        }

        /// <summary>
        /// 删除发票明细
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillDeclareModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillDeclareModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }


                // Delete is the only invoice write that hands the caller's session to the DAL
                // along with the model.
                bool b = WayBillDALHelper.DeleteWayBillInvoice(userSession, wayBillDeclareModel);
                if (b)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                // The client gets the short exception message, and the full detail is kept in the
                // error log.
                httpResponseModel.msg = string.Format("删除失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 查询发票明细
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillInvoice(WayBillDeclareModel wayBillDeclareModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillDeclareModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillDeclareModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // The DAL returns the full matching list, and any paging is applied to it in
                // memory afterwards.
                var data = WayBillDALHelper.QueryWayBillInvoice(wayBillDeclareModel);
                //分页
                if (wayBillDeclareModel.page > 0 && wayBillDeclareModel.limit > 0)
                {
                    // count is taken before slicing, so it reports the total number of matches
                    // rather than the size of the page.
                    httpResponseModel.count = data.Count;
                    // Pages are 1-based. For example, 45 rows with page 3 and limit 20 give Skip
                    // 40 and Take 20, which returns rows 41 to 45, with count 45.
                    data = data.Skip((wayBillDeclareModel.page - 1) * wayBillDeclareModel.limit).Take(wayBillDeclareModel.limit).ToList();
                }
                // When page or limit is zero or negative, the whole list is returned and this
                // method leaves count unset.
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;
            }
            catch (Exception ex)
            {
                // Read failures are logged under QueryWayBill rather than ModifyWayBill.
                httpResponseModel.msg = string.Format("查询运单发票信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        #endregion

        #region 报关单报表

        /// <summary>
        /// 查询报关单报表
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillReportForm(WayBillReportForm v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Internal and external tokens are both accepted, in the same order as the invoice
                // actions.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                UserSession internalSession;
                // This second, internal-only check decides whether the sales restriction applies.
                // A token accepted only by ExternalValidSession skips it and keeps whatever
                // SalerId the client sent.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out internalSession))
                {
                    // This is true only when the session exists, PostName is non-blank and
                    // PostName contains 销售, using an ordinal, case-sensitive match. The request's
                    // SalerId is then overwritten with the user's own id.
                    if (!(userSession == null || string.IsNullOrWhiteSpace(userSession.PostName) || !userSession.PostName.Contains("销售")))
                        v_WayBillModel.SalerId = userSession.UserId;//销售只能看自己的单份
                }

                int totalCount = 0;
                // This report call also receives the session and returns the total row count
                // through totalCount. No in-memory slicing happens in this action.
                var data = WayBillDALHelper.QueryWayBillReportForm(v_WayBillModel, userSession, out totalCount);


                // count here comes from the DAL's totalCount, not from the length of the returned
                // list.
                httpResponseModel.count = totalCount;
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 报表查询
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillExpense(WayBillReportForm v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // Same internal-only gate as the report form query, with the second session value
                // thrown away via out _.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out _))
                {
                    if (!(userSession == null || string.IsNullOrWhiteSpace(userSession.PostName) || !userSession.PostName.Contains("销售")))
                        v_WayBillModel.SalerId = userSession.UserId;//销售只能看自己的单份
                }

                int totalCount = 0;
                // The response count for this report is set from the returned list, and only when
                // paging applies below.
                var data = WayBillDALHelper.QueryWayBillExpense(v_WayBillModel, out totalCount);
                //分页
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    // As in the invoice query, count is the unsliced list length and the page is
                    // cut out afterwards.
                    httpResponseModel.count = data.Count;
                    data = data.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 查询报关单报表
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillExcessCharges(WayBillReportForm v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // Same sales filter as the other report queries: it applies only to internal
                // sessions whose post name contains 销售.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out _))
                {
                    if (!(userSession == null || string.IsNullOrWhiteSpace(userSession.PostName) || !userSession.PostName.Contains("销售")))
                        v_WayBillModel.SalerId = userSession.UserId;//销售只能看自己的单份
                }

                int totalCount = 0;
                // count comes from the DAL's totalCount, and the list is returned as given without
                // slicing here.
                var data = WayBillDALHelper.QueryWayBillExcessCharges(v_WayBillModel, out totalCount);


                httpResponseModel.count = totalCount;
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 查询报关单报表
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillWovenBagCharges(WayBillReportForm v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out _))
                {
                    if (!(userSession == null || string.IsNullOrWhiteSpace(userSession.PostName) || !userSession.PostName.Contains("销售")))
                        v_WayBillModel.SalerId = userSession.UserId;//销售只能看自己的单份
                }

                int totalCount = 0;
                // Mirrors the excess-charges query: the DAL supplies totalCount, and there is no
                // slicing in the controller.
                var data = WayBillDALHelper.QueryWayBillWovenBagCharges(v_WayBillModel, out totalCount);


                // The client receives totalCount rather than the length of data.
                httpResponseModel.count = totalCount;
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        #endregion

        #region 批量绑定供应商

        /// <summary>
        /// 根据运单ID查询运单信息
        /// </summary>
        /// <param name="wayBillModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryBatchWayBillsForSupplier(WayBillModels wayBillModels)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // A null model is rejected before Token is read. Because of short-circuiting,
                // ValidSession is not called in that case, which leaves the pre-built session for
                // logging. Only internal sessions are accepted here, with no ExternalValidSession
                // fallback.
                if (wayBillModels == null || !CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    httpResponseModel.msg = $"身份识别错误，请重新登录！";
                    return Json(httpResponseModel);
                }
                
                // data is assigned before code, so if the DAL throws, the response stays Fail and
                // carries no data.
                httpResponseModel.data = WayBillDALHelper.QueryBatchWayBillsForSupplier(wayBillModels);
                httpResponseModel.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        /// <summary>
        /// 批量修改运单成本渠道
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult BatchModifyChannelSupplier(WayBillModels wayBillModels)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Same null check and internal-only gate as the batch query above.
                if (wayBillModels == null || !CommonFunctionHelper.ValidSession(wayBillModels.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }


                // The session is passed along with the batch of waybills. A false result leaves
                // code as Fail with no message set.
                bool b = WayBillDALHelper.BatchModifyChannelSupplier(userSession, wayBillModels);
                if (b)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "操作成功";
                }
            }
            catch (Exception ex)
            {
                // The batch change is logged under ModifyWayBill, while the read actions use
                // QueryWayBill.
                httpResponseModel.msg = string.Format("操作失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);

        }

        #endregion

        #region 物流单挂《运单》

        /// <summary>
        /// 查询未挂《运单》的物流明细面单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillToLogistic(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Only internal sessions pass. External tokens are not tried for the logistics
                // lookup.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // Validates a second time and reassigns userSession from this call, and the sales
                // restriction then reads that session.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    if (!(userSession == null || string.IsNullOrWhiteSpace(userSession.PostName) || !userSession.PostName.Contains("销售")))
                        v_WayBillModel.SalerId = userSession.UserId;//销售只能看自己的单份
                }

                //获取API服务地址：公司名称根据请求头里的域名判断
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The session passed here carries the LoginCompany derived from the lower-cased
                // request URI just above, so that lookup has to happen before this call.
                var data = WayBillDALHelper.QueryWayBillToLogistic(v_WayBillModel, userSession);

                //分页
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    httpResponseModel.count = data.Count;
                    // Paging follows the same 1-based in-memory rule, with count holding the
                    // length before slicing.
                    data = data.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = data;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }
        /// <summary>
        /// 查询未挂《运单》的物流明细面单
        /// 分页
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillToLogistic_SetChannelSupplierId(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                // Re-validates and replaces userSession, as in the plain logistics query, before
                // the sales filter is applied.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    if (!(userSession == null || string.IsNullOrWhiteSpace(userSession.PostName) || !userSession.PostName.Contains("销售")))
                        v_WayBillModel.SalerId = userSession.UserId;//销售只能看自己的单份
                }

                // The requested supplier id is saved here because the model's copy is cleared
                // before the lookup and is not put back afterwards.
                var channelSupplierId = v_WayBillModel.ChannelSupplierId;
                v_WayBillModel.ChannelSupplierId = null; //暂时置成null，避免 QueryWayBillToLogistic_NoFormNO 执行 AND w.FCHANNELSUPPLIERID=@ChannelSupplierId
                var waybillList = WayBillDALHelper.QueryWayBillToLogistic_NoFormNO(v_WayBillModel);
                // Binding happens only when at least one waybill matched and the saved id is
                // positive. A null, zero or negative id makes this a plain query.
                if (waybillList.Count > 0 && channelSupplierId.HasValue && channelSupplierId>0 )
                {
                    // Only the first returned waybill is bound, even when several match the
                    // request.
                    var way = waybillList.FirstOrDefault();

                    //修改
                    var sqlStr = $"update T_sal_waybill set FCHANNELSUPPLIERID='{channelSupplierId}' where FID='{way.Id}';";
                    // The update runs directly against T_sal_waybill rather than through
                    // WayBillDALHelper. The objects already in waybillList are not refreshed, so
                    // the response shows the values read before the update.
                    SqlHelper.ExecuteSQL(sqlStr);

                    //写操作日志
                    var operationLog = new OperationLogModel
                    {
                        UserId = userSession.UserId,
                        BillId = 0,
                        TableName = "T_SAL_WAYBILL",
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = OperationLogType.Create,
                        Contents = "PDA给运单绑成本渠道",
                        JsonData = Newtonsoft.Json.JsonConvert.SerializeObject("运单ID：" + way.Id + ",渠道：" + channelSupplierId)
                    };
                    // The log entry uses BillId 0 and stores the waybill id and supplier id as one
                    // serialized string in JsonData.
                    CommonDALHelper.WriteOperateLog(operationLog);
                }

                //分页
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    // Paging applies after the binding step, so the bound waybill may fall on a
                    // page other than the one returned.
                    httpResponseModel.count = waybillList.Count;
                    waybillList = waybillList.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                httpResponseModel.code = HttpResponseCode.Success;
                // The list is returned even when no binding took place, so the caller cannot tell
                // from the code alone whether an update ran.
                httpResponseModel.data = waybillList;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponseModel);
        }

        #endregion

        #region 客户体积统计表导出

        /// <summary>
        /// 客户体积统计表导出
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportCustomerVolumeStatistics(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Only internal sessions may export. There is no external fallback.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponseModel);
                }

                var isSuccessful = "";
                // The DAL returns text rather than a bool. Any non-blank string counts as success
                // and is passed back as msg, while a null or blank result keeps code as Fail with
                // no message.
                isSuccessful = WayBillDALHelper.ExportCustomerVolumeStatistics(userSession, v_WayBillModel);
                if (!string.IsNullOrWhiteSpace(isSuccessful))
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = isSuccessful;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other actions, no fixed prefix is added: only the exception text and
                // a full-width exclamation mark are returned, and the error is logged as
                // ModifyExpress.
                httpResponseModel.msg = string.Format("{0}！", ex.Message);
                //写入错误日志
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            // Success and failure both come back as HTTP JSON bodies. The outcome is carried by
            // code, not by the HTTP status.
            return Json(httpResponseModel);

        }

        #endregion
    }
}
