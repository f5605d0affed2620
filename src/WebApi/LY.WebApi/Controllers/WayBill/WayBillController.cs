/*
 * Serves the HTTP POST actions for waybills: pricing write-off at dispatch, scan-out, freight
 * trial quotes, profit and cost queries, hold and release, shipment and order cancellation,
 * deletion, operation-log lookup and tracking-number changes. Most actions follow one shape. They
 * build a response marked as failed, resolve the request token into a UserSession, pass the model
 * (and often the session) to a data-layer helper, and set the success code only when that helper
 * reports success, always answering with JSON. The login company is read from the lowercased
 * request URI and stored on the session, and it selects company-specific routines for scan-out,
 * profit queries and deletion. Exceptions become failure messages, and every action except the two
 * freight trials also writes an error log tagged as a modify or a query failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.WebApi.Controllers;
using static MIROVIA.Services.LY.DAL.WayBillDALHelper;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 运单相关接口
    /// </summary>
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 出库核价
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CheckAndWriteOffWayBillExpenses(WayBillModel wayBillModel)
        {
            // The response starts as Fail, so any path that never reaches the success branch
            // answers with a failure code. That includes a helper returning false, in which case
            // msg is left unset.
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            // This placeholder gives the catch block a session object to log with. ValidSession
            // replaces it through its out parameter.
            UserSession userSession = new UserSession();
            try
            {
                // An invalid token returns early with a re-login message and skips the write-off.
                // This action accepts only the internal session check, not the external one.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                // The write-off helper receives both the session and the model. A false result
                // leaves the response as Fail with no message.
                bool isok = WriteOffDALHelper.CheckAndWriteOffWayBillExpenses(userSession, wayBillModel);
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "核价成功！";
                }
            }
            catch (Exception ex)
            {
                // The caller sees only the exception's Message. The fuller text from
                // GetExceptionMessage goes to the error log under the ModifyWayBill category.
                httpResponse.msg = string.Format("核价失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 扫描出库
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ScanningPicking(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The login company comes from the lowercased request URI and overwrites whatever
                // ValidSession put on the session. The routine chosen below therefore depends on
                // which address the request arrived on.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // Three fixed company names take a separate scan-out routine, and every other
                // company uses the general one.
                if (userSession.LoginCompany == "ZALDAREN" || userSession.LoginCompany == "evdadex" || userSession.LoginCompany == "bratenex")
                {
                    //提拉线 生成出库单
                    httpResponse = WayBillDALHelper.ScanningPicking_ZALDAREN(wayBillModel, userSession);
                }
                else
                {
                    // Both routines return a complete response object that replaces the locally
                    // built one. On this path code, msg and data all come from the data layer.
                    httpResponse = WayBillDALHelper.ScanningPicking(wayBillModel, userSession);
                }

            }
            catch (Exception ex)
            {
                // If a routine throws, its response was never assigned, so this message is written
                // onto the original Fail response.
                httpResponse.msg = string.Format("扫描出库失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }


        /// <summary>
        /// 运费试算
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult TryFreight(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            // This call sits before the try block, so an exception from it is not turned into a
            // failure response.
            CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
            try
            {
                // No token is validated in this action. The session stays a fresh object with only
                // LoginCompany filled in, and that is what the freight helper receives.
                int IsNeedCalOps = 3; //陆运询价是否需要计算操作费 为了不影响原过逻辑默认为3小程序单独访问时为2
                // A request URI containing a particular host marker switches the operation-fee
                // flag passed to TryFreight from 3 to 2. Any other address keeps 3.
                if (this.ControllerContext.Request.RequestUri.ToString().ToLower().Contains("applet.example"))
                {
                    IsNeedCalOps = 2;
                }

                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());
                // The helper's list is returned exactly as produced. AppletsTryFreight, by
                // contrast, filters and orders the same kind of list.
                List<TryFreightResultModel> tryFreightResultModels = WayBillDALHelper.TryFreight(wayBillModel, IsNeedCalOps, userSession);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = tryFreightResultModels;
            }
            catch (Exception ex)
            {
                // Only the exception text is returned, and this action writes no error log.
                httpResponse.msg = string.Format("{0}！", ex.Message);
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 小程序试算
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AppletsTryFreight(WayBillModel wayBillModel)
        {
            // This is the divisor from cubic centimetres to cubic metres (100 × 100 × 100), used
            // only when all three dimensions are present.
            int divisor1m3 = 1000000;//1立方米
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;
            UserSession userSession = new UserSession();

            CommonCache.initCurrentLoginCompany(this.ControllerContext.Request.RequestUri);
            try
            {
                // The external session is tried first and the internal one is the fallback.
                // Because && short-circuits, ValidSession runs only when ExternalValidSession
                // fails, and the session kept comes from whichever call ran last.
                if (!CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out userSession) && !CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                //试算客户 未登录 则默认设置为游客
                if (wayBillModel.CustomerId == null || wayBillModel.CustomerId == 0)
                {
                    // A null or zero CustomerId is replaced by the session's UserId, so the quote
                    // is computed for the caller's own account id.
                    wayBillModel.CustomerId = userSession.UserId;
                }

                // 如果长宽高都存在时 就做体积试算折算
                if (wayBillModel.Length != null && wayBillModel.Length > 0 && wayBillModel.Width != null && wayBillModel.Width > 0 && wayBillModel.Height != null && wayBillModel.Height > 0)
                {
                    // 体积按长厘米*宽厘米*高厘米后除以1,000,000换算成立方米，体积最后保留三位小数
                    wayBillModel.Volume = ((wayBillModel.Length * wayBillModel.Width * wayBillModel.Height) / (divisor1m3));//换算成立方：1m*1m*1m=1立方
                    // Math.Round on a decimal rounds midpoints to even by default. So 0.0625
                    // becomes 0.062 and 0.0635 becomes 0.064, and the three-decimal value
                    // overwrites the raw quotient.
                    wayBillModel.Volume = Math.Round(Convert.ToDecimal(wayBillModel.Volume), 3);
                }

                // If any dimension is missing or not positive, the Volume sent by the client
                // passes through unchanged. The fee flag here is fixed at 3 whatever the request
                // address.
                List<TryFreightResultModel> tryFreightResultModels = WayBillDALHelper.TryFreight(wayBillModel, 3, userSession);
                // Only results whose IsOnLine equals the string "1" are kept.
                tryFreightResultModels = tryFreightResultModels.Where(a => a.IsOnLine.Equals("1")).ToList();
                // Results are sorted ascending by Freight, with TotalAmount breaking ties. For
                // example, entries with freight/total 80/120, 95/130 and 80/110 come out as
                // 80/110, then 80/120, then 95/130.
                tryFreightResultModels = tryFreightResultModels.OrderBy(i => i.Freight).ThenBy(x => x.TotalAmount).ToList();

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = tryFreightResultModels;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("{0}！", ex.Message);
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 运单收入成本利润查询
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillProfit(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // The internal session is checked first and the external one is the fallback, the
                // reverse of AppletsTryFreight. Short-circuiting means the external check runs
                // only if the internal one fails.
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession) && !CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                // For a user whose post name contains the sales title, SalerId is forced to their
                // own UserId, overriding any SalerId sent in the request. A null session or blank
                // post name leaves the filter as sent.
                if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                {
                    v_WayBillModel.SalerId = userSession.UserId;
                }

                // The company set here decides below whether paging happens in memory or inside
                // the data layer.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                List<V_WayBillModel> v_WayBillModels = new List<V_WayBillModel>();
                //闽菲的分页放在list上查询，以兼容交易流水，其他的都在存储过程里
                if (userSession.LoginCompany == "oblaria")
                {
                    // For this one company the helper returns every matching row, so paging is
                    // applied afterwards in this method.
                    v_WayBillModels = WayBillDALHelper.QueryWayBillProfit_MF(userSession, v_WayBillModel);

                    // Paging applies only when both page and limit are positive. Otherwise every
                    // row is returned and count keeps its default value.
                    if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                    {
                        // count is taken before slicing, so it reports the total number of matches
                        // rather than the page size.
                        httpResponse.count = v_WayBillModels.Count;
                        // page is one-based. Page 3 with limit 20 skips 40 rows and takes up to
                        // 20, and a page past the end yields an empty list.
                        v_WayBillModels = v_WayBillModels.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                    }
                }
                else
                {
                    int totalCount = 0;
                    // For every other company the data layer does the paging and reports the total
                    // match count through totalCount.
                    v_WayBillModels = WayBillDALHelper.QueryWayBillProfit(userSession, v_WayBillModel, out totalCount);
                    httpResponse.count = totalCount;
                }

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = v_WayBillModels;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Failures of read-only actions are logged under the QueryWayBill category rather
                // than ModifyWayBill.
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// oblaria 钢材按柜毛利查询
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillProfitByContainer_MF(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                // This is the same sales restriction as QueryWayBillProfit, based on the session's
                // PostName.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, out userSession))
                {
                    //销售
                    if (userSession != null && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName.Contains("销售"))
                    {
                        v_WayBillModel.SalerId = userSession.UserId;
                    }
                }

                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                List<V_WayBillModel> v_WayBillModels = new List<V_WayBillModel>();

                // This helper returns the full list, so the same one-based in-memory paging
                // follows, with count taken before slicing.
                v_WayBillModels = WayBillDALHelper.QueryWayBillProfitByContainer_MF(userSession, v_WayBillModel);

                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    httpResponse.count = v_WayBillModels.Count;
                    v_WayBillModels = v_WayBillModels.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = v_WayBillModels;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 运单成本信息查询
        /// </summary>
        /// <param name="v_WayBillModelCost"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillCost(V_WayBillModelCost v_WayBillModelCost)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_WayBillModelCost.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                if (CommonFunctionHelper.ValidSession(v_WayBillModelCost.Token, out userSession))
                {
                    //销售
                    StaffModel staffModel = new StaffModel();
                    staffModel.Id = userSession.UserId;
                    // Unlike the profit queries, sales status is decided from the staff record
                    // looked up by the session's UserId, not from the session's PostName.
                    List<StaffModel> staffModels = UserDALHelper.QueryStaffInfo(staffModel, null);
                    var ispost = false;
                    // Only the first returned staff record's posts are scanned, and the loop stops
                    // at the first post name containing the sales title. An empty or null result
                    // leaves ispost false, so no SalerId restriction is applied.
                    if (staffModels != null && staffModels.Count > 0)
                    {
                        for (int i = 0; i < staffModels[0].Post.Count; i++)
                        {
                            if (staffModels[0].Post[i].PostName.Contains("销售"))
                            {
                                ispost = true;
                                break;
                            }
                        }
                    }
                    if (ispost)
                    {
                        v_WayBillModelCost.SalerId = userSession.UserId;
                    }
                }

                // The cost helper returns the full list. Paging below uses the same rule: both
                // page and limit must be positive, and count holds the pre-slice total.
                List<V_WayBillModelCost> v_WayBillModels = WayBillDALHelper.QueryWayBillCost(v_WayBillModelCost, userSession);

                if (v_WayBillModelCost.page > 0 && v_WayBillModelCost.limit > 0)
                {
                    httpResponse.count = v_WayBillModels.Count;
                    v_WayBillModels = v_WayBillModels.Skip((v_WayBillModelCost.page - 1) * v_WayBillModelCost.limit).Take(v_WayBillModelCost.limit).ToList();
                }

                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = v_WayBillModels;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询运单成本信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 扣货
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillWithholding(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // The hold helper receives only the model. The validated session gates access but
                // is not passed on.
                bool isok = WayBillDALHelper.WayBillWithholding(wayBillModel);
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "扣货成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("扣货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 放货
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult WayBillRelease(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // As with holding, the release helper gets only the model, and the session is used
                // just for the token check and error logging.
                bool isok = WayBillDALHelper.WayBillRelease(wayBillModel);
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "放货成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("放货失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 撤销出货
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelShipmentWayBill(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }
                // Shipment cancellation passes the session to the helper along with the model.
                bool isok = WayBillDALHelper.CancelShipmentWayBill(wayBillModel, userSession);
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "撤销出货成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned as is, without the prefix and trailing mark the
                // other actions add.
                httpResponse.msg = string.Format("{0}", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 取消订单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelOrder(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // Either kind of token is accepted here. The internal check runs first, and the
                // external check runs only when the internal one fails, so success on either lets
                // the cancellation proceed.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    if (userSession == null)
                    {
                        userSession = new UserSession();
                        userSession.UserId = Convert.ToInt32(wayBillModel.CustomerId);
                    }
                    if (!CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out userSession))
                    {
                        httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(httpResponse);
                    }
                }
                // A false result from CancelOrder leaves the Fail code with no message.
                bool isok = WayBillDALHelper.CancelOrder(userSession, wayBillModel);
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "取消成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("取消失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 删除运单
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteWayBill(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // The same two-step token check as CancelOrder: internal first, external only on
                // failure.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    if (userSession == null)
                    {
                        userSession = new UserSession();
                        userSession.UserId = Convert.ToInt32(wayBillModel.CustomerId);
                    }
                    if (!CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out userSession))
                    {
                        httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(httpResponse);
                    }
                }

                // The login company is needed for the per-company deletion rule below.
                userSession.LoginCompany = CommonCache.GetCompanyName(this.ControllerContext.Request.RequestUri.ToString().ToLower());

                // For one company, deletion is refused unless the post name is exactly the
                // administrator title. A blank or null post name is not refused, because the check
                // only applies when PostName has text.
                bool isok = false;
                //蓝翼的删除仅开放给管理员
                if (userSession.LoginCompany == "jalvera" && !string.IsNullOrWhiteSpace(userSession.PostName) && userSession.PostName != "管理员")
                {
                    httpResponse.msg = string.Format("管理员才可以删除运单！");
                    return Json(httpResponse);
                }
                else
                {
                    // Every other case, including all other companies, reaches DeleteWayBill_New
                    // with the session and model.
                    isok = WayBillDALHelper.DeleteWayBill_New(userSession, wayBillModel);
                }
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("删除失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        /// 查询订单操作日志
        /// </summary>
        /// <param name="v_OperationLogModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryOrderOperateLog(V_OperationLogModel v_OperationLogModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_OperationLogModel.Token, out userSession))
                {
                    httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(httpResponse);
                }

                // The token only gates access. The log query is driven entirely by the filter
                // model, and the list is returned without paging or a count.
                List<V_OperationLogModel> v_OperationLogModels = WayBillDALHelper.QueryOrderOperateLog(v_OperationLogModel);
                httpResponse.code = HttpResponseCode.Success;
                httpResponse.data = v_OperationLogModels;
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("查询订单操作日志信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }

        /// <summary>
        ///修改柜号或者托运单号
        /// </summary>
        /// <param name="wayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ChangeTrackNO(WayBillModel wayBillModel)
        {
            HttpResponseModel httpResponse = new HttpResponseModel();
            httpResponse.code = HttpResponseCode.Fail;

            UserSession userSession = new UserSession();
            try
            {
                // The same two-step token check as CancelOrder and DeleteWayBill, so callers with
                // either token kind can change tracking numbers.
                if (!CommonFunctionHelper.ValidSession(wayBillModel.Token, out userSession))
                {
                    if (userSession == null)
                    {
                        userSession = new UserSession();
                        userSession.UserId = Convert.ToInt32(wayBillModel.CustomerId);
                    }
                    if (!CommonFunctionHelper.ExternalValidSession(wayBillModel.Token, out userSession))
                    {
                        httpResponse.msg = string.Format("身份识别错误，请重新登录！");
                        return Json(httpResponse);
                    }
                }
                // The helper receives the session and the model. A false result leaves the Fail
                // code with no message, while an exception is logged under ModifyWayBill.
                bool isok = WayBillDALHelper.ChangeTrackNO(userSession, wayBillModel);
                if (isok)
                {
                    httpResponse.code = HttpResponseCode.Success;
                    httpResponse.msg = "修改成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponse.msg = string.Format("修改失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSession, ErrorLogType.ModifyWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(httpResponse);
        }
    }
}
