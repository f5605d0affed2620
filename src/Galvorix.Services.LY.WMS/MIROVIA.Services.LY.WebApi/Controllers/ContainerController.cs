/*
 * Serves HTTP POST actions for container work: finishing a container load, resetting numbers, and
 * producing export and print output, where the helper's string result is returned to the caller.
 * Each action follows the same path: it validates the request token into a UserSession, replaces
 * the session's company with one resolved from the lower-cased request URL, passes the request
 * model and session to ContainerDALHelper, and wraps the outcome in an HttpResponseModel sent back
 * as JSON. The response starts as Fail and turns to Success only when the helper returns true or a
 * non-blank string. Exceptions are caught inside each action, and their message becomes msg.
 * Several export and print actions choose the helper method by comparing the resolved company name
 * with fixed strings, so the company must be resolved before that branching runs.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class ContainerController : ApiController
    {
        /// <summary>
        /// 待出柜
        /// </summary>
        [HttpPost]
        public IHttpActionResult FinishContainer(BatchSearchById batchSearchById)
        {
            // The response starts as Fail so that early returns, a false or blank helper result,
            // and the catch block all report failure. Only the success branch changes the code.
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            // The session is created before the try so the catch block can pass it to the error
            // log even if validation fails or throws. In that case it holds whatever ValidSession
            // managed to fill in through ref.
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(batchSearchById.Token, ref user))
                {
                    // ValidSession fills user through ref. When it returns false, the action
                    // answers Fail with a re-login message and never calls the DAL.
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The URL is lower-cased before lookup so the company resolves the same way
                // whatever the request's letter case.
                string requestUrl = this.ControllerContext.Request.RequestUri.ToString().ToLower();

                // This replaces any company the validated session carried. Every later company
                // comparison and the DAL call see this URL-derived value.
                user.LoginCompany = CommonCache.GetCompanyName(requestUrl);
                // The request's FormNO is carried to the DAL as the session's LoginType. The raw
                // token is also passed on with the container Id.
                user.LoginType = batchSearchById.FormNO;
                // A true result gives Success and a false one gives Fail with the failure text. A
                // helper exception skips both and goes to the catch.
                bool res = ContainerDALHelper.FinishContainer(user, batchSearchById.Id, batchSearchById.Token);
                if (res)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "完成装柜成功！";

                }
                else
                {
                    responseModel.msg = "完成装柜失败！";
                }
            }
            catch (Exception ex)
            {
                // The caller sees only ex.Message. The fuller GetExceptionMessage text goes to the
                // error log under the ModifyContainer type, with an empty message argument.
                responseModel.msg = string.Format("完成装柜失败：{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.ModifyContainer, "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }
        /// <summary>
        /// 导出派送单
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendList(ContainerModel containerModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The company is resolved before the permission check below because that check
                // reads LoginCompany.
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // One company combined with one post name is refused by throwing. The catch turns
                // the exception text into msg, so no export helper runs for that user.
                if (user.LoginCompany == "ENT" && user.PostName == "中国操作")
                {
                    throw new Exception("您没有导出派送单权限！！！");
                }
                // The serialized request is logged with the token masked: every occurrence of the
                // token text is replaced. For example, "Token":"abc123" is logged as
                // "Token":"***". The guard matters because string.Replace throws on an empty old
                // value.
                string requestJson = StringUtils.JsonToString(containerModel);
                if (!string.IsNullOrEmpty(requestJson) && !string.IsNullOrEmpty(containerModel.Token))
                {
                    requestJson = requestJson.Replace(containerModel.Token, "***");
                }
                logger.Info("Container ExportSendList导出派送单：" + requestJson);
                // url stays empty unless a branch returns text. An empty or whitespace result
                // leaves the response as Fail with msg unset.
                string url = "";
                // Branches are tested in order with exact string equality, and the first match
                // wins. A company listed in no branch falls through to the generic
                // ExportSendListToMarks in the final else.
                if (user.LoginCompany == "正欣")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_ZX(user, containerModel);
                }
                else if (user.LoginCompany == "旭晨" || user.LoginCompany == "铭盛" || user.LoginCompany == "利昇")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_XC(user, containerModel);
                }
                else if (user.LoginCompany == "闽菲")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_MF(user, containerModel);
                }
                else if (user.LoginCompany == "伦凯")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_LK(user, containerModel);
                }
                else if (user.LoginCompany == "华顺国际")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_HS(user, containerModel);
                }
                else if (user.LoginCompany == "骐盛")
                {
                    // For this company the destination port decides the helper: an exact match on
                    // one port name uses the generic ExportSendListToMarks, and any other port
                    // uses the _QS variant. The _QS variant is shared with another company further
                    // down.
                    if (containerModel.EndPortName == "马来西亚")
                    {
                        url = ContainerDALHelper.ExportSendListToMarks(user, containerModel);
                    }
                    else
                    {
                        url = ContainerDALHelper.ExportSendListToMarks_QS(user, containerModel);
                    }
                }
                else if (user.LoginCompany == "三达")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_Sanda(user, containerModel);
                }
                else if (user.LoginCompany == "迦德利")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_QS(user, containerModel);
                }
                else if (user.LoginCompany == "ETA")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_ETA(user, containerModel);
                }
                else if (user.LoginCompany == "鑫宏" || user.LoginCompany == "鑫成")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_XH(user, containerModel);
                }
                else if (user.LoginCompany == "顺途")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_ST(user, containerModel);
                }
                else if (user.LoginCompany == "德羽")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_DY(user, containerModel);
                }
                else if (user.LoginCompany == "大管家")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_DGJ(user, containerModel);
                }
                else if (user.LoginCompany == "志通" || user.LoginCompany == "松树" || user.LoginCompany == "六象")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_ZT(user, containerModel);
                }
                else if (user.LoginCompany == "磊鑫")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_LX(user, containerModel);
                }
                else if (user.LoginCompany == "Exteam")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_Exteam(user, containerModel);
                }
                else if (user.LoginCompany == "东马" || user.LoginCompany == "菲律宾测试")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_DM(user, containerModel);
                }
                else if (user.LoginCompany == "扬城" || user.LoginCompany == "菲立扬")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_YC(user, containerModel);
                }
                else if (user.LoginCompany == "顺意达" || (user.LoginCompany == "亚泽" && containerModel.EndPortName.Contains("泰国")))
                {
                    // Because && short-circuits, EndPortName.Contains is only evaluated when the
                    // company is the second name here. For that company, a null EndPortName throws
                    // and is reported through the catch. A port name without the keyword lets the
                    // request continue down the chain.
                    url = ContainerDALHelper.ExportSendListToMarks_SYD(user, containerModel);
                }
                else if (string.IsNullOrEmpty(containerModel.InsideNO) && containerModel.WayBillCollection != null && containerModel.WayBillCollection.Count > 0)
                {
                    // This branch ignores the company. A request with an empty InsideNO and at
                    // least one waybill goes to the order-based export. Because it sits before the
                    // remaining company branches, those later companies reach their own variants
                    // only when InsideNO is set or no waybills are sent. The null check comes
                    // before Count so a missing collection skips the branch rather than throwing.
                    url = ContainerDALHelper.ExportSendListToOrders(user, containerModel);
                }
                else if (user.LoginCompany == "诚邦")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_CB(user, containerModel);
                }
                else if (user.LoginCompany == "WQ" || user.LoginCompany == "泛亚")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_WQ(user, containerModel);
                }
                else if (user.LoginCompany == "中运")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_ZY(user, containerModel);
                }
                else if (user.LoginCompany == "铭速")
                {
                    url = ContainerDALHelper.ExportSendListToMarks_MINGSU(user, containerModel);
                }
                else
                {
                    url = ContainerDALHelper.ExportSendListToMarks(user, containerModel);
                }
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // Only a non-blank result counts as success, and the helper's string itself is
                    // returned to the caller in msg.
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the permission refusal thrown above, is reported as the
                // exception message followed by a full-width exclamation mark. The full detail
                // goes to the error log.
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(user, "柜子_导派送单", "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }

        /// <summary>
        /// 导出派送单
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendList_SYD_ByWaybill(WayBillModel wayBillModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // There is no company branching here. A waybill-based request always goes to the
                // SYD variant, whatever company the URL resolves to.
                string url = ContainerDALHelper.ExportSendListToMarks_SYD_ByWaybill(user, wayBillModel);

                // A blank result leaves the response as Fail without a message, as in the other
                // export actions.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(user, "柜子_导派送单", "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }

        /// <summary>
        /// 重置号
        /// </summary>
        [HttpPost]
        public IHttpActionResult RemoveNo(RemoveNoModel removeNo)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(removeNo.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string requestUrl = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                user.LoginCompany = CommonCache.GetCompanyName(requestUrl);
                // Success depends only on the boolean from RemoveNo. This helper takes the request
                // model first and the session second.
                bool res = ContainerDALHelper.RemoveNo(removeNo, user);
                if (res)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "重置成功！";
                }
                else
                {
                    responseModel.msg = "重置失败！";
                }
            }
            catch (Exception ex)
            {
                // The message embeds the request's NoType so the caller and both logs show which
                // number type failed to reset. The same text goes to logger and to the error log
                // under ModifyContainer.
                responseModel.msg = string.Format("重置{1}号失败，原因：{0}！", ex.Message, removeNo.NoType);
                logger.Error("用户" + user.UserName + "," + responseModel.msg);

                CommonController.WriteErroLog(user, ErrorLogType.ModifyContainer, responseModel.msg, false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }
        /// <summary>
        /// 导出派送单【客户指定发票】
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendInvoice(ContainerModel containerModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(containerModel.Token, ref user) && !CommonFunctionHelper.ExternalValidSession(containerModel.Token, ref user))
                {
                    // This is reached only when both checks fail. Because && short-circuits,
                    // ExternalValidSession is tried only after ValidSession returns false, so a
                    // token accepted by either path passes.
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = "";
                // This action always calls the _DM invoice export, whatever company the URL
                // resolves to.
                url = ContainerDALHelper.ExportSendInvoice_DM(user, containerModel);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(user, "柜子_导派送单", "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }
        /// <summary>
        /// 重置IO、DO号
        /// </summary>
        [HttpPost]
        public IHttpActionResult RemoveIODO(RemoveIODOModel removeNo)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(removeNo.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string requestUrl = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                user.LoginCompany = CommonCache.GetCompanyName(requestUrl);
                // The flow is the same as RemoveNo, but the request type is different and the
                // failure message names the IO/DO numbers instead of a request field.
                bool res = ContainerDALHelper.RemoveIODO(removeNo, user);
                if (res)
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = "重置成功！";
                }
                else
                {
                    responseModel.msg = "重置失败！";
                }
            }
            catch (Exception ex)
            {
                // The combined text is written both to logger, prefixed with the user name, and to
                // the error log, so a failed reset can be traced per user.
                responseModel.msg = string.Format("重置IO/DO号失败，原因：{0}！", ex.Message);
                logger.Error("用户" + user.UserName + "," + responseModel.msg);
                CommonController.WriteErroLog(user, ErrorLogType.ModifyContainer, responseModel.msg, false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }

        /// <summary>
        /// 导派送通知
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportBillOfLading(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string requestUrl = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                user.LoginCompany = CommonCache.GetCompanyName(requestUrl);
                // One helper serves every company, and no post or company permission check runs
                // before it.
                string url = ContainerDALHelper.ExportBillOfLading(user, insideNOCollectionModel);

                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                // Failures are logged under the same label used by ExportSendListSummary.
                CommonController.WriteErroLog(user, "导出派送单汇总", "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }

        /// <summary>
        /// 导出派送单汇总
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendListSummary(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string requestUrl = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                user.LoginCompany = CommonCache.GetCompanyName(requestUrl);
                // This is the same company and post refusal as in ExportSendList, and it runs only
                // after LoginCompany has been set from the URL.
                if (user.LoginCompany == "ENT" && user.PostName == "中国操作")
                {
                    throw new Exception("您没有导出派送单权限！！！");
                }
                // This second restriction applies only when the lower-cased URL contains a
                // particular host fragment. Then only the administrator post, or a post whose name
                // contains the customer-service word, may continue; every other post throws.
                // PostName.Contains runs only after the first two conditions hold.
                if (requestUrl.Contains("yh-wl") && user.PostName != "管理员" && !user.PostName.Contains("客服"))
                {
                    throw new Exception("对不起，您没有导出派送单汇总权限！");
                }
                string url = ContainerDALHelper.ExportSendListSummary(user, insideNOCollectionModel);

                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(user, "导出派送单汇总", "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }

        /// <summary>
        /// 打印付款申请
        /// </summary>
        [HttpPost]
        public IHttpActionResult PrintPaymentRequest(PrintRequestPayment printRequestPayment)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(printRequestPayment.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string url = "";
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The payment request goes to a single helper with no company branching. Errors
                // are logged under the ModifyExpress type rather than a container type.
                url = ContainerDALHelper.PrintPaymentRequest(user, printRequestPayment);

                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.ModifyExpress, "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }
        /// <summary>
        /// 打印入柜装箱清单
        /// </summary>
        [HttpPost]
        public IHttpActionResult PrintCabinetList(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref user) && !CommonFunctionHelper.ExternalValidSession(insideNOCollectionModel.Token, ref user))
                {
                    // As in ExportSendInvoice, ExternalValidSession is tried only after
                    // ValidSession fails, and the request is rejected only when both return false.
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string url = "";
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The company grouping here differs from ExportSendList. For example, two
                // companies that have separate export helpers share the _HS print helper, and some
                // companies with their own export helper are grouped under _ZT. Unmatched
                // companies use the generic PrintCabinetList.
                if (user.LoginCompany == "正欣")
                {
                    url = ContainerDALHelper.PrintCabinetList_ZX(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "旭晨" || user.LoginCompany == "铭盛" || user.LoginCompany == "利昇")
                {
                    url = ContainerDALHelper.PrintCabinetList_XC(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "华顺国际" || user.LoginCompany == "闽菲")
                {
                    url = ContainerDALHelper.PrintCabinetList_HS(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "鑫宏" || user.LoginCompany == "顺途" || user.LoginCompany == "鑫成")
                {
                    url = ContainerDALHelper.PrintCabinetList_XH(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "扬城" || user.LoginCompany == "菲立扬" || user.LoginCompany == "顺意达")
                {
                    url = ContainerDALHelper.PrintCabinetList_YC(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "德羽")
                {
                    url = ContainerDALHelper.PrintCabinetList_DY(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "志通" || user.LoginCompany == "松树" || user.LoginCompany == "WQ" || user.LoginCompany == "六象" || user.LoginCompany == "泛亚")
                {
                    url = ContainerDALHelper.PrintCabinetList_ZT(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "ETA")
                {
                    url = ContainerDALHelper.PrintCabinetList_ETA(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "东马" || user.LoginCompany == "菲律宾测试")
                {
                    url = ContainerDALHelper.PrintCabinetList_DM(user, insideNOCollectionModel);
                }
                else
                {
                    url = ContainerDALHelper.PrintCabinetList(user, insideNOCollectionModel);
                }


                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(user, ErrorLogType.ModifyExpress, "", false, ex.GetExceptionMessage());
            }

            return Json(responseModel);
        }
        /// <summary>
        /// 出柜装箱清单
        /// </summary>
        [HttpPost]
        public IHttpActionResult PrintStockList(BatchOperateById batchOperateById)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = "";
                if (user.LoginCompany == "华顺国际")
                {
                    url = ContainerDALHelper.PrintStockList_HS(user, batchOperateById);
                }
                else if (user.LoginCompany == "威达" || user.LoginCompany == "Exteam")
                {
                    // PrintStockList_WD takes an InsideNOCollectionModel, so a new one is built
                    // with only IdCollection copied. Its other fields, including Token, keep their
                    // defaults.
                    InsideNOCollectionModel insideNOCollectionModel = new InsideNOCollectionModel();
                    insideNOCollectionModel.IdCollection = batchOperateById.IdCollection;
                    url = ContainerDALHelper.PrintStockList_WD(user, insideNOCollectionModel);
                }
                else if (user.LoginCompany == "东马" || user.LoginCompany == "菲律宾测试")
                {
                    url = ContainerDALHelper.PrintStockList_DONGMA(user, batchOperateById);
                }
                else
                {
                    // Companies not matched above use the generic stock list, which takes the
                    // original batch request unchanged.
                    url = ContainerDALHelper.PrintStockList(user, batchOperateById);
                }

                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                // Unlike most actions in this controller, this catch only sets msg and writes
                // nothing to the error log.
                responseModel.msg = string.Format("{0}！", ex.Message);
            }

            return Json(responseModel);
        }

        /// <summary>
        /// Exports waybills for the batch request through a single helper, with no company
        /// branching. A failure is returned in msg without an error-log entry.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportWayBill(BatchOperateById batchOperateById)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                string requestUrl = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                user.LoginCompany = CommonCache.GetCompanyName(requestUrl);
                // The resolved company is still set on the session before this call, even though
                // no branching here uses it.
                string url = ContainerDALHelper.ExportWayBill(user, batchOperateById);

                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
            }

            return Json(responseModel);
        }
        /// <summary>
        /// 出柜装箱清单
        /// </summary>
        [HttpPost]
        public IHttpActionResult PrintCountingList(BatchOperateById batchOperateById)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession user = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(batchOperateById.Token, ref user))
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                user.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = "";
                // This action always uses the _DM counting-list helper, whatever company the URL
                // resolves to. Like PrintStockList, its catch writes no error log.
                url = ContainerDALHelper.PrintCountingList_DM(user, batchOperateById);

                if (!string.IsNullOrWhiteSpace(url))
                {
                    responseModel.code = HttpResponseCode.Success;
                    responseModel.msg = url;
                }
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("{0}！", ex.Message);
            }

            return Json(responseModel);
        }
    }
}
