/*
 * Exposes POST endpoints for managing coupons: adding, modifying, deleting, auditing and querying
 * coupon definitions; querying and voiding coupons issued to customers; claiming a coupon; and
 * binding a claimed coupon to a waybill. Most actions follow one pattern: preset the response to
 * Fail, validate the token through CommonFunctionHelper to get a UserSession, sometimes check
 * PostName, call CouponInfoDALHelper, then set Success and a message. Exceptions inside each
 * action's try block become a Fail message returned through Json. ReceiveCoupon instead returns
 * HTTP 400 or 500 and hands the actual claim to CouponService.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.DAL.ToolClass;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.WebApi.Controllers;
using CouponApi.Controllers;

namespace MIROVIA.Services.LY.WebApi
{
    /// <summary>
    /// 优惠券信息API
    /// </summary>
    public class CouponInfoController : System.Web.Http.ApiController
    {
        #region 将优惠券绑定到运单
        /// <summary>
        /// 待客户确认时点击绑定时，更新运单数据的运费、优惠券和实付金额，优惠券信息绑定到运单
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult setWaybillCoupon()
        {
            // The response starts as Fail, so every early return and every caught exception
            // reports failure unless a later step explicitly sets Success.
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            // The body is read synchronously through .Result and URL-decoded before being parsed
            // into Conditions. This runs before the try block, so a malformed body throws out of
            // the action instead of producing a Fail response.
            var jsonStr = HttpContext.Current.Server.UrlDecode(Request.Content.ReadAsStringAsync().Result);
            var json = Transformation.ToObject<Conditions>(jsonStr);
            // URL decoding turns '+' into a space, so both '+' and space are re-encoded as %2B
            // before validation. For example, a raw token "ab+c" decodes to "ab c" and becomes
            // "ab%2Bc". A null Token throws here, outside the try.
            json.Token = json.Token.Replace("+", "%2B").Replace(" ", "%2B");
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(json.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                //获取提交的数据
                var jObject1 = Transformation.ToTable(Transformation.ToJson1(json.tjdsz提交的数组));
                // Only the first row of the submitted array is used. An empty array makes Rows[0]
                // throw, and the catch turns that into the Fail message.
                var dr = jObject1.Rows[0];//有且只有一条数据
                //优惠券须是该运单的客户领取的、未使用、未作废、未过期的，抵扣金额取优惠券的面额
                var coupon = SqlHelper.Query("select c.Amount from T_BD_CUSTOMER_COUPON r join T_BD_COUPONINFO c on r.FCOUPONID=c.Id join T_SAL_WAYBILL w on w.FCUSTOMERID=r.FCUSTOMERID where w.FID=" + Convert.ToInt64(dr["FWAYBILLID"]) + " and r.FCOUPONID=" + Convert.ToInt64(dr["CustomerCouponID"]) + " and r.FCUSTOMERID=" + Convert.ToInt64(dr["FCUSTOMERID"]) + " and coalesce(r.FWAYBILLID,0)=0 and r.FFORBIDSTATUS=0 and (c.EndDate is null or c.EndDate>=now())").Tables[0];
                // A row comes back only when all of these hold: the waybill belongs to the same
                // customer as the coupon record, the record has no waybill yet (null or 0),
                // FFORBIDSTATUS is 0, and EndDate is null or not yet passed. The first row's
                // Amount becomes the deduction.
                if (coupon.Rows.Count == 0)
                {
                    throw new Exception("该客户没有可用于此运单的这张优惠券");
                }
                // The three statements go out as one batch, and their order matters. FCOUPON is
                // written first so the third statement's FTOTALAMOUNT-FCOUPON uses the new amount;
                // for example, a total of 120 with a coupon of 20 gives an actual payment of 100.
                // The middle statement stores the waybill id on the customer coupon, which makes
                // the query above exclude that coupon on any later bind.
                var sql = "update T_SAL_WAYBILL_FEE set FCOUPON=" + Convert.ToDecimal(coupon.Rows[0]["Amount"]) + " where  FWAYBILLID=" + Convert.ToInt64(dr["FWAYBILLID"]) + ";";
                sql += "update T_BD_CUSTOMER_COUPON set FWAYBILLID=" + Convert.ToInt64(dr["FWAYBILLID"]) + " where FCOUPONID=" + Convert.ToInt64(dr["CustomerCouponID"]) + " and  FCUSTOMERID=" + Convert.ToInt64(dr["FCUSTOMERID"]) + ";";//写入运单ID，表示已使用
                sql += "update T_SAL_WAYBILL_FEE set " + " FACTUALPAYMENT=FTOTALAMOUNT-FCOUPON where   FWAYBILLID=" + Convert.ToInt64(dr["FWAYBILLID"]) + ";";
                var i = SqlHelper.ExecuteSQL(sql);
                // Success rests only on ExecuteSQL returning a positive value for the whole batch.
                if (i > 0)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "绑定成功！";
                }
                else
                    response.msg = "绑定失败！";

            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券添加失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        #endregion

        #region 添加优惠券
        /// <summary>
        /// 添加优惠券
        /// </summary>
        /// <param name="CouponInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddCoupon(CouponInfoModel CouponInfo)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                else if (CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    //判断新增优惠券的权限只能是管理员账户才有
                    if (loginUserInfo != null && (loginUserInfo.PostName != "管理员" && loginUserInfo.PostName!="代理管理员"))
                    {
                        // Only PostName 管理员 or 代理管理员 may add coupons, and the check runs only when
                        // the session object is not null. The thrown message ends up in the catch,
                        // prefixed with the failure text.
                        throw new Exception("您没有新增优惠券的权限！！！");
                    }
                }
                // The creator is taken from the validated session, overwriting any CreaterId the
                // client sent.
                CouponInfo.CreaterId = loginUserInfo.UserId;
                var success = CouponInfoDALHelper.AddCoupon(CouponInfo);
                if (success)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "优惠券添加成功！";
                }
                else
                    response.msg = "优惠券添加失败！";
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券添加失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        #endregion

        #region 修改优惠券
        /// <summary>
        /// 适用类型为指定客户才会用到此处方法
        /// </summary>
        /// <param name="CouponInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AppendSpecifyCustomer(CouponInfoModel CouponInfo)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                else if (CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    //判断修改优惠券的权限只能是管理员账户才有
                    if (loginUserInfo != null && loginUserInfo.PostName != "管理员")
                    {
                        // Only PostName 管理员 passes here, so 代理管理员, which ModifyCoupon accepts, is
                        // rejected on this path.
                        throw new Exception("您没有修改优惠券的权限！！！");
                    }
                }
                CouponInfo.ModifierId = loginUserInfo.UserId;
                // ModifyDate is the server's local time formatted as a string by DateTime.ToString
                // under the current culture, replacing any client value.
                CouponInfo.ModifyDate = DateTime.Now.ToString();
                // Uses the same DAL method as ModifyCoupon. When it returns false, no message is
                // set here and the response keeps its Fail code.
                var success = CouponInfoDALHelper.ModifyCoupon(CouponInfo);
                if (success)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "优惠券修改成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券修改失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        /// <summary>
        /// 修改优惠券
        /// </summary>
        /// <param name="CouponInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult ModifyCoupon(CouponInfoModel CouponInfo)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                else if (CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    //判断修改优惠券的权限只能是管理员账户才有
                    if (loginUserInfo != null && (loginUserInfo.PostName != "管理员" && loginUserInfo.PostName != "代理管理员"))
                    {
                        // Both 管理员 and 代理管理员 may modify through this action.
                        throw new Exception("您没有修改优惠券的权限！！！");
                    }
                }
                // Modifier and modification time always come from the session and the server
                // clock, not from the request.
                CouponInfo.ModifierId = loginUserInfo.UserId;
                CouponInfo.ModifyDate = DateTime.Now.ToString();
                var success = CouponInfoDALHelper.ModifyCoupon(CouponInfo);
                if (success)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "优惠券修改成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券修改失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        #endregion

        #region 删除优惠券
        /// <summary>
        /// 删除优惠券
        /// </summary>
        /// <param name="CouponInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult DeleteCoupon(BatchCouponInfoModel CouponInfo)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                else if (CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    //判断删除优惠券的权限只能是管理员账户才有
                    if (loginUserInfo != null && (loginUserInfo.PostName != "管理员" && loginUserInfo.PostName != "代理管理员"))
                    {
                        // Deleting needs the same two roles as adding and modifying.
                        throw new Exception("您没有删除优惠券的权限！！！");
                    }
                }
                // The whole batch model, not a single id, goes to the DAL, which decides what gets
                // removed. A false result leaves the response as Fail with no message set here.
                var success = CouponInfoDALHelper.DeleteCoupon(CouponInfo);
                if (success)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "优惠券删除成功！";
                }
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券删除失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        #endregion

        #region 查询优惠券
        /// <summary>
        /// 查询优惠券
        /// </summary>
        /// <param name="CouponInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCoupon(CouponInfoModel CouponInfo)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ExternalValidSession(CouponInfo.Token, out loginUserInfo) && !CommonFunctionHelper.ValidSession(CouponInfo.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // The session passed on comes from whichever validation succeeded first. External
                // validation is tried first, and ValidSession runs only when it fails, so the DAL
                // can scope results by the session.
                var list = CouponInfoDALHelper.QueryCoupon(CouponInfo, loginUserInfo);
                // Paging happens in memory and only when page and limit are both positive, with
                // count holding the total before slicing. For example, 45 rows with page 3 and
                // limit 20 skip 40 and return 5, with count 45. Otherwise the full list is
                // returned and count is not set here.
                if (CouponInfo.page > 0 && CouponInfo.limit > 0)
                {
                    response.count = list.Count;
                    list = list.Skip((CouponInfo.page - 1) * CouponInfo.limit).Take(CouponInfo.limit).ToList();

                }
                response.data = list;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        /// <summary>
        /// 优惠券审核
        /// </summary>
        /// <param name="auditCouponModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AuditCoupon(AuditCouponModel auditCouponModel)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(auditCouponModel.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                else if (CommonFunctionHelper.ValidSession(auditCouponModel.Token, out loginUserInfo))
                {
                    //判断优惠券审核只能是管理员账户才有
                    if (loginUserInfo != null && loginUserInfo.PostName != "管理员")
                    {
                        // Auditing and reversing an audit are limited to PostName 管理员.
                        throw new Exception("您没有审核优惠券的权限！！！");
                    }
                }
                // The DAL receives the session along with the audit model, so which direction
                // (audit or reverse) applies is decided there.
                var success = CouponInfoDALHelper.AuditCoupon(loginUserInfo,auditCouponModel);
                if (success)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                    response.msg = "审核/反审核失败，请联系管理员！";
            }
            catch (Exception ex)
            {
                response.msg = string.Format("审核/反审核优惠券失败：{0}！", ex.Message);
                // Besides the message, the exception detail is written to the error log through
                // CommonController together with the current session.
                CommonController.WriteErroLog(loginUserInfo, ErrorLogType.ModifyCustomer, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }
        /// <summary>
        /// 发放日志
        /// 查询优惠券
        /// </summary>
        /// <param name="receivedCouponModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryReceivedCoupon(ReceivedCouponModel receivedCouponModel)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ExternalValidSession(receivedCouponModel.Token, out loginUserInfo) && !CommonFunctionHelper.ValidSession(receivedCouponModel.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // Uses the same dual token check as QueryCoupon, so external and internal sessions
                // can both list issued coupons.
                var list = CouponInfoDALHelper.QueryReceivedCoupon(receivedCouponModel, loginUserInfo);
                // Same in-memory paging rule as QueryCoupon: count is the pre-slice total, and
                // with page 2 and limit 10 rows 11 to 20 are returned.
                if (receivedCouponModel.page > 0 && receivedCouponModel.limit > 0)
                {
                    response.count = list.Count;
                    list = list.Skip((receivedCouponModel.page - 1) * receivedCouponModel.limit).Take(receivedCouponModel.limit).ToList();

                }
                response.data = list;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }

        /// <summary>
        /// 作废/反作发放的优惠券
        /// </summary>
        /// <param name="forbiddenModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult CancelCustomerCoupon(ForbiddenModel forbiddenModel)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ValidSession(forbiddenModel.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }
                // No PostName check is made here. Any valid internal session reaches the DAL,
                // which gets the session and the voiding model.
                var success = CouponInfoDALHelper.CancelCustomerCoupon(loginUserInfo, forbiddenModel);
                if (success)
                {
                    response.code = HttpResponseCode.Success;
                    response.msg = "操作成功！";
                }
                else
                    response.msg = "作废/反作废失败，请联系管理员！";                
            }
            catch (Exception ex)
            {
                response.msg = string.Format("作废/反作废失败收款记录：{0}！",ex.Message);
                // The failure is logged under ErrorLogType.CancelReceipt with the exception
                // detail.
                CommonController.WriteErroLog(loginUserInfo, ErrorLogType.CancelReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(response);
        }

        /// <summary>
        /// 领取优惠券
        /// </summary>
        /// <param name="customerCouponModel"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/couponInfo")]  // 将路由设置为 "api/couponInfo"
        public async Task<IHttpActionResult> ReceiveCoupon(CustomerCouponModel customerCouponModel)
        {
            // Unlike the other actions, this one reports parameter failures as HTTP 400 with code
            // 1 and exceptions as HTTP 500 with the exception message in data. The token is
            // checked only after the parameter checks and the redeem-code lookup.
            try
            {
                if (customerCouponModel == null)
                {
                    // A missing body yields 400 before any lookup.
                    return Content(HttpStatusCode.BadRequest, new HttpResponseModel() { code = 1, count = 0, data = "参数为空", msg = "参数验证失败" });
                }
                // 领取客户不可以为空
                if (customerCouponModel.CustomerId == null || customerCouponModel.CustomerId <= 0)
                {
                    // CustomerId must be present and positive. For example, 0 or a negative id is
                    // rejected with 400.
                    return Content(HttpStatusCode.BadRequest, new HttpResponseModel() { code = 1, count = 0, data = "领取客户Id为空", msg = "参数验证失败" });
                }

                //兑换码优先级更高
                // 兑换码领取。通过兑换码查询是否存在优惠券。
                if (!string.IsNullOrWhiteSpace(customerCouponModel.CouponCode))
                {
                    // A non-blank CouponCode takes priority over CouponId. It is looked up among
                    // coupons whose ClaimantLimit is "Exchange".
                    var querycouponReqModel = new CouponInfoModel()
                    {
                        CouponCode = customerCouponModel.CouponCode,
                        ClaimantLimit = "Exchange"
                    };

                    // The lookup passes a null session and takes only the first match.
                    var coupon = CouponInfoDALHelper.QueryCoupon(querycouponReqModel, null).ToList().FirstOrDefault();
                    // 通过检索服务端数据可以检索兑换码是否存在
                    if (coupon != null && coupon.Id >= 0)
                    {
                        // The found Id replaces any CouponId the client sent, and CouponCode is
                        // cleared so only the id travels on.
                        customerCouponModel.CouponId = coupon.Id;
                        customerCouponModel.CouponCode = null;
                    }
                    else
                    {
                        // An unknown code becomes a 500 response whose data holds this message.
                        throw new Exception("兑换码不存在！");
                    }
                    coupon = null;
                }

                // 优惠券无调度领取。需要指定优惠券
                if (customerCouponModel.CouponId == null || customerCouponModel.CouponId <= 0)
                {
                    // Without a valid code, the caller must supply a positive CouponId directly.
                    return Content(HttpStatusCode.BadRequest, new HttpResponseModel() { code = 1, count = 0, data = "优惠券Id为空", msg = "参数验证失败" });
                }

                //response
                HttpResponseModel response = new HttpResponseModel();
                response.code = HttpResponseCode.Fail;
                //当前用户
                var loginUserInfo = new UserSession();
                //验证token
                if (!CommonFunctionHelper.ExternalValidSession(customerCouponModel.Token, out loginUserInfo) && !CommonFunctionHelper.ValidSession(customerCouponModel.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // A second external validation decides whether the token is an external session.
                // Only then must CustomerId equal the UserId from the earlier check, so external
                // callers can claim only for themselves while internal sessions may name any
                // customer.
                var loginUser = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(customerCouponModel.Token, out loginUser))
                {
                    if (StringHelper.ToLong(customerCouponModel.CustomerId) != loginUserInfo.UserId)
                    {
                        response.msg = string.Format("非法请求参数CustomerId！");
                        return Json(response);
                    }
                }

                // The service is disposed when the using block ends, after the awaited call
                // completes.
                using (var service = new CouponService())
                {
                    // Both ids are narrowed with Convert.ToInt32. A value outside int range throws
                    // OverflowException and ends in the 500 branch.
                    var req = new AcquireRequest()
                    {
                        userId = Convert.ToInt32(customerCouponModel.CustomerId),
                        couponId = Convert.ToInt32(customerCouponModel.CouponId),
                    };
                    // 调用优惠券接口，进行领取
                    var response2 = await service.AcquireCouponAsync(req);
                    //检查接口调用是否成功
                    if (response2.code == HttpResponseCode.Success)
                    {
                        // The service's response is passed through unchanged: 200 when its code is
                        // Success, otherwise 400 with the same body.
                        return Ok(response2);
                    }
                    else
                    {
                        return Content(HttpStatusCode.BadRequest, response2);
                    }
                }
            }
            catch (Exception ex)
            {
                return Content(HttpStatusCode.InternalServerError, new HttpResponseModel() { code = 1, count = 0, data = ex.Message, msg = "请求错误" });
            }
        }

        /// <summary>
        /// 指定客户优惠券
        /// </summary>
        /// <param name="customerCouponDetails"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryCouponbyCustomer(CustomerCouponDetailsModel customerCouponDetails)
        {
            //response
            HttpResponseModel response = new HttpResponseModel();
            response.code = HttpResponseCode.Fail;
            //当前用户
            var loginUserInfo = new UserSession();
            try
            {
                //验证token
                if (!CommonFunctionHelper.ExternalValidSession(customerCouponDetails.Token, out loginUserInfo) && !CommonFunctionHelper.ValidSession(customerCouponDetails.Token, out loginUserInfo))
                {
                    response.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(response);
                }

                // As in ReceiveCoupon, an external token may only query its own CustomerId. For
                // example, an external session with UserId 7 asking for customer 8 gets the
                // illegal-parameter message.
                var loginUser = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(customerCouponDetails.Token, out loginUser))
                {
                    if (StringHelper.ToLong(customerCouponDetails.CustomerId) != loginUserInfo.UserId)
                    {
                        response.msg = string.Format("非法请求参数CustomerId！");
                        return Json(response);
                    }
                }

                // No paging is applied here. The whole list goes back in data, and count is not
                // set.
                var list = CouponInfoDALHelper.QueryCouponbyCustomer(customerCouponDetails, loginUserInfo);

                response.data = list;
                response.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                response.msg = string.Format("优惠券查询失败：{0}！", ex.Message);
            }
            return Json(response);
        }
        #endregion
    }
}
