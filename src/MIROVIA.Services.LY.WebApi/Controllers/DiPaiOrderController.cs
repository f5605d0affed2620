/*
 * Serves HTTP endpoints for DiPai orders and for the containers, volumes and tracks linked to
 * them, and hands each operation to DiPaiOrderDALHelper or TrackDALHelper. Every action except
 * TEST follows the same sequence: build an HttpResponseModel preset to Fail, resolve a UserSession
 * from the request's Token, sometimes attach the login company taken from the request URI, call
 * the data helper, and switch to Success only when the helper reports it. Exceptions are caught in
 * each of those actions and turned into a failure message, and most of them also write an error
 * log through CommonController.WriteErroLog. Each action receives its own new UserSession, filled
 * by reference during validation, so no session state is shared between requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using log4net;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Each action returns the same JSON envelope (code, msg, and sometimes data and count), so
    /// callers check code rather than the HTTP status to detect failure.
    /// </summary>
    public class DiPaiOrderController : ApiController
    {
        /// <summary>
        /// One static log4net logger, fetched by the name "logger", shared across every instance of
        /// this controller.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// GET action that takes the Token from the query string rather than from a body model,
        /// then starts the push of order tracks through
        /// DiPaiOrderDALHelper.PushDiPaiOrderTrackToYiJingTong.
        /// </summary>
        [HttpGet]
        public void TEST()
        {
            // Starts empty; ValidSession fills it by reference when the token is accepted.
            UserSession session = new UserSession();
            // Matches the query key "Token" case-insensitively, so "token" or "TOKEN" also work;
            // if the key appears more than once the first value wins, and if it is absent the
            // token is null.
            string token = ControllerContext.Request.GetQueryNameValuePairs()
                .Where(p => string.Equals(p.Key, "Token", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value)
                .FirstOrDefault();
            // An invalid token ends the request with no body and no error, so the caller cannot
            // tell a rejected token from a completed push.
            if (!CommonFunctionHelper.ValidSession(token, ref session))
            {
                return;
            }
            // Runs only after the token is accepted; its result is not returned, and any exception
            // it raises is not caught here.
            DiPaiOrderDALHelper.PushDiPaiOrderTrackToYiJingTong();
        }

        #region 地派柜子管理
        /// <summary>
        /// 取消同步柜子数据
        /// </summary>
        /// <param name="insideNOCollectionModel">柜子编号</param>
        [HttpPost]
        public IHttpActionResult DiPai_UnsynchronizingContainerData(InsideNOCollectionModel insideNOCollectionModel)
        {
            // The response starts as Fail, so any path that does not explicitly set Success,
            // including the helper returning false, reaches the client as a failure.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // The token comes from the posted model. A rejected token returns at once with a
                // re-login message and skips both the company lookup and the data call.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The session passed here carries the login company, which is resolved from the
                // lowercased request URI on the line above, so the helper can scope the change to
                // that company.
                bool result = DiPaiOrderDALHelper.DiPai_UnsynchronizingContainerData(session, insideNOCollectionModel);
                // A false result leaves code at Fail and msg unset, so the client receives a
                // failure with no explanation.
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "取消同步柜子数据成功！";
                }
            }
            catch (Exception ex)
            {
                // The exception text is passed back to the client inside the failure message.
                httpResponseModel.msg = string.Format("取消同步柜子数据失败：{0}！", ex.Message);
                // The container numbers are joined with commas to act as the log key, e.g.
                // ["A1","B2"] becomes "A1,B2", so the log entry shows which containers were
                // involved.
                string num = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                CommonController.WriteErroLog(session, "取消同步柜子数据", num, false,
                    CommonFunctionHelper.GetExceptionMessage(ex));
            }

            // Reached after success, after a false result, and after a caught exception; only the
            // session failure returns earlier.
            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 同步柜子数据
        /// </summary>
        /// <param name="insideNOCollectionModel">柜子编号</param>
        [HttpPost]
        public IHttpActionResult SynchronizeContainerData(InsideNOCollectionModel insideNOCollectionModel)
        {
            // Mirrors DiPai_UnsynchronizingContainerData step for step, except that it calls
            // SynchronizeContainerData and uses different message text.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // Validation happens before the company lookup, so an unauthenticated call never
                // reaches the data helper.
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The helper receives the session along with the container numbers; the session's
                // LoginCompany is set from the request URI just before this call.
                bool result = DiPaiOrderDALHelper.SynchronizeContainerData(session, insideNOCollectionModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "同步柜子数据成功！";
                }

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("同步柜子数据失败：{0}！", ex.Message);
                // Builds the same comma-joined container list for the log key as the unsynchronize
                // action does.
                string num = string.Join(",", insideNOCollectionModel.InsideNOCollection);
                CommonController.WriteErroLog(session, "同步柜子数据", num, false,
                    CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }
        #endregion

        /// <summary>
        /// 添加地派订单
        /// </summary>
        /// <param name="diPaiOrderModel">地派订单</param>
        [HttpPost]
        public IHttpActionResult AddDiPaiOrder(DiPaiOrderModel diPaiOrderModel)
        {
            // Creates a new order from the posted model once the token is accepted.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // Only the internal ValidSession check is used here, so tokens that are only valid
                // through ExternalValidSession are rejected.
                if (!CommonFunctionHelper.ValidSession(diPaiOrderModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }
                // The creator is always taken from the validated session, which overwrites any
                // CreaterId sent by the client.
                diPaiOrderModel.CreaterId = session.UserId;
                // No login company is set on the session before this call, and the helper receives
                // only the model.
                bool result = DiPaiOrderDALHelper.AddDiPaiOrder(diPaiOrderModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "添加地派订单信息成功！";
                }

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("新增柜子信息失败：{0}！", ex.Message);
                // The order's Number field is used as the error-log key, so failures can be traced
                // back to the submitted order.
                CommonController.WriteErroLog(session, "添加地派订单", diPaiOrderModel.Number, false,
                    CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 修改地派订单信息
        /// </summary>
        /// <param name="diPaiOrderModel">地派订单信息</param>
        [HttpPost]
        public IHttpActionResult ModifyDiPaiOrder(DiPaiOrderModel diPaiOrderModel)
        {
            // Updates an existing order and passes the session, including its LoginCompany, to the
            // helper.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The model comes first and the session second here, while the batch actions pass
                // the session first.
                bool result = DiPaiOrderDALHelper.ModifyDiPaiOrder(diPaiOrderModel, session);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "修改地派订单信息成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("修改地派订单信息失败：{0}！", ex.Message);

                // The order Id, converted to a string, is the error-log key.
                CommonController.WriteErroLog(session, "修改地派订单", diPaiOrderModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 删除地派订单信息
        /// </summary>
        /// <param name="diPaiOrderModel">地派订单id</param>
        [HttpPost]
        public IHttpActionResult DeleteDiPaiOrder(DiPaiOrderModel diPaiOrderModel)
        {
            // Deletes an order using only the model; the session is used for validation and for
            // error logging, and no company is attached.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }
                // The whole model is passed to the helper, but per the parameter doc only its id
                // is meant to identify the order.
                bool result = DiPaiOrderDALHelper.DeleteDiPaiOrder(diPaiOrderModel);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "删除地派订单信息成功！";
                }

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("删除地派订单信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, "删除地派订单", diPaiOrderModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));

            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 查询地派订单信息
        /// </summary>
        /// <param name="diPaiOrderModel">地派订单</param>
        [HttpPost]
        public IHttpActionResult QueryDiPaiOrder(V_DiPaiOrderModel diPaiOrderModel)
        {
            // Lists orders matching the posted filter model, with optional in-memory paging.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // The filter model also carries the token and the paging fields page and limit.
                if (!CommonFunctionHelper.ValidSession(diPaiOrderModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                //初始化当前登录公司
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The two calls above run first: the current login company is initialised from the
                // request URI and then read into the session, so the query is scoped to that
                // company.
                List<V_DiPaiOrderModel> result = DiPaiOrderDALHelper.QueryDiPaiOrder(diPaiOrderModel, session);

                // Paging happens only when both page and limit are positive. For example, 55 rows
                // with page=3 and limit=20 give count=55 and return rows 41 to 55, since
                // Skip((3-1)*20)=40 and Take(20) yields the remaining 15. With page 0 or limit 0
                // the full list is returned and count is left unset.
                if (diPaiOrderModel.page > 0 && diPaiOrderModel.limit > 0)
                {
                    // count holds the total before slicing, so the client can work out the number
                    // of pages; a page beyond the end returns an empty list with the full count.
                    httpResponseModel.count = result.Count;
                    result = result.Skip((diPaiOrderModel.page - 1) * diPaiOrderModel.limit).Take(diPaiOrderModel.limit).ToList();
                }

                // An empty result is still a Success, so "no rows" and "error" are told apart by
                // code, not by data.
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = result;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "查询地派订单信息", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 查询地派订单状态信息
        /// </summary>
        /// <param name="diPaiOrderModel">地派订单</param>
        [HttpPost]
        public IHttpActionResult QueryDiPaiOrderStatus(DiPaiOrderModel diPaiOrderModel)
        {
            // Returns status data for the posted order. It uses the same company initialisation as
            // QueryDiPaiOrder but applies no paging.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                //初始化当前登录公司
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The result is passed through as data unchanged, whatever type the helper
                // returns.
                var result = DiPaiOrderDALHelper.QueryDiPaiOrderStatus(diPaiOrderModel, session);

                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = result;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                // Failures are logged under ErrorLogType.QueryContainer with an empty key.
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 地派订单入库
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderWarehouse(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Runs the warehouse step for a batch of orders; BatchDiPaiOrder carries the token,
            // the orders and an OperationType label.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // The session is passed without a LoginCompany being set, because this action does
                // not read the request URI.
                bool result = DiPaiOrderDALHelper.DiPaiOrderWarehouse(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    // The success message is the client-supplied OperationType followed by "成功",
                    // so its wording depends on what the caller sent.
                    httpResponseModel.msg = batchDiPaiOrder.OperationType + "成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format(batchDiPaiOrder.OperationType + "失败,错误：{0}", ex.Message);
                // The log category is also built from OperationType, so entries for different
                // operation labels are grouped separately.
                CommonController.WriteErroLog(session, "地派订单" + batchDiPaiOrder.OperationType, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 地派订单派送
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderDelivery(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Starts delivery for a batch of orders; apart from the helper it calls and its
            // message text, it follows the same pattern as DiPaiOrderWarehouse.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // No company is attached to the session, so any company filtering is left to the
                // helper.
                bool result = DiPaiOrderDALHelper.DiPaiOrderDelivery(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "开始派送成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("开始派送失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单开始派送", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 地派订单转邮局
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderTransferToPostOffice(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Moves a batch of orders to post-office handling through
            // DiPaiOrderTransferToPostOffice.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // Success depends only on the helper's boolean result, and no data is returned to
                // the client.
                bool result = DiPaiOrderDALHelper.DiPaiOrderTransferToPostOffice(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "转邮局成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("转邮局失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单转邮局", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 地派订单修改为异常
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderAbnormal(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Marks a batch of orders as abnormal; the result is reported only as a message.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // The session carries the validated user; no LoginCompany is set before this call.
                bool result = DiPaiOrderDALHelper.DiPaiOrderAbnormal(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "修改为异常单成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("修改为异常单失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单修改为异常", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 地派订单签收
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderSignFor(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Signs for orders through DiPaiOrderSignFor.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // Uses the single sign-for helper; BatchDiPaiOrderSignFor below uses the batch
                // helper and shares its messages and log category.
                bool result = DiPaiOrderDALHelper.DiPaiOrderSignFor(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "签收成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("签收失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单签收", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            
            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 批量修改地派订单签收
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult BatchDiPaiOrderSignFor(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Signs for several orders in one call. Its success and failure messages and its log
            // category are the same as DiPaiOrderSignFor, so the logs do not show which of the two
            // endpoints was used.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // All the sign-for work is delegated to BatchDiPaiOrderSignFor; this action only
                // converts its boolean into a response code.
                bool result = DiPaiOrderDALHelper.BatchDiPaiOrderSignFor(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "签收成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("签收失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单签收", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 根据编号查询地派订单
        /// </summary>
        /// <param name="diPaiOrderModel">运单编号</param>
        [HttpPost]
        public IHttpActionResult QueryDiPaiOrderDetailById(DiPaiOrderModel diPaiOrderModel)
        {
            // Returns one order's details by Id and accepts both internal and external tokens.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // ExternalValidSession is tried only when ValidSession fails, because &&
                // short-circuits; both take the session by reference, so whichever check succeeds
                // fills it.
                if (!CommonFunctionHelper.ValidSession(diPaiOrderModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(diPaiOrderModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // Only the numeric Id, converted to a string, reaches the helper, and no session
                // or company is passed, so the lookup is not scoped by company here.
                var result = DiPaiOrderDALHelper.QueryDiPaiOrderDetailById(diPaiOrderModel.Id.ToString());
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = result;

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 根据地派订单编号查询到货快递签收图片
        /// </summary>
        /// <param name="diPaiOrder">运单编号</param>
        [HttpPost]
        public IHttpActionResult QuerySignForPhotoByDiPaiOrderNumber(DiPaiOrderModel diPaiOrder)
        {
            // Returns sign-for photos for an order and accepts internal or external tokens in the
            // same way as QueryDiPaiOrderDetailById.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrder.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(diPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // Unlike the detail lookup, the whole model is passed, so the helper decides which
                // fields identify the order.
                var result = DiPaiOrderDALHelper.QuerySignForPhotoByDiPaiOrderNumber(diPaiOrder);
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = result;

            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询到货快递图片信息失败：{0}！", ex.Message);
                // Failures are logged under ErrorLogType.QueryExpress with an empty key.
                CommonController.WriteErroLog(session, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 添加体积
        /// </summary>
        /// <param name="diPaiOrderVolume">材积</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderAddVolume(DiPaiOrderVolume diPaiOrderVolume)
        {
            // Adds volume records to an order and accepts both internal and external tokens.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderVolume.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(diPaiOrderVolume.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // CreaterId comes from whichever validation succeeded, so for an external token it
                // is the user id that ExternalValidSession placed in the session.
                diPaiOrderVolume.CreaterId = session.UserId;

                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The session, with the company resolved from the URI, is passed together with the
                // volume model.
                bool result = DiPaiOrderDALHelper.DiPaiOrderAddVolume(diPaiOrderVolume, session);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "添加体积成功";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("添加体积失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, "地派运单添加体积", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 删除体积
        /// </summary>
        /// <param name="diPaiOrderVolume">材积</param>
        [HttpPost]
        public IHttpActionResult DeleteDiPaiOrderVolume(DiPaiOrderVolume diPaiOrderVolume)
        {
            // Deletes volume records; unlike DiPaiOrderAddVolume, it accepts only internal tokens.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderVolume.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The session is passed first here, the reverse of the argument order in
                // DiPaiOrderAddVolume.
                bool result = DiPaiOrderDALHelper.DeleteDiPaiOrderVolume(session, diPaiOrderVolume);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("删除失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, "删除地派运单材积", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 地派运单扣货/放货
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult DiPaiOrderWithholding(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Holds or releases goods for a batch of orders, depending on the IsDeduction flag.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            // Computed before the try block so the catch can also use it. Only the exact string
            // "1" selects hold (扣货); any other value, including null or "0", selects release (放货).
            string ope = batchDiPaiOrder.IsDeduction == "1" ? "扣货" : "放货";
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // The helper receives the whole batch, including IsDeduction, so the
                // hold-or-release decision made here only affects message and log wording.
                bool result = DiPaiOrderDALHelper.DiPaiOrderWithholding(batchDiPaiOrder, session);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = ope + "成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format(ope + "失败：{0}！", ex.Message);

                // The log category combines a fixed prefix with the chosen operation, so holds and
                // releases are logged separately.
                CommonController.WriteErroLog(session, "地派运单" + ope, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        #region 地派轨迹

        /// <summary>
        /// 添加柜子轨迹
        /// </summary>
        /// <param name="supportTrackModel">添加轨迹</param>
        [HttpPost]
        public IHttpActionResult AddContainerTrack(SupportTrackModel supportTrackModel)
        {
            // Adds a track entry for a container through TrackDALHelper rather than
            // DiPaiOrderDALHelper.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }
                // The track's creator is set from the validated session, which overrides any
                // CreaterId sent by the client.
                supportTrackModel.CreaterId = session.UserId;
                //获取当前登录公司
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The session, with the company resolved from the request URI, goes to the track
                // helper along with the track model.
                bool result = TrackDALHelper.AddContainerTrack(supportTrackModel, session);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "柜子添加轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("柜子添加轨迹失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }


        /// <summary>
        /// 查询地派运单轨迹信息
        /// </summary>
        /// <param name="diPaiOrderTrackModel">实体类</param>
        [HttpPost]
        public IHttpActionResult QueryDiPaiOrderTrack(V_DiPaiOrderTrackModel diPaiOrderTrackModel)
        {
            // Lists order track entries; it accepts internal and external tokens and supports the
            // same optional paging as QueryDiPaiOrder.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(diPaiOrderTrackModel.Token, ref session) && !CommonFunctionHelper.ExternalValidSession(diPaiOrderTrackModel.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // The filter model alone drives the query, and no session or company is passed, so
                // results are not scoped by login company here.
                List<V_DiPaiOrderTrackModel> result = DiPaiOrderDALHelper.QueryDiPaiOrderTrack(diPaiOrderTrackModel);

                // Paging works as in QueryDiPaiOrder: for example, 7 rows with page=2 and limit=5
                // give count=7 and return the last 2 rows; a non-positive page or limit returns
                // everything without count.
                if (diPaiOrderTrackModel.page > 0 && diPaiOrderTrackModel.limit > 0)
                {
                    httpResponseModel.count = result.Count;
                    result = result.Skip((diPaiOrderTrackModel.page - 1) * diPaiOrderTrackModel.limit).Take(diPaiOrderTrackModel.limit).ToList();
                }
                httpResponseModel.code = HttpResponseCode.Success;
                httpResponseModel.data = result;
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("查询地派运单轨迹信息失败：{0}！", ex.Message);

                CommonController.WriteErroLog(session, "查询地派运单轨迹信息", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        #endregion

        /// <summary>
        /// 导入地派订单
        /// </summary>
        /// <param name="channelNo">渠道单号</param>
        [HttpPost]
        public IHttpActionResult ImportDiPaiOrder(ChannelNo channelNo)
        {
            // Imports orders described by the ChannelNo model, which carries the token and the
            // channel numbers.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // The importing user is recorded from the session, whatever CreaterId the client
                // sent.
                channelNo.CreaterId = session.UserId;

                // The helper receives only the model; no company is attached and the session is
                // not passed.
                bool result = DiPaiOrderDALHelper.ImportDiPaiOrder(channelNo);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "导入成功！";
                }
            }
            catch (Exception ex)
            {
                // Unlike the other actions, this catch does not call WriteErroLog, so a failed
                // import is reported only in the response message.
                httpResponseModel.msg = string.Format("导入失败：{0}！", ex.Message);
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }

        /// <summary>
        /// 修改地派订单派送方式
        /// </summary>
        /// <param name="batchDiPaiOrder">地派订单</param>
        [HttpPost]
        public IHttpActionResult ModifyDiPaiOrderDeliveryMethod(BatchDiPaiOrder batchDiPaiOrder)
        {
            // Changes the delivery method for a batch of orders in one call.
            HttpResponseModel httpResponseModel = new HttpResponseModel();
            httpResponseModel.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDiPaiOrder.Token, ref session))
                {
                    httpResponseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json<HttpResponseModel>(httpResponseModel);
                }

                // The batch and the session go to the helper, and the boolean result alone decides
                // the response code.
                bool result = DiPaiOrderDALHelper.ModifyDiPaiOrderDeliveryMethod(session, batchDiPaiOrder);
                if (result)
                {
                    httpResponseModel.code = HttpResponseCode.Success;
                    httpResponseModel.msg = "批量修改派送方式成功！";
                }
            }
            catch (Exception ex)
            {
                httpResponseModel.msg = string.Format("批量修改派送方式失败：{0}！", ex.Message);
                // Failures are logged with an empty key, so the log entry does not show which
                // orders were in the batch.
                CommonController.WriteErroLog(session, "地派运单批量修改派送方式", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json<HttpResponseModel>(httpResponseModel);
        }
    }
}
