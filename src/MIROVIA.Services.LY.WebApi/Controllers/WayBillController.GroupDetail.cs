/*
 * Web API actions on the waybill controller cover several jobs: reading waybill tracks,
 * declarations and details, rebuilding volume data, group receipt write-off and its reversal,
 * fee-group updates, and paged H5 waybill lists. Every action follows one shape. It starts a Fail
 * response and resolves the token to a UserSession with ValidSession, falling back to
 * ExternalValidSession. Then it calls one WayBillDALHelper method and returns the outcome as JSON;
 * most actions also stamp LoginCompany from the request URL first. The receipt, write-off reversal
 * and fee-group actions also require one of four PostName values, and for external-session tokens
 * several reads check that the CustomerId being read matches the caller's UserId. Any exception
 * becomes a Fail message plus an error-log entry rather than an HTTP error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using MIROVIA.Services.LY.DAL;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;

namespace MIROVIA.Services.LY.WebApi.Controllers
{
    public partial class WayBillController : ApiController
    {
        /// <summary>
        /// 根据运单ID查询运单对应的物流轨迹
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillExpressById(V_WayBillModel v_WayBillModel)
        {
            // The response starts as Fail so that an early return or a caught exception reports
            // failure without setting code again; only the success path switches it to Success.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            // Created before the try so the catch can pass it to the error log; if the failure
            // comes before or during session validation, the logged session may still be the empty
            // instance created here.
            UserSession loginUser = new UserSession();
            try
            {

                // The token is first tried as an internal session, and only when that fails is it
                // tried as an external one; either success fills loginUser with the caller's
                // identity. A null v_WayBillModel throws here and lands in the catch, giving a
                // Fail response rather than an HTTP error.
                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                // The lower-cased request URL is mapped to a company name by CommonCache and
                // stored on the session before the session is handed to the DAL query below.
                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                // Id is converted to a string for the DAL; the whole list is returned as data with
                // no paging and no count.
                List<WayBillExpressModel> list = WayBillDALHelper.QueryWayBillExpressById(v_WayBillModel.Id.ToString(), loginUser);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                // Only the exception's Message reaches the client in msg, while the fuller text
                // from GetExceptionMessage goes to the error log under QueryWayBill.
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// 获取申报信息
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillDeclareById(V_WayBillModel v_WayBillModel)
        {
            // Same token, URL and error handling as the tracking query; only the DAL call differs,
            // returning declaration rows for the waybill Id.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                List<WayBillDeclareModel> list = WayBillDALHelper.QueryWayBillDeclareById(v_WayBillModel.Id.ToString(), loginUser);

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 根据运单号查询单个运单详情
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillDetailByNumber(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                // Looked up by Number rather than Id, and the single model is returned as it comes
                // back; code is set to Success whatever the DAL returns, including null.
                V_WayBillModel model = WayBillDALHelper.QueryWayBillDetailByNumber(v_WayBillModel.Number, loginUser);

                result.code = HttpResponseCode.Success;
                result.data = model;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
        /// <summary>
        /// 重新给运单创建集成应用体积信息
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult AddWayBillVolumeByMainId(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                // Performs the write and returns no data: success is signalled only by code, and
                // msg stays unset. A failure is still reported with the query-style message and
                // logged under QueryWayBill.
                WayBillDALHelper.AddWayBillVolumeByMainId(v_WayBillModel.Id.ToString(), loginUser);

                result.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// Records a receipt and write-off for a group waybill. The steps run in this order:
        /// resolve the session, default the creation fields from it, check the caller's post, stamp
        /// the modifier fields, and only then call the DAL. Unlike the other actions, the whole
        /// response object comes from the DAL, so its code and msg are whatever the DAL sets.
        /// </summary>
        [HttpPost]
        public IHttpActionResult AddReceiptAndWriteOffForGroup(ReceiptModel receiptModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(receiptModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(receiptModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录创建信息
                // A missing or non-positive CompanyId falls back to the caller's company, so null
                // or 0 becomes loginUser.Company while 15 is kept. CreaterId is always overwritten
                // with the caller.
                if (receiptModel.CompanyId == null || receiptModel.CompanyId <= 0)
                {
                    receiptModel.CompanyId = loginUser.Company;
                }
                receiptModel.CreaterId = loginUser.UserId;
                #endregion

                #region  判断是否是财务审核及反核销
                bool isFinanceAuit = false;
                // isFinanceAuit becomes true when PostName matches none of the four listed posts,
                // and a true flag means refusal. A null or any other post throws, so the catch
                // returns Fail with the receipt-failure prefix and logs under AddReceipt.
                if ((loginUser.PostName != "管理员" && loginUser.PostName != "财务" && loginUser.PostName != "代理管理员" && loginUser.PostName != "分公司"))
                {
                    isFinanceAuit = true;
                }
                if (isFinanceAuit)
                {
                    throw new Exception("您没有审核的权限！！！");
                }

                receiptModel.ModifierId = loginUser.UserId;
                // ModifyDate is the server's local time, formatted by the current culture and
                // stored as a string.
                receiptModel.ModifyDate = DateTime.Now.ToString();

                #endregion

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                // If this call throws, result is still the Fail object created at the top, and the
                // catch writes its message into that.
                result = WayBillDALHelper.AddReceiptAndWriteOffForGroup(receiptModel, loginUser);
            }
            catch (Exception ex)
            {
                result.msg = string.Format("新增收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// Reverses a group receipt and write-off. Here the creator and modifier fields and
        /// LoginCompany are all stamped before the post check. A refused caller still ends at the
        /// thrown exception, and nothing reaches the DAL.
        /// </summary>
        [HttpPost]
        public IHttpActionResult CancelReceiptAndWriteOffForGroup(ReceiptModel receiptModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(receiptModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(receiptModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录创建信息
                if (receiptModel.CompanyId == null || receiptModel.CompanyId <= 0)
                {
                    receiptModel.CompanyId = loginUser.Company;
                }
                receiptModel.CreaterId = loginUser.UserId;
                receiptModel.ModifierId = loginUser.UserId;
                receiptModel.ModifyDate = DateTime.Now.ToString();
                #endregion

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                #region  判断是否是财务审核及反核销
                bool isFinanceAuit = false;
                if ((loginUser.PostName != "管理员" && loginUser.PostName != "财务" && loginUser.PostName != "代理管理员" && loginUser.PostName != "分公司"))
                {
                    isFinanceAuit = true;
                }
                if (isFinanceAuit)
                {
                    // For example, a caller with any other post gets code Fail and msg
                    // "取消收款记录失败：您没有反审核的权限！！！！", because the catch wraps the thrown text and adds
                    // one more mark.
                    throw new Exception("您没有反审核的权限！！！");
                }
                #endregion

                // The DAL reports failure by returning text rather than throwing. Null, empty or
                // whitespace means success; anything else is passed to the client as msg with code
                // Fail.
                string errorMessage = WayBillDALHelper.CancelReceiptAndWriteOffForGroup(receiptModel, loginUser);
                if (string.IsNullOrWhiteSpace(errorMessage))
                {
                    result.code = HttpResponseCode.Success;
                    result.msg = "反核销成功！";
                }
                else
                {
                    result.code = HttpResponseCode.Fail;
                    result.msg = errorMessage;
                }
            }
            catch (Exception ex)
            {
                result.msg = string.Format("取消收款记录失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.AddReceipt, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }



        /// <summary>
        /// Returns the raw DataTable of a group waybill's write-off details. Internal callers get
        /// the table without a further check, while external callers must appear in it.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryGroupWayBillDetailForWriteOffById(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                // This DAL call takes only the Id and not the session, so the ownership check is
                // done here after loading.
                System.Data.DataTable dt =  WayBillDALHelper.QueryGroupWayBillDetailForWriteOffById(v_WayBillModel.Id.ToString());
                UserSession ts = new UserSession();
                // ExternalValidSession runs again into a separate throwaway session only to learn
                // whether the token is an external one; loginUser already holds the identity. An
                // external caller needs at least one row whose CustomerId equals their UserId, so
                // an empty table is refused. Example: rows with CustomerId 7 and 9 pass for UserId
                // 9 and fail for UserId 8.
                if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref ts) && !dt.Rows.Cast<System.Data.DataRow>().Any(r => StringHelper.ToLong(r["CustomerId"]) == loginUser.UserId))
                {
                    result.msg = string.Format("非法请求参数CustomerId！");
                    return Json(result);
                }

                result.code = HttpResponseCode.Success;
                result.data = dt;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// Updates fee-group information for a waybill fee item; only the same four posts as the
        /// receipt actions may call it.
        /// </summary>
        [HttpPost]
        public IHttpActionResult UpdateWayBillFeeGroupInfo(WayBillFeeDetailsModel item)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(item.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(item.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion

                // A null or unlisted post throws into the catch. The session is not passed to the
                // DAL, so this check is the only caller-based gate before the update.
                if ((loginUser.PostName != "管理员" && loginUser.PostName != "财务" && loginUser.PostName != "代理管理员" && loginUser.PostName != "分公司"))
                {
                    throw new Exception("您没有审核的权限！！！");
                }
                WayBillDALHelper.UpdateWayBillFeeGroupInfo(item);

                result.code = HttpResponseCode.Success;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// 根据运单ID查询运单详情
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryGroupWayBillDetailById(V_WayBillModel v_WayBillModel)
        {
            // Returns one group waybill with its GroupWayBills. External tokens face two ownership
            // checks: one on the CustomerId the client sends, before loading, and one on the
            // loaded data, after.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion
                // One fixed user id under one fixed LoginCompany value is refused outright, before
                // any other check or query.
                if (loginUser.UserId == 52600 && loginUser.LoginCompany == "ENT")
                {
                    result.msg = string.Format("非法请求参数CustomerId！");
                    return Json(result);
                }
                UserSession ts = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref ts))
                {
                    // An external caller must send a CustomerId equal to their own UserId, and a
                    // missing one is refused. This only checks the request field; the loaded model
                    // is checked separately below.
                    if ((v_WayBillModel.CustomerId == null) || (StringHelper.ToLong(v_WayBillModel.CustomerId) != loginUser.UserId))
                    {
                        result.msg = string.Format("非法请求参数CustomerId！");
                        return Json(result);
                    }
                }
                V_WayBillModel model = WayBillDALHelper.QueryGroupWayBillDetailById(v_WayBillModel.Id.ToString());
                // After loading, an external caller passes if they own the main waybill or any
                // entry in GroupWayBills. A null model skips this check and is returned as Success
                // with null data. Example: main CustomerId 5 with group members 5 and 12 passes
                // for UserId 12 but fails for UserId 13.
                if (model != null && CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref ts) && StringHelper.ToLong(model.CustomerId) != loginUser.UserId && !model.GroupWayBills.Any(w => StringHelper.ToLong(w.CustomerId) == loginUser.UserId))
                {
                    result.msg = string.Format("非法请求参数CustomerId！");
                    return Json(result);
                }

                result.code = HttpResponseCode.Success;
                result.data = model;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// 根据运单ID查询运单详情
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryGroupWayBillDetailById_dy(V_WayBillModel v_WayBillModel)
        {
            // Variant of the group-detail query that skips LoginCompany stamping and the request
            // CustomerId check. It keeps only the ownership check on the loaded model, with the
            // same null-model and group-member rules.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }


                V_WayBillModel model = WayBillDALHelper.QueryGroupWayBillDetailById_dy(v_WayBillModel.Id.ToString());
                UserSession ts = new UserSession();
                if (model != null && CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref ts) && StringHelper.ToLong(model.CustomerId) != loginUser.UserId && !model.GroupWayBills.Any(w => StringHelper.ToLong(w.CustomerId) == loginUser.UserId))
                {
                    result.msg = string.Format("非法请求参数CustomerId！");
                    return Json(result);
                }

                result.code = HttpResponseCode.Success;
                result.data = model;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }

        /// <summary>
        /// 代收货款查询
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillPayment(V_WayBillModel v_WayBillModel)
        {
            // Collection-on-delivery query: the DAL receives the whole request model without the
            // session, and paging happens in memory afterwards.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                List<V_WayBillModel> list = WayBillDALHelper.QueryWayBillPayment(v_WayBillModel);

                // Paging applies only when both page and limit are positive; then count holds the
                // full list size and data holds the requested slice. Example: 45 rows with page 3
                // and limit 20 give count 45 and rows 41 to 45. Otherwise the whole list is
                // returned and count is left unset.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }
                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }


        /// <summary>
        /// 查询运单表H5
        /// </summary>
        /// <param name="v_WayBillModel"></param>
        /// <returns></returns>
        [HttpPost]
        public IHttpActionResult QueryWayBillbyH5(V_WayBillModel v_WayBillModel)
        {

            // Paged waybill list for H5 pages. Unlike the other list actions, paging and the total
            // count come from the DAL, which returns the total through a ref argument.
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }

                #region 记录登录方式

                string url = this.ControllerContext.Request.RequestUri.ToString().ToLower();
                loginUser.LoginCompany = CommonCache.GetCompanyName(url);
                #endregion
                // Two fixed caller cases get an immediate Success with an empty msg and no data,
                // so no query runs for them. One case is a user id alone, and the other a user id
                // together with a particular LoginCompany.
                if (loginUser.UserId == 11454 || (loginUser.UserId == 3 && loginUser.LoginCompany == "蓝鲸灵"))
                {
                    result.msg = string.Format("");
                    result.code = HttpResponseCode.Success;
                    return Json(result);
                }
                UserSession ts = new UserSession();
                // External callers must send their own UserId as CustomerId; internal callers may
                // send any CustomerId or none.
                if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref ts))
                {
                    if ((v_WayBillModel.CustomerId == null) || (StringHelper.ToLong(v_WayBillModel.CustomerId) != loginUser.UserId))
                    {
                        result.msg = string.Format("非法请求参数CustomerId！");
                        return Json(result);
                    }
                }
                logger.Info("user:" + loginUser.UserId);
                // Defaults are applied before logging and the DAL call: a page below 1 becomes 1
                // and a limit below 1 becomes 99999. A request with page 0 and limit 0 is passed
                // on as page 1, limit 99999.
                if (v_WayBillModel.page < 1)
                {
                    v_WayBillModel.page = 1;
                }
                if (v_WayBillModel.limit < 1)
                {
                    v_WayBillModel.limit = 99999;
                }
                log4net.ILog log = log4net.LogManager.GetLogger("QueryLogger");
                // The token is cleared only while the parameters are serialized to the QueryLogger
                // log, so the log entry leaves it out. It is restored before the model is handed
                // to the DAL.
                string token = v_WayBillModel.Token;
                v_WayBillModel.Token = null;
                log.Info("QueryWayBillbyH5: " + Newtonsoft.Json.JsonConvert.SerializeObject(new { cur_login = loginUser.UserId, para = v_WayBillModel }));
                v_WayBillModel.Token = token;
                int totalCount = 0;
                // No Skip or Take is applied here; the list is returned as the DAL gives it, and
                // totalCount is filled through ref.
                List<V_WayBillModel> list = WayBillDALHelper.QueryWayBillbyH5NewOptimize(v_WayBillModel,ref totalCount, loginUser);

                // After the defaults above, both values are always positive, so count is set to
                // the DAL total on every successful query.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    result.count = totalCount;
                }

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                // The token is cleared before the model is written to the log in the catch, and is
                // not restored since the model is not used afterwards. The null guard covers a
                // request that failed because no model was bound.
                if (v_WayBillModel != null) v_WayBillModel.Token = null;
                logger.Info("token:" + StringUtils.JsonToString(v_WayBillModel));
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }



        /// <summary>
        /// Group version of the H5 list. It logs the request first, then applies the external
        /// CustomerId check, and pages in memory like the collection-on-delivery query;
        /// LoginCompany is not stamped.
        /// </summary>
        [HttpPost]
        public IHttpActionResult QueryGroupWayBillbyH5(V_WayBillModel v_WayBillModel)
        {
            HttpResponseModel result = new HttpResponseModel();
            result.code = HttpResponseCode.Fail;

            UserSession loginUser = new UserSession();
            try
            {

                bool flag = CommonFunctionHelper.ValidSession(v_WayBillModel.Token, ref loginUser);
                if (!flag)//内部账号登录
                {
                    flag = CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref loginUser);
                }
                if (!flag)
                {
                    result.msg = string.Format("身份识别错误，请重新登录！");
                    return Json(result);
                }
                // The log entry is written before the CustomerId check, so refused external
                // requests are logged too, with the token left out and restored straight after.
                log4net.ILog log = log4net.LogManager.GetLogger("QueryLogger");
                string token = v_WayBillModel.Token;
                v_WayBillModel.Token = null;
                log.Info("QueryGroupWayBillbyH5: " + Newtonsoft.Json.JsonConvert.SerializeObject(new { cur_login = loginUser.UserId, para = v_WayBillModel }));
                v_WayBillModel.Token = token;
                UserSession ts = new UserSession();
                if (CommonFunctionHelper.ExternalValidSession(v_WayBillModel.Token, ref ts))
                {
                    if ((v_WayBillModel.CustomerId == null) || (StringHelper.ToLong(v_WayBillModel.CustomerId) != loginUser.UserId))
                    {
                        result.msg = string.Format("非法请求参数CustomerId！");
                        return Json(result);
                    }
                }
                // The DAL receives only the request model, including the CustomerId checked above,
                // and no session.
                List<V_WayBillModel> list = WayBillDALHelper.QueryGroupWayBillbyH5(v_WayBillModel);

                // Same in-memory paging as the collection-on-delivery query: count is the unpaged
                // total, and the slice starts (page - 1) * limit rows in. Page 1 with limit 10
                // gives the first 10 rows, and page 2 the next 10.
                if (v_WayBillModel.page > 0 && v_WayBillModel.limit > 0)
                {
                    result.count = list.Count;
                    list = list.Skip((v_WayBillModel.page - 1) * v_WayBillModel.limit).Take(v_WayBillModel.limit).ToList();
                }

                result.code = HttpResponseCode.Success;
                result.data = list;
            }
            catch (Exception ex)
            {
                result.msg = string.Format("查询运单信息失败：{0}！", ex.Message);
                CommonController.WriteErroLog(loginUser, ErrorLogType.QueryWayBill, "", false, CommonFunctionHelper.GetExceptionMessage(ex));
            }
            return Json(result);
        }
    }
}
