/*
 * Exposes HTTP POST actions for waybills: cutting off and restoring orders, queries, volume and
 * address edits, processing and receipt confirmation, pushing waybills to carriers, and fee-detail
 * maintenance. Each action checks the request token to get a UserSession, sometimes sets the
 * company name derived from the request URI, hands the model to a WayBillDALHelper method, and
 * wraps the outcome in an HttpResponseModel sent back with Json. The response code starts as Fail
 * and becomes Success only when the helper reports success or returns data. Exceptions are caught
 * per action, their message goes into msg, and most actions also write an error log entry.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 截单和反截单
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateCompleteWayBillByApi(ForbiddenModel forbiddenModel)
        {
            // Every action follows this pattern: the result starts as Fail, so a helper returning
            // false gives a Fail response with an empty msg; the outcome is carried in the JSON
            // body, not in the HTTP status.
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                BaseModel baseModel = new BaseModel();
                baseModel.Token = forbiddenModel.Token;
                // ProvingToken signals failure by returning a non-empty string; the userId it
                // writes out is not used afterwards, and loginUser stays a fresh UserSession
                // except for LoginCompany.
                long? userId = 0;
                if (!string.IsNullOrWhiteSpace(ExternalDALHelper.ProvingToken(baseModel, out userId)))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The request is logged only after the token has been accepted, so rejected calls
                // leave no entry here.
                logger.Info("截单和反截单：" + StringUtils.JsonToString(forbiddenModel));
                // The company cache is initialised from the request URI before the next line looks
                // the company name up.
                CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
                // The lookup key is the whole request URI in lower case, so the same host gives
                // the same company whatever its casing.
                loginUser.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // The helper receives the session carrying only LoginCompany, plus the model with
                // its Token.
                bool flag = WayBillDALHelper.UpdateCompleteWayBillByApi(loginUser, forbiddenModel);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "截单/反截单成功";
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller, while the full detail from
                // GetExceptionMessage goes to the error log under the fixed label for this
                // operation.
                result.msg = string.Format("截单/反截单失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, "截单/反截单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 单个订单查询
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWrongWayBill(V_WayBillModel v_WayBillModel)
        {
            // Unlike UpdateCompleteWayBillByApi, this action and most that follow check the token
            // with ValidSession and, for some actions, fall back to ExternalValidSession.
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // ValidSession is tried first; only if it fails does ExternalValidSession run, and
                // its out value then replaces loginUser, so loginUser comes from whichever check
                // succeeded.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                //所有销售查看
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out _))
                {
                    // A second ValidSession check, with its result discarded, tells whether the
                    // token is an internal session; only then are users whose post name contains
                    // "销售" (sales) limited to waybills where they are the salesperson.
                    if (loginUser != null && !string.IsNullOrWhiteSpace(loginUser.PostName) && loginUser.PostName.Contains("销售"))
                    {
                        v_WayBillModel.SalerId = loginUser.UserId;
                    }
                }

                // Waybills whose Status is "已出货" (shipped) are dropped after the query, so they
                // never appear in this result even when they match the filter.
                var data = WayBillDALHelper.QueryWayBill(loginUser, v_WayBillModel).FindAll(x => x.Status != "已出货");

                result.code = HttpResponseCode.Success;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 修改运单体积
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyWayBillCVolume(WayBillVolumeModel wayBillVolumeModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Both internal and external sessions are accepted here.
                if (!CommonFunctionHelper.ValidSession(wayBillVolumeModel.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(wayBillVolumeModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The session is used only for authentication; the helper receives just the volume
                // model, and the error log on failure is the only place loginUser is used
                // afterwards.
                bool flag = WayBillDALHelper.ModifyWayBillCVolume(wayBillVolumeModel);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改运单货物信息成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("修改运单货物信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 复制运单到确认体积
        /// </summary>
        [HttpPost]
        public IHttpActionResult CopyWayBillVolume(WayBillVolumeModel wayBillVolumeModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Both internal and external sessions are accepted here.
                if (!CommonFunctionHelper.ValidSession(wayBillVolumeModel.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(wayBillVolumeModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // Unlike ModifyWayBillCVolume, the session is passed to the helper along with the
                // same model type.
                bool flag = WayBillDALHelper.CopyWayBillVolume(loginUser, wayBillVolumeModel);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "复制运单体积信息到确认体积成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("复制运单体积信息到确认体积失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 运单处理完成
        /// </summary>
        [HttpPost]
        public IHttpActionResult WayBillProcessed(BatchWaybillModel batchWaybillModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Both internal and external sessions are accepted here.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(batchWaybillModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // LoginCompany is set after authentication, overwriting whatever the session held,
                // so the helper works under the company mapped from the request URI.
                loginUser.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // A false result leaves the Fail code and no message.
                bool flag = WayBillDALHelper.WayBillProcessed(loginUser, batchWaybillModel);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "操作成功！运单处理完成待发货！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("操作失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 修改运单运费
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillUpdateFreight(V_WayBillModel v_WayBillModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Both internal and external sessions are accepted here.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // userSession only receives the out value of the re-check below; the branch
                // decides on the result and then reads loginUser.
                UserSession userSession = new UserSession();
                //所有销售查看
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    if (loginUser != null && !string.IsNullOrWhiteSpace(loginUser.PostName) && loginUser.PostName.Contains("销售"))
                    {
                        v_WayBillModel.SalerId = loginUser.UserId;
                    }
                }
                else
                {
                    // For tokens accepted only by ExternalValidSession, AllCompany is cleared
                    // before the query.
                    loginUser.AllCompany = "";
                }

                // The company name from the request URI is applied to both internal and external
                // sessions.
                loginUser.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                int count = 0;
                // count is the total the helper writes out; it is returned in result.count next to
                // the data page.
                var data = WayBillDALHelper.QueryWayBillUpdateFreight(loginUser, v_WayBillModel, out count);
                result.count = count;
                result.code = HttpResponseCode.Success;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }

        /// <summary>
        /// 代理基本信息查询
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryAgencyWayBillFee(V_WayBillModel v_WayBillModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Only internal sessions are accepted; there is no external fallback here.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                List<V_WayBillModel> data = WayBillDALHelper.QueryAgencyWayBillFee(loginUser, v_WayBillModel);

                // Paging happens in memory after the full list is loaded; if page or limit is zero
                // or negative the whole list is returned and count stays unset.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    // count records the total before trimming, so the caller sees the full match
                    // count alongside one page.
                    result.count = data.Count;
                    // Pages are 1-based: with page 3 and limit 20, 40 rows are skipped and up to
                    // 20 are taken, and a page past the end yields an empty list.
                    data = data.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit)
                                         .Take(v_WayBillModel.limit).ToList();
                }

                result.code = HttpResponseCode.Success;
                result.data = data;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }


        #region 转单处理
        /// <summary>
        /// Pushes a batch of waybills to an external system chosen by the company mapped from the
        /// request URI, counting successes and errors per waybill and reporting Success only when
        /// every waybill was pushed.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchCreateOrder_YM(WayBillModels wayBillModels)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // A missing v_WayBills list throws here and is reported by the outer catch as a
                // failed batch push.
                int count = wayBillModels.v_WayBills.Count;

                int success = 0;
                int errorCount = 0;
                string errMsg = "";


                List<JunChuanWayBillModel> junwayBills = new List<JunChuanWayBillModel>();

                //通过域名获取商户名称
                loginUser.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // Waybills are pushed one by one in list order; earlier pushes are not undone if a
                // later one fails.
                foreach (var v_waybill in wayBillModels.v_WayBills)
                {
                    // The inner try keeps one failing waybill from stopping the loop; its
                    // exception is counted and the next waybill is pushed.
                    try
                    {
                        //通过域名获取商户名称
                        v_waybill.CompanyName = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                        // flag starts true, and every branch below assigns it from a push helper.
                        bool flag = true;
                        // The company name picks the push helper: four names each select a
                        // dedicated helper, and every other company uses the generic PushWayBill
                        // with a sender address object.
                        if (loginUser.LoginCompany == "蓝翼")
                        {
                            flag = WayBillDALHelper.PushWayBill_LY(v_waybill);
                        }
                        else if (loginUser.LoginCompany == "志通")
                        {
                            flag = WayBillDALHelper.PushWayBill_ZT(v_waybill);
                        }
                        else if (loginUser.LoginCompany == "Exteam")
                        {
                            //对接易仓推送接口
                            flag = WayBillDALHelper.PushWayBill_Exteam(v_waybill, loginUser);
                        }
                        else if (loginUser.LoginCompany == "骏铭——金途")
                        {
                            //骏铭6.09推送接口
                            flag = WayBillDALHelper.PushWayBill_JunMin(v_waybill);
                        }
                        else
                        {
                            // Default sender details for the generic push: Contact is the company
                            // name and the rest are fixed values.
                            var point = new
                            {
                                PostName = "李女士",
                                Contact = loginUser.LoginCompany,
                                Nation = "CN",
                                Province = "广东省",
                                City = "广州市",
                                District = "",
                                AddDetail = "白云区示例路1号",
                                PostalCode = "",
                                Email = "",
                                Fax = "",
                                Phone = "13800000000",
                                Mobile = "",
                                CIQNumber = "",//备案号
                            };
                            if (loginUser.LoginCompany == "铭速")
                            {
                                // The replacement has the same property names, types and order, so
                                // it is the same anonymous type and can be assigned to point.
                                point = new
                                {
                                    PostName = loginUser.LoginCompany + "仓库",
                                    Contact = loginUser.LoginCompany,
                                    Nation = "CN",
                                    Province = "广东省",
                                    City = "广州市",
                                    District = "花都区",
                                    AddDetail = "广州市花都区示例路2号",
                                    PostalCode = "",
                                    Email = "",
                                    Fax = "",
                                    Phone = "13900000000",
                                    Mobile = "",
                                    CIQNumber = "",//备案号
                                };
                            }
                            // The anonymous object goes to PushWayBill as is, so its property
                            // names are what that helper reads.
                            flag = WayBillDALHelper.PushWayBill(v_waybill, point);
                        }
                        // A helper returning false without throwing counts as neither a success
                        // nor an error, so Total can exceed Sucess plus Error.
                        if (flag) success++;
                    }
                    catch (Exception exp)
                    {
                        // Only exceptions increase errorCount and add to errMsg.
                        errorCount++;
                        // Each failure adds "；" plus the waybill Id and the exception message, so
                        // errMsg begins with the separator.
                        errMsg += string.Format("；{0}异常,{1}", v_waybill.Id, exp.Message);
                    }                    
                }             

                #region 约定拼接响应数据   
                // Any shortfall fails the whole response; an empty list also fails, because
                // success and count are both 0.
                if (success == 0 || success != count)
                {
                    var data = new
                    {
                        Total = count,
                        Sucess = success,
                        Error = errorCount
                    };
                    // errMsg only names waybills that threw; ones whose helper returned false are
                    // counted but not listed.
                    result.msg = string.Format("部分不符合推送条件，请处理后再继续操作，详情：{0}", errMsg);
                    result.data = data;
                    result.code = HttpResponseCode.Fail;
                    // This branch returns early, so the final "推送完成" log line below is written
                    // only for a full success or an outer exception.
                    logger.Info("CheckWaybill完成，" + StringUtils.JsonToString(result));
                    return Json(result);
                }
                else
                {
                    // The JSON property names Total, Sucess and Error are as written here and are
                    // what callers receive.
                    var data = new
                    {
                        Total = count,
                        Sucess = success,
                        Error = errorCount
                    };
                    result.code = HttpResponseCode.Success;
                    result.data = data;
                    result.msg = "推送完成";
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Only exceptions outside the loop land here, for example a null token model, a
                // missing list or a failed company lookup, and they are logged with the stack
                // trace.
                result.msg = string.Format("批量推送失败：{0}！", ex.Message);
                logger.Error("批量推送失败", ex);
            }
            // Logs the serialized result for full successes and for outer exceptions.
            logger.Info("推送完成，" + StringUtils.JsonToString(result));
            return Json(result);
        }

        /// <summary>
        /// 获取运单
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetWayBill(V_WayBillModel wayBillModels)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Only internal sessions are accepted.
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                //通过域名获取商户名称
                wayBillModels.CompanyName = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The helper's HttpResponseModel replaces result entirely, so its code and msg are
                // what the caller gets; this action writes no error log on exceptions.
                result = WayBillDALHelper.GetWayBill(wayBillModels);
            }
            catch (Exception ex)
            {
                result.msg = string.Format("推送失败：{0}！", ex.Message);
            }
            return Json(result);
        }

        /// <summary>
        /// 获取运单跟踪号
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetWayBillTrack(V_WayBillModel wayBillModels)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModels.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // As in GetWayBill, the helper's response replaces result; the company name is not
                // set on the model here.
                result = WayBillDALHelper.GetWayBillTrack(wayBillModels);
            }
            catch (Exception ex)
            {
                result.msg = string.Format("推送失败：{0}！", ex.Message);
            }
            return Json(result);
        }

        #endregion

        #region 批量修改运单地址
        /// <summary>
        /// 批量修改运单地址
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchModifyWayBillAddress(BatchWaybillAddress batchWaybillAddress)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(batchWaybillAddress.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The modifier and time are stamped on the shared WayBills object before the
                // helper runs, so the helper receives them with the new address.
                batchWaybillAddress.WayBills.ModifierId = loginUser.UserId;
                // ModifyDate is stored as the server-local time in the current culture's default
                // string format.
                batchWaybillAddress.WayBills.ModifyDate = DateTime.Now.ToString();

                // A false result leaves the Fail code and no message.
                bool flag = WayBillDALHelper.BatchModifyWayBillAddress(batchWaybillAddress);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "操作成功！运单批量修改地址成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("操作失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));

            }

            return Json(result);
        }
        #endregion

        #region 新路由增加仓库确认收货节点 add 2020-05-23

        /// <summary>
        /// 仓库确认收货
        /// </summary>
        [HttpPost]
        public IHttpActionResult WayBillConfirmReceipt(BatchWaybillModel batchWaybillModel)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Only internal sessions may confirm receipt.
                if (!CommonFunctionHelper.ValidSession(batchWaybillModel.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The model comes first and the session second here, the reverse of most other
                // helper calls in this controller.
                bool flag = WayBillDALHelper.WayBillConfirmReceipt(batchWaybillModel, loginUser);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "确认收货成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("确认收货失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }
        #endregion

        #region 代理费用明细查询 add 2020-07-11
        /// <summary>
        /// 新增运单费用明细，为代理提供调用接口
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddWayBillExpense(WayBillExpenseDetailsModel wayBillExpenseDetails)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Both internal and external sessions are accepted, so external callers can add
                // fee details with their own token.
                if (!CommonFunctionHelper.ValidSession(wayBillExpenseDetails.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(wayBillExpenseDetails.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // The session is not passed, so the helper receives only the expense model.
                bool flag = WayBillDALHelper.AddWayBillExpense(wayBillExpenseDetails);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "费用明细添加成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("费用明细添加失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 修改运单费用明细，为代理提供调用接口
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyWayBillExpense(WayBillExpenseDetailsModel wayBillExpenseDetails)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillExpenseDetails.Token, out loginUser) &&
                    !CommonFunctionHelper.ExternalValidSession(wayBillExpenseDetails.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                bool flag = WayBillDALHelper.ModifyWayBillExpense(wayBillExpenseDetails);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "修改运单费用明细成功";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("修改运单费用明细失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 删除费用明细
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteWayBillExpense(WayBillExpenseDetailsModel wayBillExpenseDetails)
        {
            var result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;
            UserSession loginUser = new UserSession();

            try
            {
                // Deleting requires an internal session, unlike adding or modifying fee details,
                // which also accept external sessions.
                if (!CommonFunctionHelper.ValidSession(wayBillExpenseDetails.Token, out loginUser))
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                // A false result leaves the Fail code and no message.
                bool flag = WayBillDALHelper.DeleteWayBillExpense(loginUser, wayBillExpenseDetails);

                if (flag)
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("删除失败：{0}！", ex.Message);

                CommonController.WriteErroLog(loginUser, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(result);
        }
        #endregion
    }
}
