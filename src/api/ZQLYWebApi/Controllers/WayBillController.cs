/*
 * Serves POST endpoints that modify, query, print and scan out waybills. Each action reads the
 * Token from the request body, resolves the login company from the request URL, and hands the work
 * to WayBillDALHelper. Each action builds an HttpResponseModel whose code starts as Fail, so an
 * early return for a bad session or rejected parameter, and any caught exception, reach the client
 * as Fail with a message in msg. Most actions accept an internal session (ValidSession) or an
 * external one (ExternalValidSession); BatchAdditionalAddress, PrintGroupPickingLabel and
 * PTScanningPicking accept only the internal one. Several queries narrow results to the calling
 * salesperson through SalerId.
 */
using log4net;
using System;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using WebApiModel = MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// Saves edits to one waybill for an internal or external caller, filling in default
        /// channel and supplier ids for one partner host first. A false result from the DAL is
        /// reported as a conflicting edit.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyWayBill(WebApiModel.WayBillModel wayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            // Presetting Fail means every return path that does not reach the success branch
            // reports failure without setting code again.
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                // ValidSession is tried first and ExternalValidSession only if it fails. Both fill
                // userSession by ref, so after this check the session holds whichever identity
                // matched.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                // The modifier always comes from the session, overwriting any ModifierId sent in
                // the body.
                wayBillModel.ModifierId = userSession.UserId;
                #region 是否指定网站请求的 设置默认运输方式
                // The match is a substring test on the lower-cased full request URI, so the host
                // text anywhere in the URL triggers the defaults.
                if (ControllerContext.Request.RequestUri.ToString().ToLower().Contains("partner-logistics.example"))
                {
                    userSession.LoginCompany = "银合";
                    // Defaults apply only when the client left the channel null or below 1 and
                    // sent a positive method id. For example, method 15 with no channel becomes
                    // channel 37 and supplier 26. Methods other than 14, 15 and 16, or a channel
                    // of 1 or more, pass through unchanged.
                    if ((wayBillModel.ShippingChannelId == null || wayBillModel.ShippingChannelId < 1) &&
                        wayBillModel.ShippingMethodId > 0)
                    {
                        if (wayBillModel.ShippingMethodId == 14)
                        {
                            wayBillModel.ShippingChannelId = 38;
                            wayBillModel.ChannelSupplierId = 27;
                        }
                        else if (wayBillModel.ShippingMethodId == 15)
                        {
                            wayBillModel.ShippingChannelId = 37;
                            wayBillModel.ChannelSupplierId = 26;
                        }
                        else if (wayBillModel.ShippingMethodId == 16)
                        {
                            wayBillModel.ShippingChannelId = 33;
                            wayBillModel.ChannelSupplierId = 16;
                        }
                    }
                }
                #endregion
                // The cache is first initialised from the request URI. The next line then derives
                // the company name from the lower-cased URI string, which replaces any
                // LoginCompany set above.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var result = WayBillDALHelper.ModifyWayBill(wayBillModel, userSession);
                // The DAL returns false when the save does not go through. The message treats this
                // as another user having changed the order, so the client must refresh before
                // saving again.
                if (result)
                {
                    httpResModel.code=HttpResponseCode.Success;
                    httpResModel.msg = "修改运单成功！";
                }
                else
                {
                    httpResModel.code = HttpResponseCode.Fail;
                    httpResModel.msg = "其他人已经修改过这个订单，请点击刷新重新修改和保存！";
                }
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("修改运单失败：{0}！", ex.Message);
                // The exception text is logged against the session under the ModifyWayBill log
                // type. msg only carries ex.Message.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Checks an internal session and stamps the creator id on the import model, then answers
        /// without passing the import to the DAL.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchAdditionalAddress(WebApiModel.ImportWayBillModel importWayBill)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            bool result = false;
            try
            {
                if (!CommonFunctionHelper.ValidSession(importWayBill.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                importWayBill.CreaterId = userSession.UserId;
                // result is initialised to false and never assigned in this method, so a valid
                // session always gets the Fail code with the disabled message.
                if (result)
                {
                    httpResModel.code = HttpResponseCode.Success;
                    httpResModel.msg = "导入运单地址成功！";
                }
                else
                {
                    httpResModel.code = HttpResponseCode.Fail;
                    httpResModel.msg = "导入运单地址暂时禁止使用";
                }
            }
            catch (Exception ex)
            {
                // This catch builds the message only and writes no error log.
                httpResModel.msg = string.Format("导入运单失败：{0}！", ex.Message);
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Returns waybills matching the filter. Paging is done in memory here on the complete list
        /// the DAL returns.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBill(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }

                // A second, separate session object tells whether the token is external. For
                // external callers, the requested CustomerId must equal the session's UserId, so a
                // customer cannot ask for another customer's waybills.
                UserSession customerSession = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref customerSession))
                {
                    if (StringHelper.ToLong(v_WayBillModel.CustomerId) != userSession.UserId)
                    {
                        httpResModel.msg = string.Format("非法请求参数CustomerId！");
                        return Json(httpResModel);
                    }
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Users whose post name contains the sales keyword are limited to their own
                // waybills through SalerId, unless FormNO is "drl", which skips the restriction.
                if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售" ) && v_WayBillModel.FormNO != "drl")
                {
                    v_WayBillModel.SalerId = userSession.UserId;
                }
                var rows = WayBillDALHelper.QueryWayBill(userSession, v_WayBillModel);
                // count holds the total before slicing. For page 3 and limit 20 this skips 40 rows
                // and takes 20. If page or limit is 0 or negative, all rows are returned and count
                // is not set.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    httpResModel.count = rows.Count;
                    rows = rows.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = rows;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }
        /// <summary>
        /// A faster query variant in which the DAL does the paging and reports the total through an
        /// out parameter, instead of the controller slicing a full list.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillSpeed(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Sales-role users are restricted to their own waybills, with no FormNO exception
                // here.
                if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                {
                    v_WayBillModel.SalerId = userSession.UserId;
                }

                // Customer-service users are restricted to their own waybills through
                // CustServiceId, but only when the login company is one of these two names.
                string[] loginComanpyList = new string[2] { "扬城","菲立扬" };

                if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("客服") && loginComanpyList.Contains(userSession.LoginCompany))
                {
                    v_WayBillModel.CustServiceId = Transformation.ToInt(userSession.UserId);
                }
                // page and limit are forced to at least 1 before the DAL call. A missing or zero
                // limit becomes 99999, which in practice returns everything on one page.
                if (v_WayBillModel.page<1)
                {
                    v_WayBillModel.page = 1;
                }
                if (v_WayBillModel.limit < 1)
                {
                    v_WayBillModel.limit = 99999;
                }
                int totalClount = 0;
                // totalClount is filled by the DAL and sent back as count, so the client sees the
                // full match count while data holds one page.
                var rows = WayBillDALHelper.QueryWayBillSpeed(userSession, v_WayBillModel, out totalClount);
                httpResModel.count = totalClount;
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = rows;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Grouped waybill query with the same sales restriction and in-memory paging as
        /// QueryWayBill, with no external CustomerId check.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryGroupWayBill(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                {
                    v_WayBillModel.SalerId = userSession.UserId;
                }
                var rows = WayBillDALHelper.QueryGroupWayBill(userSession, v_WayBillModel);
                // As in QueryWayBill, count is the full total, and rows are sliced only when both
                // page and limit are positive.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    httpResModel.count = rows.Count;
                    rows = rows.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = rows;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Returns the detail of one waybill. For two login companies the waybill is looked up by
        /// Number, and for all others by Id. Several company and user checks can reject the request
        /// first.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillDetailById(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                // Logs the resolved session as JSON before the company name is set.
                logger.Info($"查询QueryWayBillDetailById{StringUtils.JsonToString(userSession)}");
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // One fixed user id under the "ENT" company is rejected with the same message used
                // for a bad CustomerId.
                if (userSession.UserId== 52600 && userSession.LoginCompany== "ENT")
                {
                    httpResModel.msg = string.Format("非法请求参数CustomerId！");
                    return Json(httpResModel);
                }
                UserSession customerSession = new UserSession();
                // External callers must send a non-null CustomerId equal to their own UserId. A
                // null CustomerId is rejected outright here.
                if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref customerSession))
                {
                    if (v_WayBillModel.CustomerId == null || StringHelper.ToLong(v_WayBillModel.CustomerId) != userSession.UserId)
                    {
                        httpResModel.msg = string.Format("非法请求参数CustomerId！");
                        return Json(httpResModel);
                    }
                }

                // For these two companies the client may send a waybill number, which is turned
                // into an Id. If Number is null or blank the lookup is skipped and whatever Id was
                // sent is used unchecked.
                if (userSession.LoginCompany == "诚邦" || userSession.LoginCompany == "亚泽")
                {
                    if (v_WayBillModel.Number != null && !string.IsNullOrWhiteSpace(v_WayBillModel.Number.ToString()))
                    {
                        var resultDTO = WayBillDALHelper.QueryWayBillDetailByNumber(v_WayBillModel.Number,null);
                        // A null result or an Id of 0 or less counts as not found and ends the
                        // request with Fail and null data.
                        if (resultDTO!=null&& resultDTO.Id>0)
                        {
                            v_WayBillModel.Id = resultDTO.Id;
                        }
                        else
                        {
                            httpResModel.msg = string.Format("未找到订单号！");
                            httpResModel.code = HttpResponseCode.Fail;
                            httpResModel.data = null;
                            return Json(httpResModel);
                        }
                    }
                }
                else
                {
                    // Every other company must send a positive Id. This is the only Id check on
                    // this path.
                    if (v_WayBillModel == null || v_WayBillModel.Id == null || v_WayBillModel.Id <= 0)
                    {
                        httpResModel.msg = string.Format("请传入单号Id！");
                        return Json(httpResModel);
                    }
                }
                // One fixed user id under one company is refused with a wrong-number message
                // before the detail query.
                if (userSession!=null&&userSession.UserId == 191843 && userSession.LoginCompany == "大猫")
                {
                    httpResModel.msg = string.Format("单号错误！");
                    return Json(httpResModel);
                }
                // The Id is passed to the DAL as a string together with the session.
                var row = WayBillDALHelper.QueryWayBillDetailById(v_WayBillModel.Id.ToString(), userSession);
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = row;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // The token is cleared before the model is serialized, so the failure log does not
                // contain the caller's credential. This catch writes to the logger rather than to
                // WriteErroLog.
                if (v_WayBillModel != null)
                {
                    v_WayBillModel.Token = null;
                }
                logger.Info(httpResModel.msg + $"QueryWayBillDetailById{StringUtils.JsonToString(v_WayBillModel)}");
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Calls the DAL's QueryWayBillDetailById_Dy variant with the Id as a string. The Id is not
        /// checked here, so a missing nullable Id reaches the DAL as an empty string.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillDetailById_Dy(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var row = WayBillDALHelper.QueryWayBillDetailById_Dy(v_WayBillModel.Id.ToString(), userSession);
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = row;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Returns base detail for one waybill by Id. There is no CustomerId or role check beyond
        /// the session, and the Id goes to the DAL as a string without validation.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillBaseDetailById(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var row = WayBillDALHelper.QueryWayBillBaseDetailById(v_WayBillModel.Id.ToString(), userSession);
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = row;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Returns the volume rows recorded for a waybill Id. The session only needs to be internal
        /// or external.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillVolumeById(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var rows = WayBillDALHelper.QueryWayBillVolumeById(v_WayBillModel.Id.ToString(), userSession);
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = rows;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// Returns confirmed volume rows for a waybill Id. It has the same session handling and
        /// unchecked Id as QueryWayBillVolumeById.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillConfirmVolumeById(WebApiModel.V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                var rows = WayBillDALHelper.QueryWayBillConfirmVolumeById(v_WayBillModel.Id.ToString(), userSession);
                httpResModel.code = HttpResponseCode.Success;
                httpResModel.data = rows;
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }
        /// <summary>
        /// Builds group picking-label data for a batch of waybills, for internal sessions only. The
        /// generated JSON is sent back in msg, not in data.
        /// </summary>
        [HttpPost]
        public IHttpActionResult PrintGroupPickingLabel(WebApiModel.BatchWaybillModel batchWaybillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string waybillJson = WayBillDALHelper.ExportGroupPickingLabel(userSession, batchWaybillModel);
                // Success is reported only when the DAL returns non-blank JSON. An empty result
                // leaves the Fail code and an empty message.
                if (!string.IsNullOrWhiteSpace(waybillJson))
                {
                    httpResModel.code = HttpResponseCode.Success;
                    httpResModel.msg = waybillJson;
                }
            }
            catch (Exception ex)
            {
                httpResModel.msg = string.Format("打印失败：{0}！", ex.Message);
                // Print failures are logged under the ModifyExpress log type.
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

        /// <summary>
        /// 拼图扫描出库-C#代码
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult PTScanningPicking(WebApiModel.WayBillModel wayBillModel)
        {
            HttpResponseModel httpResModel = new HttpResponseModel();
            httpResModel.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref userSession))
                {
                    httpResModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResModel);
                }
                userSession.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // This replaces the local response object. If the DAL throws, the assignment never
                // happens, and the catch writes its message into the original object, whose code
                // is still Fail.
                httpResModel = WayBillDALHelper.PTScanningPicking(wayBillModel, userSession);
            }
            catch (Exception ex)
            {
                // Scan-out failures are logged under the ModifyWayBill log type.
                httpResModel.msg = string.Format("出库失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResModel);
        }

    }
}
