/*
 * Handles the customer-side API. A login action checks credentials and issues an encrypted session
 * token, and query actions return waybills, waybill profit, shipping marks, express parcels and
 * dashboard statistics for the logged-in customer. Login finds an unlocked customer by WeChat
 * number or name, counts failed attempts and locks the account on the fifth failure. On success it
 * records the login and returns the serialized session passed through EncryDecryHelper.DESEncrypt.
 * The query actions resolve a token into a UserSession and, for internal sessions, replace the
 * request's customer id with the session's UserId before calling a DAL helper. They can also slice
 * the result into a page. The waybill, profit, shipping-mark and express queries also write an
 * error log entry when they fail.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Model;
using MIROVIA.Services.LY.Library;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    /// <summary>
    /// 客户端控制器
    /// </summary>
    public class PeerController : ApiController
    {
        /// <summary>
        /// 客户登录。
        /// </summary>
        /// <param name="customerModel"></param>
        [HttpPost]
        public IHttpActionResult CustomerLogin(CustomerModel customerModel)
        {
            // Fail is the default so the lookup-failure and wrong-password branches only need to
            // set a message.
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            try
            {
                // A separate filter model is built so only one identifier reaches the lookup: the
                // WeChat number when it is non-blank, otherwise the name, never both.
                CustomerModel customerForLogin = new CustomerModel();
                if (string.IsNullOrWhiteSpace(customerModel.WeiXinNo) == false)
                {
                    customerForLogin.WeiXinNo = customerModel.WeiXinNo;
                }
                else
                {
                    customerForLogin.Name = customerModel.Name;
                }
                // Restricting the lookup to IsLock "0" makes a locked account look the same as a
                // missing one, and both get the same message.
                customerForLogin.IsLock = "0";
                CustomerModel result = PeerDALHelper.QueryCustomerForLogin(customerForLogin);
                if (result == null || result.Id <= 0)
                {
                    responseModel.msg = string.Format("该用户名不存在或已被锁住，请联系管理员！");
                }
                else if (!string.IsNullOrEmpty(result.Pwd) && string.Compare(result.Pwd, customerModel.Pwd, true) == 0)
                {
                    // Reached only when the stored password is non-empty and matches the supplied
                    // one; string.Compare with ignoreCase true makes the match case-insensitive.
                    // NCompany holds a comma-separated list whose first entry becomes the
                    // session's Company.
                    string NewCompany = result.NCompany;
                    long Company = 0;
                    if (string.IsNullOrWhiteSpace(NewCompany) == false)
                    {
                        // For NCompany "12,34", Company becomes 12 and AllCompany keeps "12,34". A
                        // blank value leaves Company at 0 and AllCompany as "-1". A non-numeric
                        // first entry makes Convert.ToInt64 throw, which lands in the catch block.
                        Company = Convert.ToInt64(NewCompany.Split(',').ToList().FirstOrDefault());
                    }
                    // The failure branch treats any count not above 0 as 0, so after this -1 the
                    // next wrong password starts again at one attempt.
                    result.ErrorCount = -1;
                    // The time is stored as a string in the current culture's format and parsed
                    // back with Convert.ToDateTime a few lines below for LoginDate.
                    result.LastLoginDate = DateTime.Now.ToString();
                    result.LoginType = customerModel.LoginType;
                    PeerDALHelper.ModifyCustomerForLogin(result);
                    // The session is built only after ModifyCustomerForLogin has saved the reset
                    // count, login time and login type.
                    var unknownUserSession = new UserSession
                    {
                        UserId = Convert.ToInt32(result.Id),
                        UserName = result.Name,
                        LoginDate = Convert.ToDateTime(result.LastLoginDate),
                        LoginType = result.LoginType,
                        Company = Company,
                        AllCompany = string.IsNullOrWhiteSpace(NewCompany) == true ? "-1" : NewCompany
                    };
                    responseModel.code = HttpResponseCode.Success;
                    // The data returned to the client is the session serialized by Newtonsoft.Json
                    // and encrypted with LoginContextEncryKey.Key.
                    responseModel.data = EncryDecryHelper.DESEncrypt(Newtonsoft.Json.JsonConvert.SerializeObject(unknownUserSession), LoginContextEncryKey.Key);
                    // An operation-log entry with BillId 0 is written only on this successful
                    // path.
                    CommonDALHelper.WriteOperateLog(new OperationLogModel
                    {
                        UserId = result.Id,
                        BillId = 0,
                        OperateDate = DateTime.Now.ToString(),
                        OperateType = "用户登录",
                        Contents = string.Format("用户登录:{0}", result.Name)
                    });
                }
                else
                {
                    // For example, a stored ErrorCount of 3 gives cnt 4 and leaves 1 attempt. A
                    // stored 4 gives cnt 5, limit 0 and a lock.
                    int cnt = (Convert.ToInt32(result.ErrorCount) > 0 ? Convert.ToInt32(result.ErrorCount) : 0) + 1;
                    result.ErrorCount = cnt;
                    int limit = 5 - Convert.ToInt32(result.ErrorCount);
                    // limit is clamped to 0 so the message never shows a negative number of
                    // attempts left.
                    if (limit <= 0)
                    {
                        result.IsLock = "1";
                        limit = 0;
                    }
                    // The new count and any lock flag are saved before the message is returned.
                    // Once IsLock is "1", the IsLock "0" lookup no longer finds the account.
                    PeerDALHelper.ModifyCustomerForLogin(result);
                    responseModel.msg = string.Format("密码不对，您还有{0}次机会，否则账号将被锁住！", limit);
                }
            }
            catch (Exception ex)
            {
                // Unlike the query actions, the login failure message leaves out the exception
                // text, which goes only to the error log.
                responseModel.msg = "登录异常，联系管理员！";
                // The log records the identifier used for the lookup, WeChat number first, under a
                // session with UserId 0 because no user has been resolved.
                string UserName = customerModel.WeiXinNo;
                if (string.IsNullOrWhiteSpace(customerModel.WeiXinNo)) UserName = customerModel.Name;
                var unknownUserSession = new UserSession
                {
                    UserId = 0
                };
                CommonController.WriteErroLog(unknownUserSession, ErrorLogType.Login, UserName, false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询运单信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBill(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                // Either session type is accepted here, tried in the order ValidSession then
                // ExternalValidSession.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSesion) == false && CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // Only a token accepted by ValidSession overwrites CustomerId with the user's id.
                // A token accepted only by ExternalValidSession keeps the CustomerId sent in the
                // request.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSesion))
                {
                    v_WayBillModel.CustomerId = userSesion.UserId.ToString();
                }
                var result = PeerDALHelper.QueryWayBill(v_WayBillModel);
                // Paging is done in memory on the full list the DAL returns, and count holds the
                // total before slicing. When page or limit is 0 or less, the whole list is
                // returned and count is left unset.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    responseModel.count = result.Count;
                    // For example, page 2 with limit 10 over 25 rows skips 10 and returns rows 11
                    // to 20, with count 25.
                    result = result.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSesion, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }
        /// <summary>
        /// 查询运单利润信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryWayBillProfit(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                // The profit query accepts only internal sessions; ExternalValidSession is not
                // tried.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The customer id from the session replaces whatever the request sent, so the DAL
                // filter uses the caller's own id.
                if (CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref userSesion))
                {
                    v_WayBillModel.CustomerId = userSesion.UserId.ToString();
                }
                var result = PeerDALHelper.QueryWayBillProfit(v_WayBillModel);
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    responseModel.count = result.Count;
                    result = result.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // Failures here are logged under the same QueryWayBill error type as the plain
                // waybill query.
                CommonController.WriteErroLog(userSesion, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询唛头信息
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryShippingMarks(ShippingMarksModel shippingMarksModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                // Same acceptance rule as QueryWayBill. Only ValidSession tokens overwrite
                // CustomerId, here with the numeric UserId.
                if (CommonFunctionHelper.ValidSession(shippingMarksModel.Token, ref userSesion) == false && CommonFunctionHelper.ExternalValidSession(shippingMarksModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                if (CommonFunctionHelper.ValidSession(shippingMarksModel.Token, ref userSesion))
                {
                    shippingMarksModel.CustomerId = userSesion.UserId;
                }
                // The DAL call also receives the session and is made with customerole set to true.
                var result = WayBillDALHelper.QueryShippingMarks(shippingMarksModel, userSesion, customerole: true);
                if (shippingMarksModel.page > 0 && shippingMarksModel.limit > 0)
                {
                    responseModel.count = result.Count;
                    // Same in-memory paging as QueryWayBill: count is the total and the page is
                    // sliced afterwards.
                    result = result.Skip((shippingMarksModel.page - 1) * shippingMarksModel.limit).Take(shippingMarksModel.limit).ToList();
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询唛头信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSesion, ErrorLogType.QueryShippingMarks, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 客户端查询相关快递
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryExpress(ExpressModel expressModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                // Only internal sessions may query express parcels.
                if (CommonFunctionHelper.ValidSession(expressModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                if (CommonFunctionHelper.ValidSession(expressModel.Token, ref userSesion))
                {
                    expressModel.CustomerId = userSesion.UserId;
                }
                var result = ExpressDALHelper.QueryExpress(expressModel, userSesion);
                if (expressModel.page > 0 && expressModel.limit > 0)
                {
                    responseModel.count = result.Count;
                    // Paging follows the same Skip/Take arithmetic, so page 3 with limit 20 skips
                    // 40 rows.
                    result = result.Skip((expressModel.page - 1) * expressModel.limit).Take(expressModel.limit).ToList();
                }
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询到货快递信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(userSesion, ErrorLogType.QueryExpress, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询到货快递入库数量和运单数量。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryStatisticsToday(BaseModel baseModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The customer id goes to the DAL as a string built from the session's UserId. The
                // empty default applies only if the second ValidSession call fails.
                string customerid = "";
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion))
                {
                    customerid = userSesion.UserId.ToString();
                }
                // This version takes only the customer id, while the home-page statistics query
                // takes the whole session.
                var result = PeerDALHelper.QueryStatisticsToday(customerid);

                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                responseModel.msg = string.Format("查询到货快递入库数量和运单数量信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }

        /// <summary>
        /// 查询7日快递和运单信息。
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryDataStatistics(BaseModel baseModel)
        {
            HttpResponseModel responseModel = new HttpResponseModel();
            responseModel.code = HttpResponseCode.Fail;
            UserSession userSesion = new UserSession();
            try
            {
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion) == false)
                {
                    responseModel.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(responseModel);
                }
                // The seven-day statistics are scoped the same way, by the session's UserId as a
                // string.
                string customerid = "";
                if (CommonFunctionHelper.ValidSession(baseModel.Token, ref userSesion))
                {
                    customerid = userSesion.UserId.ToString();
                }
                var result = PeerDALHelper.QueryDataStatistics(customerid);
                responseModel.code = HttpResponseCode.Success;
                responseModel.data = result;
            }
            catch (Exception ex)
            {
                // No error log is written for the two statistics actions, only the message with
                // the exception text.
                responseModel.msg = string.Format("查询到货快递入库数量和运单数量信息失败：{0}！", ex.Message);
            }
            return Json(responseModel);
        }
    }
}
