/*
 * Serves the delivery-order, delivery-line (route), problem-waybill and related export and import
 * operations as HTTP POST actions, each a thin wrapper around a call into DeliveryOrderDALHelper
 * (or TrackDALHelper and CommonDALHelper in two cases). Nearly every action follows one template:
 * it validates the caller's token into a UserSession, resolves the login company from the request
 * URL, passes the request model and session to the data layer, and turns the result into an
 * HttpResponseModel. Failures are reported inside that model rather than through the HTTP status,
 * because every path ends in Json(model). Errors from the data layer are caught, their message is
 * copied into the response, and most actions also write an error log through
 * CommonController.WriteErroLog. A few actions log the incoming request body through ToLogString,
 * which hides the token before serializing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using log4net;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;


namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// Each action builds its response with code preset to Fail, so any path that never reaches an
    /// explicit success assignment (a false or null data-layer result, an early return, or an
    /// exception) reaches the client as a failure. Only the lines that set HttpResponseCode.Success
    /// change that. Callers must therefore read model.code rather than the HTTP status, which
    /// Json() leaves at its default.
    /// </summary>
    public class DeliveryOrderController : ApiController
    {
        /// <summary>
        /// One static log4net logger shared by all requests, fetched by the name "logger". Only the
        /// actions that record their incoming request body write to it, and they always go through
        /// ToLogString so the token is left out.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger("logger");

        /// <summary>
        /// Serializes a request model for logging without its Token. It writes null into the
        /// model's Token, serializes, and puts the original value back. The caller's object is
        /// therefore changed for the length of the JsonToString call, and the token is back in
        /// place by the time this method returns.
        /// </summary>
        private static string ToLogString(BaseModel baseModel)
        {
            // A null model has no token to hide, so it is passed straight to the serializer, and
            // the caller gets whatever JsonToString produces for null.
            if (baseModel == null)
            {
                return StringUtils.JsonToString(baseModel);
            }
            string token = baseModel.Token;
            // The token is cleared on the live object rather than on a copy, so the serialized
            // text leaves the session credential out of the log file.
            baseModel.Token = null;
            try
            {
                return StringUtils.JsonToString(baseModel);
            }
            finally
            {
                // Restoring in finally keeps the token on the model even when serialization
                // throws. Without this, a failed log call would leave Token null, and any later
                // use of the model in the same request would see a model with no token.
                baseModel.Token = token;
            }
        }

        /// <summary>
        /// Returns the express-waybill images of one delivery order. Success requires a non-null
        /// result from the data layer. A null result leaves the response at Fail with no message
        /// set.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryOrderImgById(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            // The session is created before the try block because the catch block passes it to
            // WriteErroLog. C# requires the variable to be definitely assigned on every path into
            // catch, including an exception thrown before ValidSession runs. If validation never
            // completes, the log receives this empty session.
            UserSession session = new UserSession();
            try
            {
                // ValidSession looks up the token and writes the matching session into the out
                // variable. On false the action returns at once, still with code Fail, and the
                // message asks the user to log in again.
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // The creator id is always taken from the validated session and overwrites any
                // CreaterId sent in the request body.
                DeliveryOrderModel.CreaterId = session.UserId;
                // The company is derived from the full request URL, lowercased, so the same action
                // serves different companies depending on the URL it was called through. The data
                // layer reads this value from the session, so the assignment has to come before
                // the data-layer call.
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                object isSuccess = DeliveryOrderDALHelper.QueryDeliveryOrderImgById(DeliveryOrderModel, session);
                if (isSuccess != null)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "查询派送订单快递运单图片成功！";
                    model.data = isSuccess;
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询派送订单快递运单图片成功：{0}！", ex.Message);
                // The error log is keyed by the order Number from the request. If the exception
                // came from a null request body, that expression would itself throw inside the
                // catch block.
                CommonController.WriteErroLog(session, "查询派送订单快递运单图片成功", DeliveryOrderModel.Number, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Creates a delivery order. The creator id and login company are stamped onto the session
        /// and model first, and the boolean result from the data layer decides success. A false
        /// result returns Fail with no message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddDeliveryOrder(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // The creator id comes from the server-side session, never from the client.
                DeliveryOrderModel.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.AddDeliveryOrder(DeliveryOrderModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "添加派送订单信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("新增派送订单失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "添加派送订单", DeliveryOrderModel.Number, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Updates an existing delivery order. Unlike the add action it does not set CreaterId, so
        /// the model reaches the data layer as the client sent it apart from the session's company.
        /// The error log is keyed by Id rather than Number.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyDeliveryOrder(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.ModifyDeliveryOrder(DeliveryOrderModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "修改派送订单信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("修改派送订单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "修改派送订单", DeliveryOrderModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Deletes a delivery order. This action does not assign session.LoginCompany, so the data
        /// layer sees whatever value ValidSession left in the session.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteDeliveryOrder(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                bool isSuccess = DeliveryOrderDALHelper.DeleteDeliveryOrder(DeliveryOrderModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "删除派送订单信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("删除派送订单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "删除派送订单", DeliveryOrderModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Returns a total-number value from the data layer. The call takes no arguments, so
        /// neither the request model nor the session influences the result beyond passing the token
        /// check. Success is set unconditionally once the call returns, even if it returned null.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetENTTotalNumber(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }

                // initCurrentLoginCompany receives the raw request URI before GetCompanyName
                // resolves the name from the lowercased URL string. Several query actions keep
                // this same order.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                model.data = DeliveryOrderDALHelper.GetENTTotalNumber();
                model.code = HttpResponseCode.Success;
                model.msg = "获取成功";
            }
            catch (Exception ex)
            {
                model.msg = string.Format("获取失败，原因：{0}", ex.Message);
                CommonController.WriteErroLog(session, "获取总单号失败", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }


        /// <summary>
        /// Lists delivery orders, with optional in-memory paging. For users in one of three named
        /// companies whose post contains the sales keyword, the query is limited to that user's own
        /// id before the data layer is called.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryOrder(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The test is a substring search in the comma-joined literal, not a list lookup,
                // so each of the three company names matches. Any other text that happens to occur
                // inside that literal matches as well. The post test also needs a non-blank
                // PostName that contains the sales keyword.
                if (("蓝翼,蚂蚁,银合").Contains(session.LoginCompany) && session != null &&
                    !string.IsNullOrWhiteSpace(session.PostName) &&
                    session.PostName.Contains("销售"))
                {
                    // Overwrites any SalerId the client sent, so a sales user cannot query with
                    // another salesperson's id.
                    DeliveryOrderModel.SalerId = session.UserId;
                }
                // The data layer returns the whole matching list, and any paging below happens in
                // memory on that list.
                List<V_DeliveryOrderModel> ResultData = DeliveryOrderDALHelper.QueryDeliveryOrder(DeliveryOrderModel, session);
                // Paging applies only when both page and limit are positive. Otherwise count stays
                // unset and every row is returned. Example: 45 rows with page 3 and limit 20 give
                // count 45, skip (3-1)*20 = 40, and take the remaining 5.
                if (DeliveryOrderModel.page > 0 && DeliveryOrderModel.limit > 0)
                {
                    // count is captured before Skip/Take, so it holds the total number of matches
                    // for the pager, not the size of the returned page.
                    model.count = ResultData.Count;
                    ResultData = ResultData.Skip((DeliveryOrderModel.page - 1) * DeliveryOrderModel.limit)
                        .Take(DeliveryOrderModel.limit).ToList();
                }
                model.code = HttpResponseCode.Success;
                model.data = ResultData;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询派送订单信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "查询派送订单信息", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Lists delivery orders for the waybill view. It has the same validation, company
        /// resolution and in-memory paging as QueryDeliveryOrder, but without the sales-user
        /// restriction, so SalerId is passed through as the client sent it.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryWayBillOrder(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                List<V_DeliveryOrderModel> ResultData = DeliveryOrderDALHelper.QueryDeliveryWayBillOrder(DeliveryOrderModel, session);
                if (DeliveryOrderModel.page > 0 && DeliveryOrderModel.limit > 0)
                {
                    model.count = ResultData.Count;
                    ResultData = ResultData.Skip((DeliveryOrderModel.page - 1) * DeliveryOrderModel.limit).Take(DeliveryOrderModel.limit).ToList();
                }
                model.code = HttpResponseCode.Success;
                model.data = ResultData;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询派送订单信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "查询派送订单信息", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Returns one delivery order's detail by Id. It accepts either an internal session token
        /// or an external one.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryDetailById(DeliveryOrderModel deliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // The two checks short-circuit. ExternalValidSession runs only when ValidSession
                // fails, and because it writes to the same out variable, the session used
                // afterwards comes from whichever check ran last. The request is rejected only
                // when both checks fail.
                if (!CommonFunctionHelper.ValidSession(deliveryOrderModel.Token, out session) && !CommonFunctionHelper.ExternalValidSession(deliveryOrderModel.Token, out session))

                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                // Only the Id, converted to text, reaches the data layer. The session and login
                // company play no part in the lookup.
                V_DeliveryOrderModel deliveryOrder = DeliveryOrderDALHelper.QueryDeliveryOrderDetailById(deliveryOrderModel.Id.ToString());
                // Success is reported even when no order matched, in which case data holds
                // whatever the lookup returned for an unknown Id.
                model.code = HttpResponseCode.Success;
                model.data = deliveryOrder;


            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Returns status information for delivery orders as an untyped object. Success is set
        /// whenever the data-layer call returns without throwing, and the error log uses the
        /// container-query log type.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryOrderStatus(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                object result = DeliveryOrderDALHelper.QueryDeliveryOrderStatus(DeliveryOrderModel, session);
                model.code = HttpResponseCode.Success;
                model.data = result;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询派送订单信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryContainer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }



        /// <summary>
        /// Applies a batch operation on delivery orders' address display. The request's
        /// OperationType text is used both as the start of the response message and in the error
        /// log title.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveDeliveryOrderIsShowAddress(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();

            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }


                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool isSuccess = DeliveryOrderDALHelper.SaveDeliveryOrderIsShowAddress(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    // Example: an OperationType of "X" gives the message "X成功" on success, and on
                    // failure "X失败,错误：" followed by the exception text.
                    model.msg = batchDeliveryOrder.OperationType + "成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format(batchDeliveryOrder.OperationType + "失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "派送订单" + batchDeliveryOrder.OperationType, ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }

        /// <summary>
        /// Marks a batch of delivery orders as started for delivery. The session is passed as
        /// ValidSession returned it, without the URL-derived company.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliveryOrderDelivery(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();

            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }

                bool isSuccess = DeliveryOrderDALHelper.DeliveryOrderDelivery(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "开始派送成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("开始派送失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单开始派送", ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }
        /// <summary>
        /// Changes the urgency level of a batch of delivery orders. Like DeliveryOrderDelivery, it
        /// does not resolve the login company from the URL.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliveryOrderUrgentLevel(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                bool isSuccess = DeliveryOrderDALHelper.DeliveryOrderUrgentLevel(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "修改成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("修改失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "修改派送订单", ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }


        /// <summary>
        /// Signs for delivery orders, choosing between a single-number path and a comma-separated
        /// batch path from the text of Number.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliveryOrderSignFor(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();

            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                bool isSuccess = false;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Any comma in Number selects the batch routine. "A1,A2" goes to
                // DeliveryOrderSignForBatchNumber and "A1" to DeliveryOrderSignFor. A null Number
                // throws here, and the catch block reports that as a sign-for failure.
                if (batchDeliveryOrder.Number.Contains(","))
                {
                    isSuccess = DeliveryOrderDALHelper.DeliveryOrderSignForBatchNumber(session, batchDeliveryOrder);
                }
                else
                {
                    isSuccess = DeliveryOrderDALHelper.DeliveryOrderSignFor(session, batchDeliveryOrder);
                }

                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "签收成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("签收失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单签收", ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }

        /// <summary>
        /// Batch sign-for that always uses the batch routine of the data layer, whatever the shape
        /// of Number. It uses the same success and failure messages and error-log title as
        /// DeliveryOrderSignFor.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchDeliveryOrderSignFor(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();

            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                bool isSuccess = DeliveryOrderDALHelper.BatchDeliveryOrderSignFor(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "签收成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("签收失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单签收", ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }

        /// <summary>
        /// Returns one delivery order's detail by Id. It calls the same data-layer lookup as
        /// QueryDeliveryDetailById, with the same internal-or-external token check and the same
        /// success on any non-throwing lookup.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryOrderDetailById(DeliveryOrderModel DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrderModel.Token, out session) && !CommonFunctionHelper.ExternalValidSession(DeliveryOrderModel.Token, out session))

                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                V_DeliveryOrderModel waybillModel = DeliveryOrderDALHelper.QueryDeliveryOrderDetailById(DeliveryOrderModel.Id.ToString());
                model.code = HttpResponseCode.Success;
                model.data = waybillModel;

            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }

        /// <summary>
        /// Returns the sign-for photos of a delivery order. Either an internal or an external token
        /// is accepted, with the same short-circuit order as the detail lookups.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QuerySignForPhotoByDeliveryOrderNumber(DeliveryOrderModel DeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();

            try
            {
                if (!CommonFunctionHelper.ValidSession(DeliveryOrder.Token, out session) && !CommonFunctionHelper.ExternalValidSession(DeliveryOrder.Token, out session)
                    )
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());

                // The data layer receives only the request model. The login company assigned just
                // above does not reach this call.
                List<DeliveryOrderPhotoModel> waybillModels = DeliveryOrderDALHelper.QuerySignForPhotoByDeliveryOrderNumber(DeliveryOrder);
                model.code = HttpResponseCode.Success;
                model.data = waybillModels;

            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询到货快递图片信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryExpress, "", false,
                    CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }

        /// <summary>
        /// Exports a delivery-list summary and returns its location. On success the URL is carried
        /// in msg, not in data, so clients read the link from the message field.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendListSummary(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Both conditions must match exactly: the company resolved from the URL equals
                // "ENT" and the post name equals the given text. Any other company, or any other
                // post in that company, may export.
                if (session.LoginCompany == "ENT" && session.PostName == "中国操作")
                {
                    // Throwing rather than returning sends the refusal through the catch block.
                    // The client sees the refusal text with "！" appended, and the attempt is
                    // written to the error log.
                    throw new Exception("您没有导出派送单权限！！！");
                }
                string url = DeliveryOrderDALHelper.ExportSendListSummary(session, batchDeliveryOrder);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }

        /// <summary>
        /// Exports the pickup-point report and returns its URL in msg. A null body is rejected in
        /// the same branch as a bad token, so the body is known to be non-null before the data
        /// layer is called.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportPickupPointReport(PickupPointReportModel reportModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // The null test comes first, so ValidSession is never called with a null model.
                // The short-circuit also keeps session as the preset empty instance for the catch
                // block.
                if (reportModel == null || !CommonFunctionHelper.ValidSession(reportModel.Token, out session))
                {
                    model.msg = "身份识别错误，请重新登录！";
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = DeliveryOrderDALHelper.ExportPickupPointReport(session, reportModel);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }
            }
            catch (Exception ex)
            {
                // The raw exception text is returned unchanged here, without the "！" suffix that
                // the other export actions append.
                model.msg = ex.Message;
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Exports a container-level send-list summary through the same data-layer method as
        /// ExportSendListSummary, with the same permission rule.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportContainerSendListSummary(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                if (session.LoginCompany == "ENT" && session.PostName == "中国操作")
                {
                    throw new Exception("您没有导出派送单权限！！！");
                }

                // The client's OperationType is always replaced with this fixed value before the
                // shared export call, and that value is the only input that differs from
                // ExportSendListSummary.
                batchDeliveryOrder.OperationType = "柜子导派送单汇总";
                string url = DeliveryOrderDALHelper.ExportSendListSummary(session, batchDeliveryOrder);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }


        /// <summary>
        /// Exports the send list for the filters in a view model. The request is logged after the
        /// permission check and before the export.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportSendList(V_DeliveryOrderModel v_DeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_DeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                if (session.LoginCompany == "ENT" && session.PostName == "中国操作")
                {
                    throw new Exception("您没有导出派送单权限！！！");
                }

                // The body is logged through ToLogString, so the token is left out of the log line
                // while the filter values are kept.
                logger.Info($"DeliveryOrder ExportSendList:导派送单{ToLogString(v_DeliveryOrder)}");
                string url = DeliveryOrderDALHelper.ExportSendList(session, v_DeliveryOrder);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyExpress, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }





        /// <summary>
        /// Removes waybills from a delivery line. The data layer receives the session with the
        /// URL-derived company.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteDeliveryLineOrder(V_DeliveryLineModel v_DeliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_DeliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.DeleteDeliveryLineOrder(session, v_DeliveryLineModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "删除成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("删除失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "路线删除运单", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Adds a tracking record for a container through TrackDALHelper rather than the
        /// delivery-order helper. The record's creator is taken from the session.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddContainerTrack(SupportTrackModel supportTrackModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(supportTrackModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                supportTrackModel.CreaterId = session.UserId;

                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The boolean result decides success, and a false result leaves Fail with no
                // message. Failures are logged under the add-customer log type.
                bool isSuccess = TrackDALHelper.AddContainerTrack(supportTrackModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "柜子添加轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("柜子添加轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.AddCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }


        /// <summary>
        /// Scans a waybill into storage at a pickup point and returns the trimmed number together
        /// with the integer the data layer reports, sent to the client as color.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ScanStorage(DeliveryOrderModel deliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // A null body is rejected before token validation, with the same message as an
                // invalid token.
                if (deliveryOrderModel == null || !CommonFunctionHelper.ValidSession(deliveryOrderModel.Token, out session))
                {
                    model.msg = "身份识别错误，请重新登录！";
                    return Json(model);

                }
                // The returned integer is not checked. Any value, including zero, is passed to the
                // client as color, and only an exception turns the result into a failure.
                int Count = DeliveryOrderDALHelper.ScanStorage(deliveryOrderModel, session);

                model.code = HttpResponseCode.Success;
                model.msg = "扫描成功！";
                // Number is trimmed only in the response. The data layer received the model before
                // this trim.
                model.data = new { number = deliveryOrderModel.Number.Trim(), color = Count };
            }
            catch (Exception ex)
            {
                model.msg = string.Format("扫描失败：{0}", ex.Message);
                // Unlike most actions here, the log argument guards against a null body, so an
                // exception raised with no model still produces a log entry.
                CommonController.WriteErroLog(session, "自提点扫码入库", deliveryOrderModel == null ? "" : deliveryOrderModel.Number, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }


        /// <summary>
        /// Imports delivery orders for the LWYXHE channel, with the creator taken from the session.
        /// Failures are returned to the client only: no error-log entry is written.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportDeliveryOrder_LWYXHE(ChannelNo channelNo)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                channelNo.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.ImportDeliveryOrder_LWYXHE(channelNo, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "导入成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("导入失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Imports delivery orders for the GT channel. Its steps are identical to the LWYXHE
        /// import, and it also writes no error log on failure.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportDeliveryOrder_GT(ChannelNo channelNo)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                channelNo.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.ImportDeliveryOrder_GT(channelNo, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "导入成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("导入失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Imports incoming delivery orders with the same steps as the other channel imports.
        /// Failures appear only in the response message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportDeliveryOrder_Incoming(ChannelNo channelNo)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                channelNo.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.ImportDeliveryOrder_Incoming(channelNo, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "导入成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("导入失败：{0}！", ex.Message);
            }
            return Json(model);
        }
        /// <summary>
        /// Exports packing data for the inside numbers in the request and returns the file URL in
        /// msg.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportPackingIncoming(InsideNOCollectionModel insideNOCollectionModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollectionModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                // Only initCurrentLoginCompany runs here. session.LoginCompany is not assigned
                // from the URL, so the data layer sees the value ValidSession produced.
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                string url = DeliveryOrderDALHelper.ExportPackingIncoming(session, insideNOCollectionModel);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }


        /// <summary>
        /// Updates a delivery line. A false result returns Fail with no message, and errors are
        /// logged against the line Id.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyDeliveryLine(DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.ModifyDeliveryLine(deliveryLineModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "修改路线信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("修改路线信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "修改路线", deliveryLineModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Deletes a delivery line. The session reaches the data layer without a URL-derived
        /// company.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteDeliveryLine(DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                bool isSuccess = DeliveryOrderDALHelper.DeleteDeliveryLine(deliveryLineModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "删除派送总单信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("删除派送总单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "删除派送总单", deliveryLineModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Lists delivery lines with in-memory paging. Drivers are limited to their own id, and
        /// sales users of the three named companies to their own saler id.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryLine(V_DeliveryLineModel v_DeliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_DeliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                // The post name must equal the driver text exactly, and the check runs before the
                // company is resolved. A driver is restricted in every company, whatever DriverId
                // the client sent.
                if (session.PostName == "司机")
                {
                    v_DeliveryLineModel.DriverId = session.UserId;
                }

                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Same substring test and sales-post test as in QueryDeliveryOrder. A user who is
                // both a driver and in sales would have both ids set.
                if (("蓝翼,蚂蚁,银合").Contains(session.LoginCompany) && session != null &&
                    !string.IsNullOrWhiteSpace(session.PostName) &&
                    session.PostName.Contains("销售"))
                {
                    v_DeliveryLineModel.SalerId = session.UserId;
                }
                List<V_DeliveryLineModel> ResultData = DeliveryOrderDALHelper.QueryDeliveryLine(v_DeliveryLineModel, session);
                // Paging runs only when page and limit are both positive. Example: 7 lines with
                // page 2 and limit 5 give count 7, skip 5, and return 2.
                if (v_DeliveryLineModel.page > 0 && v_DeliveryLineModel.limit > 0)
                {
                    model.count = ResultData.Count;
                    ResultData = ResultData.Skip((v_DeliveryLineModel.page - 1) * v_DeliveryLineModel.limit).Take(v_DeliveryLineModel.limit).ToList();
                }
                model.code = HttpResponseCode.Success;
                model.data = ResultData;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询柜子信息：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "查询地派订单信息", "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }



        /// <summary>
        /// Returns one delivery line's detail. An internal or external token is accepted, and the
        /// sales restriction is applied before the lookup.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryLineDetailById(V_DeliveryLineModel v_DeliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_DeliveryLineModel.Token, out session) && !CommonFunctionHelper.ExternalValidSession(v_DeliveryLineModel.Token, out session))

                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                CommonCache.initCurrentLoginCompany(ControllerContext.Request.RequestUri);
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                if (("蓝翼,蚂蚁,银合").Contains(session.LoginCompany) && session != null &&
                    !string.IsNullOrWhiteSpace(session.PostName) &&
                    session.PostName.Contains("销售"))
                {
                    v_DeliveryLineModel.SalerId = session.UserId;
                }
                // The model itself, carrying the possibly overwritten SalerId, is passed together
                // with its OrderType as a separate argument. Success is set for any lookup that
                // returns without throwing.
                V_DeliveryLineModel deliveryLine = DeliveryOrderDALHelper.QueryDeliveryLineDetailById(v_DeliveryLineModel, v_DeliveryLineModel.OrderType);
                model.code = HttpResponseCode.Success;
                model.data = deliveryLine;


            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }

        /// <summary>
        /// Arranges delivery orders into a route. On failure the order numbers are joined with
        /// commas to form the operate-object text of the error log.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliveryArrangeLine(V_DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.DeliveryArrangeLine(session, deliveryLineModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "安排路线成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("安排路线失败：{0}！", ex.Message);
                // This join runs inside the catch block, so its value only ever reaches the log.
                string operateObject = String.Join(",", deliveryLineModel.Number);
                CommonController.WriteErroLog(session, "安排路线", operateObject, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Adds orders to an existing route with the same steps and messages as
        /// DeliveryArrangeLine, including the comma-joined Number in the failure log.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliverySupplementLine(V_DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.DeliverySupplementLine(session, deliveryLineModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "安排路线成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("安排路线失败：{0}！", ex.Message);
                string operateObject = String.Join(",", deliveryLineModel.Number);
                CommonController.WriteErroLog(session, "安排路线", operateObject, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Assigns a driver to a route. On failure the line Id, formatted by String.Join, is logged
        /// as the operate object.
        /// </summary>
        [HttpPost]
        public IHttpActionResult LineArrangeDriver(V_DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.LineArrangeDriver(session, deliveryLineModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "路线安排司机成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("路线安排司机失败：{0}！", ex.Message);
                string operateObject = String.Join(",", deliveryLineModel.Id);
                CommonController.WriteErroLog(session, "路线安排司机", operateObject, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }


        /// <summary>
        /// Records that the driver has picked up the goods for a route. The success and failure
        /// messages differ slightly in wording, and the failure is logged against the line Id.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DriverConfirmPickUp(V_DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.DriverConfirmPickUp(session, deliveryLineModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "司机确认取货成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("路线司机确认取货失败：{0}！", ex.Message);
                string operateObject = String.Join(",", deliveryLineModel.Id);
                CommonController.WriteErroLog(session, "司机确认取货", operateObject, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Removes the driver assignment from a route. It has the same validation, company
        /// resolution and Id-keyed failure log as LineArrangeDriver.
        /// </summary>
        [HttpPost]
        public IHttpActionResult LineCancelArrangeDriver(V_DeliveryLineModel deliveryLineModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryLineModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.LineCancelArrangeDriver(session, deliveryLineModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "路线取消安排司机成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("路线取消安排司机失败：{0}！", ex.Message);
                string operateObject = String.Join(",", deliveryLineModel.Id);
                CommonController.WriteErroLog(session, "路线取消安排司机", operateObject, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Applies a self-pickup operation to a batch of delivery orders. The request's
        /// OperationType text is echoed into the success message, the failure message and the log
        /// title.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveDeliveryOrderSelfPickup(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.SaveDeliveryOrderSelfPickup(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = batchDeliveryOrder.OperationType + "成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format(batchDeliveryOrder.OperationType + "失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单" + batchDeliveryOrder.OperationType, ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }


        /// <summary>
        /// Records a customer pickup. The message and log title are built from the request's
        /// OperationType in the same way as the self-pickup action.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveDeliveryOrderCustomerPickup(CustomerPickUpModel customerPickUpModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(customerPickUpModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.SaveDeliveryOrderCustomerPickup(session, customerPickUpModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = customerPickUpModel.OperationType + "成功";

                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format(customerPickUpModel.OperationType + "失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单" + customerPickUpModel.OperationType, ""
                    , false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);

        }

        /// <summary>
        /// Records customer pickups in bulk, allowed for only one company. A null body is treated
        /// like an invalid token.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchSaveDeliveryOrderCustomerPickup(CustomerPickUpModel customerPickUpModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (customerPickUpModel == null || !CommonFunctionHelper.ValidSession(customerPickUpModel.Token, out session))
                {
                    model.msg = "身份识别错误，请重新登录！";
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // Any other resolved company is refused by an exception, so the refusal reaches
                // the client through the catch block and is written to the error log.
                if (session.LoginCompany != "东马")
                    throw new Exception("当前公司不支持批量客户取货");
                if (DeliveryOrderDALHelper.BatchSaveDeliveryOrderCustomerPickup(session, customerPickUpModel))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "批量客户取货成功";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("批量客户取货失败,错误：{0}", ex.Message);
                CommonController.WriteErroLog(session, "地派订单批量客户取货", "", false,
                    CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Handles a customer pickup from a handheld device and returns messages in English or
        /// Chinese. Failures recognised by code text are translated, and other failures get a
        /// generic message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SaveDeliveryOrderCustomerPickupByPDA(CustomerPickUpModel customerPickUpModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            // The language is fixed before the try block, so even the null-body and bad-token
            // replies are localized. "en" in any letter case selects English, and every other
            // value, including null, selects Chinese.
            bool isEnglish = customerPickUpModel != null && string.Equals(customerPickUpModel.LanguageNumber, "en", StringComparison.OrdinalIgnoreCase);
            try
            {
                if (customerPickUpModel == null || !CommonFunctionHelper.ValidSession(customerPickUpModel.Token, out session))
                {
                    model.msg = isEnglish ? "Identification error. Please log in again." : "身份识别错误，请重新登录！";
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                // The exception text here is a code rather than a sentence, so the switch below
                // can turn it into a localized message.
                if (session.LoginCompany != "东马")
                    throw new Exception("COMPANY_NOT_SUPPORTED");
                if (DeliveryOrderDALHelper.SaveDeliveryOrderCustomerPickupByPDA(session, customerPickUpModel))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = isEnglish ? "Pickup completed successfully." : "客户取货成功！";
                }
            }
            catch (Exception ex)
            {
                // Matching is on the exact exception message text. Any exception that reaches this
                // point with one of these codes gets the fixed translation, whether it was thrown
                // here or by the data layer.
                switch (ex.Message)
                {
                    case "MARKS_MISMATCH":
                        model.msg = isEnglish ? "The marks do not match this waybill." : "唛头与该运单不一致！";
                        break;
                    case "WAYBILL_NOT_FOUND":
                        model.msg = isEnglish ? "Waybill not found." : "未找到该运单！";
                        break;
                    case "WAYBILL_REQUIRED":
                        model.msg = isEnglish ? "Waybill number is required." : "请输入运单号！";
                        break;
                    case "MARKS_REQUIRED":
                        model.msg = isEnglish ? "Marks are required." : "请输入唛头！";
                        break;
                    case "COMPANY_NOT_SUPPORTED":
                        model.msg = isEnglish ? "The current company does not support this operation." : "当前公司不支持该操作！";
                        break;
                    default:
                        // For an unrecognised error, English users get a generic hint, while
                        // Chinese users see the raw exception message appended.
                        model.msg = isEnglish ? "Pickup failed. Please check the waybill status and try again." : "客户取货失败：" + ex.Message;
                        break;
                }
                // The log always records the full exception detail and the waybill number, with a
                // guard for a null body, whatever message the client was shown.
                CommonController.WriteErroLog(session, "PDA客户取货", customerPickUpModel == null ? "" : customerPickUpModel.Number, false,
                    CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Adds a problem-waybill mark, with the creator taken from the session. The login company
        /// is assigned but not passed to the data layer, which receives only the model, and
        /// failures are not written to the error log.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddProblemWaybill(ProblemWaybillModel problemWaybillModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(problemWaybillModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                problemWaybillModel.CreaterId = session.UserId;

                bool isSuccess = DeliveryOrderDALHelper.AddProblemWaybill(problemWaybillModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "标记问题件添加成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("标记问题件添加失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Marks a problem waybill as handled by stamping the modifier and time onto the model.
        /// Only the model reaches the data layer.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ModifyProblemWaybill(ProblemWaybillModel ProblemWaybill)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(ProblemWaybill.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                ProblemWaybill.ModifierId = session.UserId;
                // The time is stored as text from DateTime.Now.ToString(), so its format follows
                // the server's current culture and local time zone.
                ProblemWaybill.ModifyDate = DateTime.Now.ToString();
                bool isSuccess = DeliveryOrderDALHelper.ModifyProblemWaybill(ProblemWaybill);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "处理问题件成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("处理问题件失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Lists problem waybills with the same optional in-memory paging as the other list
        /// actions. Failures are not written to the error log.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryProblemWaybill(ProblemWaybillModel problemWaybillModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(problemWaybillModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                List<ProblemWaybillModel> ResultData = DeliveryOrderDALHelper.QueryProblemWaybill(session, problemWaybillModel);
                if (problemWaybillModel.page > 0 && problemWaybillModel.limit > 0)
                {
                    model.count = ResultData.Count;
                    ResultData = ResultData.Skip((problemWaybillModel.page - 1) * problemWaybillModel.limit).Take(problemWaybillModel.limit).ToList();
                }
                model.data = ResultData;
                model.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("问题件查询失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Returns one problem waybill by Id, passed as text along with the session. A lookup that
        /// returns without throwing counts as success.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryProblemWaybillById(ProblemWaybillModel problemWaybillModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(problemWaybillModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                ProblemWaybillModel ResultData = DeliveryOrderDALHelper.QueryProblemWaybillById(session, problemWaybillModel.Id.ToString());
                model.data = ResultData;
                model.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("问题件查询失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Deletes a problem waybill. The session is passed without a URL-derived company, and
        /// failures are logged against the Id.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeleteProblemWaybill(ProblemWaybillModel problemWaybillModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(problemWaybillModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                bool isSuccess = DeliveryOrderDALHelper.DeleteProblemWaybill(problemWaybillModel, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "删除问题件信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("删除问题件信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "删除问题件", problemWaybillModel.Id.ToString(), false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }


        /// <summary>
        /// Accepts a batch of delivery information for a container. The full body, minus its token,
        /// is logged before anything else, so even rejected requests leave a log line.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchReceiveDeliveryOrder(BatchReceiveDeliveryOrder batchReceiveDelivery)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                // Logging runs before the token check, so a null body reaches ToLogString and then
                // throws at the Token access below. That exception is caught, but the log call in
                // the catch block also reads the body.
                logger.Info($"接收信息：{ToLogString(batchReceiveDelivery)}");
                if (!CommonFunctionHelper.ValidSession(batchReceiveDelivery.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                // The data layer receives only the request body, so the validated session
                // identifies the caller but does not reach this call.
                bool isSuccess = DeliveryOrderDALHelper.BatchReceiveDeliveryOrder(batchReceiveDelivery);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "接收信息成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("接收信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "接收信息", batchReceiveDelivery.ContainerNo, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Returns operation-log entries for delivery records, translating a short table key from
        /// the client into a table name constant.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDeliveryOperateLog(V_OperationLogModel v_OperationLogModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_OperationLogModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                // A blank or missing TableName is passed through unchanged. Only non-blank values
                // go through the mapping.
                if (!string.IsNullOrWhiteSpace(v_OperationLogModel.TableName))
                {
                    switch (v_OperationLogModel.TableName)
                    {
                        case "Deliver":
                            v_OperationLogModel.TableName = DBTableName.Deliver;
                            break;
                        case "Problem":
                            v_OperationLogModel.TableName = DBTableName.Problem;
                            break;
                        case "Line":
                            v_OperationLogModel.TableName = DBTableName.Line;
                            break;
                        default:
                            // An unknown key is replaced with null instead of being passed on, so
                            // the client cannot name an arbitrary table. For example, "Orders"
                            // becomes null while "Line" becomes DBTableName.Line.
                            v_OperationLogModel.TableName = null;
                            break;
                    }
                }

                // The query receives only the model, not the session, and success is set once it
                // returns.
                List<V_OperationLogModel> ResultData
                    = CommonDALHelper.QueryOperateLog_D(v_OperationLogModel);

                model.code = HttpResponseCode.Success;
                model.data = ResultData;
            }
            catch (Exception ex)
            {
                model.msg = string.Format("查询派送订单操作日志信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.QueryExpress, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));
            }

            return Json(model);
        }


        /// <summary>
        /// Exports the drivers' delivery-order sheet through the second export routine and returns
        /// the URL in msg. An empty URL leaves Fail with no message.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportDriverDeliveryOrder2(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = DeliveryOrderDALHelper.ExportDriverDeliveryOrder2(batchDeliveryOrder, session);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }
        /// <summary>
        /// Exports the drivers' delivery-order sheet through the first export routine. Its steps
        /// and log type match ExportDriverDeliveryOrder2, and only the data-layer method differs.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ExportDriverDeliveryOrder(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string url = DeliveryOrderDALHelper.ExportDriverDeliveryOrder(batchDeliveryOrder, session);
                if (!string.IsNullOrWhiteSpace(url))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = url;
                }

            }
            catch (Exception ex)
            {
                model.msg = string.Format("{0}！", ex.Message);
                CommonController.WriteErroLog(session, ErrorLogType.ModifyContainer, "",
                    false, CommonFunctionHelper.GetExceptionMessage(ex));

            }
            return Json(model);
        }

        /// <summary>
        /// Adds waybill tracking records by number. The body, minus its token, is logged before the
        /// token check, and the session reaches the data layer without a URL-derived company.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchAddContainerTrackByInsideNO(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                logger.Info($"接收信息：{ToLogString(batchDeliveryOrder)}");
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                // The action's name mentions containers, but it calls the waybill-by-number
                // routine, and its messages describe waybill tracks.
                bool isSuccess = DeliveryOrderDALHelper.BatchAddWaybillTrackByNumber(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "添加运单轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("添加运单轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "按单号添加运单轨迹", batchDeliveryOrder.Number, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Deletes waybill tracking records by number, logging the body first in the same way as
        /// the add action. Failures are logged against the request's Number.
        /// </summary>
        [HttpPost]
        public IHttpActionResult BatchDelWaybillTrackByNumber(BatchDeliveryOrder batchDeliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                logger.Info($"接收到的信息：{ToLogString(batchDeliveryOrder)}");
                if (!CommonFunctionHelper.ValidSession(batchDeliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                bool isSuccess = DeliveryOrderDALHelper.BatchDelWaybillTrackByNumber(session, batchDeliveryOrder);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "删除运单轨迹成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("删除运单轨迹失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, "按单号删除运单轨迹", batchDeliveryOrder.Number, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Saves the pickup site for delivery orders. The request's OperationType forms the
        /// messages, and DeliveryIds is the operate object in the error log.
        /// </summary>
        [HttpPost]
        public IHttpActionResult SavePickUpSite(V_DeliveryOrderModel v_DeliveryOrderModel)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(v_DeliveryOrderModel.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);

                }
                bool isSuccess = DeliveryOrderDALHelper.SavePickUpSite(session, v_DeliveryOrderModel);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = v_DeliveryOrderModel.OperationType + "成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format(v_DeliveryOrderModel.OperationType + "失败：{0}！", ex.Message);
                CommonController.WriteErroLog(session, v_DeliveryOrderModel.OperationType, v_DeliveryOrderModel.DeliveryIds, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(model);
        }

        /// <summary>
        /// Imports remarks onto delivery orders. It has the same creator and company setup as the
        /// channel imports, and failures appear only in the response.
        /// </summary>
        [HttpPost]
        public IHttpActionResult ImportDeliveryOrder_Remarks(ChannelNo channelNo)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(channelNo.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                channelNo.CreaterId = session.UserId;
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.ImportDeliveryOrder_Remarks(channelNo, session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "导入成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("导入失败：{0}！", ex.Message);
            }
            return Json(model);
        }


        /// <summary>
        /// Books delivery orders into the warehouse. One company uses a dedicated routine and every
        /// other company uses the general one, and success depends on the text the routine returns.
        /// </summary>
        [HttpPost]
        public IHttpActionResult DeliveryOrderWarehousing(InsideNOCollectionModel insideNOCollection)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(insideNOCollection.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                string message = "";
                // The resolved company name must equal "东马" exactly to take the dedicated branch.
                // Every other value, including an unresolved one, takes the general routine.
                if (session.LoginCompany == "东马")
                {
                    message = DeliveryOrderDALHelper.DeliveryOrderWarehousing_DM(session, insideNOCollection);
                }
                else
                {
                    message = DeliveryOrderDALHelper.DeliveryOrderWarehousing(session, insideNOCollection);
                }
                // A null, empty or whitespace result counts as failure, with no message set. Any
                // other text counts as success and is returned to the client as data.number.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "入仓成功！";
                    model.data = new { number = message };
                }
            }
            catch (Exception ex)
            {

                model.msg = string.Format("入仓失败：{0}！", ex.Message);
            }
            return Json(model);
        }

        /// <summary>
        /// Copies a delivery order. The session, with its URL-derived company, goes to the data
        /// layer, and failures are returned to the client without an error-log entry.
        /// </summary>
        [HttpPost]
        public IHttpActionResult CopyDeliveryOrder(DeliveryOrderModel deliveryOrder)
        {
            HttpResponseModel model = new HttpResponseModel();
            model.code = HttpResponseCode.Fail;
            UserSession session = new UserSession();
            try
            {
                if (!CommonFunctionHelper.ValidSession(deliveryOrder.Token, out session))
                {
                    model.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(model);
                }
                session.LoginCompany = CommonCache.GetCompanyName(ControllerContext.Request.RequestUri.ToString().ToLower());
                bool isSuccess = DeliveryOrderDALHelper.CopyDeliveryOrder(deliveryOrder,  session);
                if (isSuccess)
                {
                    model.code = HttpResponseCode.Success;
                    model.msg = "复制成功！";
                }
            }
            catch (Exception ex)
            {
                model.msg = string.Format("复制失败：{0}！", ex.Message);
            }
            return Json(model);
        }
    }
}
