/*
 * Exposes POST endpoints for container work: customs and delivery pass flags, container cost and
 * expense records, loading and pre-loading waybills into containers, copying waybill volumes,
 * volume edits, partner-system pushes, and Excel-style exports that return a URL. Every action
 * follows the same path: it turns the request token into a UserSession, in some actions fills
 * server-side fields, calls one ContainerDALHelper method, and wraps the result in an
 * HttpResponseModel returned through Json. The response starts as Fail and becomes Success only
 * when the DAL call returns true, a non-blank URL, or a list without throwing. Exceptions are
 * caught inside each action, so the client always gets a JSON body. All catch blocks but the one
 * in RelationContainerWaybill also write an error log. No state is shared between requests; each
 * call builds its own session and response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// 清关通过/反通过
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CustomsClearancePassed(PassedModel passedModel)
        {
            // Every action builds its response the same way: the code is preset to Fail so that
            // the early return, a false DAL result and an exception all report failure, and only
            // the success branch changes it.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            // The session is created before the try block so the catch block can pass it to the
            // error logger even when token validation threw or failed partway through.
            UserSession session = new UserSession();
            try
            {
                // ValidSession fills the session through the ref parameter and returns whether the
                // token was accepted; the DAL call below relies on that filled session for the
                // user's identity.
                bool isValidSession = CommonFunctionHelper.ValidSession(passedModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    // An invalid token returns right away with code Fail and a re-login message,
                    // so the DAL is never reached.
                    return Json(httpResponse);
                }
                // The client's PassedType is always overwritten here, so callers cannot choose it;
                // DeliveryThrough calls the same PassedContainer method but fixes the value to
                // "FISDELIVER", and that value alone separates the two endpoints.
                passedModel.PassedType = "FISCLEARANCEPERSON";
                bool isSuccess = ContainerDALHelper.PassedContainer(session, passedModel);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "操作成功！";
                }
                else
                {
                    // When PassedContainer returns false without throwing, the client gets a fixed
                    // message asking them to contact an administrator, while the code stays Fail.
                    httpResponse.msg = "清关通过/反通过失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message goes back to the client; the fuller text from
                // GetExceptionMessage goes to the error log under ModifyContainer with an empty
                // key.
                httpResponse.msg = string.Format("清关通过/反通过失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 派送通过/反通过
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeliveryThrough(PassedModel passedModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(passedModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Same flow as CustomsClearancePassed with a different fixed PassedType, so any
                // change to PassedContainer affects both endpoints.
                passedModel.PassedType = "FISDELIVER";
                bool isSuccess = ContainerDALHelper.PassedContainer(session, passedModel);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "操作成功！";
                }
                else
                {
                    // A false result from the shared DAL call produces the delivery-specific
                    // failure text here.
                    httpResponse.msg = "派送通过/反通过失败，请联系管理员！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("派送通过/反通过失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

          /// <summary>
        /// 修改柜子费用
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult UpdateContainerCost(ContainerCostCollectionModel containerCostCollection)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerCostCollection.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The whole collection is handed to the DAL in one call together with the session,
                // and the success message says the update was done in bulk.
                bool isSuccess = ContainerDALHelper.UpdateContainerCost(session, containerCostCollection);
                // Unlike the two pass endpoints, a false result has no else branch: code stays
                // Fail and msg is left unset, so the client sees a failure with no text.
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "批量修改柜子费用信息成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("批量修改柜子费用信息失败：{0}！", ex.Message);
                // The log entry for a failed bulk cost update uses a fixed descriptive key instead
                // of an empty string.
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "批量修改柜子费用", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 运单装柜
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult RelationContainerWaybill(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The creator id always comes from the validated session, so any CreaterId sent by
                // the client is replaced before loading.
                containerModel.CreaterId = session.UserId;
                // The company is resolved from the full request URI in lower case and stored on
                // the session, and the DAL call receives that session, so this line must run
                // before RelationContainerWaybill.
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = ContainerDALHelper.RelationContainerWaybill(containerModel, session);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "运单装柜成功！";
                }
            }
            catch (Exception ex)
            {
                // This catch block only sets the message; a failed load writes no error log,
                // unlike the other actions here.
                httpResponse.msg = string.Format("运单装柜失败：{0}！", ex.Message);
            }
            return Json(httpResponse);


        }

        /// <summary>
        /// 复制运单体积信息到确认体积
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CopyWayBillVolumeToContainer(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // This copies the waybill volume into the confirmed volume through
                // CopyWayBillVolumeToContainer; a false result leaves msg unset.
                bool isSuccess = ContainerDALHelper.CopyWayBillVolumeToContainer(session, containerModel);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "复制运单体积信息到确认体积成功";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("复制运单体积信息到确认体积失败：{0}！", ex.Message);
                // Copy failures are logged as ModifyWayBill rather than ModifyContainer.
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// Same flow and messages as CopyWayBillVolumeToContainer but calls
        /// CopyWayBillVolumeToContainerVolume, so a client cannot tell the two apart from the
        /// response text.
        /// </summary>
        [HttpPost]
        public IHttpActionResult CopyWayBillVolumeToContainerVolume(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                bool isSuccess = ContainerDALHelper.CopyWayBillVolumeToContainerVolume(session, containerModel);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "复制运单体积信息到确认体积成功";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("复制运单体积信息到确认体积失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 导出柜子运单数据
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportWaybillData(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The export sets the current login company from the request Uri object instead of
                // storing a name on the session, and this must happen before the export call
                // below.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // The export returns a URL string rather than a bool; a null or whitespace result
                // leaves the response at Fail with no message.
                string url = ContainerDALHelper.ExportWaybillData(session, containerModel);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    httpResponse.code = HttpResponseCode.Success;
                    // On success the URL travels in msg, not in data, so clients must read the
                    // download link from the message field.
                    httpResponse.msg = url;
                }
            }
            catch (Exception ex)
            {
                // The client message is just the exception text followed by a full-width
                // exclamation mark, with no operation prefix.
                httpResponse.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 添加柜子费用
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddContainerExpense(ContainerExpenseModel containerExpense)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerExpense.Token, ref session);
                // The external check runs only when internal validation fails, because of the
                // short-circuit &&; the request is rejected only when both refuse the token, and
                // the session is filled by whichever one accepted it.
                if (!isValidSession && !CommonFunctionHelper.ExternalValidSession(containerExpense.Token, ref session))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The DAL add receives only the expense model and no session, so no user identity
                // is passed down from here.
                bool isSuccess = ContainerDALHelper.AddContainerExpense(containerExpense);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "柜子费用明细添加成功";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("柜子费用明细添加失败：{0}！", ex.Message);
                // Add failures are logged under the AddContainer type, while the modify and delete
                // expense actions log as ModifyContainer.
                CommonController.WriteErroLog(session, ErrorLogType.AddContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 修改柜子费用
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyContainerExpense(ContainerExpenseModel containerExpense)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerExpense.Token, ref session);
                // Like AddContainerExpense, this also accepts tokens that pass
                // ExternalValidSession; DeleteContainerExpense below accepts only the internal
                // check.
                if (!isValidSession && !CommonFunctionHelper.ExternalValidSession(containerExpense.Token, ref session))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // As with the add, the session is not passed to the DAL modify call.
                bool isSuccess = ContainerDALHelper.ModifyContainerExpense(containerExpense);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "修改柜子费用明细成功";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("修改柜子费用明细失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 删除柜子费用
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteContainerExpense(ContainerExpenseModel containerExpense)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerExpense.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Deleting passes the session to the DAL, unlike adding and modifying an expense.
                bool isSuccess = ContainerDALHelper.DeleteContainerExpense(session, containerExpense);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "删除柜子费用成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("删除柜子费用失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 导出柜子报表
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportCabinetReport(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Same export pattern as ExportWaybillData: set the company from the Uri, then
                // export, and return the URL in msg only when it is not blank.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                string url = ContainerDALHelper.ExportCabinetReport(session, containerModel);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = url;
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 导出柜子月报表
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ExportCabinetMonthlyReport(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The monthly report follows the same steps; only the DAL method differs.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                string url = ContainerDALHelper.ExportCabinetMonthlyReport(session, containerModel);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = url;
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 推送新增柜子到合作方系统
        /// </summary>
        /// <param name="containerModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddContainerToYH(ContainerModels containerModels)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModels.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The container set is pushed to the partner system without the session, so the
                // DAL receives only what the client sent.
                bool isSuccess = ContainerDALHelper.AddContainerToYH(containerModels);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "推送新增柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("推送新增柜子信息失败：{0}！", ex.Message);
                // The container's InsideNO is the log key, with a null value replaced by an empty
                // string.
                CommonController.WriteErroLog(session, ErrorLogType.AddContainer, containerModels.Container.InsideNO ?? "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 推送删除柜子到合作方系统
        /// </summary>
        /// <param name="containerModels"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteContainerToYH(ContainerModels containerModels)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModels.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The delete push also sends only the client's models to the DAL, with no session.
                bool isSuccess = ContainerDALHelper.DeleteContainerToYH(containerModels);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "推送删除柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("推送删除柜子信息失败：{0}！", ex.Message);
                // The failure is logged under AddContainer with the container's InsideNO as the
                // key, the same log type the add push uses.
                CommonController.WriteErroLog(session, ErrorLogType.AddContainer, containerModels.Container.InsideNO.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询待运单体积信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWaitShipWayBillVolume(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // For a valid token the session is filled again, and then a sales-post check is
                // applied to the query model.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref session))
                {
                    if (session != null && !string.IsNullOrWhiteSpace(session.PostName))
                    {
                        // When the user's post name contains "销售", SalerId is overwritten with
                        // that user's own id, so such users cannot pass another saler's id in the
                        // request.
                        if (session.PostName.Contains("销售"))
                        {
                            v_WayBillModel.SalerId = session.UserId;
                        }
                    }
                }
                // The company name is stored on the session before the query, because the DAL
                // query receives the session.
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                List<V_WayBillModel> lst = ContainerDALHelper.QueryWaitShipWayBillVolume(v_WayBillModel, session);
                // Paging is done in memory after the full list is loaded, and only when both page
                // and limit are positive; otherwise the whole list is returned and count is left
                // unset.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    // count holds the total before paging, so the client can work out the number
                    // of pages.
                    httpResponse.count = lst.Count;
                    // Page is 1-based: page 3 with limit 20 skips 40 rows and takes 20; for a
                    // total of 45 rows this returns 5 rows with count 45, and a page past the end
                    // returns an empty list.
                    lst = lst.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                // An empty result is still a Success; data is an empty list, not an error.
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lst;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 查询待装柜运单体积信息
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWaitLoadingWayBillVolume(BatchSearchById batchSearchById)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(batchSearchById.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Id and VolumeId are comma-separated strings split into lists, so "7,9" becomes
                // ["7","9"] and an empty string becomes one empty element; a null value throws
                // here and is reported through the catch block as a failure.
                List<V_WayBillModel> lst = ContainerDALHelper.QueryWaitLoadingWayBillVolume(batchSearchById.Id.Split(',').ToList(), batchSearchById.VolumeId.Split(',').ToList());
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = lst;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询预装柜运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

        /// <summary>
        /// 预装柜
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult EstimatedContainerToVolume(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // As in RelationContainerWaybill, the creator comes from the session and the
                // company comes from the lower-cased request URI, and both are set before the
                // pre-load DAL call.
                containerModel.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = ContainerDALHelper.EstimatedContainerToVolume(containerModel, session);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "预装柜成功！";
                }
            }
            catch (Exception ex)
            {
                // The failure text starts with the pre-load label and then the exception text.
                httpResponse.msg = string.Format("预装柜：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }


        /// <summary>
        /// 修改柜子体积
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyContainerVolume(ContainerModel containerModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                bool isValidSession = CommonFunctionHelper.ValidSession(containerModel.Token, ref session);
                if (!isValidSession)
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                // The modifier id and modification time are set on the server, overwriting any
                // values the client sent.
                containerModel.ModifierId = session.UserId;
                // ModifyDate is a string from DateTime.Now.ToString(), so its format follows the
                // server's current culture and its time is the server's local time.
                containerModel.ModifyDate = DateTime.Now.ToString();

                session.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The DAL call receives the session after the company name has been stored on it.
                bool isSuccess = ContainerDALHelper.ModifyContainerVolume(containerModel, session);
                if (isSuccess)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "修改柜子信息成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("修改柜子信息失败：{0}！", ex.Message);
                // The failure is logged with the container's InsideNO as the key.
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, containerModel.InsideNO.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(httpResponse);
        }

    }
}
